/*
 * A module initializer creates a temporary server folder and data folder and publishes them
 * through environment variables before any test creates an agent. The helpers build AMP and
 * parameter XML, place policies on the server, initialize an agent and poll ResultsStore for
 * finished runs. Parallelization is off for the assembly, so tests sharing the scheduler,
 * ResultsStore and these folders never run together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using PolicyExecutionEngine;
using PolicyExecutor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bralalin.Tests
{
    /// <summary>
    /// One server folder and one data folder for the test run, named by the agent's settings.
    /// </summary>
    internal static class TestSetup
    {
        public static string ServerDir;
        public static string DataDir;

        [ModuleInitializer]
        internal static void Initialize()
        {
            // A new GUID gives each test run its own root under the temp folder.
            string root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            ServerDir = Path.Combine(root, "server");
            DataDir = Path.Combine(root, "data");
            // ServerPolicy writes AMPs into the policies subfolder, so it must exist.
            Directory.CreateDirectory(Path.Combine(ServerDir, "policies"));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("AGENT_SERVER_DIR", ServerDir);
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", DataDir);
        }

        /// <summary>
        /// An AMP of one script element with the given parameters as In arguments and a Result
        /// Out argument.
        /// </summary>
        public static string Amp(string script, string ampVersion = "5.0.0.0", params string[] parameters)
        {
            XNamespace workflow = "http://schemas.microsoft.com/netfx/2009/xaml/activities";
            XNamespace step = "clr-namespace:PolicyExecutor;assembly=Stubs";
            // Each parameter appears twice, as a top-level Parameter and as an In Argument of the
            // single step; the AMP ends with a XAML Activity holding one RunElements step.
            return new XElement("Amp", new XAttribute("Version", ampVersion), new XAttribute("Name", "Test policy"), new XAttribute("PolicyVersion", "1.0.0.0"),
                parameters.Select(p => new XElement("Parameter", new XAttribute("Name", p))),
                new XElement("Element", new XAttribute("DisplayName", "Step"), new XAttribute("TypeName", "Script"), new XAttribute("Script", script),
                    parameters.Select(p => new XElement("Argument", new XAttribute("Name", p), new XAttribute("Direction", "In"))),
                    new XElement("Argument", new XAttribute("Name", "Result"), new XAttribute("Direction", "Out"))),
                new XElement(workflow + "Activity", new XAttribute(XNamespace.Xmlns + "pe", step), new XElement(step + "RunElements"))).ToString();
        }

        public static string StartParameters(string name, string value)
        {
            // For example, ("Folder", "/tmp") gives an xml root with one Parameter whose
            // ParameterName is Folder and whose Value is /tmp.
            return new XElement("xml", new XElement("Parameters", new XElement("Parameter",
                new XAttribute("ParameterName", name), new XAttribute("Value", value)))).ToString();
        }

        /// <summary>Puts the AMP on the server under a new policy id.</summary>
        public static Guid ServerPolicy(string amp)
        {
            Guid id = Guid.NewGuid();
            File.WriteAllText(Path.Combine(ServerDir, "policies", id + ".xml"), amp);
            return id;
        }

        public static AgentImpl InitializedAgent()
        {
            AgentImpl agent = new AgentImpl();
            Assert.Equal(0, agent.Initialize(AmpReader.EncodeTo64("5|100|||"), DataDir));
            return agent;
        }

        /// <summary>Waits until the run under the id exists and is completed.</summary>
        public static Policy WaitForCompletion(string id)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(90))
            {
                try
                {
                    // GetStatus throws PolicyNotFoundException until the run is registered; the
                    // catch treats that as not finished yet.
                    if (ResultsStore.GetStatus(id) == PolicyStatus.Completed)
                    {
                        return ResultsStore.GetPolicy(id);
                    }
                }
                catch (PolicyNotFoundException)
                {
                }
                // Polls every 100 ms for up to 90 seconds, then gives up with a TimeoutException.
                Thread.Sleep(100);
            }
            throw new TimeoutException("The run " + id + " did not complete.");
        }

        public static string ExitCode(string taskOutput)
        {
            // Task output is XML whose root has an ExitCode child, and its text, such as "0", is
            // returned.
            return XDocument.Parse(taskOutput).Root.Element("ExitCode").Value;
        }
    }
}
