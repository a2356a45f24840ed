// Stand-in for the management server's shared data model (CloudSAAS.Shared.Model): the schedules,
// heartbeat, device and audit rule set types that the server hands the agent, with only the
// members that the agent reads or sets.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CloudSAAS.Shared.Model
{
    public enum PolicyScheduleRecurrenceType
    {
        NONE,
        RECURRENCE_RUNIMMEDIATELY,
        RECURRENCE_ONDEMAND,
        RECURRENCE_EVERYXMINUTES,
        RECURRENCE_EVERYXHOURS,
        RECURRENCE_EVERYDAY,
        RECURRENCE_WEEKLY,
        RECURRENCE_MONTHLY
    }

    public enum PolicyScheduleCredentialType
    {
        NONE,
        CUSTOM
    }

    public enum PolicyScheduleLogLevel
    {
        Error,
        Info,
        Debug
    }

    public enum PolicyScheduleInstance_ExecutionStatus
    {
        Cancelled
    }

    public class PolicyScheduleRecurrenceMinute
    {
        public int EveryXMinutes { get; set; }
    }

    public class PolicyScheduleRecurrenceHourly
    {
        public int EveryXHours { get; set; }
    }

    public class PolicyScheduleRecurrenceDaily
    {
        public int EveryXDays { get; set; }
    }

    public class PolicyScheduleRecurrenceWeekly
    {
        public List<DayOfWeek> Days { get; set; }
    }

    public class PolicyScheduleRecurrenceMonthly
    {
        public int OnDayValue { get; set; }
    }

    public class PolicyScheduleRecurrenceYearly
    {
    }

    public class PolicyScheduleParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class PolicySchedule
    {
        public Guid PolicyScheduleId { get; set; }
        public Guid PolicyId { get; set; }
        public string PolicyName { get; set; }
        public string PolicyDescription { get; set; }
        public string PolicyHash { get; set; }
        public string ScheduleName { get; set; }
        public PolicyScheduleRecurrenceType ScheduleRecurrenceType { get; set; }
        public PolicyScheduleRecurrenceMinute MinuteRecurrence { get; set; }
        public PolicyScheduleRecurrenceHourly HourlyRecurrence { get; set; }
        public PolicyScheduleRecurrenceDaily DailyRecurrence { get; set; }
        public PolicyScheduleRecurrenceWeekly WeeklyRecurrence { get; set; }
        public PolicyScheduleRecurrenceMonthly MonthlyRecurrence { get; set; }
        public PolicyScheduleRecurrenceYearly YearlyRecurrence { get; set; }
        public DateTime StartDateLocal { get; set; }
        public DateTime? EndDateLocal { get; set; }
        public DateTime LastModified { get; set; }
        public PolicyScheduleCredentialType CredentialType { get; set; }
        public byte[] CustomCredentialData { get; set; }
        public PolicyScheduleLogLevel LogLevel { get; set; }
        public bool RunOnFirstCheckinForNewDevices { get; set; }
        public List<PolicyScheduleParameter> Parameters { get; set; }
    }

    /// <summary>The schedules of a device, with the hash the server gives the whole list.</summary>
    [XmlRoot("PolicyScheduleCollection")]
    public class PolicyScheduleCollection : List<PolicySchedule>
    {
        [XmlIgnore]
        public string SchedulePolicyHash { get; set; }
    }

    public class HeartbeatInformation
    {
        public string AgentVersion { get; set; }
        public bool AllowBetaInstallers { get; set; }
    }

    public class AgentVersionInformation
    {
        public Version Version { get; set; }
        public string DownloadURI { get; set; }
    }

    public class HeartbeatResult2
    {
        public string SchedulePolicyHash { get; set; }
        public AgentVersionInformation LatestAgentVersion { get; set; }
        public bool ForceInstallerUpdate { get; set; }
    }

    public class OperatingSystemInformation
    {
        public string OSName { get; set; }
        public string Manufacturer { get; set; }
        public string Details { get; set; }
    }

    public class DeviceInformation
    {
        public string Name { get; set; }
        public string Domain { get; set; }
        public long TotalMemory { get; set; }
        public OperatingSystemInformation OperatingSystem { get; set; }
        public DateTime SystemStartupTime { get; set; }
    }

    public class WindowsAuditRuleSetHeader
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
    }

    public class WindowsAuditRuleSet
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Hash { get; set; }
        public List<WindowsAuditRule> Rules { get; set; }
    }

    public class WindowsAuditRule
    {
        public string Description { get; set; }
        public string ExcludeEvents { get; set; }
        public string IncludeEvents { get; set; }
        public string LogFile { get; set; }
        public string Source { get; set; }
        public string Level { get; set; }
    }
}
