using System;

namespace Bralalin
{
    public static class ScheduleExtensions
    {
        public const String TRIGGER_KEY_PREFIX = "trig_";
        public const String POLICYJOB_KEY_PREFIX = "job_";

        /// <summary>
        /// Key is "job_:&lt;scheduleId&gt;:&lt;True|False&gt;"; True for one-time types keeps a
        /// one-time job from colliding with the repeating job of the same schedule.
        /// </summary>
        public static string BuildJobKey(this Schedule schedule)
        {
            // Need to add this to the key otherwise new runonce policies don't get run
            bool bRunOnce = false;
            if (schedule.ScheduleRecurrenceType == CloudSAAS.Shared.Model.PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY ||
                schedule.ScheduleRecurrenceType == CloudSAAS.Shared.Model.PolicyScheduleRecurrenceType.NONE)
            {
                bRunOnce = true;
            }
            return String.Format("{0}:{1}:{2}", POLICYJOB_KEY_PREFIX, schedule.PolicyScheduleId, bRunOnce);
        }
        
        public static string BuildTriggerKey(this Schedule schedule)
        {
            // Need to add this to the key otherwise new runnow/once policies don't get run
            bool bRunOnce = false;
            // Unlike the job key, the first-checkin flag also makes the trigger key end in True.
            if(schedule.RunImmediatleyOnFirstCheckin || 
               schedule.ScheduleRecurrenceType == CloudSAAS.Shared.Model.PolicyScheduleRecurrenceType.RECURRENCE_RUNIMMEDIATELY ||
               schedule.ScheduleRecurrenceType == CloudSAAS.Shared.Model.PolicyScheduleRecurrenceType.NONE)
            {
                bRunOnce = true;
            }
            return String.Format("{0}:{1}:{2}", TRIGGER_KEY_PREFIX, schedule.PolicyScheduleId, bRunOnce);
        }
    }
}
