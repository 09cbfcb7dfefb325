/*
 * Renders single windows to PNG files for snapshot tests. Each method builds one form, places it
 * far off screen and hides it from the taskbar. It then pumps messages around a short pause so
 * layout and painting can finish, draws the form into a bitmap and saves it. Any exception is
 * written to a text file next to the image path instead of being thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SleepWake
{
    internal static class UiTest
    {
        public static void RunEntry(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Form f = new EntryDialog(null);
                f.StartPosition = FormStartPosition.Manual;
                // A position far outside any screen keeps the window out of view while it still
                // lays out and paints.
                f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show();
                // Messages are pumped both before and after the pause, so queued layout and paint
                // work runs before the capture.
                Application.DoEvents();
                Thread.Sleep(300);
                Application.DoEvents();
                // The bitmap is sized to the form's full Width and Height.
                Bitmap bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(path, ImageFormat.Png);
                bmp.Dispose();
                f.Close();
            }
            catch (Exception ex) { try { File.WriteAllText(path + ".error.txt", ex.ToString()); } catch { } }
        }

        public static void RunEntryWakeOnly(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A daily wake-only entry at 06:31, so the dialog is captured in that mode.
                var wakeOnly = new ScheduleEntry
                {
                    Type = EntryType.Daily,
                    WakeOnly = true,
                    WakeTime = new TimeSpan(6, 31, 0)
                };
                Form f = new EntryDialog(wakeOnly);
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show();
                Application.DoEvents();
                Thread.Sleep(300);
                Application.DoEvents();
                Bitmap bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(path, ImageFormat.Png);
                bmp.Dispose();
                f.Close();
            }
            catch (Exception ex) { try { File.WriteAllText(path + ".error.txt", ex.ToString()); } catch { } }
        }

        public static void RunHibernate(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Tomorrow at 06:31. It is built from today's date, so the snapshot always shows
                // the same time of day.
                Form f = new HibernateDialog(DateTime.Today.AddDays(1).AddHours(6).AddMinutes(31));
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show();
                Application.DoEvents();
                Thread.Sleep(300);
                Application.DoEvents();
                Bitmap bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(path, ImageFormat.Png);
                bmp.Dispose();
                f.Close();
            }
            catch (Exception ex) { try { File.WriteAllText(path + ".error.txt", ex.ToString()); } catch { } }
        }

        public static void Run(string path, bool selfCheck)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // selfCheck chooses the self-check window; otherwise the main window is captured.
                Form f = selfCheck ? (Form)new SelfCheckForm() : new MainForm();
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show();
                Application.DoEvents();
                // This window gets a longer pause than the dialogs, 400 ms instead of 300.
                Thread.Sleep(400);
                Application.DoEvents();
                Bitmap bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(path, ImageFormat.Png);
                bmp.Dispose();
                f.Close();
            }
            catch (Exception ex) { try { File.WriteAllText(path + ".error.txt", ex.ToString()); } catch { } }
        }
    }
}
