/*
 * Drives ResultsHandlerImpl with hand-built script elements and reads back its ResultString
 * report. The helpers build elements from In arguments and a Result Out argument.
 * handlerOfStoredPolicy registers a fresh policy in ResultsStore first, so exit codes the handler
 * sets can be read back from the store. The tests cover masking of hidden inputs, failing exit
 * codes, unwrapping of PowerShell values, the client-type rule for LastRun, and the order in which
 * the nested walkers report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using GVCommon;
using PolicyExecutionEngine;
using PolicyExecutor;
using Xunit;

namespace Bralalin.Tests
{
    public class ResultsHandlerTests
    {
        /// <summary>
        /// The arguments are copied into a new list, so an element called with no arguments gets an
        /// empty list.
        /// </summary>
        private static ScriptElement element(string name, params ScriptArgument[] arguments)
        {
            return new ScriptElement { DisplayName = name, TypeName = "Script", Arguments = new List<ScriptArgument>(arguments) };
        }

        /// <summary>
        /// Passing false for showValue marks an input whose value the report must mask.
        /// </summary>
        private static ScriptArgument input(string name, string value, bool showValue = true)
        {
            return new ScriptArgument { Name = name, Direction = "In", Value = value, ShowValue = showValue };
        }

        private static ScriptArgument result(object value)
        {
            return new ScriptArgument { Name = "Result", Direction = "Out", Result = value };
        }

        private static ResultsHandlerImpl handlerOfStoredPolicy()
        {
            // Fresh GUID strings keep each test's ResultsStore entry apart, and the store entry
            // lets Write save results under the instance id.
            Policy policy = new Policy(Guid.NewGuid().ToString(), null, TestSetup.Amp("$Result = 0"), Guid.NewGuid().ToString(), null);
            ResultsStore.Add(policy.PolicyInstanceID, policy);
            return new ResultsHandlerImpl { Policy = policy };
        }

        [Fact]
        public void AMaskedInputNeverReachesTheReport()
        {
            ResultsHandlerImpl handler = handlerOfStoredPolicy();

            // Both entry points are called, so masking is checked on each path, and the secret may
            // appear nowhere in the report.
            handler.OutputObjectResults(element("Log on", input("User", "admin"), input("Password", "secret", false)));
            handler.outputElementResults(element("Log on again", input("Password", "secret", false)));

            Assert.Contains("User: admin", handler.ResultString);
            Assert.Contains("Password: **********************", handler.ResultString);
            Assert.DoesNotContain("secret", handler.ResultString);
        }

        [Fact]
        public void ANonZeroResultFailsThePolicyAndALaterZeroDoesNotClearIt()
        {
            ResultsHandlerImpl handler = handlerOfStoredPolicy();

            // The first failing code sticks: 2 and then 0 leaves ExitCode at 2 on the handler's
            // policy and in the store, while each step still gets its own status line.
            handler.OutputObjectResults(element("First", result(2)));
            handler.OutputObjectResults(element("Second", result(0)));

            Assert.Equal(2, handler.Policy.ExitCode);
            Assert.Equal(2, ResultsStore.GetPolicy(handler.Policy.PolicyInstanceID).ExitCode);
            Assert.Contains("Failed", handler.ResultString);
            Assert.Contains("Completed without errors", handler.ResultString);
            handler.Write();
            Assert.Equal("2", TestSetup.ExitCode(ResultsStore.GetResults(handler.Policy.PolicyInstanceID)));
        }

        [Fact]
        public void WrappedValuesAreReadAndAMissingResultIsNotReportedAsCompleted()
        {
            ResultsHandlerImpl handler = handlerOfStoredPolicy();
            // The PSObject wraps a DictionaryEntry, and with LinkedPropertyName "Value" the
            // handler must report its value 5.
            ScriptArgument entry = new ScriptArgument { Name = "Count", Direction = "In", LinkedPropertyName = "Value", Result = new PSObject(new DictionaryEntry("files", 5)) };

            // An empty Value with no Result counts as no result, so no completion line is written.
            handler.outputElementResults(element("Missing", new ScriptArgument { Name = "Result", Direction = "Out", Value = "" }));
            Assert.DoesNotContain("Completed without errors", handler.ResultString);

            handler.outputElementResults(element("Wrapped", new ScriptArgument { Name = "Result", Direction = "Out", Value = "", Result = PSObject.AsPSObject(0) }));
            handler.OutputObjectResults(element("Entry", entry));
            Assert.Contains("Completed without errors", handler.ResultString);
            Assert.Contains("Count: 5", handler.ResultString);
        }

        [Fact]
        public void TheLastRunInputIsReportedOnlyForUnixClients()
        {
            ResultsHandlerImpl handler = handlerOfStoredPolicy();
            // ClientType is static and shared, so the finally block restores it to keep the change
            // out of later tests.
            try
            {
                GridVisionConfiguration.ClientType = ClientType.Bralalin;
                handler.OutputObjectResults(element("Windows", input("LastRun", "yesterday")));
                Assert.DoesNotContain("LastRun", handler.ResultString);

                GridVisionConfiguration.ClientType = ClientType.Unix;
                handler.OutputObjectResults(element("Unix", input("LastRun", "yesterday")));
                Assert.Contains("LastRun: yesterday", handler.ResultString);
            }
            finally
            {
                GridVisionConfiguration.ClientType = ClientType.Bralalin;
            }
        }

        [Fact]
        public void TheWalkersReportNestedElementsElseBranchFirst()
        {
            ResultsHandlerImpl handler = new ResultsHandlerImpl();
            // An array Result is listed one item per line, each indented by Indent(9) at this
            // depth.
            ScriptArgument count = new ScriptArgument { Name = "Files", Direction = "Out", Value = "", Result = new[] { "a.txt", "b.txt" } };
            IfElseObject ifElse = new IfElseObject();
            ifElse.IfObjects.Add(element("When true", count));
            ifElse.ElseObjects.Add(element("When false"));
            ForeachObject loop = new ForeachObject();
            loop.ForEachObjects.Add(ifElse);

            // The walker descends from the loop into the if/else and reports the else branch
            // before the if branch.
            handler.outputForEachResults(loop);

            string text = handler.ResultString;
            Assert.True(text.IndexOf("When false") < text.IndexOf("When true"));
            Assert.Contains(ResultsHandlerImpl.Indent(9) + "a.txt" + Environment.NewLine + ResultsHandlerImpl.Indent(9) + "b.txt", text);
        }
    }
}
