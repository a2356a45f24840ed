// Stand-in for the agent's audit rule set cache (PolicyExecutor): the Windows audit rule sets that
// the server hands out, kept with their hash under the agent's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using GVCommon;

namespace PolicyExecutor
{
    public class WindowsAuditRule
    {
        public string Description { get; set; }
        public string ExcludeEvents { get; set; }
        public string IncludeEvents { get; set; }
        public string LogFile { get; set; }
        public string Source { get; set; }
        public string Level { get; set; }
    }

    public class WindowsAuditRuleSet
    {
        public Guid WindowsAuditRuleSetId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Hash { get; set; }
        public List<WindowsAuditRule> Rules { get; set; }
    }

    public sealed class WindowsAuditRuleSetManager
    {
        public static WindowsAuditRuleSetManager Instance { get; } = new WindowsAuditRuleSetManager();

        private WindowsAuditRuleSetManager()
        {
        }

        /// <summary>The file of a rule set: AuditRuleSets/&lt;id&gt;.xml under the agent's data folder.</summary>
        public static string PathForRuleSet(Guid ruleSetId)
        {
            return Path.Combine(GridVisionConfiguration.AppDataDirectory, "AuditRuleSets", ruleSetId + ".xml");
        }

        /// <summary>True when the stored copy of the rule set has the expected hash.</summary>
        public bool CheckWindowsAuditRuleSetHash(Guid ruleSetId, string expectedHash, out string localHash)
        {
            localHash = string.Empty;
            string file = PathForRuleSet(ruleSetId);
            if (!File.Exists(file))
            {
                return false;
            }
            using (Stream stream = File.OpenRead(file))
            {
                localHash = ((WindowsAuditRuleSet)new XmlSerializer(typeof(WindowsAuditRuleSet)).Deserialize(stream)).Hash;
            }
            return string.Equals(expectedHash, localHash, StringComparison.OrdinalIgnoreCase);
        }

        public void UpdateWindowsAuditRuleSet(WindowsAuditRuleSet ruleSet, string hash)
        {
            ruleSet.Hash = hash;
            string file = PathForRuleSet(ruleSet.WindowsAuditRuleSetId);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (Stream stream = File.Create(file))
            {
                new XmlSerializer(typeof(WindowsAuditRuleSet)).Serialize(stream, ruleSet);
            }
        }
    }
}
