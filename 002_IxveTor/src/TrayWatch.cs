using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IxveTor
{
    internal static class TrayWatch
    {
        private static readonly string[] Names = new string[] { "LANSAVELTray", "FenvoRo" };
        private static string trayPath = "";
        private static System.Threading.Timer timer;
        private static readonly List<long> relaunches = new List<long>();
        private static volatile bool stopping;
        private static volatile bool seen;

        private static string PathFile { get { return Path.Combine(Store.Dir, "tray-path.txt"); } }
        private static string ApprovedFile { get { return Path.Combine(Store.Dir, "tray-approved.txt"); } }
        private static string ReportFile { get { return Path.Combine(Store.DataDir, "tray-restart.flag"); } }
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        public static void Start()
        {
            stopping = false;
            try { if (File.Exists(PathFile)) trayPath = File.ReadAllText(PathFile).Trim(); } catch { }
            timer = new System.Threading.Timer(delegate { Watch(); }, null, 15000, 10000);
        }

        public static void Stop()
        {
            stopping = true;
            try { if (timer != null) timer.Dispose(); } catch { }
        }

        public static void RememberTray(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            trayPath = path;
            try { Directory.CreateDirectory(Store.Dir); File.WriteAllText(PathFile, path, new UTF8Encoding(false)); } catch { }
        }

        public static void MarkApproved(uint pid)
        {
            try { Directory.CreateDirectory(Store.Dir); File.WriteAllText(ApprovedFile, pid.ToString() + " " + Now.ToString(), new UTF8Encoding(false)); } catch { }
        }

        private static bool Approved()
        {
            try
            {
                if (!File.Exists(ApprovedFile)) return false;
                string[] p = File.ReadAllText(ApprovedFile).Trim().Split(' ');
                long t;
                if (p.Length >= 2 && long.TryParse(p[1], out t)) return Now - t <= 90;
            }
            catch { }
            return false;
        }
        private static bool Running()
        {
            foreach (string n in Names)
            {
                try
                {
                    System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName(n);
                    for (int i = 0; i < procs.Length; i++)
                    {
                        System.Diagnostics.Process p = procs[i];
                        try { string exe = p.MainModule.FileName; if (!string.IsNullOrEmpty(exe)) RememberTray(exe); } catch { }
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static void Watch()
        {
            if (stopping) return;
            try
            {
                if (Running()) { seen = true; return; }
                if (!seen || trayPath == "") return;
                if (ConsoleSession() == uint.MaxValue) return;
                if (Approved()) { seen = false; return; }
                long now = Now;
                relaunches.RemoveAll(delegate(long t) { return now - t > 600; });
                if (relaunches.Count >= 5) return;
                relaunches.Add(now);
                string err;
                if (Elevator.LaunchAsConsoleUser(trayPath, out err))
                {
                    seen = false;
                    try { Directory.CreateDirectory(Store.DataDir); File.AppendAllText(ReportFile, now.ToString() + "\n", new UTF8Encoding(false)); } catch { }
                    Store.Log("Tray was not running and was restarted in the user's session.");
                }
                else
                {
                    Store.Log("Tray was not running; could not restart it: " + err);
                }
            }
            catch { }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        private static uint ConsoleSession() { try { return WTSGetActiveConsoleSessionId(); } catch { return uint.MaxValue; } }
    }
}
