/*
 * Builds Task Scheduler XML for the hibernate and wake tasks of each schedule entry, and
 * registers, finds and deletes those tasks through schtasks.exe. NextSleep and NextWake compute an
 * entry's next run after now. SleepXml and WakeXml pass that time to the trigger builder for the
 * entry type, then Build wraps the trigger in a full task definition that runs as SYSTEM. Create
 * writes that XML to a temporary UTF-16 file, because schtasks /xml reads a definition from a
 * file, and removes the file afterwards. FindTasks parses schtasks CSV output so callers can
 * delete every task that shares a name prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SleepWake
{
    // 计划任务统一由以 SYSTEM 运行的 XML 创建。
    internal static class TaskHelper
    {
        /// <summary>
        /// Plan task names are this prefix plus a one-based entry number, so DeletePlanTasks can
        /// find all of them by prefix.
        /// </summary>
        public const string PlanPrefix = "SleepWake-E";   // SleepWake-E1-Sleep, -E1-Wake ...
        public const string QuickWakeTask = "SleepWake-QuickWake";
        public const string TestTask = "SleepWake-SelfTest";

        /// <summary>
        /// The index is zero-based, so index 0 gives SleepWake-E1-Sleep.
        /// </summary>
        public static string SleepTaskName(int index) { return PlanPrefix + (index + 1) + "-Sleep"; }
        public static string WakeTaskName(int index) { return PlanPrefix + (index + 1) + "-Wake"; }

        /// <summary>
        /// Returns the next hibernate time after now. A Once entry returns SleepAt unchanged, even
        /// if it has passed. Daily starts from today's time and steps forward one day at a time,
        /// e.g. SleepTime 23:00 with now at 23:30 gives tomorrow at 23:00.
        /// </summary>
        public static DateTime NextSleep(ScheduleEntry e, DateTime now)
        {
            if (e.Type == EntryType.Once) return e.SleepAt;
            if (e.Type == EntryType.Daily)
            {
                var d = DateTime.Today.Add(e.SleepTime);
                while (d <= now) d = d.AddDays(1);
                return d;
            }
            if (e.Type == EntryType.EveryNDays)
            {
                // An interval below 1 counts as 1, so the loop below always moves forward.
                int n = Math.Max(1, e.IntervalDays);
                var d = e.StartDate.Date.Add(e.SleepTime);
                // The loop counts in steps of n days from the start date. The guard stops it after
                // 20000 steps, so a start date far in the past can return a time that is still not
                // after now.
                int guard = 0;
                while (d <= now && guard++ < 20000) d = d.AddDays(n);
                return d;
            }
            // Weekly checks the 14 days from today and takes the first one after now whose weekday
            // flag is set. Weekdays is indexed by DayOfWeek, with 0 for Sunday.
            for (int i = 0; i < 14; i++)
            {
                var d = DateTime.Today.Add(e.SleepTime).AddDays(i);
                if (d > now && e.Weekdays[(int)d.DayOfWeek]) return d;
            }
            // Reached only when no weekday flag is set, because any set flag is met within days 1
            // to 7 of the scan, and those times are all after now.
            return DateTime.Today.Add(e.SleepTime).AddDays(7);
        }

        /// <summary>
        /// Works like NextSleep, but for the wake time.
        /// </summary>
        public static DateTime NextWake(ScheduleEntry e, DateTime now)
        {
            if (e.Type == EntryType.Once) return e.WakeAt;
            if (e.Type == EntryType.Daily)
            {
                var d = DateTime.Today.Add(e.WakeTime);
                while (d <= now) d = d.AddDays(1);
                return d;
            }
            if (e.Type == EntryType.EveryNDays)
            {
                int n = Math.Max(1, e.IntervalDays);
                DateTime d;
                // A wake-only entry counts from its own WakeTime. A full entry wakes Duration
                // after the sleep time, e.g. sleep 23:00 with a Duration of 7h gives 06:00 the
                // next day.
                if (e.WakeOnly) d = e.StartDate.Date.Add(e.WakeTime);
                else d = e.StartDate.Date.Add(e.SleepTime).Add(e.Duration);
                int guard = 0;
                while (d <= now && guard++ < 20000) d = d.AddDays(n);
                return d;
            }
            // Weekly wake days are the sleep days moved forward by WakeShift, so a Friday 23:00
            // sleep with a 06:00 wake fires on Saturday.
            var days = ShiftWeekdays(e.Weekdays, WakeShift(e));
            for (int i = 0; i < 14; i++)
            {
                var d = DateTime.Today.Add(e.WakeTime).AddDays(i);
                if (d > now && days[(int)d.DayOfWeek]) return d;
            }
            return DateTime.Today.Add(e.WakeTime).AddDays(7);
        }

        /// <summary>
        /// The hibernate task runs shutdown.exe /h. It does not wake the machine and does not run
        /// late if its start time was missed.
        /// </summary>
        public static string SleepXml(ScheduleEntry e)
        {
            var first = NextSleep(e, DateTime.Now);
            return Build(TriggerForSleep(e, first), @"C:\Windows\System32\shutdown.exe",
                "/h", wakeToRun: false, startWhenAvailable: false, description: "SleepWake: hibernate");
        }

        /// <summary>
        /// The wake task wakes the computer and runs late if its time was missed. It runs this
        /// executable with --wake.
        /// </summary>
        public static string WakeXml(ScheduleEntry e)
        {
            var first = NextWake(e, DateTime.Now);
            return Build(TriggerForWake(e, first), Application.ExecutablePath, "--wake",
                wakeToRun: true, startWhenAvailable: true, description: "SleepWake: wake");
        }

        public static string QuickWakeXml(DateTime when)
        {
            return Build(OnceTrigger(when), Application.ExecutablePath, "--wake",
                wakeToRun: true, startWhenAvailable: true, description: "SleepWake: quick wake");
        }

        /// <summary>
        /// The marker path is quoted so that a path with spaces stays one argument. Build then
        /// escapes the quotes for XML.
        /// </summary>
        public static string SelfTestXml(DateTime when, string markerPath)
        {
            return Build(OnceTrigger(when), Application.ExecutablePath,
                "--selftest-marker \"" + markerPath + "\"",
                wakeToRun: true, startWhenAvailable: true, description: "SleepWake: self test");
        }

        /// <summary>
        /// Returns true only when schtasks exits with 0. The /f switch replaces any task of the
        /// same name. The file is written as UTF-16 to match the encoding its header declares. The
        /// temp file is deleted in every case, and a failed delete is ignored.
        /// </summary>
        public static bool Create(string name, string xml)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "sleepwake_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(tmp, xml, Encoding.Unicode);
                string o; int code = Cmd.Run("schtasks.exe", "/create /tn \"" + name + "\" /xml \"" + tmp + "\" /f", out o);
                Log.App("create task " + name + " exit=" + code + " " + o);
                return code == 0;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        public static void Delete(string name)
        {
            Cmd.Run("schtasks.exe", "/delete /tn \"" + name + "\" /f");
        }

        /// <summary>
        /// Removes every numbered plan task and the quick-wake task. The self-test task is not
        /// removed.
        /// </summary>
        public static void DeletePlanTasks()
        {
            foreach (var n in FindTasks(PlanPrefix)) Delete(n);
            Delete(QuickWakeTask);
        }

        public static void DeleteLegacyTasks()
        {
            foreach (var n in FindTasks("DSH-")) Delete(n);
        }

        /// <summary>
        /// Returns each task name that starts with prefix, ignoring case, once and without the
        /// leading backslash. Any exception ends the scan and returns the names gathered so far.
        /// </summary>
        public static List<string> FindTasks(string prefix)
        {
            var list = new List<string>();
            try
            {
                // /nh leaves out the header row, so every line describes a task.
                string o; Cmd.Run("schtasks.exe", "/query /fo CSV /nh", out o);
                if (string.IsNullOrEmpty(o)) return list;
                foreach (var line in o.Split('\n'))
                {
                    var l = line.Trim();
                    if (l.Length == 0) continue;
                    // The task name is the first quoted CSV field. Lines without a pair of quotes
                    // are skipped.
                    int q1 = l.IndexOf('"');
                    if (q1 < 0) continue;
                    int q2 = l.IndexOf('"', q1 + 1);
                    if (q2 <= q1) continue;
                    var name = l.Substring(q1 + 1, q2 - q1 - 1).TrimStart('\\');
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !list.Contains(name)) list.Add(name);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// A Once entry uses SleepAt itself. The repeating types start their calendar trigger at
        /// first, the time NextSleep computed, and repeat from there.
        /// </summary>
        static string TriggerForSleep(ScheduleEntry e, DateTime first)
        {
            switch (e.Type)
            {
                case EntryType.Once:
                    return OnceTrigger(e.SleepAt);
                case EntryType.Daily:
                    return CalendarDayTrigger(first);
                case EntryType.EveryNDays:
                    return CalendarDayTrigger(first, Math.Max(1, e.IntervalDays));
                case EntryType.Weekly:
                    return WeeklyTrigger(first, e.Weekdays);
            }
            // Fallback for any type not listed above.
            return OnceTrigger(first);
        }

        static string TriggerForWake(ScheduleEntry e, DateTime first)
        {
            switch (e.Type)
            {
                case EntryType.Once:
                    return OnceTrigger(e.WakeAt);
                case EntryType.Daily:
                    return CalendarDayTrigger(first);
                case EntryType.EveryNDays:
                    return CalendarDayTrigger(first, Math.Max(1, e.IntervalDays));
                case EntryType.Weekly:
                    // Weekly wake days are shifted the same way as in NextWake, so the trigger and
                    // the computed first run agree.
                    return WeeklyTrigger(first, ShiftWeekdays(e.Weekdays, WakeShift(e)));
            }
            return OnceTrigger(first);
        }

        // 完整计划需要跨过午夜时把唤醒目标往后推一天。仅唤醒的计划不偏移。
        static int WakeShift(ScheduleEntry e)
        {
            if (e.WakeOnly) return 0;
            // A wake time at or before the sleep time means the wake falls on the next day, e.g.
            // sleep 23:00 with wake 06:00 gives 1. Equal times also give 1.
            return e.WakeTime <= e.SleepTime ? 1 : 0;
        }

        static bool[] ShiftWeekdays(bool[] days, int offset)
        {
            var r = new bool[7];
            // The modulo wraps the week, so Saturday (6) shifted by 1 becomes Sunday (0).
            for (int i = 0; i < 7; i++) if (days[i]) r[(i + offset) % 7] = true;
            return r;
        }

        static string OnceTrigger(DateTime when)
        {
            // Uses a fixed pattern of date and time without any time zone suffix.
            // CalendarDayTrigger and WeeklyTrigger use the same pattern.
            return "<TimeTrigger><StartBoundary>" + when.ToString("yyyy-MM-ddTHH:mm:ss")
                 + "</StartBoundary><Enabled>true</Enabled></TimeTrigger>";
        }

        static string CalendarDayTrigger(DateTime start, int interval = 1)
        {
            return "<CalendarTrigger><StartBoundary>" + start.ToString("yyyy-MM-ddTHH:mm:ss")
                 + "</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>" + interval + "</DaysInterval></ScheduleByDay></CalendarTrigger>";
        }

        /// <summary>
        /// Repeats every week on the flagged days, adding an empty element named after each flagged
        /// day inside DaysOfWeek.
        /// </summary>
        static string WeeklyTrigger(DateTime start, bool[] days)
        {
            // Ordered like DayOfWeek, Sunday first, so names[i] matches days[i].
            string[] names = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            var sb = new StringBuilder();
            sb.Append("<CalendarTrigger><StartBoundary>").Append(start.ToString("yyyy-MM-ddTHH:mm:ss"))
              .Append("</StartBoundary><Enabled>true</Enabled><ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek>");
            for (int i = 0; i < 7; i++) if (days[i]) sb.Append("<").Append(names[i]).Append("/>");
            sb.Append("</DaysOfWeek></ScheduleByWeek></CalendarTrigger>");
            return sb.ToString();
        }

        /// <summary>
        /// Assembles the complete task definition. Description, command and arguments are escaped.
        /// The trigger goes in as raw XML, because its builders already produce markup.
        /// </summary>
        static string Build(string trigger, string command, string args,
            bool wakeToRun, bool startWhenAvailable, string description)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n");
            sb.Append("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
            sb.Append("<RegistrationInfo><Description>").Append(Escape(description)).Append("</Description></RegistrationInfo>");
            sb.Append("<Triggers>").Append(trigger).Append("</Triggers>");
            // S-1-5-18 is the well-known SID of the LocalSystem account, so the task runs without
            // a logged-on user.
            sb.Append("<Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>");
            sb.Append("<Settings>");
            // IgnoreNew skips a start that comes while an instance is still running.
            sb.Append("<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
            // These two settings let the task start on battery power and keep running when the
            // machine switches to battery.
            sb.Append("<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
            sb.Append("<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
            sb.Append("<AllowHardTerminate>true</AllowHardTerminate>");
            sb.Append("<StartWhenAvailable>").Append(startWhenAvailable ? "true" : "false").Append("</StartWhenAvailable>");
            sb.Append("<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
            sb.Append("<IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>");
            sb.Append("<AllowStartOnDemand>true</AllowStartOnDemand>");
            sb.Append("<Enabled>true</Enabled>");
            sb.Append("<Hidden>false</Hidden>");
            sb.Append("<RunOnlyIfIdle>false</RunOnlyIfIdle>");
            sb.Append("<WakeToRun>").Append(wakeToRun ? "true" : "false").Append("</WakeToRun>");
            // An ISO 8601 duration: Task Scheduler stops the action after 20 minutes.
            sb.Append("<ExecutionTimeLimit>PT20M</ExecutionTimeLimit>");
            sb.Append("<Priority>7</Priority>");
            sb.Append("</Settings>");
            sb.Append("<Actions Context=\"Author\"><Exec><Command>").Append(Escape(command))
              .Append("</Command><Arguments>").Append(Escape(args)).Append("</Arguments></Exec></Actions>");
            sb.Append("</Task>");
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string. The ampersand is replaced first, so the entities added
        /// after it are not escaped a second time.
        /// </summary>
        static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
