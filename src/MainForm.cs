/*
 * Main window that keeps a plan of sleep and wake entries, shows it as a checkable list, and turns
 * it into scheduled tasks. OnLoad loads the plan from PlanStore into _plan, and every later method
 * relies on it. Each edit, toggle or favorite load changes _plan, saves it at once, then rebuilds
 * the list and the status line. Favorites are name and serialized-plan pairs kept in _favorites,
 * which line up with the combo by index. Applying validates the enabled entries, turns on
 * hibernation and wake timers, then rebuilds the tasks through PlanExecutor. Both hibernate paths
 * end by running shutdown.exe with /h.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SleepWake
{
    /// <summary>
    /// Fixed-size window laid out with absolute pixel bounds, so moving any control means adjusting
    /// its neighbours by hand.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Stays null from the constructor until OnLoad. LoadFavorite replaces the whole object, so
        /// no other code should hold on to an old reference. Entry order matches the list's row
        /// order, and Edit and Delete rely on that.
        /// </summary>
        private Plan _plan;
        private ListView _list;
        private ComboBox _favCombo;
        private Button _btnFavLoad, _btnFavSave, _btnFavDel;
        private Button _btnAdd, _btnEdit, _btnDelete, _btnApply;
        private Button _btnClear, _btnHibernate, _btnLogs, _btnSelfCheck;
        private Label _lblBattery, _lblSummary;
        /// <summary>
        /// Item i of the combo is the Key of entry i here. Value holds plan text produced by
        /// PlanStore.Serialize and read back with PlanStore.Parse.
        /// </summary>
        private List<KeyValuePair<string, string>> _favorites;
        /// <summary>
        /// True while RefreshList sets each row's Checked state, so that the ItemCheck handler
        /// ignores those calls and doesn't save the plan for every row.
        /// </summary>
        private bool _loadingList;

        public MainForm()
        {
            Text = "SleepWake";
            ClientSize = new Size(760, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Theme.Bg;
            Font = new Font("Microsoft YaHei UI", 9f);
            // If the icon can't be extracted, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildUi();
        }

        /// <summary>
        /// Returns null when the resource is missing. The image is copied into a new Bitmap because
        /// an Image from Image.FromStream needs its stream to stay open, and this stream is
        /// disposed when the using block ends.
        /// </summary>
        private static Image LoadLogo()
        {
            using (Stream s = Theme.Res("icon.png"))
            {
                if (s == null) return null;
                using (Image img = Image.FromStream(s)) return new Bitmap(img);
            }
        }

        /// <summary>
        /// The order matters. The plan must be loaded before RefreshList and RefreshStatus, which
        /// read _plan.Entries without a null check. Saving right after loading writes the plan back
        /// in the form PlanStore.Save produces.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Remove a leftover renamed copy of the old executable.
            try
            {
                string old = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sleepwake_old.exe");
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
            // Failures while removing legacy tasks are ignored, so startup goes on.
            try { TaskHelper.DeleteLegacyTasks(); } catch { }
            _plan = PlanStore.Load();
            try { PlanStore.Save(_plan); } catch { }
            RefreshFavorites();
            RefreshList();
            RefreshStatus();
        }

        /// <summary>
        /// Saves on close. Any error is swallowed so that closing is never blocked.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            try { PlanStore.Save(_plan); } catch { }
        }

        /// <summary>
        /// Errors are swallowed, so callers never learn whether the save worked.
        /// </summary>
        private void SavePlan()
        {
            try { PlanStore.Save(_plan); } catch { }
        }

        // ------------------------------------------------------------------ UI

        private void BuildUi()
        {
            // header
            Panel header = new Panel();
            header.Bounds = new Rectangle(0, 0, 760, 84);
            header.BackColor = Color.White;
            // Draws a one-pixel line on the header's last row (y = 83 in an 84-high panel) as a
            // bottom border.
            header.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, 83, 760, 83);
            };
            Controls.Add(header);

            PictureBox logo = new PictureBox();
            logo.Bounds = new Rectangle(24, 20, 44, 44);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;
            try { logo.Image = LoadLogo(); } catch { }
            header.Controls.Add(logo);

            Label title = Theme.MakeLabel("SleepWake", 80, 12, 300, 36, 20f, FontStyle.Bold, Theme.Ink);
            // Replaces the font that MakeLabel set on the title.
            title.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
            header.Controls.Add(title);
            Label sub = Theme.MakeLabel("定时休眠 · 定时开机", 82, 50, 300, 20, 9f, FontStyle.Regular, Theme.Muted);
            header.Controls.Add(sub);

            _btnSelfCheck = Theme.MakeButton("自检", 630, 24, 100, 36, false);
            // Status is read again after the dialog closes, so the window reflects anything the
            // check changed.
            _btnSelfCheck.Click += delegate { using (SelfCheckForm f = new SelfCheckForm()) f.ShowDialog(this); RefreshStatus(); };
            header.Controls.Add(_btnSelfCheck);
            Button hibNow = Theme.MakeButton("一键休眠", 520, 24, 100, 36, false);
            // Hibernates until the plan's next wake. The custom button further down asks for a
            // wake time instead.
            hibNow.Click += delegate { HibernateByPlan(); };
            header.Controls.Add(hibNow);

            // favorites bar
            Panel favBar = Theme.CardPanel(24, 96, 712, 46);
            Controls.Add(favBar);
            Label favLbl = Theme.MakeLabel("收藏", 16, 12, 40, 20, 9f, FontStyle.Regular, Theme.Muted);
            favBar.Controls.Add(favLbl);
            _favCombo = new ComboBox();
            _favCombo.Bounds = new Rectangle(58, 9, 190, 26);
            _favCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _favCombo.Font = new Font("Microsoft YaHei UI", 9f);
            _favCombo.SelectedIndexChanged += delegate { UpdateFavButtons(); };
            favBar.Controls.Add(_favCombo);
            _btnFavLoad = Theme.MakeButton("加载", 258, 7, 68, 32, false);
            _btnFavLoad.Click += delegate { LoadFavorite(); };
            favBar.Controls.Add(_btnFavLoad);
            _btnFavSave = Theme.MakeButton("保存为收藏", 334, 7, 110, 32, false);
            _btnFavSave.Click += delegate { SaveFavorite(); };
            favBar.Controls.Add(_btnFavSave);
            _btnFavDel = Theme.MakeButton("删除", 452, 7, 68, 32, false);
            _btnFavDel.Click += delegate { DeleteFavorite(); };
            favBar.Controls.Add(_btnFavDel);

            // list
            _list = new ListView();
            _list.Bounds = new Rectangle(24, 152, 712, 240);
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.CheckBoxes = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.GridLines = false;
            _list.BackColor = Color.White;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Font = new Font("Microsoft YaHei UI", 9f);
            _list.Columns.Add("类型", 190);
            _list.Columns.Add("休眠", 190);
            _list.Columns.Add("开机", 190);
            _list.Columns.Add("时长", 80);
            // ItemCheck fires before the check state changes, so the new state comes from
            // ce.NewValue and not from the item. Tag holds the ScheduleEntry from _plan itself, so
            // setting Enabled changes the plan directly before it is saved.
            _list.ItemCheck += delegate(object s, ItemCheckEventArgs ce)
            {
                if (_loadingList) return;
                if (ce.Index < 0 || ce.Index >= _list.Items.Count) return;
                ScheduleEntry en = _list.Items[ce.Index].Tag as ScheduleEntry;
                if (en != null) en.Enabled = (ce.NewValue == CheckState.Checked);
                SavePlan();
                RefreshStatus();
            };
            _list.SelectedIndexChanged += delegate { UpdateButtons(); };
            _list.DoubleClick += delegate { EditEntry(); };
            Controls.Add(_list);

            // status bar
            Panel statusBar = Theme.CardPanel(24, 402, 712, 64);
            Controls.Add(statusBar);
            _lblBattery = Theme.MakeLabel("", 16, 8, 680, 20, 10f, FontStyle.Bold, Theme.Ink);
            statusBar.Controls.Add(_lblBattery);
            _lblSummary = Theme.MakeLabel("", 16, 32, 680, 20, 8.5f, FontStyle.Regular, Theme.Muted);
            statusBar.Controls.Add(_lblSummary);

            // buttons row 1
            _btnAdd = Theme.MakeButton("添加条目", 24, 478, 100, 40, false);
            _btnAdd.Click += delegate { AddEntry(); };
            Controls.Add(_btnAdd);
            _btnEdit = Theme.MakeButton("编辑", 132, 478, 70, 40, false);
            _btnEdit.Click += delegate { EditEntry(); };
            Controls.Add(_btnEdit);
            _btnDelete = Theme.MakeButton("删除", 210, 478, 70, 40, false);
            _btnDelete.Click += delegate { DeleteEntry(); };
            Controls.Add(_btnDelete);
            _btnApply = Theme.MakeButton("应用计划", 296, 478, 110, 40, true);
            _btnApply.Click += delegate { ApplyPlan(); };
            Controls.Add(_btnApply);
            _btnClear = Theme.MakeButton("清除任务", 414, 478, 90, 40, false);
            _btnClear.Click += delegate { ClearTasks(); };
            Controls.Add(_btnClear);
            _btnHibernate = Theme.MakeButton("自定义休眠…", 512, 478, 110, 40, false);
            _btnHibernate.Click += delegate { HibernateNow(); };
            Controls.Add(_btnHibernate);
            _btnLogs = Theme.MakeButton("查看日志", 630, 478, 90, 40, false);
            // Opens the log folder.
            _btnLogs.Click += delegate { Cmd.OpenFolder(Log.Dir); };
            Controls.Add(_btnLogs);

            // hint
            Label hint = Theme.MakeLabel("提示：仅开机条目不会自动休眠；点右上角“一键休眠”按条目里的开机时间休眠。请勿用“关机”。",
                24, 530, 712, 40, 8.5f, FontStyle.Regular, Theme.Muted);
            Controls.Add(hint);
        }

        /// <summary>
        /// Reloads favorites from the store, which drops any unsaved in-memory changes. With no
        /// favorites, SelectedIndex stays -1, and Load and Delete are disabled.
        /// </summary>
        private void RefreshFavorites()
        {
            _favorites = FavoritesStore.LoadAll();
            _favCombo.Items.Clear();
            foreach (KeyValuePair<string, string> kv in _favorites) _favCombo.Items.Add(kv.Key);
            if (_favCombo.Items.Count > 0) _favCombo.SelectedIndex = 0;
            UpdateFavButtons();
        }

        private void UpdateFavButtons()
        {
            // Also checks against _favorites.Count, because the combo index is used directly as an
            // index into _favorites.
            bool has = (_favCombo.SelectedIndex >= 0 && _favCombo.SelectedIndex < _favorites.Count);
            _btnFavLoad.Enabled = has;
            _btnFavDel.Enabled = has;
            _btnFavSave.Enabled = (_plan != null && _plan.Entries.Count > 0);
        }

        /// <summary>
        /// Rebuilds every row from _plan.Entries in order, so row i always stands for entry i. The
        /// _loadingList guard wraps the whole rebuild.
        /// </summary>
        private void RefreshList()
        {
            _loadingList = true;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (ScheduleEntry e in _plan.Entries)
            {
                ListViewItem it = new ListViewItem(e.TypeText);
                it.SubItems.Add(e.SleepText);
                it.SubItems.Add(e.WakeText);
                it.SubItems.Add(e.DurationText);
                it.Checked = e.Enabled;
                it.Tag = e;
                // One-off entries whose wake time has passed are greyed out but kept and can still
                // be checked. For example, a Once entry that woke at 07:00 turns grey once the
                // clock passes 07:00.
                if (e.Type == EntryType.Once && e.WakeAt <= DateTime.Now) it.ForeColor = Color.Gray;
                _list.Items.Add(it);
            }
            _list.EndUpdate();
            _loadingList = false;
            UpdateButtons();
        }

        /// <summary>
        /// Apply only needs a non-empty list here. ValidateEntries later requires at least one
        /// enabled entry.
        /// </summary>
        private void UpdateButtons()
        {
            bool has = (_list.SelectedIndices.Count > 0);
            _btnEdit.Enabled = has;
            _btnDelete.Enabled = has;
            _btnApply.Enabled = (_plan != null && _plan.Entries.Count > 0);
            UpdateFavButtons();
        }

        // ------------------------------------------------------- Entry editing

        private void AddEntry()
        {
            // Passing null opens the dialog for a new entry.
            using (EntryDialog dlg = new EntryDialog(null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _plan.Entries.Add(dlg.Result);
                SavePlan();
                RefreshList();
                RefreshStatus();
            }
        }

        private void EditEntry()
        {
            if (_list.SelectedIndices.Count == 0) return;
            // MultiSelect is off, so there is at most one selected index, and it is used directly
            // as the entry index.
            int i = _list.SelectedIndices[0];
            if (i < 0 || i >= _plan.Entries.Count) return;
            using (EntryDialog dlg = new EntryDialog(_plan.Entries[i]))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Swaps in the entry object the dialog returns instead of editing the old one in
                // place. The list is rebuilt so the rows refer to the new object.
                _plan.Entries[i] = dlg.Result;
                SavePlan();
                RefreshList();
                RefreshStatus();
            }
        }

        private void DeleteEntry()
        {
            if (_list.SelectedIndices.Count == 0) return;
            int i = _list.SelectedIndices[0];
            if (i < 0 || i >= _plan.Entries.Count) return;
            // The prompt shows the 1-based row number.
            DialogResult r = MessageBox.Show("删除第 " + (i + 1) + " 条计划？", "SleepWake",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            _plan.Entries.RemoveAt(i);
            SavePlan();
            RefreshList();
            RefreshStatus();
        }

        // ------------------------------------------------------- Favorites

        private void LoadFavorite()
        {
            if (_favCombo.SelectedIndex < 0 || _favCombo.SelectedIndex >= _favorites.Count) return;
            // Asks for confirmation only when there are entries that would be lost.
            if (_plan.Entries.Count > 0)
            {
                DialogResult r = MessageBox.Show("加载收藏会替换当前列表，继续吗？", "SleepWake",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
            }
            // The favorite replaces the current plan completely, with no merging, and is saved at
            // once as the working plan.
            _plan = PlanStore.Parse(_favorites[_favCombo.SelectedIndex].Value);
            SavePlan();
            RefreshList();
            RefreshStatus();
        }

        // Save the current list as a named favorite. Overwrites a same-named
        // favorite after asking for confirmation.
        private void SaveFavorite()
        {
            if (_plan.Entries.Count == 0)
            {
                MessageBox.Show("列表是空的，先添加计划再收藏。", "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The name field starts with the combo's text, which is the selected favorite's name,
            // so overwriting it takes one confirmation.
            using (NameDialog dlg = new NameDialog("保存为收藏", _favCombo.Text))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string name = dlg.Result;
                string data = PlanStore.Serialize(_plan);
                int existing = -1;
                for (int i = 0; i < _favorites.Count; i++)
                {
                    // Names are compared with ==, an exact, case-sensitive match.
                    if (_favorites[i].Key == name) { existing = i; break; }
                }
                if (existing >= 0)
                {
                    DialogResult r = MessageBox.Show("已存在同名收藏，覆盖吗？", "SleepWake",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) return;
                    _favorites[existing] = new KeyValuePair<string, string>(name, data);
                }
                else
                {
                    _favorites.Add(new KeyValuePair<string, string>(name, data));
                }
                // RefreshFavorites reloads from the store, so the combo shows what was actually
                // saved.
                try { FavoritesStore.SaveAll(_favorites); } catch { }
                RefreshFavorites();
                // Selects the saved name again, because RefreshFavorites has moved the selection
                // back to the first item.
                for (int i = 0; i < _favCombo.Items.Count; i++)
                {
                    if ((string)_favCombo.Items[i] == name) { _favCombo.SelectedIndex = i; break; }
                }
                MessageBox.Show("已保存收藏：" + name, "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void DeleteFavorite()
        {
            if (_favCombo.SelectedIndex < 0 || _favCombo.SelectedIndex >= _favorites.Count) return;
            string name = _favorites[_favCombo.SelectedIndex].Key;
            DialogResult r = MessageBox.Show("删除收藏“" + name + "”？", "SleepWake",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            _favorites.RemoveAt(_favCombo.SelectedIndex);
            FavoritesStore.SaveAll(_favorites);
            RefreshFavorites();
        }

        // ------------------------------------------------------- Plan building

        private bool ValidateEntries(out string error)
        {
            // Checks only enabled entries and stops at the first problem, reporting its 1-based
            // number. A one-off wake-only entry needs a future wake time. Any other one-off needs
            // a future sleep time and a wake time after it. For example, sleep 23:00 and wake
            // 22:00 on the same day fails. Recurring entries can't have equal sleep and wake
            // times, and weekly ones need at least one weekday. At least one entry must be
            // enabled.
            error = "";
            int enabled = 0;
            for (int i = 0; i < _plan.Entries.Count; i++)
            {
                ScheduleEntry e = _plan.Entries[i];
                if (!e.Enabled) continue;
                enabled++;
                if (e.Type == EntryType.Once)
                {
                    if (e.WakeOnly)
                    {
                        if (e.WakeAt <= DateTime.Now)
                        {
                            error = "第 " + (i + 1) + " 条（仅开机）的开机时间已经过去，请修改。";
                            return false;
                        }
                    }
                    else
                    {
                        if (e.SleepAt <= DateTime.Now)
                        {
                            error = "第 " + (i + 1) + " 条（一次性）的休眠时间已经过去，请修改。";
                            return false;
                        }
                        if (e.WakeAt <= e.SleepAt)
                        {
                            error = "第 " + (i + 1) + " 条开机时间必须晚于休眠时间。";
                            return false;
                        }
                    }
                }
                else
                {
                    // Only equal times are rejected, so a recurring sleep at 23:00 with a wake at
                    // 07:00 passes.
                    if (!e.WakeOnly && e.SleepTime == e.WakeTime)
                    {
                        error = "第 " + (i + 1) + " 条休眠和开机时间不能相同。";
                        return false;
                    }
                    if (e.Type == EntryType.Weekly)
                    {
                        bool any = false;
                        // Reads Weekdays at indexes 0 to 6, so the array must hold at least seven
                        // values.
                        for (int d = 0; d < 7; d++) if (e.Weekdays[d]) any = true;
                        if (!any) { error = "第 " + (i + 1) + " 条没有勾选星期。"; return false; }
                    }
                }
            }
            if (enabled == 0) { error = "请至少启用一条计划。"; return false; }
            return true;
        }

        /// <summary>
        /// Validation, enabling hibernation and wake timers, and rebuilding the tasks run in that
        /// order. If the tasks can't be created, the method returns before saving or showing a
        /// count. The wait cursor is reset in finally on every path.
        /// </summary>
        private void ApplyPlan()
        {
            string err;
            if (!ValidateEntries(out err))
            {
                MessageBox.Show(err, "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                if (!PowerInfo.HibernateEnabled) PowerInfo.EnableHibernate();
                PowerInfo.EnableWakeTimers();
                string e;
                if (!PlanExecutor.RecreateTasks(_plan, out e))
                {
                    MessageBox.Show("创建任务失败：\n" + e + "\n\n请查看日志。", "SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The count comes from PlanExecutor for the plan, not from the scheduler.
                int count = PlanExecutor.CountTasks(_plan);
                try { PlanStore.Save(_plan); } catch { }
                RefreshStatus();
                MessageBox.Show("计划已应用，共创建 " + count + " 个任务。\n\n" + BuildSummary(),
                    "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// n goes up before disabled entries are skipped, so the numbers match list rows. For
        /// example, if entry 1 is disabled and entry 2 is enabled, the summary line starts with
        /// "2.". TrimEnd removes the last newline.
        /// </summary>
        private string BuildSummary()
        {
            StringBuilder sb = new StringBuilder();
            int n = 0;
            foreach (ScheduleEntry e in _plan.Entries)
            {
                n++;
                if (!e.Enabled) continue;
                sb.Append(n).Append(". ").Append(e.TypeText).Append("  ").Append(e.SleepText)
                  .Append(" → ").Append(e.WakeText).AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Only the created tasks are removed. The entries stay and can be applied again.
        /// </summary>
        private void ClearTasks()
        {
            DialogResult r = MessageBox.Show("删除所有已创建的计划任务？\n（条目列表会保留，之后可以再次应用）",
                "SleepWake", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                TaskHelper.DeletePlanTasks();
                try { PlanStore.Save(_plan); } catch { }
                RefreshStatus();
            }
            finally { Cursor = Cursors.Default; }
            MessageBox.Show("已删除计划任务。", "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The dialog's default wake time comes from NextPlanWakeOrNow.
        /// </summary>
        private void HibernateNow()
        {
            using (HibernateDialog dlg = new HibernateDialog(NextPlanWakeOrNow()))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                DateTime wake = dlg.Result;
                Cursor = Cursors.WaitCursor;
                try
                {
                    if (!PowerInfo.HibernateEnabled) PowerInfo.EnableHibernate();
                    PowerInfo.EnableWakeTimers();
                    // The single quick-wake task is deleted before it is created again, so only
                    // one exists under that name. If creating it fails, the method returns before
                    // hibernating, so the machine never sleeps without a wake task.
                    TaskHelper.Delete(TaskHelper.QuickWakeTask);
                    if (!TaskHelper.Create(TaskHelper.QuickWakeTask, TaskHelper.QuickWakeXml(wake)))
                    {
                        MessageBox.Show("创建一次性开机任务失败，已取消休眠。", "SleepWake",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                finally { Cursor = Cursors.Default; }
                Log.App("manual hibernate, wake at " + wake.ToString("yyyy-MM-dd HH:mm"));
                // A non-zero exit code from shutdown.exe is reported to the user.
                int rc = Cmd.Run("shutdown.exe", "/h");
                if (rc != 0)
                    MessageBox.Show("休眠命令执行失败（退出码 " + rc + "）。请检查休眠是否已开启。",
                        "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A null from PlanExecutor.NextWake means no enabled entry gives a wake time, and the
        /// method stops before changing anything.
        /// </summary>
        private void HibernateByPlan()
        {
            DateTime? wake = PlanExecutor.NextWake(_plan, DateTime.Now);
            if (!wake.HasValue)
            {
                MessageBox.Show("列表里没有可用的开机时间。\n请添加“仅开机”条目或带开机的条目。", "SleepWake",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                if (!PowerInfo.HibernateEnabled) PowerInfo.EnableHibernate();
                PowerInfo.EnableWakeTimers();
                string e;
                // All plan tasks are rebuilt before hibernating so the wake task exists. If the
                // user then cancels the countdown, those tasks stay in place.
                if (!PlanExecutor.RecreateTasks(_plan, out e))
                {
                    MessageBox.Show("创建任务失败：\n" + e + "\n\n已取消休眠。", "SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                try { PlanStore.Save(_plan); } catch { }
                RefreshStatus();
            }
            finally { Cursor = Cursors.Default; }
            // Five-second countdown. Hibernation runs only when the form returns OK.
            using (CountdownForm cd = new CountdownForm(5, "将在 " + Describe(wake) + " 自动开机。\n请先保存工作。"))
            {
                if (cd.ShowDialog() != DialogResult.OK) return;
                Log.App("one-click hibernate");
                int rc = Cmd.Run("shutdown.exe", "/h");
                if (rc != 0)
                    MessageBox.Show("休眠命令执行失败（退出码 " + rc + "）。",
                        "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Picks the earliest TaskHelper.NextWake among enabled entries that is strictly later than
        /// now.
        /// </summary>
        private DateTime NextPlanWakeOrNow()
        {
            DateTime now = DateTime.Now;
            DateTime? best = null;
            foreach (ScheduleEntry e in _plan.Entries)
            {
                if (!e.Enabled) continue;
                DateTime t = TaskHelper.NextWake(e, now);
                if (t > now)
                {
                    if (!best.HasValue || t < best.Value) best = t;
                }
            }
            if (best.HasValue) return best.Value;
            // Fallback when no entry gives a future wake. If 06:31 today is no later than five
            // minutes from now, 06:31 tomorrow is used, otherwise 06:31 today. At 06:28, 06:31 is
            // not later than 06:33, so tomorrow's 06:31 is used.
            return (DateTime.Today.AddHours(6).AddMinutes(31)
                    <= now.AddMinutes(5) ? DateTime.Today.AddHours(6).AddMinutes(31).AddDays(1) : DateTime.Today.AddHours(6).AddMinutes(31));
        }

        private void RefreshStatus()
        {
            // A negative battery percentage is shown as "--".
            int batt = PowerInfo.BatteryPercent();
            bool ac = PowerInfo.OnAc();
            bool hib = PowerInfo.HibernateEnabled;
            _lblBattery.Text = "电池 " + (batt < 0 ? "--" : batt + "%") + " · " +
                               (ac ? "交流电" : "电池供电") + " · " + (hib ? "休眠可用" : "休眠未开启");
            _lblBattery.ForeColor = hib ? Theme.Ink : Theme.Warn;

            DateTime now = DateTime.Now;
            DateTime? nextSleep = null, nextWake = null;
            int enabledCount = 0;
            foreach (ScheduleEntry e in _plan.Entries)
            {
                if (!e.Enabled) continue;
                enabledCount++;
                // For one-off entries, a sleep time counts only if the entry isn't wake-only and
                // the time is in the future. Wake times, including wake-only ones, count only if
                // they are in the future.
                if (e.Type == EntryType.Once)
                {
                    if (!e.WakeOnly && e.SleepAt > now)
                    {
                        if (!nextSleep.HasValue || e.SleepAt < nextSleep.Value) nextSleep = e.SleepAt;
                    }
                    if (e.WakeAt > now && (!nextWake.HasValue || e.WakeAt < nextWake.Value)) nextWake = e.WakeAt;
                }
                else
                {
                    if (!e.WakeOnly)
                    {
                        // Recurring entries take TaskHelper.NextSleep and NextWake without a check
                        // against now.
                        DateTime s = TaskHelper.NextSleep(e, now);
                        if (!nextSleep.HasValue || s < nextSleep.Value) nextSleep = s;
                    }
                    DateTime w = TaskHelper.NextWake(e, now);
                    if (!nextWake.HasValue || w < nextWake.Value) nextWake = w;
                }
            }
            int taskCount = 0;
            // If the task lookup fails, the count shows 0.
            try { taskCount = TaskHelper.FindTasks(TaskHelper.PlanPrefix).Count; } catch { }
            _lblSummary.Text = "已建任务 " + taskCount + " 个 · 共 " + _plan.Entries.Count + " 条（启用 " + enabledCount +
                               "） · 下次休眠：" + Describe(nextSleep) + " · 下次开机：" + Describe(nextWake);
            UpdateButtons();
        }

        /// <summary>
        /// Null becomes a dash. Dates today or tomorrow get a day word, and others get a month and
        /// day, followed by the 24-hour time.
        /// </summary>
        internal static string Describe(DateTime? d)
        {
            if (!d.HasValue) return "—";
            string day;
            if (d.Value.Date == DateTime.Today) day = "今天 ";
            else if (d.Value.Date == DateTime.Today.AddDays(1)) day = "明天 ";
            else day = d.Value.ToString("M月d日 ");
            return day + d.Value.ToString("HH:mm");
        }
    }
}
