// Stand-in for the management server, which commands the managed machines and is not rebuilt here,
// and for the factory that hands the agent its client. The server is a folder, named by the
// setting AGENT_SERVER_DIR:
//   policies/<policy id>.xml       the AMP of each policy
//   schedules.xml                  the device's schedules (a serialized PolicyScheduleCollection)
//   agentversion.txt               optional: the agent version offered, its download address and,
//                                  on a third line, true to force the installer
//   auditrulesets/<rule set id>.xml the audit rule sets (serialized WindowsAuditRuleSet)
// Hashes are the SHA-256 of the files. What the agent reports is written into the folder:
// device.xml (the registered device) and policystatus.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using CloudSAAS.Shared.Model;
using DataProvider.Core;

namespace PolicyExecutionEngine.DataProvider
{
    public static class DataProviderFactory
    {
        private static readonly IAgentDataProvider provider = new FolderDataProvider();

        /// <summary>The one provider of the process.</summary>
        public static IAgentDataProvider GetDataProvider()
        {
            return provider;
        }
    }

    public class FolderDataProvider : IAgentDataProvider
    {
        /// <summary>The server's answer for a policy it does not hold.</summary>
        public const int PolicyNotFound = 404;

        public DataProviderEventManager EventManager { get; set; }

        public DataProviderStatus ProviderStatus
        {
            get { return Directory.Exists(Folder) ? DataProviderStatus.Active : DataProviderStatus.Inactive; }
        }

        private static string Folder
        {
            get { return Environment.GetEnvironmentVariable("AGENT_SERVER_DIR") ?? string.Empty; }
        }

        private static string InFolder(params string[] parts)
        {
            return Path.Combine(Folder, Path.Combine(parts));
        }

        private static string HashOf(string file)
        {
            return File.Exists(file) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) : string.Empty;
        }

        private static T Read<T>(string file)
        {
            using (Stream stream = File.OpenRead(file))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public HeartbeatResult2 Heartbeat(string schedulePolicyHash, string customObjectHash, HeartbeatInformation heartbeatInformation)
        {
            var result = new HeartbeatResult2 { SchedulePolicyHash = HashOf(InFolder("schedules.xml")) };
            string offerFile = InFolder("agentversion.txt");
            if (File.Exists(offerFile))
            {
                string[] offer = File.ReadAllLines(offerFile);
                Version offered = Version.Parse(offer[0]);
                if (offered > Version.Parse(heartbeatInformation.AgentVersion))
                {
                    result.LatestAgentVersion = new AgentVersionInformation { Version = offered, DownloadURI = offer[1] };
                    result.ForceInstallerUpdate = offer.Length > 2 && bool.Parse(offer[2]);
                }
            }
            return result;
        }

        public PolicyScheduleCollection GetScheduledPolicies()
        {
            string file = InFolder("schedules.xml");
            PolicyScheduleCollection schedules = Read<PolicyScheduleCollection>(file);
            schedules.SchedulePolicyHash = HashOf(file);
            foreach (PolicySchedule schedule in schedules)
            {
                schedule.PolicyHash = HashOf(InFolder("policies", schedule.PolicyId + ".xml"));
            }
            return schedules;
        }

        public void RegisterDevice(DeviceInformation deviceInformation, bool forceUpdate, bool fullUpdate)
        {
            using (Stream stream = File.Create(InFolder("device.xml")))
            {
                new XmlSerializer(typeof(DeviceInformation)).Serialize(stream, deviceInformation);
            }
        }

        public int GetPolicy(string policyId, ref string ampXml)
        {
            string file = InFolder("policies", policyId + ".xml");
            if (!File.Exists(file))
            {
                return PolicyNotFound;
            }
            ampXml = File.ReadAllText(file);
            return 0;
        }

        public void UpdatePolicyStatus(Guid policyInstanceId, Guid policyScheduleId, PolicyScheduleInstance_ExecutionStatus status, string message)
        {
            File.AppendAllText(InFolder("policystatus.log"), string.Format("{0} {1} {2} {3}{4}", policyInstanceId, policyScheduleId, status, message, Environment.NewLine));
        }

        public List<WindowsAuditRuleSetHeader> ListWindowsAuditRuleSets()
        {
            string folder = InFolder("auditrulesets");
            if (!Directory.Exists(folder))
            {
                return new List<WindowsAuditRuleSetHeader>();
            }
            return Directory.GetFiles(folder, "*.xml").Select(file => new WindowsAuditRuleSetHeader
            {
                Id = Guid.Parse(Path.GetFileNameWithoutExtension(file)),
                Name = Read<WindowsAuditRuleSet>(file).Name,
                Hash = HashOf(file)
            }).ToList();
        }

        public WindowsAuditRuleSet GetWindowsAuditRuleSet(Guid ruleSetId)
        {
            string file = InFolder("auditrulesets", ruleSetId + ".xml");
            WindowsAuditRuleSet ruleSet = Read<WindowsAuditRuleSet>(file);
            ruleSet.Id = ruleSetId;
            ruleSet.Hash = HashOf(file);
            return ruleSet;
        }
    }
}
