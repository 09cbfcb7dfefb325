/*
 * Removes the app's scheduled tasks and files, asking the user before each step. It refuses to run
 * while the main program holds its single-instance mutex. It then deletes all scheduled tasks,
 * optionally the config and log folder, any desktop shortcuts that point to this program and,
 * after this process exits, optionally the program folder. Each step catches its own errors, so
 * the later steps still run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SleepWake
{
    internal static class Uninstaller
    {
        public static void Run()
        {
            // 用单实例互斥判断主程序是否已经运行；运行中则不卸载。
            bool created;
            // The mutex is created with initial ownership. created is false when another process
            // has already made it. Holding it through RunCore also keeps another instance from
            // creating it in the meantime.
            using (new Mutex(true, "SleepWake_SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("请先关闭 SleepWake 主程序，再运行卸载。", "卸载 SleepWake",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                RunCore();
            }
        }

        static void RunCore()
        {
            if (MessageBox.Show("确定要卸载 SleepWake 吗？\n\n将删除所有已创建的计划任务（定时休眠/开机）。",
                    "卸载 SleepWake", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            int n = 0;
            // The broader SleepWake- prefix also catches the quick-wake and self-test tasks. n
            // counts only these tasks, not the legacy ones deleted next.
            foreach (var t in TaskHelper.FindTasks("SleepWake-"))
            {
                TaskHelper.Delete(t);
                n++;
            }
            TaskHelper.DeleteLegacyTasks();

            bool delData = MessageBox.Show("是否同时删除配置和日志？\n\n" + Log.Dir,
                    "卸载 SleepWake", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            bool dataLeft = false;
            if (delData)
            {
                // A recursive delete. If it fails, what is left stays in place and the summary
                // says so.
                try { Directory.Delete(Log.Dir, true); } catch { dataLeft = Directory.Exists(Log.Dir); }
            }

            string exe = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(exe);

            // 删除桌面快捷方式
            RemoveShortcut(exe);

            bool delExe = MessageBox.Show("是否同时删除程序文件夹？\n\n" + dir + "\n\n删除后无法恢复（建议先关闭资源管理器里打开的该文件夹）。",
                    "卸载 SleepWake", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

            string msg = "卸载完成。\n\n已删除计划任务 " + n + " 个。"
                + (delData ? (dataLeft ? "\n配置和日志未能全部删除：" + Log.Dir : "\n配置和日志已删除。") : "")
                + (delExe ? "\n程序文件夹将在退出后删除。" : "")
                + "\n\n休眠功能和“允许唤醒定时器”会保留，不影响系统使用。";
            MessageBox.Show(msg, "卸载 SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Runs after the final message box, so the user reads the summary before the delete is
            // started.
            if (delExe) SelfDelete(dir);
        }

        static void RemoveShortcut(string exe)
        {
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                foreach (var n in new[] { "SleepWake.lnk", "一键休眠.lnk" })
                {
                    string lnk = Path.Combine(desk, n);
                    if (!File.Exists(lnk)) continue;
                    // 只在指向当前程序时才删
                    var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    var sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                    string tgt = Convert.ToString(sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null));
                    // Both paths are expanded to full paths and compared ignoring case.
                    if (!string.IsNullOrEmpty(tgt) && string.Equals(Path.GetFullPath(tgt), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                        File.Delete(lnk);
                }
            }
            catch { /* 忽略快捷方式删除失败 */ }
        }

        // 退出后由独立进程删除文件夹（延迟几秒等本进程释放文件）
        static void SelfDelete(string dir)
        {
            try
            {
                // Pinging the loopback address three times waits about two seconds, so this
                // process can exit and release its files. Changing to the temp folder moves cmd's
                // working directory off the folder being removed.
                string cmd = "/c ping -n 3 127.0.0.1 >nul & cd /d \"%TEMP%\" & rmdir /s /q \"" + dir + "\"";
                Process.Start(new ProcessStartInfo("cmd.exe", cmd) { UseShellExecute = false, CreateNoWindow = true });
            }
            catch { /* 忽略 */ }
        }
    }
}
