/*
 * Dialog offering two independent tools. The first is a read-only capability check that queries
 * PowerInfo and lists each finding in a colour, plus a repair button that re-runs the check
 * afterwards. The second is a live test: it registers a one-shot scheduled task about three
 * minutes ahead, hibernates with shutdown /h, and after resume judges success by whether the
 * marker file exists. RunTest sets the test state fields and starts a one-second timer; TimerTick
 * polls those fields and gives the verdict. _testArmed blocks a second test until the first
 * finishes or fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SleepWake
{
    internal class SelfCheckForm : Form
    {
        private RichTextBox _rtbCheck;
        private RichTextBox _rtbTest;
        private Label _lblCheckSummary;
        private Label _lblTestSummary;
        private Button _btnTest;
        private Timer _timer;
        /// <summary>
        /// _testStart, _testTarget and _marker are meaningful only while _testArmed is true.
        /// RunTest sets all four together before starting the timer.
        /// </summary>
        private DateTime _testStart;
        private DateTime _testTarget;
        private string _marker;
        private bool _testArmed;

        public SelfCheckForm()
        {
            Text = "SleepWake · 自检";
            ClientSize = new Size(760, 660);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Theme.Bg;
            Font = new Font("Microsoft YaHei UI", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildUi();
            // A WinForms timer ticks on the UI thread, so TimerTick can update controls directly.
            // The timer starts only when a test is armed.
            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += TimerTick;
        }

        private void BuildUi()
        {
            var title = Theme.MakeLabel("自检", 24, 14, 200, 34, 16F, FontStyle.Bold, Theme.Ink);
            Controls.Add(title);
            var subtitle = Theme.MakeLabel("检测与测试相互独立；无论结果如何，主界面的计划与休眠功能都可以正常使用。",
                24, 48, 700, 22, 9F, FontStyle.Regular, Theme.Muted);
            Controls.Add(subtitle);

            // ---- 休眠检测 ----
            var boxCheck = new GroupBox();
            boxCheck.Text = "① 休眠能力检测（不实际休眠）";
            boxCheck.Bounds = new Rectangle(20, 82, 720, 262);
            boxCheck.BackColor = Color.White;
            boxCheck.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            boxCheck.ForeColor = Theme.Ink;
            Controls.Add(boxCheck);

            var cardCheck = Theme.CardPanel(16, 28, 540, 196);
            boxCheck.Controls.Add(cardCheck);
            _rtbCheck = Theme.MakeOutput(8, 8, 522, 178);
            cardCheck.Controls.Add(_rtbCheck);

            var btnCheck = Theme.MakeButton("开始检测", 580, 28, 110, 36, true);
            btnCheck.Click += (s, e) => RunCheck();
            boxCheck.Controls.Add(btnCheck);
            var btnFix = Theme.MakeButton("一键修复", 580, 74, 110, 36, false);
            btnFix.Click += (s, e) => Fix();
            boxCheck.Controls.Add(btnFix);

            _lblCheckSummary = Theme.MakeLabel("尚未检测。", 16, 230, 540, 22, 9.5F, FontStyle.Bold, Theme.Muted);
            boxCheck.Controls.Add(_lblCheckSummary);

            // ---- 休眠测试 ----
            var boxTest = new GroupBox();
            boxTest.Text = "② 功能测试（真实休眠约 3 分钟）";
            boxTest.Bounds = new Rectangle(20, 360, 720, 244);
            boxTest.BackColor = Color.White;
            boxTest.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            boxTest.ForeColor = Theme.Ink;
            Controls.Add(boxTest);

            var warn = Theme.MakeLabel("会立即休眠，约 3 分钟后由 RTC 自动唤醒；请先保存所有工作。",
                16, 26, 540, 22, 9F, FontStyle.Regular, Theme.Muted);
            boxTest.Controls.Add(warn);

            var cardTest = Theme.CardPanel(16, 56, 540, 130);
            boxTest.Controls.Add(cardTest);
            _rtbTest = Theme.MakeOutput(8, 8, 522, 112);
            cardTest.Controls.Add(_rtbTest);

            _btnTest = Theme.MakeButton("开始测试", 580, 56, 110, 36, false);
            _btnTest.Click += (s, e) => RunTest();
            boxTest.Controls.Add(_btnTest);

            _lblTestSummary = Theme.MakeLabel("尚未测试。", 16, 198, 540, 22, 9.5F, FontStyle.Bold, Theme.Muted);
            boxTest.Controls.Add(_lblTestSummary);

            var note = Theme.MakeLabel("提示：检测/测试结果仅供参考，不影响主功能。",
                24, 614, 540, 22, 8.5F, FontStyle.Regular, Theme.Muted);
            Controls.Add(note);

            var btnClose = Theme.MakeButton("关闭", 630, 610, 100, 34, false);
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);
        }

        /// <summary>
        /// The caret moves to the end with an empty selection so the colour applies only to the
        /// appended text. The colour is then reset so later text does not inherit it.
        /// </summary>
        private void AddLine(RichTextBox box, string text, Color color)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color;
            box.AppendText(text + Environment.NewLine);
            box.SelectionColor = box.ForeColor;
        }

        private void RunCheck()
        {
            _rtbCheck.Clear();
            // bad counts failures and warn counts risks. The summary tests bad first, so any
            // failure outranks warnings.
            int bad = 0, warn = 0;

            bool enabled = PowerInfo.HibernateEnabled;
            long hiberfile = PowerInfo.HiberFileSize();
            long freeC = PowerInfo.FreeSpaceC();
            // Three outcomes: enabled with a file is good; disabled is bad whatever the file size;
            // enabled with a size of zero or less is a warning.
            if (enabled && hiberfile > 0)
                AddLine(_rtbCheck, "✓ 休眠功能已开启（休眠文件 " + FormatSize(hiberfile) + "）", Theme.Good);
            else if (!enabled)
            {
                AddLine(_rtbCheck, "✗ 系统休眠功能未开启（HibernateEnabled=0）", Theme.Bad);
                bad++;
            }
            else
            {
                AddLine(_rtbCheck, "! 休眠已开启，但未找到休眠文件（可能尚未生成）", Theme.Warn);
                warn++;
            }
            // The whole disk-space check is skipped when FreeSpaceC returns zero or less. If a
            // hibernation file exists, free space must exceed its size. Otherwise more than 8 GiB
            // is required; the long cast keeps 8×1024³ (8,589,934,592) from overflowing int.
            // Example: no file and 5 GB free counts as bad.
            if (freeC > 0)
            {
                if (hiberfile > 0 && freeC > hiberfile)
                    AddLine(_rtbCheck, "✓ C 盘剩余 " + FormatSize(freeC) + "，足够容纳休眠文件", Theme.Good);
                else if (hiberfile <= 0 && freeC > (long)8 * 1024 * 1024 * 1024)
                    AddLine(_rtbCheck, "✓ C 盘剩余 " + FormatSize(freeC) + "，足够生成休眠文件", Theme.Good);
                else
                {
                    AddLine(_rtbCheck, "✗ C 盘剩余 " + FormatSize(freeC) + "，空间不足，休眠可能失败", Theme.Bad);
                    bad++;
                }
            }

            // Null means the firmware table could not be read. It is counted as a warning, the
            // same as an explicit false.
            bool? rtc = PowerInfo.RtcS4();
            if (rtc == true)
                AddLine(_rtbCheck, "✓ 固件支持 RTC 定时唤醒（ACPI RTC_S4=1）", Theme.Good);
            else if (rtc == false)
            {
                AddLine(_rtbCheck, "! 固件未声明 RTC 唤醒支持（RTC_S4=0），定时开机可能无效", Theme.Warn);
                warn++;
            }
            else
            {
                AddLine(_rtbCheck, "! 无法读取 ACPI 固件表，定时唤醒能力未知", Theme.Warn);
                warn++;
            }

            var wp = PowerInfo.WakeTimerPolicy();
            // Only 1 for both entries passes. Any other pair, such as 1/0, is a warning that shows
            // both values.
            if (wp != null && wp[0] == 1 && wp[1] == 1)
                AddLine(_rtbCheck, "✓ 唤醒定时器已允许（交流/电池）", Theme.Good);
            else if (wp != null)
            {
                AddLine(_rtbCheck, "! 唤醒定时器策略未全开（交流=" + wp[0] + "，电池=" + wp[1] + "），可点“一键修复”", Theme.Warn);
                warn++;
            }
            else
            {
                AddLine(_rtbCheck, "! 无法读取唤醒定时器策略", Theme.Warn);
                warn++;
            }

            if (PowerInfo.SchedulerRunning())
                AddLine(_rtbCheck, "✓ 任务计划服务运行正常", Theme.Good);
            else
            {
                AddLine(_rtbCheck, "✗ 任务计划服务未运行，无法创建计划", Theme.Bad);
                bad++;
            }

            // A negative battery value prints as "--". These informational lines never change the
            // bad or warn counts.
            int battery = PowerInfo.BatteryPercent();
            AddLine(_rtbCheck, "· 电池 " + (battery < 0 ? "--" : battery + "%") + " · " +
                (PowerInfo.OnAc() ? "交流电" : "电池供电") + " · 休眠一晚约耗 2%～6%", Theme.Muted);
            if (PowerInfo.FastStartupEnabled)
                AddLine(_rtbCheck, "· 已开启快速启动：注意“关机”不是休眠，定时开机只对休眠有效", Theme.Muted);

            string model = PowerInfo.ModelInfo();
            if (!string.IsNullOrEmpty(model))
                AddLine(_rtbCheck, "· 本机：" + model, Theme.Muted);

            if (bad > 0)
            {
                _lblCheckSummary.Text = "结论：异常（" + bad + " 项需要修复；功能仍可使用）";
                _lblCheckSummary.ForeColor = Theme.Bad;
            }
            else if (warn > 0)
            {
                _lblCheckSummary.Text = "结论：有风险（" + warn + " 项建议关注）";
                _lblCheckSummary.ForeColor = Theme.Warn;
            }
            else
            {
                _lblCheckSummary.Text = "结论：正常";
                _lblCheckSummary.ForeColor = Theme.Good;
            }
            Log.Test("check done: bad=" + bad + " warn=" + warn);
        }

        /// <summary>
        /// The finally block restores the cursor even if an enable call throws. The check re-runs
        /// before the message box, so the refreshed results are already on screen.
        /// </summary>
        private void Fix()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                PowerInfo.EnableHibernate();
                PowerInfo.EnableWakeTimers();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            RunCheck();
            MessageBox.Show("已尝试修复：开启休眠、打开唤醒定时器。\n请查看下面的检测结果。", "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void RunTest()
        {
            // Blocks a second test while one is pending; the button is also disabled for that
            // period.
            if (_testArmed) return;
            var ask = MessageBox.Show("将立即休眠，约 3 分钟后自动唤醒。\n请先保存所有工作。\n\n继续吗？",
                "功能测试", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ask != DialogResult.Yes) return;

            // A marker left from an earlier run is deleted so it cannot count as success. Errors
            // in this step are ignored.
            string marker = Path.Combine(Log.Dir, "selftest", "marker.txt");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                if (File.Exists(marker)) File.Delete(marker);
            }
            catch { }

            var target = DateTime.Now.AddMinutes(3);
            _rtbTest.Clear();
            // On failure the method returns before arming and before hibernating, so the machine
            // is never put to sleep without a wake task.
            if (!TaskHelper.Create(TaskHelper.TestTask, TaskHelper.SelfTestXml(target, marker)))
            {
                AddLine(_rtbTest, "✗ 测试任务创建失败（需要管理员权限）。", Theme.Bad);
                _lblTestSummary.Text = "结论：测试未开始";
                _lblTestSummary.ForeColor = Theme.Bad;
                return;
            }
            AddLine(_rtbTest, "已安排 " + target.ToString("HH:mm:ss") + " 自动唤醒，正在休眠…", Theme.Accent);
            _lblTestSummary.Text = "测试中…";
            _lblTestSummary.ForeColor = Theme.Accent;
            _btnTest.Enabled = false;
            _btnTest.Text = "测试中";

            // These fields and the timer are set before shutdown.exe is launched, so they are
            // already in place when the machine suspends and are there for polling after resume.
            _testStart = DateTime.Now;
            _testTarget = target;
            _marker = marker;
            _testArmed = true;
            _timer.Start();

            // /h 仅在系统启用休眠时生效；注意这不是 /s。
            Log.Test("selftest armed: target=" + target.ToString("yyyy-MM-dd HH:mm:ss"));
            // A nonzero exit code means hibernation did not start. Arming is undone: the test task
            // is deleted, the timer stops and the button returns to its idle state.
            int rc = Cmd.Run("shutdown.exe", "/h");
            if (rc != 0)
            {
                TaskHelper.Delete(TaskHelper.TestTask);
                _timer.Stop();
                _testArmed = false;
                _btnTest.Enabled = true;
                _btnTest.Text = "开始测试";
                AddLine(_rtbTest, "✗ 休眠命令执行失败（退出码 " + rc + "）。", Theme.Bad);
                _lblTestSummary.Text = "结论：休眠没有执行";
                _lblTestSummary.ForeColor = Theme.Bad;
            }
        }

        /// <summary>
        /// Two gates must both pass: at least 60 seconds since arming, and the current time at
        /// least 20 seconds past the target. Example: armed at 10:00:00 with a target of 10:03:00,
        /// the verdict comes no earlier than the first tick after 10:03:20.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            // 至少等待 60 秒再判定，避免休眠还没来得及发生
            if (!_testArmed) return;
            double elapsed = (DateTime.Now - _testStart).TotalSeconds;
            if (elapsed < 60) return;
            if (DateTime.Now < _testTarget.AddSeconds(20)) return;  // 给定时器/服务留余量

            // Disarming happens before the slower checks below, so any later tick returns at the
            // guard instead of judging the test again.
            _timer.Stop();
            _testArmed = false;
            _btnTest.Enabled = true;
            _btnTest.Text = "开始测试";

            bool ok = false;
            string executedAt = "";
            try
            {
                // Success means only that the marker file exists at verdict time. Its trimmed
                // contents are shown as the time the task ran. A read error leaves ok false.
                if (File.Exists(_marker))
                {
                    ok = true;
                    executedAt = File.ReadAllText(_marker).Trim();
                }
            }
            catch { }

            // 唤醒来源
            string wakeSource;
            Cmd.Run("powercfg.exe", "/lastwake", out wakeSource);
            // A null output becomes empty. Line breaks are flattened, CR to a space and LF to " /
            // ", so a multi-line report fits on one output line and one log entry.
            wakeSource = wakeSource == null ? "" : wakeSource.Replace("\r", " ").Replace("\n", " / ");

            if (ok)
            {
                AddLine(_rtbTest, "✓ 自动唤醒成功：唤醒任务于 " + executedAt + " 执行。", Theme.Good);
                // elapsed runs from arming to the tick that gave the verdict, so it includes
                // polling delay and the 20-second margin, not the exact wake time.
                AddLine(_rtbTest, "  从休眠到唤醒约 " + FormatDuration(elapsed) + "。", Theme.Muted);
                _lblTestSummary.Text = "结论：功能正常";
                _lblTestSummary.ForeColor = Theme.Good;
                Log.Test("selftest ok: elapsed=" + (int)elapsed + " marker=" + executedAt);
            }
            else
            {
                AddLine(_rtbTest, "✗ 没有检测到自动唤醒任务执行。", Theme.Bad);
                AddLine(_rtbTest, "  可能原因：① 不是 RTC 自动唤醒（例如手动按了电源键）；② 固件不支持从休眠唤醒；③ 唤醒定时器被禁用；④ 任务计划服务异常。", Theme.Muted);
                AddLine(_rtbTest, "  唤醒来源：" + wakeSource, Theme.Muted);
                _lblTestSummary.Text = "结论：测试失败（功能仍可使用，建议检查上面的原因）";
                _lblTestSummary.ForeColor = Theme.Bad;
                Log.Test("selftest failed: elapsed=" + (int)elapsed + " lastwake=" + wakeSource);
            }

            // The test task is removed after either outcome.
            TaskHelper.Delete(TaskHelper.TestTask);
        }

        /// <summary>
        /// Uses binary units. Zero or less prints "--"; at least 1 GiB prints one decimal in GB;
        /// anything smaller prints whole MB. Examples: 6,871,947,674 bytes gives "6.4 GB", and
        /// 536,870,912 bytes gives "512 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "--";
            double gb = bytes / 1024.0 / 1024 / 1024;
            if (gb >= 1) return gb.ToString("0.0") + " GB";
            return (bytes / 1024.0 / 1024).ToString("0") + " MB";
        }

        /// <summary>
        /// Both parts are truncated, not rounded: 200.7 seconds gives 3 分 20 秒.
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            int m = (int)(seconds / 60);
            int s = (int)(seconds % 60);
            return m + " 分 " + s + " 秒";
        }
    }
}
