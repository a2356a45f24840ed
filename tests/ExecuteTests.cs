/*
 * Drives AgentImpl's policy entry points end to end. A policy is placed on the test server with
 * TestSetup.ServerPolicy and started through ExecutePolicy; TestSetup.WaitForCompletion waits on
 * the run, and the agent's query methods and ResultsStore then inspect it. The execute helper
 * asserts ExecutePolicy's return code (0 unless told otherwise) and hands back the instance id
 * that the call fills in. The tests cover exit codes taken from a script's $Result, the fallback
 * to a locally cached policy, refusal codes, failing runs, unknown instance ids, and cancellation
 * through Stop and Shutdown.
 */
using System;
using System.IO;
using System.Xml.Linq;
using PolicyExecutionEngine;
using PolicyExecutor;
using Xunit;

namespace Bralalin.Tests
{
    public class ExecuteTests
    {
        /// <summary>
        /// Sets $Result to 0 when the path in $Folder exists and to 1 when it does not, so the exit
        /// code shows which value the script received.
        /// </summary>
        private const string FOLDER_CHECK = "$Result = if (Test-Path -Path $Folder) { 0 } else { 1 }";

        private static string execute(AgentImpl agent, Guid policyId, string parameters, int expectedReturn = 0)
        {
            string instanceId = "";
            Assert.Equal(expectedReturn, agent.ExecutePolicy(policyId.ToString(), parameters, null, null, null, ref instanceId, null));
            return instanceId;
        }

        [Fact]
        public void APolicyRunsItsScriptWithTheStartParametersAndReportsItsExitCode()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            Guid policyId = TestSetup.ServerPolicy(TestSetup.Amp(FOLDER_CHECK, "5.0.0.0", "Folder"));

            // Both runs are started before either is awaited; DataDir is expected to exist, giving
            // 0, and its "missing" subfolder is not, giving 1.
            string found = execute(agent, policyId, TestSetup.StartParameters("Folder", TestSetup.DataDir));
            string missing = execute(agent, policyId, TestSetup.StartParameters("Folder", Path.Combine(TestSetup.DataDir, "missing")));
            TestSetup.WaitForCompletion(found);
            TestSetup.WaitForCompletion(missing);

            string log = null;
            // log is passed by ref and refilled by each call; TestSetup.ExitCode pulls the exit
            // code out of the log text.
            Assert.Equal(0, agent.GetPolicyInstanceLog(found, ref log));
            Assert.Equal("0", TestSetup.ExitCode(log));
            Assert.Equal(0, agent.GetPolicyInstanceLog(missing, ref log));
            Assert.Equal("1", TestSetup.ExitCode(log));

            string startTime = null;
            // A finished instance still returns 0 here, and the start time comes back as the UTC
            // form of ResultsStore's start time, formatted yyyy-MM-dd HH:mm:ss.
            Assert.Equal(0, agent.IsPolicyInstanceRunning(found, ref startTime));
            Assert.Equal(ResultsStore.GetStartTime(found).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), startTime);
            string id = null;
            Assert.Equal(0, agent.GetPolicyIdFromInstanceId(found, ref id));
            Assert.Equal(policyId.ToString(), id);

            // $Result taken from Write-Output must still come through as "0" in the results, and
            // null start parameters are accepted.
            string wrapped = execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("$Result = Write-Output 0")), null);
            Assert.Equal("0", TestSetup.ExitCode(TestSetup.WaitForCompletion(wrapped).Results));
        }

        [Fact]
        public void TheCachedAmpIsUsedWhenTheServerHasNone()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            Guid policyId = Guid.NewGuid();
            // The policy exists only in the agent's local cache under a fresh id, so the run below
            // must use that cached copy.
            PolicyManager.Instance.UpdatePolicy(policyId, XElement.Parse(TestSetup.Amp("$Result = 0")), "hash");

            string instanceId = execute(agent, policyId, null);

            Assert.Equal(0, TestSetup.WaitForCompletion(instanceId).ExitCode);
        }

        [Fact]
        public void GetAgentVersionReturnsTheAssemblysVersion()
        {
            string version = null;
            Assert.Equal(0, TestSetup.InitializedAgent().GetAgentVersion(ref version));
            Assert.Equal(typeof(AgentImpl).Assembly.GetName().Version.ToString(4), version);
        }

        [Fact]
        public void ExecutePolicyRefusesWhatItCannotRun()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            string instanceId = "";
            // An empty policy id is refused with 31003.
            Assert.Equal(31003, agent.ExecutePolicy("", null, null, null, null, ref instanceId, null));
            execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("$Result = 0", "4.0.0.0")), null, 31011);
            // A start parameter named Other, for a policy built with the parameter name Folder, is
            // refused with 31012.
            execute(agent, TestSetup.ServerPolicy(TestSetup.Amp(FOLDER_CHECK, "5.0.0.0", "Folder")), TestSetup.StartParameters("Other", "x"), 31012);
            // An id known neither to the server nor to the cache gives the data provider's
            // PolicyNotFound code.
            execute(agent, Guid.NewGuid(), null, PolicyExecutionEngine.DataProvider.FolderDataProvider.PolicyNotFound);
        }

        [Fact]
        public void AScriptErrorOrAWorkflowThatCannotLoadFailsThePolicy()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            // Write-Error must fail the run even though $Result is then set to 0; the error text
            // is kept and the exit code is 1.
            string failing = execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("Write-Error 'disk is gone'; $Result = 0")), null);
            // Replacing "RunElements" with "NoSuchStep" in the policy text gives a workflow that
            // cannot load; ExecutePolicy still returns 0, and the failure shows on the finished
            // instance.
            string unloadable = execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("$Result = 0").Replace("RunElements", "NoSuchStep")), null);

            Policy failed = TestSetup.WaitForCompletion(failing);
            Assert.Contains("disk is gone", failed.Error);
            Assert.Equal(1, failed.ExitCode);
            Policy broken = TestSetup.WaitForCompletion(unloadable);
            Assert.StartsWith("Unknown Error: ", broken.Error);
            Assert.Equal(1, broken.ExitCode);
        }

        [Fact]
        public void AnUnknownInstanceIsNotFound()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            string unknown = Guid.NewGuid().ToString();
            string text = null;
            int status;
            // All four queries answer an unknown instance id with 31007.
            Assert.Equal(31007, agent.GetPolicyInstanceStatus(unknown, out status));
            Assert.Equal(31007, agent.GetPolicyIdFromInstanceId(unknown, ref text));
            Assert.Equal(31007, agent.GetPolicyInstanceLog(unknown, ref text));
            Assert.Equal(31007, agent.IsPolicyInstanceRunning(unknown, ref text));
        }

        [Fact]
        public void StopCancelsTheRunningPolicyAndLaterPoliciesRunAgain()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            Guid scheduleId = Guid.NewGuid();
            string sleeping = "";
            // The overload with a trailing schedule id; that id appears in the server's status log
            // line checked below.
            agent.ExecutePolicy(TestSetup.ServerPolicy(TestSetup.Amp("Start-Sleep -Seconds 60; $Result = 0")).ToString(), null, null, null, null, ref sleeping, null, scheduleId);
            waitUntilRunning(sleeping);

            Assert.Equal(0, agent.Stop(sleeping, true));

            Policy stopped = TestSetup.WaitForCompletion(sleeping);
            Assert.Contains("Execution was cancelled", stopped.Error);
            Assert.Equal(1, stopped.ExitCode);
            // The server status log must hold a line of the form "<instance> <schedule>
            // Cancelled".
            Assert.Contains(sleeping + " " + scheduleId + " Cancelled", File.ReadAllText(Path.Combine(TestSetup.ServerDir, "policystatus.log")));
            // After a stop, a new policy must run to completion normally.
            string next = execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("$Result = 0")), null);
            Policy completed = TestSetup.WaitForCompletion(next);
            Assert.Equal(0, completed.ExitCode);
            Assert.Equal("0", TestSetup.ExitCode(completed.Results));
        }

        [Fact]
        public void ShutdownStopsTheRunningPolicyAndDropsTheQueuedOnes()
        {
            AgentImpl agent = TestSetup.InitializedAgent();
            string sleeping = execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("Start-Sleep -Seconds 60; $Result = 0")), null);
            // Started while the sleeping policy occupies the agent, so it is still waiting when
            // Shutdown is called.
            string queued = execute(agent, TestSetup.ServerPolicy(TestSetup.Amp("$Result = 0")), null);
            waitUntilRunning(sleeping);

            Assert.Equal(0, agent.Shutdown());

            Assert.Contains("Execution was cancelled", TestSetup.WaitForCompletion(sleeping).Error);
            // Two seconds give the queued policy time to start if it were still going to; staying
            // at Started shows it was dropped.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(PolicyStatus.Started, ResultsStore.GetStatus(queued));
        }

        private static void waitUntilRunning(string instanceId)
        {
            // Polls every 100 ms for up to 300 tries (about 30 s) and falls through even if the
            // status never turns Running; the extra second afterwards lets the script get under
            // way before the caller cancels it.
            for (int i = 0; i < 300 && ResultsStore.GetStatus(instanceId) != PolicyStatus.Running; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            System.Threading.Thread.Sleep(1000);
        }
    }
}
