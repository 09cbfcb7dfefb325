/*
 * Appends timestamped lines to the logs in the shared data folder. The folder is in the common
 * application data folder, so the window and the scheduled tasks that run as SYSTEM use the same
 * one; it also holds the plan, the favorites and the self-test marker.
 */
using System;
using System.IO;
using System.Text;

namespace SleepWake
{
    internal static class Log
    {
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SleepWake");

        public static void App(string msg) { Write("app.log", msg); }
        public static void Wake(string msg) { Write("wake.log", msg); }
        public static void Test(string msg) { Write("test.log", msg); }

        /// <summary>
        /// Never throws: a log line that can't be written is dropped.
        /// </summary>
        static void Write(string file, string msg)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, file),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
