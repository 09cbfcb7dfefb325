/*
 * Shared test plumbing. Env points the stand-ins' state and Mono's machine registry at a temp
 * folder, clears them and the shared data folder before each test, runs the built SleepWake.exe
 * and reads what the stand-ins recorded. Ui runs a test body on its own STA thread with a timer
 * that answers message boxes and hands each dialog that opens to the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SleepWake.Tests
{
    internal static class Env
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "sleepwake-tests");
        public static readonly string Stubs = Path.Combine(Root, "stubs");
        public static readonly string Exe = typeof(Plan).Assembly.Location;

        static Env()
        {
            Environment.SetEnvironmentVariable("SLEEPWAKE_STUB_DIR", Stubs);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public static void Reset()
        {
            foreach (string d in new[] { Root, Log.Dir })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(Stubs);
        }

        /// <summary>
        /// Runs SleepWake.exe under Mono with the given arguments and extra environment, and
        /// returns what it printed.
        /// </summary>
        public static string Run(string[] args, params string[] env)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            for (int i = 0; i + 1 < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "SleepWake.exe did not exit");
                return o;
            }
        }

        public static List<string> Tasks()
        {
            string dir = Path.Combine(Stubs, "tasks");
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList();
        }

        public static string TaskXml(string name)
        {
            return File.ReadAllText(Path.Combine(Stubs, "tasks", name + ".xml"));
        }

        public static string Stub(string file)
        {
            string p = Path.Combine(Stubs, file);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        public static void SavePlan(params ScheduleEntry[] entries)
        {
            var plan = new Plan();
            plan.Entries.AddRange(entries);
            PlanStore.Save(plan);
        }
    }

    internal static class Ui
    {
        public static readonly List<string> Messages = new List<string>();
        static readonly Queue<DialogResult> answers = new Queue<DialogResult>();
        static readonly Dictionary<Type, Action<Form>> handlers = new Dictionary<Type, Action<Form>>();
        static readonly HashSet<Form> seen = new HashSet<Form>();
        static Exception error;

        /// <summary>
        /// Message boxes are answered in turn with these; once they run out, with OK.
        /// </summary>
        public static void Answer(params DialogResult[] results)
        {
            foreach (DialogResult r in results) answers.Enqueue(r);
        }

        /// <summary>
        /// The next dialog of type T that opens is handed to act.
        /// </summary>
        public static void When<T>(Action<T> act) where T : Form
        {
            handlers[typeof(T)] = f => act((T)f);
        }

        public static void Run(Action body)
        {
            Messages.Clear();
            answers.Clear();
            handlers.Clear();
            error = null;
            var t = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate { Pump(); };
                timer.Start();
                try { body(); }
                catch (Exception e) { error = error ?? e; }
                timer.Stop();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(120000), "UI test timed out");
            if (error != null) throw new Exception("UI test failed: " + error.Message, error);
        }

        static void Pump()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || seen.Contains(f)) continue;
                Action<Form> act;
                if (f.GetType().Name == "MessageBoxForm")
                {
                    seen.Add(f);
                    Messages.Add((string)Get(f, "msgbox_text"));
                    f.DialogResult = answers.Count > 0 ? answers.Dequeue() : DialogResult.OK;
                }
                else if (handlers.TryGetValue(f.GetType(), out act))
                {
                    seen.Add(f);
                    handlers.Remove(f.GetType());
                    // Run from the dialog's own message loop, not inside this tick, so that a
                    // message box the action opens can be answered and closed.
                    f.BeginInvoke((MethodInvoker)delegate
                    {
                        try { act(f); }
                        catch (Exception e) { error = error ?? e; f.Close(); }
                    });
                }
            }
        }

        public static object Get(object o, string field)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (fi != null) return fi.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, field);
        }

        public static T Get<T>(object o, string field) { return (T)Get(o, field); }

        public static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }

        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        public static void Click(Control root, string text)
        {
            Find<Button>(root, b => b.Text == text).PerformClick();
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Opens the main window as the program does and runs test against it.
        /// </summary>
        public static void WithMain(Action<MainForm> test)
        {
            Run(() =>
            {
                using (var f = new MainForm())
                {
                    f.Show();
                    Application.DoEvents();
                    test(f);
                    f.Close();
                }
            });
        }

        public static string Status(MainForm f)
        {
            return Get<Label>(f, "_lblBattery").Text + " | " + Get<Label>(f, "_lblSummary").Text;
        }
    }
}
