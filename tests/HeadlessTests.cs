/*
 * One test per headless mode, run as the wake task, the self-test task, a shortcut or a person
 * runs them: the built SleepWake.exe with its switch, the stand-ins first on PATH, and what it
 * writes read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SleepWake.Tests
{
    /// <summary>
    /// Each test starts from Env.Reset(), drives the built program through Env.Run with one
    /// command-line switch, and then checks the files the program wrote.
    /// </summary>
    public class HeadlessTests
    {
        public HeadlessTests() { Env.Reset(); }

        [Fact]
        public void Wake_LogsTheWakeWithTheNetworkCheckPointedHere()
        {
            File.AppendAllText(Path.Combine(Env.Stubs, "hibernate.log"), "2026-01-01 01:00:00\n");
            // The ping and DNS hosts point at the local machine, so the network check can pass
            // without outside access and the log ends with network up: True.
            Env.Run(new[] { "--wake" }, "SLEEPWAKE_PING_HOST", "127.0.0.1", "SLEEPWAKE_DNS_HOST", "localhost");
            // Substring(20) strips the timestamp that Log writes before each message: 19
            // characters for yyyy-MM-dd HH:mm:ss plus one space.
            string[] log = File.ReadAllLines(Path.Combine(Log.Dir, "wake.log")).Select(l => l.Substring(20)).ToArray();
            Assert.Equal("================ wake start ================", log[0]);
            Assert.StartsWith("lastwake: Wake History Count - 1", log[1]);
            Assert.Equal("battery: -- ac=True", log[2]);
            Assert.StartsWith("GameViewerService", log[3]);
            Assert.Equal("network up: True", log[log.Length - 2]);
            Assert.Equal("================ wake end ==================", log.Last());
        }

        [Fact]
        public void SelftestMarker_CreatesItsFolderAndWritesTheTime()
        {
            string marker = Path.Combine(Log.Dir, "a", "b", "marker.txt");
            Env.Run(new[] { "--selftest-marker", marker });
            // The byte-order mark is trimmed in case the marker was written with one, and the time
            // must fall within the last minute.
            DateTime t = DateTime.ParseExact(File.ReadAllText(marker).Trim('\uFEFF'), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(t, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void DumpXml_WritesTaskXmlPerEntryAndAPlanThatParsesBack()
        {
            string dir = Path.Combine(Log.Dir, "dump");
            Env.Run(new[] { "--dump-xml", dir });
            // Four entries give seven XML files because the fourth is wake-only, so it has a wake
            // task but no sleep task. Ordinal sorting keeps the expected order fixed.
            Assert.Equal(new[] { "e1-sleep.xml", "e1-wake.xml", "e2-sleep.xml", "e2-wake.xml", "e3-sleep.xml", "e3-wake.xml", "e4-wake.xml", "plan.ini" },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            Assert.Contains("<Arguments>--wake</Arguments>", File.ReadAllText(Path.Combine(dir, "e4-wake.xml")));
            // Parsing the dumped plan.ini back checks that Serialize and Parse agree on every
            // field asserted here.
            Plan p = PlanStore.Parse(File.ReadAllText(Path.Combine(dir, "plan.ini")));
            Assert.Equal(new[] { EntryType.Daily, EntryType.Once, EntryType.Weekly, EntryType.Weekly }, p.Entries.Select(e => e.Type).ToArray());
            Assert.Equal(DateTime.Today.AddDays(12).AddHours(8), p.Entries[1].WakeAt);
            Assert.True(p.Entries[3].WakeOnly);
            Assert.Equal(new TimeSpan(6, 45, 0), p.Entries[3].WakeTime);
        }

        /// <summary>
        /// Each line is split at its first '=' only, so a value may contain '='. The byte-order
        /// mark is trimmed off the first key.
        /// </summary>
        static Dictionary<string, string> CheckCli()
        {
            Env.Run(new[] { "--check-cli" });
            return File.ReadAllLines(Path.Combine(Path.GetTempPath(), "sw-check.txt"))
                .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].Trim('\uFEFF'), kv => kv[1]);
        }

        [Fact]
        public void CheckCli_WritesEveryProbeAndFollowsTheSettings()
        {
            Dictionary<string, string> before = CheckCli();
            Assert.Equal(new[] { "hibernate", "hiberfil", "freeC", "rtcS4", "wakePolicy", "scheduler", "battery", "fastStartup", "model" }, before.Keys);
            Assert.Equal("False", before["hibernate"]);
            Assert.Equal("0/0", before["wakePolicy"]);
            Assert.Equal("RUNNING", before["scheduler"]);
            Assert.Equal("-1% ac=True", before["battery"]);
            // The power settings are changed from the test process, and the second run must report
            // them, so the probes read the current state each time.
            PowerInfo.EnableHibernate();
            PowerInfo.EnableWakeTimers();
            Dictionary<string, string> after = CheckCli();
            Assert.Equal("True", after["hibernate"]);
            Assert.Equal("1/1", after["wakePolicy"]);
        }

        [Fact]
        public void Uninstall_DeletesOurTasksAndTheDataFolder()
        {
            foreach (string n in new[] { "SleepWake-E1-Wake", "SleepWake-SelfTest", "DSH-Wake", "Other" }) TaskHelper.Create(n, "<Task/>");
            Log.App("something");
            // Yes to uninstall, yes to the data folder, no to the program folder (the test's own).
            Ui.Run(() =>
            {
                // The three answers are given in the order the uninstaller asks: uninstall, delete
                // the data folder, delete the program folder.
                Ui.Answer(DialogResult.Yes, DialogResult.Yes, DialogResult.No);
                Uninstaller.Run();
            });
            Assert.Equal(new[] { "Other" }, Env.Tasks());
            Assert.False(Directory.Exists(Log.Dir));
            Assert.StartsWith("卸载完成。\n\n已删除计划任务 2 个。\n配置和日志已删除。\n\n", Ui.Messages.Last());
        }

        [Fact]
        public void Hibernate_RebuildsTheSavedPlansTasksCountsDownAndHibernates()
        {
            Env.SavePlan(MainFormTests.Daily(23, 0, 6, 0));
            Env.Run(new[] { "--hibernate" });
            Assert.Equal(new[] { "SleepWake-E1-Sleep", "SleepWake-E1-Wake" }, Env.Tasks());
            Assert.True(PowerInfo.HibernateEnabled);
            // A non-empty hibernate.log shows that the countdown finished and the hibernate
            // command ran.
            Assert.NotEmpty(Env.Stub("hibernate.log"));
        }

        [Fact]
        public void UiTest_SavesAPngOfEachWindow()
        {
            // These are the expected client sizes; 420×204 matches HibernateDialog's ClientSize.
            // The 40 and 60 pixels of slack allow for the window frame and title bar around the
            // client area.
            var modes = new Dictionary<string, Size>
            {
                { "--uitest", new Size(760, 600) }, { "--uitest-check", new Size(760, 660) },
                { "--uitest-entry", new Size(560, 388) }, { "--uitest-entry-wo", new Size(560, 388) },
                { "--uitest-hib", new Size(420, 204) }
            };
            foreach (KeyValuePair<string, Size> m in modes)
            {
                string png = Path.Combine(Env.Stubs, m.Key + ".png");
                Env.Run(new[] { m.Key, png });
                // An .error.txt beside the image means the capture failed, and the mode is passed
                // as the failure message.
                Assert.False(File.Exists(png + ".error.txt"), m.Key);
                using (var img = Image.FromFile(png))
                {
                    Assert.InRange(img.Width, m.Value.Width, m.Value.Width + 40);
                    Assert.InRange(img.Height, m.Value.Height, m.Value.Height + 60);
                }
            }
        }
    }
}
