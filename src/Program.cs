/*
 * Dispatches on the first command-line argument to one of several headless modes and returns once
 * that mode finishes; only when no switch matches does it open the main window. Matching is exact
 * and case-sensitive, and the first matching branch wins. Switches that take a value need at least
 * two arguments. A named mutex stops a second copy of the GUI from starting: the later launch
 * shows a message and exits. The diagnostic modes write their results to files instead of showing
 * a window.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SleepWake
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The length test comes before indexing, so an empty argument list skips every branch
            // and reaches the GUI. Each branch returns, so a process runs only one mode.
            if (args.Length >= 1 && args[0] == "--wake")
            {
                WakeWorker.Run();
                return;
            }
            // A value-taking switch given without its value fails the length test and falls
            // through. If nothing else matches, the process then launches the GUI instead of the
            // requested mode.
            if (args.Length >= 2 && args[0] == "--selftest-marker")
            {
                WriteMarker(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--dump-xml")
            {
                DumpXml(args[1]);
                return;
            }
            if (args.Length >= 1 && args[0] == "--check-cli")
            {
                CheckCli();
                return;
            }
            if (args.Length >= 1 && args[0] == "--uninstall")
            {
                Uninstaller.Run();
                return;
            }
            if (args.Length >= 1 && args[0] == "--hibernate")
            {
                HibernateRunner.Run();
                return;
            }
            if (args.Length >= 2 && args[0] == "--uitest")
            {
                UiTest.Run(args[1], false);
                return;
            }
            if (args.Length >= 2 && args[0] == "--uitest-check")
            {
                UiTest.Run(args[1], true);
                return;
            }
            if (args.Length >= 2 && args[0] == "--uitest-entry")
            {
                UiTest.RunEntry(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--uitest-entry-wo")
            {
                UiTest.RunEntryWakeOnly(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--uitest-hib")
            {
                UiTest.RunHibernate(args[1]);
                return;
            }

            // The mutex is requested as initially owned, and createdNew is false when another
            // process already holds the name. The using block keeps the mutex alive until
            // Application.Run returns, so it guards the whole lifetime of the form.
            bool createdNew;
            using (var mutex = new Mutex(true, "SleepWake_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("SleepWake 已经在运行。", "SleepWake", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        /// <summary>
        /// Writes one key=value line per probe to sw-check.txt in the temp folder, overwriting any
        /// earlier copy. A null wake-timer policy prints as "null"; otherwise both entries print
        /// joined by a slash, for example "1/0".
        /// </summary>
        static void CheckCli()
        {
            var sb = new StringBuilder();
            sb.AppendLine("hibernate=" + PowerInfo.HibernateEnabled);
            sb.AppendLine("hiberfil=" + PowerInfo.HiberFileSize());
            sb.AppendLine("freeC=" + PowerInfo.FreeSpaceC());
            sb.AppendLine("rtcS4=" + PowerInfo.RtcS4());
            int[] wp = PowerInfo.WakeTimerPolicy();
            sb.AppendLine("wakePolicy=" + (wp == null ? "null" : wp[0] + "/" + wp[1]));
            sb.AppendLine("scheduler=" + PowerInfo.SchedulerStatus());
            sb.AppendLine("battery=" + PowerInfo.BatteryPercent() + "% ac=" + PowerInfo.OnAc());
            sb.AppendLine("fastStartup=" + PowerInfo.FastStartupEnabled);
            sb.AppendLine("model=" + PowerInfo.ModelInfo());
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "sw-check.txt"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The parent folder is created first because File.WriteAllText does not create it. A bare
        /// file name has an empty directory part, so that step is skipped. Failures are logged
        /// rather than thrown, so the process still exits normally.
        /// </summary>
        static void WriteMarker(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Encoding.UTF8);
                Log.Wake("selftest marker written: " + path);
            }
            catch (Exception ex)
            {
                Log.Wake("selftest marker failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a sample plan of four entries with dates relative to today, then writes each
        /// entry's task XML and the serialized plan into dir so they can be inspected.
        /// </summary>
        static void DumpXml(string dir)
        {
            Directory.CreateDirectory(dir);
            var plan = new Plan();
            var e1 = new ScheduleEntry
            {
                Type = EntryType.Daily,
                SleepTime = new TimeSpan(23, 25, 0),
                WakeTime = new TimeSpan(6, 31, 0),
                StartDate = DateTime.Today,
            };
            var e2 = new ScheduleEntry
            {
                Type = EntryType.Once,
                SleepAt = DateTime.Today.AddDays(2).AddHours(23),
            };
            // SleepAt is 23:00 two days from today; adding 9 days and then 9 hours gives a wake at
            // 08:00 twelve days from today.
            e2.WakeAt = e2.SleepAt.AddDays(9).AddHours(9);
            var e3 = new ScheduleEntry
            {
                Type = EntryType.Weekly,
                Weekdays = new[] { false, true, false, true, false, true, false },
                SleepTime = new TimeSpan(23, 30, 0),
                WakeTime = new TimeSpan(6, 45, 0),
            };
            var e4 = new ScheduleEntry
            {
                Type = EntryType.Weekly,
                WakeOnly = true,
                Weekdays = new[] { false, true, false, true, false, true, false },
                WakeTime = new TimeSpan(6, 45, 0),
            };
            plan.Entries.Add(e1);
            plan.Entries.Add(e2);
            plan.Entries.Add(e3);
            plan.Entries.Add(e4);
            // Files are numbered from 1 by list position. A WakeOnly entry gets only a wake file,
            // so the fourth entry yields e4-wake.xml alone. Task XML is written as UTF-16 and
            // plan.ini as UTF-8.
            for (int k = 0; k < plan.Entries.Count; k++)
            {
                if (!plan.Entries[k].WakeOnly)
                    File.WriteAllText(Path.Combine(dir, "e" + (k + 1) + "-sleep.xml"), TaskHelper.SleepXml(plan.Entries[k]), Encoding.Unicode);
                File.WriteAllText(Path.Combine(dir, "e" + (k + 1) + "-wake.xml"), TaskHelper.WakeXml(plan.Entries[k]), Encoding.Unicode);
            }
            File.WriteAllText(Path.Combine(dir, "plan.ini"), PlanStore.Serialize(plan), Encoding.UTF8);
        }
    }
}
