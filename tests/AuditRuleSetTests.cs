/*
 * Checks that the agent's audit rule set caching downloads each rule set offered in the test
 * server's auditrulesets folder once, and again only after that rule set's server file changes.
 * One server rule set is copied from a sample folder and another is written by the test.
 * cacheRuleSets captures what one caching run prints to the console, so an empty capture means
 * nothing was downloaded. stored reads the agent's cached copy back from the path PathForRuleSet
 * gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using PolicyExecutionEngine.DataProvider;
using PolicyExecutor;
using Xunit;
using Model = CloudSAAS.Shared.Model;

namespace Bralalin.Tests
{
    public class AuditRuleSetTests
    {
        private static readonly string FOLDER = Path.Combine(TestSetup.ServerDir, "auditrulesets");
        /// <summary>
        /// Climbs four folders up from the test binaries to reach stubs/server/auditrulesets;
        /// Single at the use site throws unless exactly one xml file is there.
        /// </summary>
        private static readonly string SAMPLES = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "server", "auditrulesets");

        /// <summary>
        /// Writes the server's copy of a rule set as &lt;id&gt;.xml with one rule whose Source is
        /// the given text, so a second call with another source changes the file's content.
        /// </summary>
        private static void writeServerRuleSet(Guid id, string source)
        {
            Model.WindowsAuditRuleSet ruleSet = new Model.WindowsAuditRuleSet
            {
                Name = "Application errors",
                Rules = new List<Model.WindowsAuditRule> { new Model.WindowsAuditRule { LogFile = "Application", Source = source, IncludeEvents = "1000" } }
            };
            using (Stream stream = File.Create(Path.Combine(FOLDER, id + ".xml")))
            {
                // Serialized as the server model type, whose id property is Id, not the agent
                // type's WindowsAuditRuleSetId.
                new XmlSerializer(typeof(Model.WindowsAuditRuleSet)).Serialize(stream, ruleSet);
            }
        }

        private static string cacheRuleSets()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                TestSetup.InitializedAgent().TestWindowsAuditRuleSetCaching();
            }
            finally
            {
                // Restored in finally so that a failing caching run cannot leave later code
                // writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static WindowsAuditRuleSet stored(Guid id)
        {
            using (Stream stream = File.OpenRead(WindowsAuditRuleSetManager.PathForRuleSet(id)))
            {
                return (WindowsAuditRuleSet)new XmlSerializer(typeof(WindowsAuditRuleSet)).Deserialize(stream);
            }
        }

        [Fact]
        public void RuleSetsAreDownloadedOnceAndAgainOnlyWhenTheirFileChanges()
        {
            Directory.CreateDirectory(FOLDER);
            string sample = Directory.GetFiles(SAMPLES, "*.xml").Single();
            File.Copy(sample, Path.Combine(FOLDER, Path.GetFileName(sample)), true);
            // The sample file's name, without .xml, is the rule set's id.
            Guid sampleId = Guid.Parse(Path.GetFileNameWithoutExtension(sample));
            Guid changing = Guid.NewGuid();
            writeServerRuleSet(changing, "Application Error");

            string first = cacheRuleSets();

            // "Logon failures" comes from the sample file and "Application errors" from
            // writeServerRuleSet.
            Assert.Contains("Downloading ruleset: Logon failures", first);
            Assert.Contains("Downloading ruleset: Application errors", first);
            Assert.Equal(2, stored(sampleId).Rules.Count);
            // The cached copy must carry the hash that the data provider lists for that rule set.
            Assert.Equal(DataProviderFactory.GetDataProvider().ListWindowsAuditRuleSets().Single(h => h.Id == changing).Hash, stored(changing).Hash);
            // A second run over unchanged server files must print nothing, that is, download
            // nothing.
            Assert.Equal("", cacheRuleSets());

            writeServerRuleSet(changing, "Application Hang");
            // Only the rewritten rule set is downloaded again, giving exactly one line.
            Assert.Equal("Downloading ruleset: Application errors" + Environment.NewLine, cacheRuleSets());
            Assert.Equal("Application Hang", stored(changing).Rules.Single().Source);
        }
    }
}
