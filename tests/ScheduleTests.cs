/*
 * Runs schedules through PolicyScheduler against the live Quartz scheduler and checks which jobs
 * it books in the "policy" group and when their triggers fire. The constructor starts the
 * scheduler. Each test hands its schedules to SetScheduled and then calls ProcessSchedules.
 * Dispose processes an empty list, so jobs booked by one test are deleted before the next. Every
 * schedule starts at START, and a fixed LastModified lets a later pass tell changed schedules from
 * unchanged ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CloudSAAS.Shared.Model;
using PolicyExecutor;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using Xunit;

namespace Bralalin.Tests
{
    public class ScheduleTests : IDisposable
    {
        /// <summary>
        /// Two days ahead at 9:30 keeps the start in the future on any run, so a trigger's first
        /// fire time is START itself.
        /// </summary>
        private static readonly DateTime START = DateTime.Today.AddDays(2).AddHours(9).AddMinutes(30);

        public ScheduleTests()
        {
            Program.StartScheduler();
        }

        public void Dispose()
        {
            process();
        }

        private static Schedule schedule(PolicyScheduleRecurrenceType type, Action<PolicySchedule> set = null)
        {
            // Fresh schedule and policy ids give each schedule its own job and trigger keys.
            PolicySchedule ps = new PolicySchedule
            {
                PolicyScheduleId = Guid.NewGuid(),
                PolicyId = Guid.NewGuid(),
                ScheduleName = type.ToString(),
                ScheduleRecurrenceType = type,
                StartDateLocal = START,
                LastModified = new DateTime(2026, 1, 1)
            };
            // The callback fills in the recurrence part that the type reads, and it runs before
            // the Schedule is built from ps.
            set?.Invoke(ps);
            return new Schedule(ps);
        }

        private static void process(params Schedule[] schedules)
        {
            // The list becomes the current set. ProcessSchedules then books new or changed
            // schedules and deletes jobs that are no longer listed.
            PolicyScheduler.SetScheduled(schedules.ToList());
            PolicyScheduler.ProcessSchedules();
        }

        private static List<string> bookedJobs()
        {
            // Names are sorted so tests can compare them against a fixed order.
            return JobManager.JobScheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("policy")).Result.Select(k => k.Name).OrderBy(n => n).ToList();
        }

        private static List<DateTime> fireTimes(Schedule schedule, int count)
        {
            // Single fails unless the job has exactly one trigger, and that trigger must be named
            // by BuildTriggerKey.
            ITrigger trigger = JobManager.JobScheduler.GetTriggersOfJob(new JobKey(schedule.BuildJobKey(), "policy")).Result.Single();
            Assert.Equal(schedule.BuildTriggerKey(), trigger.Key.Name);
            // With no calendar, ComputeFireTimes lists up to count fire times, converted to local
            // time for comparison with START; a one-time trigger yields just one.
            return TriggerUtils.ComputeFireTimes((IOperableTrigger)trigger, null, count).Select(t => t.LocalDateTime).ToList();
        }

        [Fact]
        public void EachRecurrenceTypeBooksAJobWhoseTriggerFollowsTheSchedule()
        {
            Schedule once = schedule(PolicyScheduleRecurrenceType.NONE);
            Schedule minutes = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXMINUTES, ps => ps.MinuteRecurrence = new PolicyScheduleRecurrenceMinute { EveryXMinutes = 15 });
            Schedule hours = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXHOURS, ps => ps.HourlyRecurrence = new PolicyScheduleRecurrenceHourly { EveryXHours = 2 });
            Schedule days = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYDAY, ps => ps.DailyRecurrence = new PolicyScheduleRecurrenceDaily { EveryXDays = 3 });
            Schedule weekly = schedule(PolicyScheduleRecurrenceType.RECURRENCE_WEEKLY, ps => ps.WeeklyRecurrence = new PolicyScheduleRecurrenceWeekly { Days = new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Thursday } });
            Schedule monthly = schedule(PolicyScheduleRecurrenceType.RECURRENCE_MONTHLY, ps => ps.MonthlyRecurrence = new PolicyScheduleRecurrenceMonthly { OnDayValue = 15 });

            process(once, minutes, hours, days, weekly, monthly);

            Assert.Equal(6, bookedJobs().Count);
            // NONE fires once at START. The minute, hour and day recurrences step from START by 15
            // minutes, 2 hours and 3 days.
            Assert.Equal(new[] { START }, fireTimes(once, 3));
            Assert.Equal(new[] { START, START.AddMinutes(15), START.AddMinutes(30) }, fireTimes(minutes, 3));
            Assert.Equal(new[] { START, START.AddHours(2), START.AddHours(4) }, fireTimes(hours, 3));
            Assert.Equal(new[] { START, START.AddDays(3), START.AddDays(6) }, fireTimes(days, 3));
            // Weekly times are checked by weekday and time of day rather than exact dates, because
            // which of Monday or Thursday comes first depends on today's date.
            List<DateTime> weekdays = fireTimes(weekly, 4);
            Assert.All(weekdays, t => Assert.Contains(t.DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Thursday }));
            Assert.All(weekdays, t => Assert.Equal(START.TimeOfDay, t.TimeOfDay));
            Assert.Equal(4, weekdays.Distinct().Count());
            Assert.True(weekdays[0] >= START && weekdays[0] < START.AddDays(7));
            // Monthly fire times land on day 15 at START's time, exactly one month apart.
            List<DateTime> months = fireTimes(monthly, 2);
            Assert.All(months, t => Assert.Equal(15, t.Day));
            Assert.All(months, t => Assert.Equal(START.TimeOfDay, t.TimeOfDay));
            Assert.Equal(months[0].AddMonths(1), months[1]);
        }

        [Fact]
        public void ANeverRunScheduleThatRunsOnFirstCheckinBooksAOneTimeCopy()
        {
            Schedule repeating = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXMINUTES, ps =>
            {
                ps.MinuteRecurrence = new PolicyScheduleRecurrenceMinute { EveryXMinutes = 5 };
                ps.RunOnFirstCheckinForNewDevices = true;
            });
            Guid id = repeating.PolicyScheduleId;

            process(repeating);

            // A repeating schedule marked to run on first check-in books two jobs: the normal one
            // with suffix False and a one-time copy with suffix True.
            Assert.Equal(new[] { "job_:" + id + ":False", "job_:" + id + ":True" }, bookedJobs());

            // Once the copy has run and its job is gone, a later pass books the same single copy.
            JobKey copy = new JobKey("job_:" + id + ":True", "policy");
            JobManager.JobScheduler.DeleteJob(copy).Wait();
            // ProcessSchedules is called without SetScheduled, so it reuses the list from the
            // previous pass.
            PolicyScheduler.ProcessSchedules();
            // The copy's job data stores the schedule name behind this exact prefix.
            Assert.Equal("(Run Immediatley) - " + repeating.ScheduleName, JobManager.JobScheduler.GetJobDetail(copy).Result.JobDataMap.GetString("schedulename"));
        }

        [Fact]
        public void OnlyNewOrChangedSchedulesAreBookedAndStaleJobsAreDeleted()
        {
            Schedule kept = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXMINUTES, ps => ps.MinuteRecurrence = new PolicyScheduleRecurrenceMinute { EveryXMinutes = 15 });
            Schedule stale = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXHOURS, ps => ps.HourlyRecurrence = new PolicyScheduleRecurrenceHourly { EveryXHours = 1 });
            process(kept, stale);

            // Changing only the recurrence does not rebook: with LastModified unchanged, the
            // trigger still steps by 15 minutes, while the stale job is deleted.
            kept.MinuteRecurrence = new PolicyScheduleRecurrenceMinute { EveryXMinutes = 5 };
            process(kept);
            Assert.Equal(new[] { kept.BuildJobKey() }, bookedJobs());
            Assert.Equal(START.AddMinutes(15), fireTimes(kept, 2)[1]);

            // Moving LastModified marks the schedule as changed, so this pass rebooks it with the
            // 5-minute step.
            kept.LastModified = kept.LastModified.AddMinutes(1);
            process(kept);
            Assert.Equal(START.AddMinutes(5), fireTimes(kept, 2)[1]);

            // None of these book a job: a run-immediately schedule that already has a LastRun, a
            // schedule whose end date has passed, and an on-demand schedule.
            Schedule ranOnce = schedule(PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY);
            ranOnce.LastRun = DateTime.Now.AddDays(-1);
            Schedule ended = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXMINUTES, ps =>
            {
                ps.MinuteRecurrence = new PolicyScheduleRecurrenceMinute { EveryXMinutes = 5 };
                ps.EndDateLocal = DateTime.Now.AddDays(-1);
            });
            // An end date 20 hours after START cuts the 8-hour trigger to START, +8 and +16,
            // because +24 falls past the end.
            Schedule ending = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYXHOURS, ps =>
            {
                ps.HourlyRecurrence = new PolicyScheduleRecurrenceHourly { EveryXHours = 8 };
                ps.EndDateLocal = START.AddHours(20);
            });
            process(ranOnce, ended, ending, schedule(PolicyScheduleRecurrenceType.RECURRENCE_ONDEMAND));
            Assert.Equal(new[] { ending.BuildJobKey() }, bookedJobs());
            Assert.Equal(new[] { START, START.AddHours(8), START.AddHours(16) }, fireTimes(ending, 5));
        }

        [Fact]
        public void ARunImmediatelyScheduleRunsItsPolicyWithTheSchedulesSettings()
        {
            // The policy returns 1 unless Folder arrives as "expected", so exit code 0 proves the
            // schedule's parameters reached the run.
            Guid policyId = TestSetup.ServerPolicy(TestSetup.Amp("$Result = if ($Folder -eq 'expected') { 0 } else { 1 }", "5.0.0.0", "Folder"));
            Schedule now = schedule(PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY, ps =>
            {
                ps.PolicyId = policyId;
                // The hourly interval is set even on a run-immediately schedule, and the run
                // reports it as ScheduleInterval 3.
                ps.HourlyRecurrence = new PolicyScheduleRecurrenceHourly { EveryXHours = 3 };
                ps.LogLevel = PolicyScheduleLogLevel.Debug;
                ps.Parameters = new List<PolicyScheduleParameter> { new PolicyScheduleParameter { Name = "Folder", Value = "expected" } };
            });

            process(now);

            // The run is stored under the schedule id, so polling ResultsStore by that id finds
            // it.
            Policy run = TestSetup.WaitForCompletion(now.PolicyScheduleId.ToString());
            Assert.Equal(policyId.ToString(), run.PolicyID);
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("0", TestSetup.ExitCode(run.Results));
            Assert.Equal(3, run.ScheduleInterval);
            Assert.Equal((int)PolicyScheduleLogLevel.Debug, run.LogLevel);
        }

        [Fact]
        public void ScheduleXmlKeepsTheParametersAndACloneKeepsThemButNotTheLastRun()
        {
            Schedule original = schedule(PolicyScheduleRecurrenceType.RECURRENCE_EVERYDAY, ps =>
                ps.Parameters = new List<PolicyScheduleParameter> { new PolicyScheduleParameter { Name = "Folder", Value = "/tmp" } });
            original.LastRun = DateTime.Now;

            Schedule copy = schedule(PolicyScheduleRecurrenceType.NONE);
            // Assigning ParameterHelper from another schedule brings over that schedule's
            // parameters.
            copy.ParameterHelper = original.ParameterHelper;
            Assert.Equal("/tmp", copy.Parameters.Single(p => p.Name == "Folder").Value);

            // Clone keeps the id and the parameters but resets LastRun to PolicyScheduler.NullXml.
            Schedule clone = (Schedule)original.Clone();
            Assert.Equal("/tmp", clone.Parameters.Single().Value);
            Assert.Equal(original.PolicyScheduleId, clone.PolicyScheduleId);
            Assert.Equal(PolicyScheduler.NullXml, clone.LastRun);

            StringWriter xml = new StringWriter();
            // XML written for a List<Schedule> reads back as a ScheduleCollection, so the two
            // share one XML shape.
            new XmlSerializer(typeof(List<Schedule>)).Serialize(xml, new List<Schedule> { original });
            ScheduleCollection read = (ScheduleCollection)new XmlSerializer(typeof(ScheduleCollection)).Deserialize(new StringReader(xml.ToString()));
            Assert.Equal(original.PolicyScheduleId, read.Single().PolicyScheduleId);
            Assert.Equal("/tmp", read.Single().Parameters.Single().Value);
        }
    }
}
