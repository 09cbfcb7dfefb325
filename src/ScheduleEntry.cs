/*
 * The plan model: one ScheduleEntry per list row, and the Plan that holds them in row order. An
 * entry is either a one-off (SleepAt and WakeAt are full date-times) or recurring (SleepTime and
 * WakeTime are clock times, with IntervalDays and StartDate for every-N and Weekdays for weekly).
 * The text properties fill the main list's columns and the editor's duration line.
 */
using System;
using System.Collections.Generic;

namespace SleepWake
{
    internal class ScheduleEntry
    {
        public EntryType Type;
        public bool Enabled = true;
        public bool WakeOnly;
        /// <summary>
        /// Default to today, not DateTime.MinValue, because the editor puts them into date pickers
        /// even for entries that never set them.
        /// </summary>
        public DateTime SleepAt = DateTime.Today;
        public DateTime WakeAt = DateTime.Today;
        public TimeSpan SleepTime;
        public TimeSpan WakeTime;
        public int IntervalDays;
        public DateTime StartDate = DateTime.Today;
        /// <summary>
        /// Indexed by DayOfWeek, Sunday first.
        /// </summary>
        public bool[] Weekdays = new bool[7];

        /// <summary>
        /// A one-off sleeps from SleepAt to WakeAt. A recurring wake at or before the sleep time
        /// falls on the next day: sleep 23:00 with wake 06:00 gives 7 hours.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                if (Type == EntryType.Once) return WakeAt - SleepAt;
                TimeSpan d = WakeTime - SleepTime;
                if (d <= TimeSpan.Zero) d = d.Add(TimeSpan.FromDays(1));
                return d;
            }
        }

        public string TypeText
        {
            get
            {
                string t;
                if (Type == EntryType.Once) t = "一次性";
                else if (Type == EntryType.Daily) t = "每天";
                else if (Type == EntryType.EveryNDays) t = "每 " + IntervalDays + " 天";
                else
                {
                    t = "每周 ";
                    for (int i = 0; i < 7; i++) if (Weekdays[i]) t += "日一二三四五六"[i];
                }
                return WakeOnly ? t + "（仅开机）" : t;
            }
        }

        public string SleepText
        {
            get
            {
                if (WakeOnly) return "";
                return Type == EntryType.Once ? SleepAt.ToString("yyyy-MM-dd HH:mm") : SleepTime.ToString(@"hh\:mm");
            }
        }

        public string WakeText
        {
            get
            {
                if (Type == EntryType.Once) return WakeAt.ToString("yyyy-MM-dd HH:mm");
                return (!WakeOnly && WakeTime <= SleepTime ? "次日 " : "") + WakeTime.ToString(@"hh\:mm");
            }
        }

        /// <summary>
        /// For example 7 hours 6 minutes gives "7小时6分", and 9 days 9 hours gives "9天9小时0分".
        /// </summary>
        public string DurationText
        {
            get
            {
                if (WakeOnly) return "";
                TimeSpan d = Duration;
                return (d.Days != 0 ? d.Days + "天" : "") + d.Hours + "小时" + d.Minutes + "分";
            }
        }
    }

    internal class Plan
    {
        public List<ScheduleEntry> Entries = new List<ScheduleEntry>();
    }
}
