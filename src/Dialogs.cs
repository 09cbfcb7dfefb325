/*
 * Two small modal dialogs built like EntryDialog: HibernateDialog asks for the wake time of a
 * custom hibernate, NameDialog asks for a favorite's name. Each checks its input on OK, warns and
 * stays open when it is not usable, and otherwise hands it back through Result with
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SleepWake
{
    /// <summary>
    /// Result holds the chosen wake time and is set only when OK is accepted, so callers should
    /// read it only after ShowDialog returns DialogResult.OK. The date and the clock are edited in
    /// two pickers seeded with the same defaultWake, and Wake joins the date part of one with the
    /// time of day of the other.
    /// </summary>
    class HibernateDialog : Form
    {
        DateTimePicker _date, _time;
        Label _lblInfo;
        public DateTime Result;

        public HibernateDialog(DateTime defaultWake)
        {
            Text = "自定义休眠";
            ClientSize = new Size(420, 204);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Bg;
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Controls.Add(Theme.MakeLabel("立即休眠，并在以下时间自动开机：", 24, 18, 372, 24, 9.5f, FontStyle.Regular, Theme.Ink));
            Controls.Add(Theme.MakeLabel("开机", 24, 62, 50, 24, 9f, FontStyle.Regular, Theme.Muted));
            _date = Theme.MakeDate(80, 58, 170);
            _date.Value = defaultWake;
            // Both pickers redraw the info line on every change, and the UpdateInfo call below
            // fills it once before any change happens.
            _date.ValueChanged += delegate { UpdateInfo(); };
            Controls.Add(_date);
            _time = Theme.MakeTime(258, 58, 110);
            _time.Value = defaultWake;
            _time.ValueChanged += delegate { UpdateInfo(); };
            Controls.Add(_time);
            _lblInfo = Theme.MakeLabel("", 24, 104, 372, 24, 9.5f, FontStyle.Bold, Theme.Ink);
            Controls.Add(_lblInfo);
            UpdateInfo();

            Button ok = Theme.MakeButton("确定", 210, 150, 90, 34, true);
            ok.Click += delegate { Confirm(); };
            Controls.Add(ok);
            Button cancel = Theme.MakeButton("取消", 310, 150, 90, 34, false);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The date from the date picker plus the clock from the time picker.
        /// </summary>
        DateTime Wake { get { return _date.Value.Date.Add(_time.Value.TimeOfDay); } }

        void UpdateInfo()
        {
            // The gap is measured against the clock only when a picker changes, so the text is not
            // refreshed while the dialog sits idle. A wake at or before now switches to the
            // warning text in Theme.Bad.
            TimeSpan d = Wake - DateTime.Now;
            if (d <= TimeSpan.Zero)
            {
                _lblInfo.Text = "开机时间已经过去了";
                _lblInfo.ForeColor = Theme.Bad;
                return;
            }
            // Hours are whole total hours and minutes are only the remainder. A gap of 1 day 2 h 5
            // min gives TotalHours 26.08, cast to 26, and Minutes 5, so the line reads 约 26 小时 5
            // 分钟后自动开机.
            _lblInfo.Text = "约 " + (int)d.TotalHours + " 小时 " + d.Minutes + " 分钟后自动开机";
            _lblInfo.ForeColor = Theme.Ink;
        }

        void Confirm()
        {
            DateTime wake = Wake;
            // This is checked again against the current time instead of trusting the info line,
            // because time passes between the last edit and the click. On a past time the warning
            // shows, Result is left unchanged and the dialog stays open.
            if (wake <= DateTime.Now)
            {
                MessageBox.Show("开机时间已经过去了，请重新选择。", "SleepWake",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result = wake;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Result is the trimmed name and is set only on OK; the caller chooses the window title and
    /// the starting text.
    /// </summary>
    class NameDialog : Form
    {
        TextBox _name;
        public string Result;

        public NameDialog(string title, string initialName)
        {
            Text = title;
            ClientSize = new Size(380, 140);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Bg;
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Controls.Add(Theme.MakeLabel("名称", 24, 26, 50, 24, 9f, FontStyle.Regular, Theme.Muted));
            _name = new TextBox();
            _name.Bounds = new Rectangle(80, 22, 276, 28);
            _name.Font = new Font("Microsoft YaHei UI", 9f);
            _name.Text = initialName;
            Controls.Add(_name);

            Button ok = Theme.MakeButton("确定", 166, 86, 90, 34, true);
            ok.Click += delegate { Confirm(); };
            Controls.Add(ok);
            Button cancel = Theme.MakeButton("取消", 266, 86, 90, 34, false);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        void Confirm()
        {
            // Whitespace-only input counts as empty and keeps the dialog open. Otherwise leading
            // and trailing spaces are dropped, so " a " comes back as "a".
            string name = _name.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("请输入收藏名称。", "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result = name;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
