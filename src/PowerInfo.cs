/*
 * Reads the machine's power state for the status line, the self-check and the wake log, and turns
 * on hibernation and wake timers. No probe throws: an unknown value comes back as -1 for the
 * battery, 0 for sizes and flags, null for RtcS4 and WakeTimerPolicy, and "" for text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SleepWake
{
    internal static class PowerInfo
    {
        public static bool HibernateEnabled
        {
            get { return RegInt(@"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled") != 0; }
        }

        public static bool FastStartupEnabled
        {
            get { return RegInt(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled") != 0; }
        }

        static object RegValue(string key, string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                    return k == null ? null : k.GetValue(name);
            }
            catch { return null; }
        }

        static int RegInt(string key, string name)
        {
            try { return Convert.ToInt32(RegValue(key, name)); } catch { return 0; }
        }

        /// <summary>
        /// The size of hiberfil.sys at the root of the system drive, 0 when it is absent.
        /// </summary>
        public static long HiberFileSize()
        {
            try
            {
                FileInfo f = new FileInfo(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "hiberfil.sys"));
                return f.Exists ? f.Length : 0;
            }
            catch { return 0; }
        }

        public static long FreeSpaceC()
        {
            try { return new DriveInfo("C").AvailableFreeSpace; } catch { return 0; }
        }

        [DllImport("kernel32.dll")]
        static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

        /// <summary>
        /// The RTC_S4 flag, bit 7 of the Flags field at offset 112 of the ACPI FADT ('FACP').
        /// </summary>
        public static bool? RtcS4()
        {
            try
            {
                const uint acpi = 0x41435049, facp = 0x50434146;
                uint size = GetSystemFirmwareTable(acpi, facp, null, 0);
                if (size < 116) return null;
                byte[] buf = new byte[size];
                if (GetSystemFirmwareTable(acpi, facp, buf, size) != size) return null;
                return (BitConverter.ToUInt32(buf, 112) & 0x80) != 0;
            }
            catch { return null; }
        }

        /// <summary>
        /// {AC, DC}: the last two hex values that powercfg prints for the setting are its current
        /// AC and DC indexes.
        /// </summary>
        public static int[] WakeTimerPolicy()
        {
            try
            {
                string o;
                Cmd.Run("powercfg.exe", "/q SCHEME_CURRENT SUB_SLEEP RTCWAKE", out o);
                MatchCollection m = Regex.Matches(o ?? "", @"0x([0-9a-fA-F]+)");
                if (m.Count < 2) return null;
                return new[]
                {
                    Convert.ToInt32(m[m.Count - 2].Groups[1].Value, 16),
                    Convert.ToInt32(m[m.Count - 1].Groups[1].Value, 16)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// The word after the state number in sc's STATE line, e.g. RUNNING; "" when there is none.
        /// </summary>
        public static string SchedulerStatus()
        {
            string o;
            Cmd.Run("sc.exe", "query Schedule", out o);
            Match m = Regex.Match(o ?? "", @"STATE\s*:\s*\d+\s+(\w+)");
            return m.Success ? m.Groups[1].Value : "";
        }

        public static bool SchedulerRunning()
        {
            return SchedulerStatus() == "RUNNING";
        }

        /// <summary>
        /// BatteryLifePercent is a fraction, and 255 % (2.55) when unknown.
        /// </summary>
        public static int BatteryPercent()
        {
            try
            {
                PowerStatus ps = SystemInformation.PowerStatus;
                if (ps.BatteryChargeStatus == BatteryChargeStatus.Unknown ||
                    (ps.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) != 0) return -1;
                float f = ps.BatteryLifePercent;
                if (f < 0 || f > 1) return -1;
                return (int)Math.Round(f * 100);
            }
            catch { return -1; }
        }

        public static bool OnAc()
        {
            try { return SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline; }
            catch { return true; }
        }

        public static string ModelInfo()
        {
            const string bios = @"HARDWARE\DESCRIPTION\System\BIOS";
            return (Convert.ToString(RegValue(bios, "SystemManufacturer")) + " " +
                    Convert.ToString(RegValue(bios, "SystemProductName"))).Trim();
        }

        public static void EnableHibernate()
        {
            Cmd.Run("powercfg.exe", "/hibernate on");
        }

        public static void EnableWakeTimers()
        {
            Cmd.Run("powercfg.exe", "/setacvalueindex SCHEME_CURRENT SUB_SLEEP RTCWAKE 1");
            Cmd.Run("powercfg.exe", "/setdcvalueindex SCHEME_CURRENT SUB_SLEEP RTCWAKE 1");
            Cmd.Run("powercfg.exe", "/setactive SCHEME_CURRENT");
        }
    }
}
