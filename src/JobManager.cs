/*
 * Builds a Quartz trigger for each recurrence kind of a Schedule and hands it to bookJob, which
 * pairs it with a PolicyJob carrying the data map. Recurring triggers come from fromStartDate, so
 * they start at the schedule's start date and stop at its end date unless that equals NullXml.
 * JobScheduler must be assigned before any Create call.
 */
using System;
using System.Reflection;
using log4net;
using Quartz;

namespace Bralalin
{
    /// <summary>
    /// Books a PolicyJob for a schedule in the "policy" group, with a trigger made from the
    /// schedule's start date, recurrence and end date; booking a key that exists replaces job and
    /// trigger.
    /// </summary>
    public static class JobManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string GROUP = "policy";

        /// <summary>
        /// The started scheduler; null before the agent starts.
        /// </summary>
        public static IScheduler JobScheduler { get; set; }

        /// <summary>
        /// Once at the start date (runAtStartDate, for NONE), else at once (run immediately).
        /// </summary>
        public static void CreateOneTimePolicyJob(Schedule schedule, JobDataMap jobDataMap, DateTime lastRun, bool runAtStartDate)
        {
            TriggerBuilder trigger = TriggerBuilder.Create().WithIdentity(schedule.BuildTriggerKey(), GROUP);
            // With runAtStartDate false the start date is ignored and the job fires as soon as it
            // is booked; either way it fires once, with no end date.
            bookJob(schedule, jobDataMap, runAtStartDate ? trigger.StartAt(schedule.StartDate) : trigger.StartNow());
        }

        public static void CreateMinutePolicyJob(JobDataMap jobDataMap, Schedule schedule)
        {
            // With RepeatForever, only the end date, if any, stops the trigger. EveryXMinutes 15
            // from 09:00 fires at 09:00, 09:15, 09:30 and on.
            bookJob(schedule, jobDataMap, fromStartDate(schedule).WithSimpleSchedule(s => s.WithIntervalInMinutes(schedule.MinuteRecurrence.EveryXMinutes).RepeatForever()));
        }

        public static void CreateHourlyPolicyJob(JobDataMap jobDataMap, Schedule schedule)
        {
            bookJob(schedule, jobDataMap, fromStartDate(schedule).WithSimpleSchedule(s => s.WithIntervalInHours(schedule.HourlyRecurrence.EveryXHours).RepeatForever()));
        }

        public static void CreateDailyPolicyJob(JobDataMap jobDataMap, Schedule schedule)
        {
            // A calendar interval keeps the start date's time of day across daylight-saving
            // shifts, unlike a fixed 24-hour simple interval.
            bookJob(schedule, jobDataMap, fromStartDate(schedule).WithCalendarIntervalSchedule(s => s.WithIntervalInDays(schedule.DailyRecurrence.EveryXDays)));
        }

        public static void CreateWeeklyPolicyJob(JobDataMap jobDataMap, Schedule schedule)
        {
            // StartAt only sets the earliest fire, and the cron picks the weekdays. Starting
            // Monday 08:30 with Tuesday and Friday, the first run is Tuesday 08:30.
            bookJob(schedule, jobDataMap, fromStartDate(schedule).WithSchedule(CronScheduleBuilder.AtHourAndMinuteOnGivenDaysOfWeek(
                schedule.StartDate.Hour, schedule.StartDate.Minute, schedule.WeeklyRecurrence.Days.ToArray())));
        }

        public static void CreateMonthlyPolicyJob(JobDataMap jobDataMap, Schedule schedule)
        {
            // Months without that day, such as the 31st in April, get no run.
            bookJob(schedule, jobDataMap, fromStartDate(schedule).WithSchedule(CronScheduleBuilder.MonthlyOnDayAndHourAndMinute(
                schedule.MonthlyRecurrence.OnDayValue, schedule.StartDate.Hour, schedule.StartDate.Minute)));
        }

        private static TriggerBuilder fromStartDate(Schedule schedule)
        {
            TriggerBuilder trigger = TriggerBuilder.Create().WithIdentity(schedule.BuildTriggerKey(), GROUP).StartAt(schedule.StartDate);
            return schedule.EndDate == PolicyScheduler.NullXml ? trigger : trigger.EndAt(schedule.EndDate);
        }

        private static void bookJob(Schedule schedule, JobDataMap jobDataMap, TriggerBuilder trigger)
        {
            IJobDetail job = JobBuilder.Create<PolicyJob>().WithIdentity(schedule.BuildJobKey(), GROUP).UsingJobData(jobDataMap).Build();
            log.InfoFormat("Booking job {0} with trigger {1} for schedule {2}", job.Key, schedule.BuildTriggerKey(), schedule.ScheduleName);
            // Wait blocks until Quartz has stored job and trigger; a failure arrives here wrapped
            // in an AggregateException.
            JobScheduler.ScheduleJob(job, new[] { trigger.ForJob(job).Build() }, true).Wait();
        }
    }
}
