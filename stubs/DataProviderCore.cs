// Stand-in for the agent's data provider library (DataProvider.Core): the provider interface that
// the management server's client implements, its events, and this machine's details.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using CloudSAAS.Shared.Model;

namespace DataProvider.Core
{
    public enum DataProviderStatus
    {
        Active,
        Inactive
    }

    public interface IAgentDataProvider
    {
        DataProviderEventManager EventManager { get; set; }
        DataProviderStatus ProviderStatus { get; }
        HeartbeatResult2 Heartbeat(string schedulePolicyHash, string customObjectHash, HeartbeatInformation heartbeatInformation);
        PolicyScheduleCollection GetScheduledPolicies();
        void RegisterDevice(DeviceInformation deviceInformation, bool forceUpdate, bool fullUpdate);
        int GetPolicy(string policyId, ref string ampXml);
        void UpdatePolicyStatus(Guid policyInstanceId, Guid policyScheduleId, PolicyScheduleInstance_ExecutionStatus status, string message);
        List<WindowsAuditRuleSetHeader> ListWindowsAuditRuleSets();
        WindowsAuditRuleSet GetWindowsAuditRuleSet(Guid ruleSetId);
    }

    /// <summary>The events a data provider raises towards the agent.</summary>
    public class DataProviderEventManager
    {
        public event Action<PolicyScheduleCollection> SchedulePoliciesEvent;
        public event Action<AgentVersionInformation, bool> NewAgentAvailableEvent;

        public void CallSchedulePoliciesEvent(PolicyScheduleCollection schedules)
        {
            SchedulePoliciesEvent?.Invoke(schedules);
        }

        public void CallNewAgentAvailableEvent(AgentVersionInformation latestAgentVersion, bool forceInstallerUpdate)
        {
            NewAgentAvailableEvent?.Invoke(latestAgentVersion, forceInstallerUpdate);
        }
    }

    public static class SystemDetailsHelper
    {
        public static HeartbeatInformation GetHeartbeatInformation(bool allowBetaInstallers)
        {
            return new HeartbeatInformation
            {
                AgentVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                AllowBetaInstallers = allowBetaInstallers
            };
        }

        /// <summary>This machine's name, domain, memory, operating system and boot time.</summary>
        public static DeviceInformation GetDeviceInformation()
        {
            return new DeviceInformation
            {
                Name = Environment.MachineName,
                Domain = IPGlobalProperties.GetIPGlobalProperties().DomainName,
                TotalMemory = procField("/proc/meminfo", "MemTotal:") * 1024,
                OperatingSystem = new OperatingSystemInformation
                {
                    OSName = RuntimeInformation.OSDescription,
                    Manufacturer = Environment.OSVersion.Platform.ToString(),
                    Details = Environment.OSVersion.VersionString
                },
                SystemStartupTime = DateTimeOffset.FromUnixTimeSeconds(procField("/proc/stat", "btime ")).LocalDateTime
            };
        }

        private static long procField(string file, string field)
        {
            foreach (string line in File.ReadLines(file))
            {
                if (line.StartsWith(field))
                {
                    return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
                }
            }
            throw new InvalidDataException(field + " is not in " + file);
        }
    }
}
