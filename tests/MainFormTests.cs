/*
 * One test per feature of the main window and its dialogs, driven as a person would: the window is
 * opened as the program opens it, buttons are clicked, dialogs are filled in, and what was saved,
 * shown or asked of the stand-ins is read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SleepWake.Tests
{
    /// <summary>
    /// Each test starts from Env.Reset(), sets up the plan, favorites or tasks, opens the main
    /// window with Ui.WithMain, and checks what was saved, shown or created.
    /// </summary>
    public class MainFormTests
    {
        public MainFormTests() { Env.Reset(); }

        /// <summary>
        /// Builds a daily entry from hours and minutes. The enabled flag defaults to true, so a row
        /// can also be saved unticked.
        /// </summary>
        internal static ScheduleEntry Daily(int sh, int sm, int wh, int wm, bool enabled = true)
        {
            return new ScheduleEntry
            {
                Type = EntryType.Daily, Enabled = enabled,
                SleepTime = new TimeSpan(sh, sm, 0), WakeTime = new TimeSpan(wh, wm, 0)
            };
        }

        /// <summary>
        /// Controls are found by their field names, so renaming _list or any other looked-up field
        /// breaks these tests.
        /// </summary>
        static ListView List(MainForm f) { return Ui.Get<ListView>(f, "_list"); }

        [Fact]
        public void Start_RemovesLeftoversAndLoadsPlanAndFavorites()
        {
            // The second entry is unticked, so the status line must count one enabled entry out of
            // two.
            Env.SavePlan(Daily(23, 0, 6, 0), Daily(22, 0, 7, 0, false));
            FavoritesStore.SaveAll(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("周末", "") });
            // A DSH-Sleep task and a sleepwake_old.exe beside the executable are leftovers that
            // opening the window must remove, as checked after the window closes.
            TaskHelper.Create("DSH-Sleep", "<Task/>");
            string old = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sleepwake_old.exe");
            File.WriteAllText(old, "");

            Ui.WithMain(f =>
            {
                Assert.Equal(new[] { "每天", "每天" }, List(f).Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.False(List(f).Items[1].Checked);
                Assert.Equal("周末", Ui.Get<ComboBox>(f, "_favCombo").Text);
                Assert.Contains("共 2 条（启用 1）", Ui.Status(f));
            });
            Assert.False(File.Exists(old));
            Assert.Empty(Env.Tasks());
        }

        static void Add(MainForm f, Action<EntryDialog> fill)
        {
            // The handler is registered before the click because ShowDialog blocks until the
            // dialog closes.
            Ui.When<EntryDialog>(d => { fill(d); Ui.Click(d, "确定"); });
            Ui.Click(f, "添加条目");
        }

        [Fact]
        public void AddEntry_EveryTypeIsListedAndSaved()
        {
            Ui.WithMain(f =>
            {
                Add(f, d => { });
                // The type combo indexes follow what the assertions show: 0 one-off, 1 daily, 2
                // every N days, 3 weekly.
                Add(f, d => { Ui.Get<ComboBox>(d, "_typeCombo").SelectedIndex = 1; Ui.Get<CheckBox>(d, "_wakeOnly").Checked = true; });
                Add(f, d => { Ui.Get<ComboBox>(d, "_typeCombo").SelectedIndex = 2; Ui.Get<NumericUpDown>(d, "_everyN").Value = 5; });
                // Index 5 is Friday, as in Weekdays. The weekly row also shows Monday, so the
                // dialog starts with Monday ticked.
                Add(f, d => { Ui.Get<ComboBox>(d, "_typeCombo").SelectedIndex = 3; Ui.Get<CheckBox[]>(d, "_wd")[5].Checked = true; });
                Assert.Equal(new[] { "一次性", "每天（仅开机）", "每 5 天", "每周 一五" },
                    List(f).Items.Cast<ListViewItem>().Select(i => i.Text));
            });
            Plan p = PlanStore.Load();
            Assert.Equal(new[] { EntryType.Once, EntryType.Daily, EntryType.EveryNDays, EntryType.Weekly }, p.Entries.Select(e => e.Type).ToArray());
            // An untouched dialog gives a one-off from today 23:25 to tomorrow 06:31.
            Assert.Equal(DateTime.Today.AddHours(23).AddMinutes(25), p.Entries[0].SleepAt);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(6).AddMinutes(31), p.Entries[0].WakeAt);
            Assert.True(p.Entries[1].WakeOnly);
            Assert.Equal(5, p.Entries[2].IntervalDays);
            Assert.Equal(new[] { false, true, false, false, false, true, false }, p.Entries[3].Weekdays);
        }

        [Fact]
        public void EditEntry_ReplacesTheRowAndKeepsItsTick()
        {
            // The entry starts unticked, and after the edit it must still be unticked and keep its
            // 23:00 sleep time.
            Env.SavePlan(Daily(23, 0, 6, 0, false));
            Ui.WithMain(f =>
            {
                List(f).Items[0].Selected = true;
                Ui.When<EntryDialog>(d =>
                {
                    Ui.Get<ComboBox>(d, "_typeCombo").SelectedIndex = 3;
                    Ui.Get<CheckBox[]>(d, "_wd")[6].Checked = true;
                    Ui.Click(d, "确定");
                });
                Ui.Click(f, "编辑");
                Assert.Equal("每周 六", List(f).Items[0].Text);
            });
            ScheduleEntry e = PlanStore.Load().Entries.Single();
            Assert.Equal(EntryType.Weekly, e.Type);
            Assert.Equal(new TimeSpan(23, 0, 0), e.SleepTime);
            Assert.False(e.Enabled);
        }

        [Fact]
        public void DeleteEntry_AsksThenRemovesTheSelectedRow()
        {
            Env.SavePlan(Daily(23, 0, 6, 0), Daily(22, 0, 7, 0));
            Ui.WithMain(f =>
            {
                List(f).Items[1].Selected = true;
                // No keeps the row and Yes deletes it; both prompts name row 2, counting from one.
                Ui.Answer(DialogResult.No, DialogResult.Yes);
                Ui.Get<Button>(f, "_btnDelete").PerformClick();
                Assert.Equal(2, List(f).Items.Count);
                Ui.Get<Button>(f, "_btnDelete").PerformClick();
                Assert.Single(List(f).Items);
            });
            Assert.Equal(new[] { "删除第 2 条计划？", "删除第 2 条计划？" }, Ui.Messages);
            Assert.Equal(new TimeSpan(23, 0, 0), PlanStore.Load().Entries.Single().SleepTime);
        }

        [Fact]
        public void Untick_SavesAtOnceAndUpdatesStatus()
        {
            Env.SavePlan(Daily(23, 0, 6, 0));
            Ui.WithMain(f =>
            {
                // Unticking alone must save, with no separate save step, and clear both next times
                // in the status line.
                List(f).Items[0].Checked = false;
                Assert.Contains("共 1 条（启用 0） · 下次休眠：— · 下次开机：—", Ui.Status(f));
                Assert.False(PlanStore.Load().Entries[0].Enabled);
            });
        }

        [Fact]
        public void Favorites_SaveOverwriteLoadDelete()
        {
            Env.SavePlan(Daily(23, 0, 6, 0));
            // The name holds brackets and '=', characters that carry meaning in plan.ini lines.
            const string name = "工作日 [a=b]";
            Ui.WithMain(f =>
            {
                Ui.When<NameDialog>(d =>
                {
                    TextBox box = Ui.Find<TextBox>(d, t => true);
                    // Blank input is refused with a warning and the same dialog stays open. The
                    // padded name is then accepted and stored trimmed.
                    box.Text = "   ";
                    Ui.Click(d, "确定");
                    box.Text = " " + name + " ";
                    Ui.Click(d, "确定");
                });
                Ui.Click(f, "保存为收藏");
                // The second save confirms the dialog as it opens. Its prefilled name already
                // exists, so the overwrite prompt appears and Yes overwrites it.
                Ui.When<NameDialog>(d => Ui.Click(d, "确定"));
                Ui.Answer(DialogResult.Yes);
                Ui.Click(f, "保存为收藏");
                Assert.Equal(name, Ui.Get<ComboBox>(f, "_favCombo").Text);

                // The row is unticked after saving, so loading the favorite must bring the tick
                // back and save it.
                List(f).Items[0].Checked = false;
                Ui.Answer(DialogResult.Yes);
                Ui.Click(f, "加载");
                Assert.True(List(f).Items[0].Checked);
                Assert.True(PlanStore.Load().Entries[0].Enabled);

                Ui.Answer(DialogResult.Yes);
                Ui.Get<Button>(f, "_btnFavDel").PerformClick();
                Assert.Empty(Ui.Get<ComboBox>(f, "_favCombo").Items);
            });
            Assert.Equal(new[]
            {
                "请输入收藏名称。", "已保存收藏：" + name, "已存在同名收藏，覆盖吗？", "已保存收藏：" + name,
                "加载收藏会替换当前列表，继续吗？", "删除收藏“" + name + "”？"
            }, Ui.Messages);
            Assert.Empty(FavoritesStore.LoadAll());
        }

        [Fact]
        public void ApplyPlan_CreatesTasksAndTurnsOnHibernateAndWakeTimers()
        {
            // There are three rows, with the second unticked. Rows 1 and 3 give 2 + 1 = 3 tasks,
            // named by row number counting from one, so E2 is absent and E3 has only a wake task.
            Env.SavePlan(Daily(23, 0, 6, 0), Daily(22, 0, 7, 0, false),
                new ScheduleEntry { Type = EntryType.Daily, WakeOnly = true, WakeTime = new TimeSpan(7, 30, 0) });
            Ui.WithMain(f =>
            {
                Ui.Click(f, "应用计划");
                Assert.Contains("休眠可用 | 已建任务 3 个", Ui.Status(f));
            });
            // The summary lists only enabled rows, each with its row number, and the wake-only row
            // has an empty sleep column.
            Assert.Equal("计划已应用，共创建 3 个任务。\n\n1. 每天  23:00 → 次日 06:00\n3. 每天（仅开机）   → 07:30", Ui.Messages.Single());
            Assert.Equal(new[] { "SleepWake-E1-Sleep", "SleepWake-E1-Wake", "SleepWake-E3-Wake" }, Env.Tasks());
            Assert.True(PowerInfo.HibernateEnabled);
            Assert.Equal(new[] { 1, 1 }, PowerInfo.WakeTimerPolicy());
        }

        [Fact]
        public void ClearTasks_RemovesPlanAndQuickWakeTasksOnly()
        {
            Env.SavePlan(Daily(23, 0, 6, 0));
            // The self-test task is neither a plan task nor a quick-wake task, so clearing must
            // keep it; the saved plan must stay untouched too.
            foreach (string n in new[] { "SleepWake-E1-Wake", "SleepWake-QuickWake", "SleepWake-SelfTest" }) TaskHelper.Create(n, "<Task/>");
            Ui.WithMain(f =>
            {
                Ui.Answer(DialogResult.Yes);
                Ui.Click(f, "清除任务");
            });
            Assert.Equal("已删除计划任务。", Ui.Messages.Last());
            Assert.Equal(new[] { "SleepWake-SelfTest" }, Env.Tasks());
            Assert.Single(PlanStore.Load().Entries);
        }

        [Fact]
        public void CustomHibernate_RefusesAPastTimeThenCreatesQuickWakeAndHibernates()
        {
            DateTime wake = DateTime.Today.AddDays(2).AddHours(7).AddMinutes(15);
            Ui.WithMain(f =>
            {
                Ui.When<HibernateDialog>(d =>
                {
                    // A date in the past is refused first, which gives the only message box. The
                    // time picker is given the full DateTime, but only its time of day counts.
                    Ui.Get<DateTimePicker>(d, "_date").Value = DateTime.Today.AddDays(-1);
                    Ui.Click(d, "确定");
                    Ui.Get<DateTimePicker>(d, "_date").Value = wake.Date;
                    Ui.Get<DateTimePicker>(d, "_time").Value = wake;
                    Ui.Click(d, "确定");
                });
                Ui.Click(f, "自定义休眠…");
            });
            Assert.Equal(new[] { "开机时间已经过去了，请重新选择。" }, Ui.Messages);
            Assert.Equal(new[] { "SleepWake-QuickWake" }, Env.Tasks());
            // The quick-wake task's start boundary must be the chosen wake, to the second.
            Assert.Contains("<StartBoundary>" + wake.ToString("yyyy-MM-ddTHH:mm:ss"), Env.TaskXml("SleepWake-QuickWake"));
            Assert.NotEmpty(Env.Stub("hibernate.log"));
        }

        [Fact]
        public void OneClickHibernate_WarnsWithoutAWakeThenRebuildsTasksCountsDownAndHibernates()
        {
            // With the only entry unticked there is no next wake, so the first click warns and
            // does not hibernate. After the entry is ticked, the second click adds no message box.
            Env.SavePlan(Daily(23, 0, 6, 0, false));
            Ui.WithMain(f =>
            {
                Ui.Click(f, "一键休眠");
                Assert.StartsWith("列表里没有可用的开机时间。", Ui.Messages.Single());
                Assert.Empty(Env.Stub("hibernate.log"));
                List(f).Items[0].Checked = true;
                Ui.Click(f, "一键休眠");
            });
            Assert.Single(Ui.Messages);
            Assert.Equal(new[] { "SleepWake-E1-Sleep", "SleepWake-E1-Wake" }, Env.Tasks());
            Assert.NotEmpty(Env.Stub("hibernate.log"));
        }

        [Fact]
        public void ViewLogs_OpensTheDataFolder()
        {
            Ui.WithMain(f => Ui.Click(f, "查看日志"));
            // Explorer is started without waiting, so the test polls its log for up to five
            // seconds (50 × 100 ms).
            for (int i = 0; i < 50 && Env.Stub("explorer.log") == ""; i++) Thread.Sleep(100);
            Assert.Equal(Log.Dir, Env.Stub("explorer.log").Trim());
        }

        [Fact]
        public void StatusLine_ShowsPowerTasksEntriesAndNextTimes()
        {
            DateTime sleep = DateTime.Today.AddDays(3).AddHours(22), wake = DateTime.Today.AddDays(4).AddHours(7);
            // The wake-only entry is enabled but its wake was an hour ago, so it counts as enabled
            // without being the next wake. The third entry is unticked, which gives 3 entries with
            // 2 enabled.
            Env.SavePlan(new ScheduleEntry { Type = EntryType.Once, SleepAt = sleep, WakeAt = wake },
                new ScheduleEntry { Type = EntryType.Once, WakeOnly = true, WakeAt = DateTime.Now.AddHours(-1) },
                Daily(1, 0, 2, 0, false));
            PowerInfo.EnableHibernate();
            // One task exists beforehand, so the status line reports 1 created task.
            TaskHelper.Create("SleepWake-E1-Sleep", "<Task/>");
            Ui.WithMain(f => Assert.Equal("电池 -- · 交流电 · 休眠可用 | 已建任务 1 个 · 共 3 条（启用 2） · 下次休眠："
                + sleep.ToString("M月d日 HH:mm") + " · 下次开机：" + wake.ToString("M月d日 HH:mm"), Ui.Status(f)));
        }

        [Fact]
        public void SelfCheck_CheckFixAndLiveTest()
        {
            Ui.Run(() =>
            {
                using (var f = new SelfCheckForm())
                {
                    f.Show();
                    // Before any fix, hibernation and wake timers are off. After the fix,
                    // hibernation is on but hiberfil.sys is missing, which is reported as a risk
                    // rather than a fault.
                    Ui.Click(f, "开始检测");
                    string before = Ui.Get<RichTextBox>(f, "_rtbCheck").Text;
                    Assert.Contains("✗ 系统休眠功能未开启（HibernateEnabled=0）", before);
                    Assert.Contains("唤醒定时器策略未全开（交流=0，电池=0）", before);
                    Assert.Equal("结论：异常（1 项需要修复；功能仍可使用）", Ui.Get<Label>(f, "_lblCheckSummary").Text);

                    Ui.Click(f, "一键修复");
                    string after = Ui.Get<RichTextBox>(f, "_rtbCheck").Text;
                    Assert.Contains("! 休眠已开启，但未找到休眠文件", after);
                    Assert.Contains("✓ 唤醒定时器已允许（交流/电池）", after);
                    Assert.Contains("✓ 任务计划服务运行正常", after);
                    Assert.Equal("结论：有风险（2 项建议关注）", Ui.Get<Label>(f, "_lblCheckSummary").Text);

                    Ui.Answer(DialogResult.Yes);
                    Ui.Click(f, "开始测试");
                    string marker = Path.Combine(Log.Dir, "selftest", "marker.txt");
                    Assert.Contains("--selftest-marker &quot;" + marker + "&quot;", Env.TaskXml("SleepWake-SelfTest"));
                    Assert.NotEmpty(Env.Stub("hibernate.log"));
                    // What the task runs on wake; then the verdict is due.
                    Env.Run(new[] { "--selftest-marker", marker });
                    Ui.Set(f, "_testStart", DateTime.Now.AddMinutes(-4));
                    Ui.Set(f, "_testTarget", DateTime.Now.AddMinutes(-1));
                    Label verdict = Ui.Get<Label>(f, "_lblTestSummary");
                    // Events are pumped so the form can update the verdict, for up to five
                    // seconds.
                    for (int i = 0; i < 50 && verdict.Text == "测试中…"; i++) { Application.DoEvents(); Thread.Sleep(100); }
                    Assert.Equal("结论：功能正常", verdict.Text);
                }
            });
            Assert.StartsWith("已尝试修复", Ui.Messages[0]);
            // No task may remain once the window is closed, including the self-test task.
            Assert.Empty(Env.Tasks());
        }
    }
}
