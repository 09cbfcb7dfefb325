/*
 * The rules the features rest on: when tasks fire, how entries read, what the stores keep, how the
 * plan becomes tasks, and what the window and the editor refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SleepWake.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each test starts from nothing: Env.Reset deletes the temp root and the shared data
        /// folder and recreates an empty stub folder, so stores load empty and the stubs' call log
        /// and task files begin blank.
        /// </summary>
        public RuleTests() { Env.Reset(); }

        /// <summary>
        /// Weekly entries always sleep at 23:00 and wake at 06:00; Weekdays is indexed by the
        /// DayOfWeek value, so Sunday is 0 and Saturday is 6, and passing no days leaves every box
        /// unticked.
        /// </summary>
        static ScheduleEntry Weekly(bool wakeOnly, params DayOfWeek[] days)
        {
            var e = new ScheduleEntry { Type = EntryType.Weekly, WakeOnly = wakeOnly, SleepTime = new TimeSpan(23, 0, 0), WakeTime = new TimeSpan(6, 0, 0) };
            foreach (DayOfWeek d in days) e.Weekdays[(int)d] = true;
            return e;
        }

        [Fact]
        public void TaskHelper_NextRunsAndTriggers()
        {
            // At 23:30 both today's 23:00 sleep and today's 06:00 wake have passed, so both next
            // runs roll over to tomorrow.
            DateTime now = DateTime.Today.AddHours(23).AddMinutes(30);
            ScheduleEntry daily = MainFormTests.Daily(23, 0, 6, 0);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(23), TaskHelper.NextSleep(daily, now));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(6), TaskHelper.NextWake(daily, now));

            // Every 3 days from a start long past: the next run is on the start's 3-day grid.
            var every = new ScheduleEntry { Type = EntryType.EveryNDays, IntervalDays = 3, StartDate = DateTime.Today.AddDays(-1000), SleepTime = new TimeSpan(23, 0, 0), WakeTime = new TimeSpan(6, 0, 0) };
            // The start is 1000 days back and 1000 % 3 = 1, so today is off the grid; yesterday is
            // on it but past, so the next sleep falls two days ahead at 23:00.
            DateTime s = TaskHelper.NextSleep(every, now);
            Assert.InRange(s, now, now.AddDays(3));
            Assert.Equal(0, (s.Date - every.StartDate).Days % 3);
            // The wake follows the found sleep by 7 hours: 23:00 plus 7 hours is 06:00 on the next
            // morning.
            Assert.Equal(s.AddHours(7), TaskHelper.NextWake(every, now));
            Assert.Contains("<DaysInterval>3</DaysInterval>", TaskHelper.SleepXml(every));

            // A Saturday-night sleep wakes on Sunday; a wake-only Saturday entry stays on Saturday.
            ScheduleEntry sat = Weekly(false, DayOfWeek.Saturday);
            // The wake time 06:00 is earlier than the sleep time 23:00, so a Saturday sleep's wake
            // crosses midnight to Sunday, in both the next-run time and the wake task's weekday
            // list.
            Assert.Equal(DayOfWeek.Saturday, TaskHelper.NextSleep(sat, now).DayOfWeek);
            Assert.Equal(DayOfWeek.Sunday, TaskHelper.NextWake(sat, now).DayOfWeek);
            Assert.Contains("<DaysOfWeek><Saturday/></DaysOfWeek>", TaskHelper.SleepXml(sat));
            Assert.Contains("<DaysOfWeek><Sunday/></DaysOfWeek>", TaskHelper.WakeXml(sat));
            // A wake-only entry has no sleep to follow, so its wake task keeps the ticked day
            // itself.
            Assert.Contains("<DaysOfWeek><Saturday/></DaysOfWeek>", TaskHelper.WakeXml(Weekly(true, DayOfWeek.Saturday)));

            var once = new ScheduleEntry { Type = EntryType.Once, SleepAt = new DateTime(2030, 1, 2, 23, 0, 0), WakeAt = new DateTime(2030, 1, 3, 7, 0, 0) };
            // The one-time trigger's StartBoundary is the local time written without an offset.
            Assert.Contains("<TimeTrigger><StartBoundary>2030-01-02T23:00:00</StartBoundary>", TaskHelper.SleepXml(once));
            Assert.Contains("<WakeToRun>true</WakeToRun>", TaskHelper.WakeXml(once));
        }

        [Fact]
        public void ScheduleEntry_DurationAndTexts()
        {
            // A wake earlier in the day than the sleep counts as the next day: 23:00 to 06:00
            // gives 7 hours and the wake text gets the next-day prefix.
            ScheduleEntry overnight = MainFormTests.Daily(23, 0, 6, 0);
            Assert.Equal(TimeSpan.FromHours(7), overnight.Duration);
            Assert.Equal(new[] { "每天", "23:00", "次日 06:00", "7小时0分" },
                new[] { overnight.TypeText, overnight.SleepText, overnight.WakeText, overnight.DurationText });
            ScheduleEntry sameDay = MainFormTests.Daily(13, 0, 14, 30);
            Assert.Equal("14:30", sameDay.WakeText);
            Assert.Equal("1小时30分", sameDay.DurationText);
            // Equal sleep and wake times give a full day, not zero.
            Assert.Equal(TimeSpan.FromDays(1), MainFormTests.Daily(8, 0, 8, 0).Duration);

            // From 2 January 23:00 to 12 January 08:00 is 9 days and 9 hours, and one-time texts
            // show full dates.
            var once = new ScheduleEntry { Type = EntryType.Once, SleepAt = new DateTime(2030, 1, 2, 23, 0, 0), WakeAt = new DateTime(2030, 1, 12, 8, 0, 0) };
            Assert.Equal(new[] { "一次性", "2030-01-02 23:00", "2030-01-12 08:00", "9天9小时0分" },
                new[] { once.TypeText, once.SleepText, once.WakeText, once.DurationText });

            ScheduleEntry wakeOnly = Weekly(true, DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Friday);
            // A wake-only entry has empty sleep and duration texts; its type text lists the ticked
            // days from Monday on and carries the wake-only mark.
            Assert.Equal(new[] { "每周 一三五（仅开机）", "", "06:00", "" },
                new[] { wakeOnly.TypeText, wakeOnly.SleepText, wakeOnly.WakeText, wakeOnly.DurationText });
            Assert.Equal("每 3 天", new ScheduleEntry { Type = EntryType.EveryNDays, IntervalDays = 3 }.TypeText);
        }

        /// <summary>
        /// Flattens every stored field, with the weekdays as seven digits, so that entries can be
        /// compared by value across a save and load.
        /// </summary>
        static string Fields(ScheduleEntry e)
        {
            return string.Join("|", e.Type, e.Enabled, e.WakeOnly, e.SleepAt, e.WakeAt, e.SleepTime, e.WakeTime,
                e.IntervalDays, e.StartDate, string.Concat(e.Weekdays.Select(b => b ? 1 : 0)));
        }

        [Fact]
        public void PlanStore_RoundTripAndDamagedInput()
        {
            var plan = new Plan();
            // Seconds, a disabled flag, a non-default interval and both weekend ends are chosen so
            // that any lost precision or shifted weekday bit breaks the round trip.
            plan.Entries.Add(new ScheduleEntry { Type = EntryType.Once, Enabled = false, SleepAt = new DateTime(2030, 1, 2, 23, 5, 7), WakeAt = new DateTime(2030, 1, 12, 8, 1, 0) });
            plan.Entries.Add(new ScheduleEntry { Type = EntryType.EveryNDays, IntervalDays = 4, StartDate = new DateTime(2029, 5, 6), SleepTime = new TimeSpan(22, 10, 0), WakeTime = new TimeSpan(5, 20, 0) });
            plan.Entries.Add(Weekly(true, DayOfWeek.Sunday, DayOfWeek.Saturday));
            plan.Entries.Add(MainFormTests.Daily(1, 2, 3, 4));
            Assert.Equal(plan.Entries.Select(Fields), PlanStore.Parse(PlanStore.Serialize(plan)).Entries.Select(Fields));

            // Lines before the first header and lines without '=' are dropped; an unknown name or
            // the number 9 as a type gives Once, unparsable or empty values keep their defaults, a
            // short Weekdays string sets only the positions it has, and the cut-off header starts
            // no third entry.
            Plan damaged = PlanStore.Parse("Type=Weekly\ngarbage\n[Entry]\nType=Bogus\nSleepTime=xx\nIntervalDays=\nWeekdays=01\n[Entry]\nType=9\nWakeOnly=1\n[Entr");
            Assert.Equal(2, damaged.Entries.Count);
            Assert.Equal(EntryType.Once, damaged.Entries[0].Type);
            Assert.Equal(TimeSpan.Zero, damaged.Entries[0].SleepTime);
            Assert.Equal(new[] { false, true, false, false, false, false, false }, damaged.Entries[0].Weekdays);
            Assert.Equal(EntryType.Once, damaged.Entries[1].Type);
            Assert.True(damaged.Entries[1].WakeOnly);

            Assert.Empty(PlanStore.Load().Entries);
            Directory.CreateDirectory(Log.Dir);
            // plan.ini lives in the data folder; bytes that cannot be read as a plan still load as
            // an empty plan instead of throwing.
            File.WriteAllBytes(Path.Combine(Log.Dir, "plan.ini"), new byte[] { 0xFF, 0xFE, 0, 1, 2, 0x5B });
            Assert.Empty(PlanStore.Load().Entries);
        }

        [Fact]
        public void FavoritesStore_KeepsNamesAndTextsAsGiven()
        {
            Assert.Empty(FavoritesStore.LoadAll());
            // Names and texts hold '=', brackets, outer spaces, literal backslash sequences, tabs,
            // CRLF, an empty text and a header-like name; the loaded list must equal the saved one
            // item for item and in order.
            var favs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("a = b [c]", "[Entry]\r\nType=Daily\r\n"),
                new KeyValuePair<string, string>(" 周末 \\n ", "x\\ty\n\tz\n"),
                new KeyValuePair<string, string>("[Entry]", "")
            };
            FavoritesStore.SaveAll(favs);
            Assert.Equal(favs, FavoritesStore.LoadAll());
        }

        [Fact]
        public void PlanExecutor_CountOrderAndFailure()
        {
            // A leftover task from a ninth entry exists before the rebuild; the final task list
            // leaves it out, so recreating also removes stale tasks.
            TaskHelper.Create("SleepWake-E9-Wake", "<Task/>");
            var plan = new Plan();
            plan.Entries.Add(MainFormTests.Daily(23, 0, 6, 0));
            plan.Entries.Add(MainFormTests.Daily(22, 0, 5, 0, false));
            plan.Entries.Add(Weekly(true, DayOfWeek.Monday));
            // Entry 1 needs sleep and wake (2), the disabled entry 2 needs none, and the wake-only
            // entry 3 needs one: 3 in all.
            Assert.Equal(3, PlanExecutor.CountTasks(plan));
            string error;
            Assert.True(PlanExecutor.RecreateTasks(plan, out error));
            // The fourth space-separated word of each create call is the task name; names follow
            // the 1-based entry position, so skipping disabled entry 2 leaves a gap rather than
            // renumbering.
            string[] created = File.ReadAllLines(Path.Combine(Env.Stubs, "calls.log"))
                .Where(l => l.StartsWith("schtasks.exe /create") && !l.Contains("E9")).Select(l => l.Split(' ')[3]).ToArray();
            Assert.Equal(new[] { "SleepWake-E1-Sleep", "SleepWake-E1-Wake", "SleepWake-E3-Wake" }, created);
            Assert.Equal(created, Env.Tasks());

            DateTime now = DateTime.Today.AddHours(12);
            // At noon, entry 1 wakes tomorrow at 06:00 and the Monday entry no earlier, so that is
            // the soonest wake.
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(6), PlanExecutor.NextWake(plan, now));
            plan.Entries[0].Enabled = false;
            plan.Entries[2].Enabled = false;
            // With entries 1 and 3 disabled and entry 2 already disabled, nothing is enabled and
            // there is no next wake.
            Assert.Null(PlanExecutor.NextWake(plan, now));

            plan.Entries[1].Enabled = true;
            // A stub folder under /dev/null cannot exist, so task creation fails; the variable is
            // restored in finally so later tests still find the stubs.
            Environment.SetEnvironmentVariable("SLEEPWAKE_STUB_DIR", "/dev/null/stubs");
            try { Assert.False(PlanExecutor.RecreateTasks(plan, out error)); }
            finally { Environment.SetEnvironmentVariable("SLEEPWAKE_STUB_DIR", Env.Stubs); }
            // With only entry 2 enabled, the error names its sleep task, the first one attempted.
            Assert.Equal("SleepWake-E2-Sleep", error);
        }

        [Fact]
        public void MainForm_ValidationMessages()
        {
            DateTime now = DateTime.Now;
            // Each key is the expected message and "" means valid; entries are numbered from 1
            // counting disabled ones, and the last case passes because a wake-only entry is not
            // held to the equal-times rule.
            var cases = new Dictionary<string, ScheduleEntry[]>
            {
                { "请至少启用一条计划。", new[] { MainFormTests.Daily(23, 0, 6, 0, false) } },
                { "第 2 条（一次性）的休眠时间已经过去，请修改。", new[] { MainFormTests.Daily(1, 0, 1, 0, false),
                    new ScheduleEntry { Type = EntryType.Once, SleepAt = now.AddMinutes(-1), WakeAt = now.AddHours(1) } } },
                { "第 1 条开机时间必须晚于休眠时间。", new[] { new ScheduleEntry { Type = EntryType.Once, SleepAt = now.AddHours(2), WakeAt = now.AddHours(1) } } },
                { "第 1 条（仅开机）的开机时间已经过去，请修改。", new[] { new ScheduleEntry { Type = EntryType.Once, WakeOnly = true, WakeAt = now.AddMinutes(-1) } } },
                { "第 1 条休眠和开机时间不能相同。", new[] { MainFormTests.Daily(7, 0, 7, 0) } },
                { "第 1 条没有勾选星期。", new[] { Weekly(true) } },
                { "", new[] { new ScheduleEntry { Type = EntryType.Daily, WakeOnly = true }, Weekly(false, DayOfWeek.Friday) } }
            };
            var got = new Dictionary<string, ScheduleEntry[]>();
            Ui.Run(() =>
            {
                using (var f = new MainForm())
                {
                    foreach (KeyValuePair<string, ScheduleEntry[]> c in cases)
                    {
                        var plan = new Plan();
                        plan.Entries.AddRange(c.Value);
                        // The private plan field is replaced directly and the private
                        // ValidateEntries is called by reflection; its out message comes back in
                        // args[0].
                        Ui.Set(f, "_plan", plan);
                        object[] args = { null };
                        bool ok = (bool)Ui.Call(f, "ValidateEntries", args);
                        Assert.Equal(c.Key == "", ok);
                        Assert.Equal(c.Key, args[0]);
                    }
                }
            });
        }

        [Fact]
        public void EntryDialog_ConfirmRefusals()
        {
            DateTime now = DateTime.Now;
            // Each entry must be refused on OK; the Ui timer answers every message box with OK and
            // records its text in order.
            var cases = new[]
            {
                new ScheduleEntry { Type = EntryType.Once, SleepAt = now.AddDays(1), WakeAt = now.AddDays(1).AddHours(-1) },
                new ScheduleEntry { Type = EntryType.Once, SleepAt = now.AddDays(-2), WakeAt = now.AddDays(-1) },
                new ScheduleEntry { Type = EntryType.Once, WakeOnly = true, WakeAt = now.AddDays(-1) },
                MainFormTests.Daily(7, 0, 7, 0),
                Weekly(false),
                Weekly(true)
            };
            Ui.Run(() =>
            {
                foreach (ScheduleEntry e in cases)
                {
                    using (var d = new EntryDialog(e))
                    {
                        // Show, not ShowDialog, keeps the click on this thread; a refusal leaves
                        // Result null and the dialog open.
                        d.Show();
                        Ui.Click(d, "确定");
                        Assert.Null(d.Result);
                        Assert.True(d.Visible);
                    }
                }
            });
            Assert.Equal(new[]
            {
                "开机时间必须晚于休眠时间。", "这个时间已经过去了，请重新选择。", "开机时间已经过去了，请重新选择。",
                "休眠和开机时间不能相同。", "请至少勾选一个星期。", "请至少勾选一个星期。"
            }, Ui.Messages);
        }

        [Fact]
        public async Task Cmd_ReadsBothStreamsAndKillsAHungChildAfter30Seconds()
        {
            string o1 = null, o2 = null;
            // 300000 bytes on stderr exceed a pipe's buffer, so unless Cmd drains both streams at
            // once the child blocks and the 20-second bound fails.
            Task<int> full = Task.Run(() => Cmd.Run("sh", "-c \"yes e 2>/dev/null | head -c 300000 >&2; echo ok\"", out o1));
            // exec makes sleep the process Cmd started, so killing it ends the child; Cmd must
            // give up, return -1 and keep the output read so far, trimmed to "started".
            Task<int> hung = Task.Run(() => Cmd.Run("sh", "-c \"echo started; exec sleep 600\"", out o2));
            Assert.True(full == await Task.WhenAny(full, Task.Delay(20000)), "a full stderr pipe blocked the read");
            Assert.Equal(0, await full);
            Assert.StartsWith("ok\n e\ne\n", o1);
            // The length shows that none of the stderr bytes were lost after the stdout line.
            Assert.Equal(300003, o1.Length);
            Assert.True(hung == await Task.WhenAny(hung, Task.Delay(45000)), "a hung child was never killed");
            Assert.Equal(-1, await hung);
            Assert.Equal("started", o2);
        }
    }
}
