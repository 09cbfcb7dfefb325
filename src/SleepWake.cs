/*
 * Runs console commands and collects their output, and provides two dialogs: a topmost countdown
 * the user can cancel before sleeping, and an editor that builds and checks one schedule entry.
 * The editor creates all four type panels up front at the same spot and only toggles their
 * visibility. Its constructor fills the panels from an existing entry or from defaults, then sets
 * _ready so change handlers start refreshing the duration line. BuildEntry reads the selected
 * panel into a fresh ScheduleEntry. UpdateDuration shows it live, and Confirm repeats the checks
 * before handing it back through Result with DialogResult.OK.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SleepWake
{
    /// <summary>
    /// Process helpers that never throw to the caller: failures become a -1 result or are ignored.
    /// </summary>
    static class Cmd
    {
        /// <summary>
        /// Starts exe hidden, waits for it and returns its exit code, with stdout and stderr joined
        /// by a space and trimmed into output. It returns -1 both when the process is killed after
        /// 30 seconds and when starting it throws, and in the latter case output holds the
        /// exception message. Example: stdout "ok\r\n" and empty stderr give output "ok".
        /// </summary>
        public static int Run(string exe, string args, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                // Redirecting the streams requires UseShellExecute to be false; otherwise
                // Process.Start throws and the catch returns -1.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Both streams are decoded with the system's default code page rather than UTF-8.
                psi.StandardOutputEncoding = Encoding.Default;
                psi.StandardErrorEncoding = Encoding.Default;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read while the timed wait below runs, so a child that fills
                    // one pipe cannot block, and a child that never exits is still killed.
                    Task<string> o = p.StandardOutput.ReadToEndAsync();
                    Task<string> e = p.StandardError.ReadToEndAsync();
                    // 30000 ms limit; on timeout the result is -1, with what each stream held if
                    // it closes within a second of the kill.
                    if (!p.WaitForExit(30000))
                    {
                        // Kill can throw if the process exited in the meantime; that is ignored.
                        try { p.Kill(); } catch { }
                        output = ((o.Wait(1000) ? o.Result : "") + " " + (e.Wait(1000) ? e.Result : "")).Trim();
                        return -1;
                    }
                    output = (o.Result + " " + e.Result).Trim();
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { output = ex.Message; return -1; }
        }

        /// <summary>
        /// Overload for callers that need only the exit code; the output is discarded.
        /// </summary>
        public static int Run(string exe, string args)
        {
            string o; return Run(exe, args, out o);
        }

        /// <summary>
        /// Opens path in Explorer, wrapping it in quotes so a path with spaces stays one argument;
        /// a failure to start is ignored.
        /// </summary>
        public static void OpenFolder(string path)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", "\"" + path + "\"");
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch { }
        }
    }

    // A countdown form shown just before the computer goes to sleep. The user
    // may cancel it; when the countdown runs out it closes with OK.
    class CountdownForm : Form
    {
        Timer _timer;
        /// <summary>
        /// Seconds remaining; set from the constructor and decremented only by the timer.
        /// </summary>
        int _left;
        Label _label;
        /// <summary>
        /// Text shown above the countdown line on every refresh.
        /// </summary>
        string _prefix;

        /// <summary>
        /// The one-second timer starts inside the constructor, so the countdown runs from
        /// construction rather than from Show. With seconds = 3 the label shows 3, then 2, then 1,
        /// and the third tick closes with OK. A value of 0 or less still waits one tick before
        /// closing.
        /// </summary>
        public CountdownForm(int seconds, string prefix)
        {
            _prefix = prefix;
            _left = seconds;
            Text = "SleepWake · 休眠";
            ClientSize = new Size(400, 178);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            BackColor = Theme.Bg;
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _label = Theme.MakeLabel("", 24, 18, 352, 96, 9.5f, FontStyle.Regular, Theme.Ink);
            Controls.Add(_label);
            UpdateText();

            Button cancel = Theme.MakeButton("取消", 155, 128, 90, 32, false);
            // Stopping the timer first keeps a later tick from replacing Cancel with OK.
            cancel.Click += delegate
            {
                _timer.Stop();
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);
            // CancelButton makes Esc take the same cancel path.
            CancelButton = cancel;

            _timer = new Timer();
            _timer.Interval = 1000;
            // Each tick decrements before checking, so the label never shows 0; reaching zero or
            // below ends the countdown with OK.
            _timer.Tick += delegate
            {
                _left--;
                if (_left <= 0)
                {
                    _timer.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    UpdateText();
                }
            };
            _timer.Start();
        }

        void UpdateText()
        {
            _label.Text = _prefix + "\n\n" + _left + " 秒后休眠…";
        }

        /// <summary>
        /// Stops the timer however the form closes, including the title-bar button, so no tick runs
        /// after closing.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (_timer != null) _timer.Stop();
        }
    }

    /// <summary>
    /// Modal editor for one ScheduleEntry; after OK the caller reads Result, which stays null if
    /// the dialog is cancelled.
    /// </summary>
    class EntryDialog : Form
    {
        ComboBox _typeCombo;
        CheckBox _wakeOnly;
        /// <summary>
        /// One panel per entry type, all with the same bounds; only the one matching _typeCombo is
        /// visible.
        /// </summary>
        Panel _pOnce, _pDaily, _pEvery, _pWeekly;
        Label _onceSleepLabel;
        DateTimePicker _onceSleepDate, _onceSleepTime;
        Label _onceWakeLabel;
        DateTimePicker _onceWakeDate, _onceWakeTime;
        Label _onceHint;
        Label _dailySleepLabel;
        DateTimePicker _dailySleep;
        Label _dailyWakeLabel;
        DateTimePicker _dailyWake;
        Label _dailyHint;
        Label _everySleepLabel;
        DateTimePicker _everySleep;
        Label _everyWakeLabel;
        DateTimePicker _everyWake;
        NumericUpDown _everyN;
        DateTimePicker _everyStart;
        Label _weeklySleepLabel;
        DateTimePicker _weeklySleep;
        Label _weeklyWakeLabel;
        DateTimePicker _weeklyWake;
        /// <summary>
        /// Index 0 is the first label in the weekday row; the boxes are copied index for index to
        /// and from ScheduleEntry.Weekdays.
        /// </summary>
        CheckBox[] _wd;
        Label _weeklyHint;
        Label _lblDuration;
        /// <summary>
        /// False while the constructor fills controls, so handlers fired by that filling skip
        /// UpdateDuration and the wake-only refresh; the constructor then runs those updates once
        /// itself.
        /// </summary>
        bool _ready = false;
        public ScheduleEntry Result = null;
        /// <summary>
        /// Carries the edited entry's Enabled flag through unchanged, since no control edits it;
        /// new entries get true.
        /// </summary>
        bool _enabled = true;

        /// <summary>
        /// A null edit means adding: defaults are loaded. Otherwise the entry fills the panels. The
        /// three calls after _ready is set bring panel visibility, the wake-only layout and the
        /// duration line in line with the loaded values.
        /// </summary>
        public EntryDialog(ScheduleEntry edit)
        {
            Text = edit == null ? "添加计划" : "编辑计划";
            ClientSize = new Size(560, 388);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Bg;
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildUi();

            if (edit != null) LoadEntry(edit); else LoadDefaults();
            _ready = true;
            UpdatePanels();
            ApplyWakeOnly();
            UpdateDuration();
        }

        void BuildUi()
        {
            // Row 1: type selector + wake-only toggle
            Controls.Add(Theme.MakeLabel("类型", 24, 18, 50, 24, 9f, FontStyle.Regular, Theme.Muted));
            // Item order must match EntryType's numeric values: the index is cast to EntryType in
            // UpdatePanels and BuildEntry and set from it in LoadEntry.
            _typeCombo = new ComboBox();
            _typeCombo.Bounds = new Rectangle(80, 14, 200, 28);
            _typeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _typeCombo.Font = new Font("Microsoft YaHei UI", 9f);
            _typeCombo.Items.Add("一次性");
            _typeCombo.Items.Add("每天");
            _typeCombo.Items.Add("每 N 天");
            _typeCombo.Items.Add("每周");
            // Set before the handler is attached, so it triggers nothing.
            _typeCombo.SelectedIndex = 0;
            _typeCombo.SelectedIndexChanged += delegate
            {
                UpdatePanels();
                ApplyWakeOnly();
                UpdateDuration();
            };
            Controls.Add(_typeCombo);

            _wakeOnly = new CheckBox();
            _wakeOnly.Text = "仅开机（不设休眠时间）";
            _wakeOnly.Bounds = new Rectangle(300, 16, 210, 24);
            _wakeOnly.Font = new Font("Microsoft YaHei UI", 9f);
            _wakeOnly.BackColor = Color.Transparent;
            _wakeOnly.CheckedChanged += delegate
            {
                // Ignores changes made while the constructor loads values.
                if (!_ready) return;
                ApplyWakeOnly();
                UpdateDuration();
            };
            Controls.Add(_wakeOnly);

            // Row 2: per-type panels (at the same position, toggled)
            _pOnce = MakePanel();
            _onceSleepLabel = Theme.MakeLabel("休眠", 0, 14, 50, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pOnce.Controls.Add(_onceSleepLabel);
            _onceSleepDate = Theme.MakeDate(56, 10, 180);
            _onceSleepTime = Theme.MakeTime(244, 10, 110);
            _pOnce.Controls.Add(_onceSleepDate);
            _pOnce.Controls.Add(_onceSleepTime);
            _onceWakeLabel = Theme.MakeLabel("开机", 0, 60, 50, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pOnce.Controls.Add(_onceWakeLabel);
            _onceWakeDate = Theme.MakeDate(56, 56, 180);
            _onceWakeTime = Theme.MakeTime(244, 56, 110);
            _pOnce.Controls.Add(_onceWakeDate);
            _pOnce.Controls.Add(_onceWakeTime);
            _onceHint = Theme.MakeLabel("一次性可以跨多天：例如 11 月 11 日休眠、11 月 21 日开机。",
                0, 104, 512, 50, 8.5f, FontStyle.Regular, Theme.Muted);
            _pOnce.Controls.Add(_onceHint);

            _pDaily = MakePanel();
            _dailySleepLabel = Theme.MakeLabel("休眠时间", 0, 14, 70, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pDaily.Controls.Add(_dailySleepLabel);
            _dailySleep = Theme.MakeTime(80, 10, 110);
            _pDaily.Controls.Add(_dailySleep);
            _dailyWakeLabel = Theme.MakeLabel("开机时间", 0, 60, 70, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pDaily.Controls.Add(_dailyWakeLabel);
            _dailyWake = Theme.MakeTime(80, 56, 110);
            _pDaily.Controls.Add(_dailyWake);
            _dailyHint = Theme.MakeLabel("不设日期；开机时间早于休眠时间时，自动算作次日。",
                0, 104, 512, 40, 8.5f, FontStyle.Regular, Theme.Muted);
            _pDaily.Controls.Add(_dailyHint);

            _pEvery = MakePanel();
            _pEvery.Controls.Add(Theme.MakeLabel("每", 0, 14, 24, 24, 9f, FontStyle.Regular, Theme.Muted));
            // Range 1 to 365; LoadEntry raises stored values below 1 to 1.
            _everyN = new NumericUpDown();
            _everyN.Bounds = new Rectangle(28, 10, 70, 28);
            _everyN.Minimum = 1;
            _everyN.Maximum = 365;
            _everyN.Value = 3;
            _everyN.Font = new Font("Microsoft YaHei UI", 9f);
            _pEvery.Controls.Add(_everyN);
            _pEvery.Controls.Add(Theme.MakeLabel("天", 104, 14, 20, 24, 9f, FontStyle.Regular, Theme.Muted));
            _pEvery.Controls.Add(Theme.MakeLabel("起始日期", 130, 14, 60, 24, 9f, FontStyle.Regular, Theme.Muted));
            _everyStart = Theme.MakeDate(194, 10, 150);
            _pEvery.Controls.Add(_everyStart);
            _everySleepLabel = Theme.MakeLabel("休眠时间", 0, 60, 70, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pEvery.Controls.Add(_everySleepLabel);
            _everySleep = Theme.MakeTime(80, 56, 110);
            _pEvery.Controls.Add(_everySleep);
            _everyWakeLabel = Theme.MakeLabel("开机时间", 0, 104, 70, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pEvery.Controls.Add(_everyWakeLabel);
            _everyWake = Theme.MakeTime(80, 100, 110);
            _pEvery.Controls.Add(_everyWake);

            _pWeekly = MakePanel();
            _pWeekly.Controls.Add(Theme.MakeLabel("周几", 0, 14, 40, 24, 9f, FontStyle.Regular, Theme.Muted));
            // Seven day checkboxes spaced 66 px apart; each change calls UpdateDuration, which
            // does nothing until _ready.
            _wd = new CheckBox[7];
            string[] wdn = new string[] { "日", "一", "二", "三", "四", "五", "六" };
            for (int i = 0; i < 7; i++)
            {
                CheckBox cb = new CheckBox();
                cb.Text = wdn[i];
                cb.Bounds = new Rectangle(46 + i * 66, 10, 60, 24);
                cb.Font = new Font("Microsoft YaHei UI", 9f);
                cb.BackColor = Color.Transparent;
                cb.CheckedChanged += delegate { UpdateDuration(); };
                _wd[i] = cb;
                _pWeekly.Controls.Add(cb);
            }
            _weeklySleepLabel = Theme.MakeLabel("休眠时间", 0, 60, 70, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pWeekly.Controls.Add(_weeklySleepLabel);
            _weeklySleep = Theme.MakeTime(80, 56, 110);
            _pWeekly.Controls.Add(_weeklySleep);
            _weeklyWakeLabel = Theme.MakeLabel("开机时间", 0, 104, 70, 24, 9f, FontStyle.Regular, Theme.Muted);
            _pWeekly.Controls.Add(_weeklyWakeLabel);
            _weeklyWake = Theme.MakeTime(80, 100, 110);
            _pWeekly.Controls.Add(_weeklyWake);
            _weeklyHint = Theme.MakeLabel("勾选每周执行的星期；开机若在次日，会自动顺延。",
                0, 144, 512, 40, 8.5f, FontStyle.Regular, Theme.Muted);
            _pWeekly.Controls.Add(_weeklyHint);

            // A single duration line below the panels, shared by every type.
            _lblDuration = Theme.MakeLabel("", 24, 258, 512, 24, 9.5f, FontStyle.Bold, Theme.Ink);
            Controls.Add(_lblDuration);
            Controls.Add(Theme.MakeLabel("提示：每条计划 = 一次休眠 + 一次开机；开机时刻必须晚于休眠时刻。",
                24, 286, 512, 32, 8.5f, FontStyle.Regular, Theme.Muted));

            // Enter and the OK button both run Confirm.
            Button ok = Theme.MakeButton("确定", 350, 332, 90, 34, true);
            ok.Click += delegate { Confirm(); };
            Controls.Add(ok);
            Button cancel = Theme.MakeButton("取消", 450, 332, 90, 34, false);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Creates a transparent panel at the shared row-2 bounds and adds it to the form, so all
        /// type panels overlap exactly.
        /// </summary>
        Panel MakePanel()
        {
            Panel p = new Panel();
            p.Bounds = new Rectangle(24, 60, 512, 190);
            p.BackColor = Color.Transparent;
            Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Fills every panel, not only the visible one, so switching type shows usable values. Once
        /// gets sleep 23:25 today and wake 06:31 tomorrow. The recurring types get the same clock
        /// times, every 3 days from today, and only box 1 ticked for weekly.
        /// </summary>
        void LoadDefaults()
        {
            DateTime now = DateTime.Today;
            _onceSleepDate.Value = now;
            // Time pickers are read only for their time of day, so today's midnight plus an offset
            // just sets the clock: AddHours(23).AddMinutes(25) gives 23:25.
            _onceSleepTime.Value = now.AddHours(23).AddMinutes(25);
            _onceWakeDate.Value = now.AddDays(1);
            _onceWakeTime.Value = now.AddHours(6).AddMinutes(31);
            _dailySleep.Value = now.AddHours(23).AddMinutes(25);
            _dailyWake.Value = now.AddHours(6).AddMinutes(31);
            _everyN.Value = 3;
            _everyStart.Value = now;
            _everySleep.Value = now.AddHours(23).AddMinutes(25);
            _everyWake.Value = now.AddHours(6).AddMinutes(31);
            _weeklySleep.Value = now.AddHours(23).AddMinutes(25);
            _weeklyWake.Value = now.AddHours(6).AddMinutes(31);
            for (int i = 0; i < 7; i++) _wd[i].Checked = false;
            _wd[1].Checked = true;
            _wakeOnly.Checked = false;
        }

        /// <summary>
        /// Once entries feed the same DateTime to both the date and time pickers, because
        /// BuildEntry takes the date from one and the time of day from the other. Recurring entries
        /// copy their shared SleepTime and WakeTime into all three recurring panels, so switching
        /// type keeps the times.
        /// </summary>
        void LoadEntry(ScheduleEntry e)
        {
            _enabled = e.Enabled;
            _wakeOnly.Checked = e.WakeOnly;
            // Setting the index fires the combo handler, but UpdateDuration still returns early
            // until _ready.
            _typeCombo.SelectedIndex = (int)e.Type;
            if (e.Type == EntryType.Once)
            {
                _onceSleepDate.Value = e.SleepAt;
                _onceSleepTime.Value = e.SleepAt;
                _onceWakeDate.Value = e.WakeAt;
                _onceWakeTime.Value = e.WakeAt;
            }
            else
            {
                _dailySleep.Value = DateTime.Today.Add(e.SleepTime);
                _dailyWake.Value = DateTime.Today.Add(e.WakeTime);
                _everyN.Value = Math.Max(1, e.IntervalDays);
                _everyStart.Value = e.StartDate;
                _everySleep.Value = DateTime.Today.Add(e.SleepTime);
                _everyWake.Value = DateTime.Today.Add(e.WakeTime);
                _weeklySleep.Value = DateTime.Today.Add(e.SleepTime);
                _weeklyWake.Value = DateTime.Today.Add(e.WakeTime);
                for (int i = 0; i < 7; i++) _wd[i].Checked = e.Weekdays[i];
            }
        }

        /// <summary>
        /// Shows only the panel whose type matches the combo index.
        /// </summary>
        void UpdatePanels()
        {
            EntryType t = (EntryType)_typeCombo.SelectedIndex;
            _pOnce.Visible = t == EntryType.Once;
            _pDaily.Visible = t == EntryType.Daily;
            _pEvery.Visible = t == EntryType.EveryNDays;
            _pWeekly.Visible = t == EntryType.Weekly;
        }

        /// <summary>
        /// Applies the wake-only state to all four panels at once, so the layout is right whichever
        /// type is shown later. It hides the sleep controls, moves the wake row and hint into the
        /// freed space and swaps the hint text. The non-wake-only Top values must stay equal to the
        /// positions set in BuildUi.
        /// </summary>
        void ApplyWakeOnly()
        {
            bool wo = _wakeOnly.Checked;
            // Hide the sleep row; move the wake row up.
            _onceSleepLabel.Visible = !wo; _onceSleepDate.Visible = !wo; _onceSleepTime.Visible = !wo;
            _onceWakeLabel.Top = wo ? 14 : 60;
            _onceWakeDate.Top = wo ? 10 : 56;
            _onceWakeTime.Top = wo ? 10 : 56;
            _onceHint.Top = wo ? 60 : 104;
            _onceHint.Text = wo ? "仅开机：只有开机时间；到点时电脑在休眠才会自动开机。"
                : "一次性可以跨多天：例如 11 月 11 日休眠、11 月 21 日开机。";

            _dailySleepLabel.Visible = !wo; _dailySleep.Visible = !wo;
            _dailyWakeLabel.Top = wo ? 14 : 60;
            _dailyWake.Top = wo ? 10 : 56;
            _dailyHint.Top = wo ? 60 : 104;
            _dailyHint.Text = wo ? "仅开机：到点自动开机（需电脑处于休眠），不会自动休眠。"
                : "不设日期；开机时间早于休眠时间时，自动算作次日。";

            _everySleepLabel.Visible = !wo; _everySleep.Visible = !wo;
            // Every-N keeps its interval row at the top, so its wake row moves up only to the
            // second row.
            _everyWakeLabel.Top = wo ? 60 : 104;
            _everyWake.Top = wo ? 56 : 100;

            _weeklySleepLabel.Visible = !wo; _weeklySleep.Visible = !wo;
            _weeklyWakeLabel.Top = wo ? 60 : 104;
            _weeklyWake.Top = wo ? 56 : 100;
            _weeklyHint.Top = wo ? 104 : 144;
            _weeklyHint.Text = wo ? "仅开机：勾选每周执行的星期；到点时电脑在休眠才会自动开机。"
                : "勾选每周执行的星期；开机若在次日，会自动顺延。";
        }

        /// <summary>
        /// Builds a new entry from the selected type's panel only; values in other panels are not
        /// copied. Recurring times keep only hours and minutes, so seconds in a picker never reach
        /// the entry. Daily is the final else branch.
        /// </summary>
        ScheduleEntry BuildEntry()
        {
            ScheduleEntry e = new ScheduleEntry();
            e.Enabled = _enabled;
            e.WakeOnly = _wakeOnly.Checked;
            e.Type = (EntryType)_typeCombo.SelectedIndex;
            if (e.Type == EntryType.Once)
            {
                // Sleep only applies when it's a sleep-and-wake entry.
                if (!e.WakeOnly)
                    e.SleepAt = _onceSleepDate.Value.Date.Add(_onceSleepTime.Value.TimeOfDay);
                // Date from the date picker plus clock from the time picker: a chosen day plus
                // 06:31 gives that day at 06:31.
                e.WakeAt = _onceWakeDate.Value.Date.Add(_onceWakeTime.Value.TimeOfDay);
            }
            else if (e.Type == EntryType.EveryNDays)
            {
                e.IntervalDays = (int)_everyN.Value;
                e.StartDate = _everyStart.Value.Date;
                e.SleepTime = new TimeSpan(_everySleep.Value.Hour, _everySleep.Value.Minute, 0);
                e.WakeTime = new TimeSpan(_everyWake.Value.Hour, _everyWake.Value.Minute, 0);
            }
            else if (e.Type == EntryType.Weekly)
            {
                e.SleepTime = new TimeSpan(_weeklySleep.Value.Hour, _weeklySleep.Value.Minute, 0);
                e.WakeTime = new TimeSpan(_weeklyWake.Value.Hour, _weeklyWake.Value.Minute, 0);
                for (int i = 0; i < 7; i++) e.Weekdays[i] = _wd[i].Checked;
            }
            else
            {
                e.SleepTime = new TimeSpan(_dailySleep.Value.Hour, _dailySleep.Value.Minute, 0);
                e.WakeTime = new TimeSpan(_dailyWake.Value.Hour, _dailyWake.Value.Minute, 0);
                // Daily entries get today's date as StartDate every time they are built, including
                // when an existing entry is edited.
                e.StartDate = DateTime.Today;
            }
            return e;
        }

        /// <summary>
        /// Rebuilds the entry and shows its duration, colouring invalid input with Theme.Bad. It is
        /// called from the type, wake-only and weekday handlers and once at the end of the
        /// constructor. Wake-only entries show a fixed message, since they have no sleep time to
        /// measure from.
        /// </summary>
        void UpdateDuration()
        {
            if (!_ready) return;
            if (_wakeOnly.Checked)
            {
                _lblDuration.Text = "仅开机：到点自动开机（需电脑处于休眠；不会自动休眠）";
                _lblDuration.ForeColor = Theme.Ink;
                return;
            }
            ScheduleEntry e = BuildEntry();
            if (e.Type == EntryType.Once)
            {
                if (e.WakeAt <= e.SleepAt)
                {
                    _lblDuration.Text = "休眠时长：无效（开机必须晚于休眠）";
                    _lblDuration.ForeColor = Theme.Bad;
                }
                else
                {
                    _lblDuration.Text = "休眠时长：" + e.DurationText;
                    _lblDuration.ForeColor = Theme.Ink;
                }
            }
            else
            {
                // Recurring entries are invalid only when the two times are equal; any other pair
                // is valid.
                if (e.SleepTime == e.WakeTime)
                {
                    _lblDuration.Text = "休眠和开机时间不能相同";
                    _lblDuration.ForeColor = Theme.Bad;
                }
                else
                {
                    // A wake time at or before the sleep time rolls to the next day: sleep 23:25
                    // with wake 06:31 reads as next day, while sleep 13:00 with wake 14:00 reads
                    // as same day. Equal times were handled above, so <= acts here as <.
                    string when = e.WakeTime <= e.SleepTime ? "次日 " : "同日 ";
                    _lblDuration.Text = "休眠时长：" + e.DurationText
                        + "（开机：" + when + e.WakeTime.ToString(@"hh\:mm") + "）";
                    _lblDuration.ForeColor = Theme.Ink;
                }
            }
        }

        /// <summary>
        /// Repeats UpdateDuration's checks and also rejects a once entry whose wake time has
        /// already passed. On success it stores the entry in Result and closes with OK. On failure
        /// it shows a warning and returns, leaving the dialog open.
        /// </summary>
        void Confirm()
        {
            ScheduleEntry e = BuildEntry();
            // Wake-only entries skip all sleep checks: a once entry needs only a future WakeAt,
            // weekly needs at least one day, and daily and every-N are accepted as they are.
            if (e.WakeOnly)
            {
                if (e.Type == EntryType.Once && e.WakeAt <= DateTime.Now)
                {
                    MessageBox.Show("开机时间已经过去了，请重新选择。", "SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (e.Type == EntryType.Weekly)
                {
                    bool any = false;
                    for (int i = 0; i < 7; i++) if (e.Weekdays[i]) any = true;
                    if (!any)
                    {
                        MessageBox.Show("请至少勾选一个星期。", "SleepWake",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                Result = e;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            if (e.Type == EntryType.Once)
            {
                // Once entries span real dates, so the wake moment must be strictly after the
                // sleep moment, even across many days.
                if (e.WakeAt <= e.SleepAt)
                {
                    MessageBox.Show("开机时间必须晚于休眠时间。", "SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Compared with the clock at the moment of confirming, so a wake time that passed
                // while the dialog was open is rejected too.
                if (e.WakeAt <= DateTime.Now)
                {
                    MessageBox.Show("这个时间已经过去了，请重新选择。", "SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                // Recurring entries only need different times, since an earlier wake time counts
                // as the next day.
                if (e.SleepTime == e.WakeTime)
                {
                    MessageBox.Show("休眠和开机时间不能相同。", "SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (e.Type == EntryType.Weekly)
                {
                    bool any = false;
                    for (int i = 0; i < 7; i++) if (e.Weekdays[i]) any = true;
                    if (!any)
                    {
                        MessageBox.Show("请至少勾选一个星期。", "SleepWake",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
            // Reached only after every check for the chosen type has passed.
            Result = e;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
