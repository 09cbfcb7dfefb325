/*
 * Runs after a wake and writes a wake log. It logs the last wake source and the battery state,
 * starts the named service if it is not running, then waits up to about five minutes for the
 * network. If the network is still down, it restarts one adapter and waits up to two more minutes.
 * The service is checked again after the network wait, so a start that failed earlier gets a
 * second try.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;

namespace SleepWake
{
    // 系统唤醒后由唤醒任务（SYSTEM）运行 `SleepWake.exe --wake`：
    // 确保 GameViewerService 在跑 -> 等网络 -> 必要时重启网卡 -> 写唤醒日志。
    internal static class WakeWorker
    {
        public static void Run()
        {
            Log.Wake("================ wake start ================");
            string last;
            // The output is flattened by OneLine so the log entry stays on a single line.
            Cmd.Run("powercfg.exe", "/lastwake", out last);
            Log.Wake("lastwake: " + OneLine(last));
            // A negative percent means no reading and is logged as --.
            int bat = PowerInfo.BatteryPercent();
            Log.Wake("battery: " + (bat < 0 ? "--" : bat + "%") + " ac=" + PowerInfo.OnAc());

            EnsureService("GameViewerService");

            // 20 tries at 15 seconds each comes to about five minutes.
            bool up = WaitNetwork(20);
            if (!up)
            {
                Log.Wake("network still down, restarting adapter");
                RestartAdapter();
                up = WaitNetwork(8);
            }
            EnsureService("GameViewerService");
            Log.Wake("network up: " + up);
            Log.Wake("================ wake end ==================");
        }

        /// <summary>
        /// Logs the current status and starts the service only when it is not running, then waits
        /// up to 20 seconds for it. A timeout or a missing service is logged, not thrown.
        /// </summary>
        static void EnsureService(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    Log.Wake(name + ": " + sc.Status);
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch (Exception e) { Log.Wake(name + " error: " + e.Message); }
        }

        // 每 15 秒检测一次网络，每 4 次执行一次 ipconfig /renew。
        static bool WaitNetwork(int tries)
        {
            for (int i = 1; i <= tries; i++)
            {
                if (IsUp()) return true;
                // On tries 4, 8, 12 and so on, the DHCP lease is renewed before the pause.
                if (i % 4 == 0)
                {
                    Cmd.Run("ipconfig.exe", "/renew");
                    Log.Wake("ipconfig /renew");
                }
                // The pause also follows the last failed try, so 20 tries spend about 300 seconds
                // before returning false.
                Thread.Sleep(15000);
            }
            return false;
        }

        /// <summary>
        /// The network counts as up when an interface is available and either a ping to an
        /// address answers within 2 seconds or a host name resolves to at least one address. Both
        /// come from SLEEPWAKE_PING_HOST and SLEEPWAKE_DNS_HOST when set. Any exception counts as
        /// down.
        /// </summary>
        static bool IsUp()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable()) return false;
                using (var ping = new Ping())
                {
                    var r = ping.Send(Environment.GetEnvironmentVariable("SLEEPWAKE_PING_HOST") ?? "223.5.5.5", 2000);
                    if (r != null && r.Status == IPStatus.Success) return true;
                }
                try
                {
                    var entry = Dns.GetHostEntry(Environment.GetEnvironmentVariable("SLEEPWAKE_DNS_HOST") ?? "www.baidu.com");
                    if (entry != null && entry.AddressList.Length > 0) return true;
                }
                catch { }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Disables and re-enables only the first interface that is up, is not loopback and has a
        /// gateway, then waits 5 seconds for it to come back. The return stops the loop after that
        /// one interface.
        /// </summary>
        static void RestartAdapter()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    if (props.GatewayAddresses.Count == 0) continue;
                    Log.Wake("restart adapter: " + ni.Name);
                    Cmd.Run("netsh.exe", "interface set interface name=\"" + ni.Name + "\" admin=disabled");
                    Thread.Sleep(2000);
                    Cmd.Run("netsh.exe", "interface set interface name=\"" + ni.Name + "\" admin=enabled");
                    Thread.Sleep(5000);
                    return;
                }
            }
            catch (Exception e) { Log.Wake("restart adapter error: " + e.Message); }
        }

        /// <summary>
        /// CR becomes a space and LF becomes " / ", so a CRLF line end turns into two spaces around
        /// the slash.
        /// </summary>
        static string OneLine(string s)
        {
            if (s == null) return "";
            return s.Replace("\r", " ").Replace("\n", " / ");
        }
    }
}
