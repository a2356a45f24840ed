/*
 * Wraps a PolicySchedule so the scheduler can read and change it through one set of properties. It
 * adds LastRun, NextRun and Time, which live on the wrapper and not in the wrapped object. Every
 * other setter writes straight into the wrapped PolicySchedule, so a change made through a
 * Schedule, such as clearing the run-on-first-checkin flag, is seen by anything holding that same
 * PolicySchedule. Clone builds a fresh PolicySchedule from the fields, and ScheduleCollection is a
 * plain list holder shaped for XML serialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

using CloudSAAS.Shared.Model;

namespace Bralalin
{
    public class Schedule : ICloneable
    {
        /// <summary>
        /// Set by the default constructor; the other constructor stores whatever it is given, and
        /// every wrapped property dereferences it, so a null argument makes each of them throw
        /// NullReferenceException.
        /// </summary>
        private PolicySchedule m_ps;
        public Schedule() {
            if (m_ps == null)
            {
                m_ps = new PolicySchedule();
            }
        }
        public Schedule(PolicySchedule ps)
        {
            m_ps = ps;
        }
        private DateTime m_time;
        public DateTime LastModified
        {
            get { return m_ps.LastModified; }
            set { m_ps.LastModified = value; }
        }

        public System.Guid PolicyId 
        { 
            get { return m_ps.PolicyId; }
            set { m_ps.PolicyId = value; }
        }
        public string PolicyName
        {
            get { return m_ps.PolicyName; }
            set { m_ps.PolicyName = value; }
        }
        public string PolicyDescription
        {
            get { return m_ps.PolicyDescription; }
            set { m_ps.PolicyDescription = value; }
        }
        public DateTime Time
        {
            get { return m_time; }
            set { m_time = value; }
        }

        public System.Guid PolicyScheduleId {
            get { return m_ps.PolicyScheduleId; } 
            set { m_ps.PolicyScheduleId = value; }
        }

        public bool RunImmediatleyOnFirstCheckin
        {
            get { return m_ps.RunOnFirstCheckinForNewDevices; } 
            set { m_ps.RunOnFirstCheckinForNewDevices = value; }
        }

        public PolicyScheduleRecurrenceType ScheduleRecurrenceType { 
            get { return m_ps.ScheduleRecurrenceType;} 
            set { m_ps.ScheduleRecurrenceType = value;} 
        }

        public PolicyScheduleRecurrenceMinute MinuteRecurrence
        {
            get { return m_ps.MinuteRecurrence; } 
            set { m_ps.MinuteRecurrence = value; } 
        }
        public PolicyScheduleRecurrenceHourly HourlyRecurrence
        {
            get { return m_ps.HourlyRecurrence; } 
            set { m_ps.HourlyRecurrence = value; } 
        }
        public PolicyScheduleRecurrenceWeekly WeeklyRecurrence {
            get { return m_ps.WeeklyRecurrence; }
            set { m_ps.WeeklyRecurrence = value; }
        }
        public PolicyScheduleRecurrenceYearly YearlyRecurrence {
            get { return m_ps.YearlyRecurrence; }
            set { m_ps.YearlyRecurrence = value; }
        }
        public PolicyScheduleRecurrenceMonthly MonthlyRecurrence { 
            get { return m_ps.MonthlyRecurrence;} 
            set {m_ps.MonthlyRecurrence  = value;} 
        }
        public PolicyScheduleRecurrenceDaily DailyRecurrence {
            get { return m_ps.DailyRecurrence; } 
            set { m_ps.DailyRecurrence = value; } 
        }
        public DateTime StartDate { 
            get { return m_ps.StartDateLocal; } 
            set { m_ps.StartDateLocal = value; } 
        }
        public DateTime EndDate { 
            // A missing EndDateLocal reads back as NullXml; the setter always stores a value, so
            // assigning NullXml stores that date rather than null, and it still reads as no end.
            get { return (m_ps.EndDateLocal != null ? m_ps.EndDateLocal.Value : PolicyScheduler.NullXml); } 
            set { m_ps.EndDateLocal = value; } 
        }
        /// <summary>
        /// Not in the wrapped object and not copied by Clone, so a clone starts at
        /// default(DateTime), which equals NullXml and reads as never run.
        /// </summary>
        public DateTime LastRun { get; set; }
        public DateTime NextRun { get; set; }

        public PolicyScheduleCredentialType CredentialType { 
            get { return m_ps.CredentialType; } 
            set { m_ps.CredentialType = value; } 
        }
        public byte[] CustomCredentialData
        {
            get { return m_ps.CustomCredentialData; } 
            set { m_ps.CustomCredentialData = value; } 
        }

        public PolicyScheduleLogLevel LogLevel { 
            get { return m_ps.LogLevel;} 
            set { m_ps.LogLevel = value; } 
        }
        public string ScheduleName { 
            get { return m_ps.ScheduleName; } 
            set { m_ps.ScheduleName = value; } 
        }
        
        /// <summary>
        /// Kept out of XML serialization; the parameters travel through ParameterHelper as an XML
        /// string instead.
        /// </summary>
        [XmlIgnore]
        public List<PolicyScheduleParameter> Parameters { 
            // Returns a new list on every read, empty when the wrapped list is null, so adding to
            // the result changes nothing; assign the property to change the parameters.
            get {
                if (m_ps.Parameters != null)
                {
                    return new List<PolicyScheduleParameter>(m_ps.Parameters);
                }
                return new List<PolicyScheduleParameter>();
            } 
            set { m_ps.Parameters = value; } 
        }

        public string ParameterHelper
        {
            get
            {
                StringWriter sw = new StringWriter();

                XmlSerializer xs = new XmlSerializer(this.Parameters.GetType());
                xs.Serialize(sw, Parameters);

                return sw.ToString();
            }
            set
            {
                // A null or empty string resets the parameters to an empty list instead of being
                // deserialized.
                if (string.IsNullOrEmpty(value))
                {
                    Parameters = new List<PolicyScheduleParameter>();
                    return;
                }
                StringReader sr = new StringReader(value);
                XmlSerializer xs = new XmlSerializer(this.Parameters.GetType());
                // If the result is not a List, the as cast stores null, which the getter then
                // reports as an empty list.
                Parameters = xs.Deserialize(sr) as List<PolicyScheduleParameter>;
            }
        }

        #region ICloneable Members

        /// <summary>
        /// The copy gets its own PolicySchedule and its own Parameters list holding the same
        /// parameter objects; the other fields, including the recurrence blocks and credential
        /// bytes, are assigned as they are, and PolicyHash is copied although Schedule has no
        /// property for it.
        /// </summary>
        public object Clone()
        {
            PolicySchedule tmp = new PolicySchedule();
            tmp.CredentialType = m_ps.CredentialType;
            tmp.CustomCredentialData = m_ps.CustomCredentialData;
            tmp.DailyRecurrence = m_ps.DailyRecurrence;
            tmp.EndDateLocal = m_ps.EndDateLocal;
            tmp.HourlyRecurrence = m_ps.HourlyRecurrence;
            tmp.LastModified = m_ps.LastModified;
            tmp.LogLevel = m_ps.LogLevel;
            tmp.MinuteRecurrence = m_ps.MinuteRecurrence;
            tmp.MonthlyRecurrence = m_ps.MonthlyRecurrence;
            tmp.PolicyHash = m_ps.PolicyHash;
            tmp.PolicyId = m_ps.PolicyId;
            tmp.PolicyName = m_ps.PolicyName;
            tmp.PolicyDescription = m_ps.PolicyDescription;
            tmp.PolicyScheduleId = m_ps.PolicyScheduleId;
            tmp.RunOnFirstCheckinForNewDevices = m_ps.RunOnFirstCheckinForNewDevices;
            tmp.ScheduleName = m_ps.ScheduleName;
            tmp.ScheduleRecurrenceType = m_ps.ScheduleRecurrenceType;
            tmp.StartDateLocal = m_ps.StartDateLocal;
            tmp.WeeklyRecurrence = m_ps.WeeklyRecurrence;
            tmp.YearlyRecurrence = m_ps.YearlyRecurrence;
            tmp.Parameters = new List<PolicyScheduleParameter>();
            if (m_ps.Parameters != null)
            {
                foreach (var param in m_ps.Parameters)
                {
                    tmp.Parameters.Add(param);
                }
            }

            return new Schedule(tmp);
        }
        #endregion
    }

    #region Utility Classes
    /// <summary>
    /// XmlRoot together with the public Add and the enumerator lets XmlSerializer write and read
    /// the collection as an ArrayOfSchedule element of Schedule items.
    /// </summary>
    [XmlRoot("ArrayOfSchedule")]
    public class ScheduleCollection : IEnumerable<Schedule>
    {
        private List<Schedule> scheduleList;

        public ScheduleCollection()
        {
            scheduleList = new List<Schedule>();
        }
        public string ScheduleHash { get; set; }
        public IEnumerator<Schedule> GetEnumerator()
        {
            return scheduleList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return scheduleList.GetEnumerator();
        }

        public void Add(Schedule item)
        {
            this.scheduleList.Add(item);
        }
    }
    #endregion
    
}
