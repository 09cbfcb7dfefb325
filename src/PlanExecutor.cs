/*
 * Turns a plan into scheduled tasks. Every enabled entry at index i gets a hibernate task (unless
 * it is wake-only) and a wake task, named after i so the numbers follow the list rows.
 */
using System;

namespace SleepWake
{
    internal static class PlanExecutor
    {
        /// <summary>
        /// Deletes the old plan tasks first, then stops at the first task that can't be created,
        /// with error naming it.
        /// </summary>
        public static bool RecreateTasks(Plan plan, out string error)
        {
            error = "";
            TaskHelper.DeletePlanTasks();
            for (int i = 0; i < plan.Entries.Count; i++)
            {
                ScheduleEntry e = plan.Entries[i];
                if (!e.Enabled) continue;
                if (!e.WakeOnly && !TaskHelper.Create(TaskHelper.SleepTaskName(i), TaskHelper.SleepXml(e)))
                {
                    error = TaskHelper.SleepTaskName(i);
                    return false;
                }
                if (!TaskHelper.Create(TaskHelper.WakeTaskName(i), TaskHelper.WakeXml(e)))
                {
                    error = TaskHelper.WakeTaskName(i);
                    return false;
                }
            }
            return true;
        }

        public static int CountTasks(Plan plan)
        {
            int n = 0;
            foreach (ScheduleEntry e in plan.Entries)
                if (e.Enabled) n += e.WakeOnly ? 1 : 2;
            return n;
        }

        /// <summary>
        /// The earliest wake of an enabled entry that is strictly after now, or null.
        /// </summary>
        public static DateTime? NextWake(Plan plan, DateTime now)
        {
            DateTime? best = null;
            foreach (ScheduleEntry e in plan.Entries)
            {
                if (!e.Enabled) continue;
                DateTime t = TaskHelper.NextWake(e, now);
                if (t > now && (!best.HasValue || t < best.Value)) best = t;
            }
            return best;
        }
    }
}
