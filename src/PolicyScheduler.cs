/*
 * Turns the current list of policy schedules into Quartz jobs in the "policy" group and keeps that
 * group in step with the list. SetScheduled stores the list in shared static state.
 * ProcessSchedules then adds an extra one-time copy for each run-on-first-checkin entry and
 * deletes jobs whose key matches no schedule. For each remaining schedule that is new or changed,
 * not past its end date and not a spent one-time run, it builds a JobDataMap and passes it to the
 * JobManager method for that recurrence type. Job identity throughout is the string from
 * BuildJobKey, so the delete step and the existence check agree only while that key format stays
 * the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

using log4net;

using CloudSAAS.Shared.Model;

namespace Bralalin
{
    public class PolicyScheduler
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared across calls: SetScheduled replaces it and ProcessSchedules overwrites it with
        /// the flattened list, so a second ProcessSchedules without a new SetScheduled works on the
        /// already flattened entries.
        /// </summary>
        private static List<Schedule> s_polSchedules = new List<Schedule>();
        /// <summary>
        /// Equal to default(DateTime) and used as the "never" marker, so a LastRun or EndDate with
        /// this value means not yet run or no end date.
        /// </summary>
        public static readonly DateTime NullXml = new DateTime(1, 1, 1, 0, 0, 0);

        private const int SCHEDULE_INTERVAL = 30;

        /// <summary>
        /// Stores the reference as given, without copying; ProcessSchedules later swaps in a new
        /// flattened list that holds the same Schedule objects.
        /// </summary>
        public static void SetScheduled(List<Schedule> newSchedules)
        {
            s_polSchedules = newSchedules;
        }

        public static void ProcessSchedules()
        {
            log.Info("processSchedules");
            // Without a scheduler nothing can be read or deleted, so the call returns before
            // flattening and the stored list stays untouched.
            if (JobManager.JobScheduler == null)
            {
                log.Info("JobManager.JobScheduler is null.");
                return;
            }

            if (s_polSchedules == null)
            {
                log.Info("No schedules");
                return;
            }

            // Flatten out the schedules
            // Handle the "Run immediately" checkbox
            s_polSchedules = FlattenSchedules(s_polSchedules);

            // Start by remvoing any job that isn't present be removing any job not represented in the s_polSchedule array.
            DumpOldSchedules();

            // Now either update existing schedules or create new job/triggers
            log.Debug("Read incoming schedules :");
            log.DebugFormat("Incoming Schedule count: {0}", s_polSchedules.Count);
            log.DebugFormat("Current Time Local {0}", DateTime.Now.ToString());
            foreach (Schedule schedule in s_polSchedules)
            {
                // Each schedule has its own try, so an exception from one entry is logged and only
                // that entry is skipped while the rest still get scheduled.
                try
                {
                    log.DebugFormat("Policy Schedule : {3}, policyScheduleId: {0} policyid {1} processSchedules schedule time: {2}", schedule.PolicyScheduleId, schedule.PolicyId.ToString(), schedule.StartDate.ToString(), schedule.ScheduleName);

                    // Skips one-time schedules that already ran, schedules whose end date has
                    // passed, and jobs already booked whose LastModified is not newer.
                    if (!ScheduleRequiresProcessing(schedule)) { continue; }

                    // Built before the switch, so ON-DEMAND schedules that pass the check still
                    // get a map even though nothing is created for them.
                    JobDataMap jobDataMap = BuildDataMap(schedule);

                    // Create a new job w/ trigger based on the recurrence type
                    switch (schedule.ScheduleRecurrenceType)
                    {
                        case PolicyScheduleRecurrenceType.NONE:
                        case PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY:
                            {
                                log.DebugFormat("Recurrence type NONE: policyid {0} ", schedule.PolicyId.ToString());

                                // The last argument is true only for NONE and false for
                                // RUNIMMEDIATELY; LastRun is passed through as read from the
                                // schedule.
                                JobManager.CreateOneTimePolicyJob(schedule, jobDataMap, schedule.LastRun, (schedule.ScheduleRecurrenceType == PolicyScheduleRecurrenceType.NONE));
                                break;
                            }
                        // No job or trigger is created here, but an existing job under this
                        // schedule's key is still kept by DumpOldSchedules because the key
                        // matches.
                        case PolicyScheduleRecurrenceType.RECURRENCE_ONDEMAND:
                            {
                                log.DebugFormat("Recurrence type ON-DEMAND: policyid {0} ", schedule.PolicyId.ToString());
                                break;
                            }
                        case PolicyScheduleRecurrenceType.RECURRENCE_EVERYXMINUTES:
                            {
                                log.DebugFormat("Recurrence type {0}", PolicyScheduleRecurrenceType.RECURRENCE_EVERYXMINUTES.ToString());
                                log.DebugFormat("Scheduling Minute Job {0}", schedule.BuildTriggerKey());

                                JobManager.CreateMinutePolicyJob(jobDataMap, schedule);
                                break;
                            }
                        case PolicyScheduleRecurrenceType.RECURRENCE_EVERYXHOURS:
                            {
                                log.DebugFormat("Recurrence type {0}", PolicyScheduleRecurrenceType.RECURRENCE_EVERYXHOURS.ToString());
                                log.DebugFormat("Scheduling Hourly Job {0}", schedule.BuildTriggerKey());

                                JobManager.CreateHourlyPolicyJob(jobDataMap, schedule);
                                break;
                            }
                        case PolicyScheduleRecurrenceType.RECURRENCE_EVERYDAY:
                            {
                                log.DebugFormat("Recurrence type {0}", PolicyScheduleRecurrenceType.RECURRENCE_EVERYDAY.ToString());
                                log.DebugFormat("Scheduling Daily Job {0}", schedule.BuildTriggerKey());

                                JobManager.CreateDailyPolicyJob(jobDataMap, schedule);
                                break;
                            }
                        case PolicyScheduleRecurrenceType.RECURRENCE_WEEKLY:
                            {
                                log.DebugFormat("Recurrence type {0}", PolicyScheduleRecurrenceType.RECURRENCE_WEEKLY.ToString());
                                log.DebugFormat("Scheduling Weekly Job {0}", schedule.BuildTriggerKey());
                                JobManager.CreateWeeklyPolicyJob(jobDataMap, schedule);
                                break;
                            }
                        case PolicyScheduleRecurrenceType.RECURRENCE_MONTHLY:
                            {
                                log.DebugFormat("Recurrence type {0}", PolicyScheduleRecurrenceType.RECURRENCE_MONTHLY.ToString());
                                log.DebugFormat("OnDayValue [{0}]", schedule.MonthlyRecurrence.OnDayValue);
                                log.DebugFormat("Scheduling Monthly Job {0}", schedule.BuildTriggerKey());

                                JobManager.CreateMonthlyPolicyJob(jobDataMap, schedule);
                                break;
                            }
                    }

                } // end try
                catch (Exception e)
                {
                    log.ErrorFormat("Error processing policy {0}", e.ToString());
                    continue;
                }             
            } // end foreach
        }

        /// <summary>
        /// We want to run this schedule immediatly when the machine is first added - or see its "Run immediatley checkbox"
        /// This method creates schedules to a flattened list which will be what is used to actually generate the schedule
        /// </summary>
        /// <param name="schedules"></param>
        
        private static List<Schedule> FlattenSchedules(List<Schedule> schedules)
        {
            // Order is kept, with each copy placed just before its source. Example: a daily
            // schedule with the flag set and LastRun at NullXml yields two entries, a NONE copy
            // named "(Run Immediatley) - Daily" whose job key ends in True, then the daily
            // original whose key ends in False, so each gets its own Quartz job.
            List<Schedule> flatSchedules = new List<Schedule>();
            foreach(Schedule schedule in schedules)
            {
                if(schedule.RunImmediatleyOnFirstCheckin)
                {
                    // A copy is made only while the schedule has never run, so on later passes no
                    // copy is listed and DumpOldSchedules deletes a job left under the copy's key,
                    // unless the original is itself NONE or RUNIMMEDIATELY and shares that key.
                    if (schedule.LastRun.CompareTo(NullXml) == 0)
                    {
                        // Cloned so the copy has its own PolicySchedule; both flags are cleared so
                        // a later pass makes no further copy and the original keeps its own
                        // trigger key, while the copy's NONE type gives it the run-once trigger key.
                        Schedule copy = (Schedule)schedule.Clone();
                        schedule.RunImmediatleyOnFirstCheckin = false;
                        copy.RunImmediatleyOnFirstCheckin = false;
                        copy.ScheduleRecurrenceType = PolicyScheduleRecurrenceType.NONE;
                        copy.ScheduleName = "(Run Immediatley) - " + copy.ScheduleName;
                        flatSchedules.Add(copy);
                    }
                }
                // Every input schedule is kept, including flagged ones that have already run.
                flatSchedules.Add(schedule);
            }
            return flatSchedules;
        }

        /// <summary>
        /// Packs the schedule into named entries for the job. ScheduleRequiresProcessing later
        /// reads "runonce" and "lastModifiedTime" back from a stored job, so those key names and
        /// the DateTime type of lastModifiedTime must stay as they are.
        /// </summary>
        private static JobDataMap BuildDataMap(Schedule polSched)
        {
            try
            {
                log.DebugFormat("BuildDataMap policySchedule : {0} policy id : {1}", polSched.PolicyScheduleId, polSched.PolicyId);
                
                JobDataMap jdm = new JobDataMap();
                jdm.Put("policyId", polSched.PolicyId.ToString());
                jdm.Put("scheduleId", polSched.PolicyScheduleId.ToString());
                // Stored as a DateTime rather than a string because ScheduleRequiresProcessing
                // casts it straight back to DateTime.
                jdm.Put("lastModifiedTime", polSched.LastModified);
                jdm.Put("schedulename", polSched.ScheduleName);
                jdm.Put("lastrun", polSched.LastRun.ToString());
                
                if ((polSched.ScheduleRecurrenceType == PolicyScheduleRecurrenceType.NONE) || 
                     polSched.ScheduleRecurrenceType == PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY    )
                {
                    // Only the presence of this key matters to ScheduleRequiresProcessing, which
                    // never reschedules a stored job that carries it.
                    jdm.Put("runonce", true);
                    
                }

                log.Debug("Adding interval");
                // INTERVAL is set for every recurrence type but comes only from the hourly
                // setting: EveryXHours 4 gives "4", while a null hourly block, 0 or a negative
                // value gives "1".
                if (polSched.HourlyRecurrence != null && polSched.HourlyRecurrence.EveryXHours > 0)
                {
                    jdm.Put("INTERVAL", polSched.HourlyRecurrence.EveryXHours.ToString());
                }
                else
                {
                    jdm.Put("INTERVAL", "1");
                }

                log.Debug("Checking credentials");
                // In the CUSTOM branch the map gets no username, password or domain entries; the
                // bytes are decoded as UTF-16 only to log their byte and character counts.
                if (PolicyScheduleCredentialType.CUSTOM == polSched.CredentialType)
                {
                    log.Debug("Custom credentials:");
                    byte[] creds = polSched.CustomCredentialData;
                    if (creds != null)
                    {

                        string decoded = System.Text.Encoding.Unicode.GetString(creds);
                        log.DebugFormat("Custom credentials getstring: {0}", creds.Length);
                        log.DebugFormat("Custom credentials getstring length: {0}", decoded.Length);
                    }
                    else
                    {
                        log.Error("Custom credentials set but credentials are NULL!");
                    }
                }
                else
                {
                    jdm.Put("username", "");
                    jdm.Put("password", "");
                    jdm.Put("domain", "");
                }

                // Log level
                log.Debug("Setting log level");
                jdm.Put("logLevel", Convert.ToInt32(polSched.LogLevel));
                
                // Add the schedule parameters to the job map
                log.Debug("Processing Parameters...");
                if (polSched.Parameters != null && polSched.Parameters.Count > 0)
                {
                    log.DebugFormat("Parameters count : {0}", polSched.Parameters.Count);
                    string parameters = null;
                    if (polSched.Parameters.Count > 0)
                    {
                        // There are parameters lets add them to the execution as well
                        XElement rootNode = new XElement("Parameters");
                        foreach (var param in polSched.Parameters)
                        {
                            rootNode.Add(new XElement("Parameter",
                                new XAttribute("ParameterName", param.Name),
                                new XAttribute("Value", param.Value)
                            ));
                        }
                       
                        // With one parameter named A valued x this yields an xml element holding a
                        // Parameters element that holds Parameter ParameterName="A" Value="x". A
                        // null Name or Value makes XAttribute throw, which the catch logs and
                        // rethrows, so ProcessSchedules skips that schedule.
                        XElement xml = new XElement("xml", rootNode);

                        parameters = xml.ToString();
                        log.DebugFormat("Parameters found: {0} for policyid {1} ", parameters, polSched.PolicyId.ToString());
                        jdm.Put("parameters", parameters);
                    }
                }
                else
                {
                    log.Debug("Parameters are null");
                }

                return jdm;
            }
            catch (Exception e)
            {
                log.Error("buildDataMap", e);
                throw e;
            }
        }

        /// <summary>
        /// Checks in order: a one-time type that already ran, an end date at or before now, and,
        /// when a job with this key exists in the "policy" group, whether that job is run-once or
        /// its stored lastModifiedTime is not older than the schedule's. Any exception counts as
        /// no. Example: a stored stamp of 10:00 and a schedule modified at 10:05 compare to 1, so
        /// it returns true; equal stamps compare to 0 and return false.
        /// </summary>
        private static bool ScheduleRequiresProcessing(Schedule schedule)
        {
            try
            {
                string jobKey = schedule.BuildJobKey();
                JobKey key = new JobKey(jobKey, "policy");

                // Run Once/immediately and NOT RUN again we're done
                if (schedule.ScheduleRecurrenceType == PolicyScheduleRecurrenceType.NONE ||
                    schedule.ScheduleRecurrenceType == PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY)
                {

                    if (schedule.LastRun.CompareTo(NullXml) != 0)
                    {
                        log.InfoFormat("One time policy {0} will not run again because it already ran at {1}",
                            schedule.ScheduleName, schedule.LastRun);
                        return false;
                    }
                }

                // Schedules whose end date has passed are not processed
                if (schedule.EndDate.CompareTo(NullXml) != 0 && schedule.EndDate <= DateTime.Now)
                {
                        log.DebugFormat("Job {0} this schedule has ended, WILL NOT PROCESS - end date {1}", jobKey, schedule.EndDate);
                        return false;
                }

                // If we know about this job it means its already been scheduled so we need to check to see if it has changed since then
                if (JobManager.JobScheduler.CheckExists(key).Result)
                {
                    // This job already exists we need to determine if this schedule entry has been updated since it was last scheduled
                    IJobDetail j = JobManager.JobScheduler.GetJobDetail(key).Result;
                    string jobid = (string)j.JobDataMap.Get("policyId");

                    // A one time job that is already scheduled needs no update
                    if (j.JobDataMap.ContainsKey("runonce"))
                    {
                        return false;
                    }

                    // This is the key method for updateing existing
                    DateTime jobLastModifiedTime = (DateTime)j.JobDataMap.Get("lastModifiedTime");
                    if (DateTime.Compare(schedule.LastModified, jobLastModifiedTime) <= 0)
                    {
                        return false;
                    }
                }

                
            }
            catch (Exception e)
            {
                log.Error("ScheduleRequiresProcessing:", e);
                return false;
            }

            // Reached for a schedule with no existing job, or a recurring one whose LastModified
            // is newer than the stored copy.
            return true;
        }

        /// <summary>
        /// Dumps the current scheduled jobs that don't have a parallel schedule in the policy schedule array
        /// because they've been unassigned
        /// </summary>
        private static void DumpOldSchedules()
        {
            // Must run after FlattenSchedules so run-once copies count as present. A job is kept
            // only when some schedule's BuildJobKey equals its name, so a schedule that switches
            // between a one-time and a recurring type loses its old job here, because the True or
            // False ending of its key changes.
            try
            {
                log.Info("Current Schedules : ");
                foreach (JobKey jKey in JobManager.JobScheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("policy")).Result)
                {
                    log.InfoFormat("\tFound Job : {0}", jKey.Name);
                    if (!s_polSchedules.Any(s => s.BuildJobKey() == jKey.Name))
                    {
                        log.InfoFormat("DumpCurrentSchedules: Deleting Job {0} {1}", "policy", jKey);
                        JobManager.JobScheduler.DeleteJob(jKey).Wait();
                    }
                } // end foreach
            }
            catch (Exception e)
            {
                log.Error("dumpCurrentSchedules: {0}", e);
                // Unlike per-schedule errors this rethrows, so a failure here ends
                // ProcessSchedules before any schedule is created.
                throw;
            } // end try
        }

        
    }
}
