/*
 * The one-click hibernate of `SleepWake.exe --hibernate`, for a desktop shortcut: the same steps
 * as the main window's 一键休眠, on the saved plan and without the main window.
 */
using System;
using System.Windows.Forms;

namespace SleepWake
{
    internal static class HibernateRunner
    {
        /// <summary>
        /// The order of steps matters. Nothing changes if the saved plan has no enabled entry with
        /// a wake after now. Hibernation and wake timers are turned on before the tasks are
        /// rebuilt. The tasks exist and the plan is saved before the countdown, so cancelling it
        /// leaves them in place. shutdown.exe /h runs only after the countdown returns OK.
        /// </summary>
        public static void Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Plan plan = PlanStore.Load();
            DateTime? wake = PlanExecutor.NextWake(plan, DateTime.Now);
            if (!wake.HasValue)
            {
                MessageBox.Show("列表里没有可用的开机时间。\n请添加“仅开机”条目或带开机的条目。", "SleepWake",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!PowerInfo.HibernateEnabled) PowerInfo.EnableHibernate();
            PowerInfo.EnableWakeTimers();
            string e;
            if (!PlanExecutor.RecreateTasks(plan, out e))
            {
                MessageBox.Show("创建任务失败：\n" + e + "\n\n已取消休眠。", "SleepWake",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try { PlanStore.Save(plan); } catch { }
            using (CountdownForm cd = new CountdownForm(5, "将在 " + MainForm.Describe(wake) + " 自动开机。\n请先保存工作。"))
            {
                if (cd.ShowDialog() != DialogResult.OK) return;
                Log.App("one-click hibernate");
                // Only a non-zero exit code is reported; the plan's tasks were already created
                // before this point either way.
                int rc = Cmd.Run("shutdown.exe", "/h");
                if (rc != 0)
                    MessageBox.Show("休眠命令执行失败（退出码 " + rc + "）。",
                        "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
