using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // Telrezo's privilege work inside the service (LocalSystem): the standing members of the local
    // Administrators group, read and removed with the system's own net.exe; the mode; and the
    // watcher of UAC consent prompts (each one is a consent.exe process).
    internal static class EvElev
    {
        const string PolicyKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
        const string TelrezoKey = "SOFTWARE\\Telrezo";
        // "" until the first SetMode, so a start in learn mode still disarms what a crash left armed.
        static volatile string mode = "";

        static string Net(string args, out int exit)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "net.exe"), args);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit(30000);
                exit = p.ExitCode;
                return o;
            }
        }

        // The group's name differs by language; its SID (S-1-5-32-544) does not.
        static string AdminGroup()
        {
            try { string n = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value; return n.Substring(n.IndexOf('\\') + 1); }
            catch { return "Administrators"; }
        }

        // "net localgroup" lists the members between its dashed rule and its closing line.
        static List<string> Members()
        {
            int exit;
            string[] lines = Net("localgroup \"" + AdminGroup() + "\"", out exit).Replace("\r", "").Split('\n');
            if (exit != 0) throw new InvalidOperationException("net localgroup ended with " + exit);
            List<string> m = new List<string>();
            bool inList = false;
            foreach (string l in lines)
            {
                if (l.StartsWith("---")) inList = true;
                else if (inList && l.Trim().Length > 0) m.Add(l.Trim());
            }
            if (m.Count > 0) m.RemoveAt(m.Count - 1);   // "The command completed successfully."
            return m;
        }

        // The built-in Administrator account (RID 500) and the domain's admin groups always stay.
        static bool BuiltIn(string member)
        {
            string sid = member;
            try { sid = new NTAccount(member).Translate(typeof(SecurityIdentifier)).Value; }
            catch { if (member.Substring(member.LastIndexOf('\\') + 1).Equals("Administrator", StringComparison.OrdinalIgnoreCase)) return true; }
            return sid.EndsWith("-500") || sid.EndsWith("-512") || sid.EndsWith("-519");
        }

        static bool Kept(string member, List<string> keep)
        {
            string name = member.Substring(member.LastIndexOf('\\') + 1);
            foreach (string k in keep)
                if (k.Equals(member, StringComparison.OrdinalIgnoreCase) || k.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static int StandingAdminCount()
        {
            try { int n = 0; foreach (string m in Members()) if (!BuiltIn(m)) n++; return n; }
            catch { return -1; }
        }

        public static int StripStandingAdmins(List<string> keep)
        {
            int removed = 0;
            string group = AdminGroup();
            foreach (string m in Members())
            {
                if (BuiltIn(m) || Kept(m, keep ?? new List<string>())) continue;
                try { int exit; Net("localgroup \"" + group + "\" \"" + m + "\" /delete", out exit); if (exit == 0) removed++; } catch { }
            }
            return removed;
        }

        // Live mode arms the credential prompt: a standard user's elevation then always shows the
        // UAC credential prompt (ConsentPromptBehaviorUser 1) that the watcher holds to the server's
        // decision, where a policy of 0 would refuse it unseen. The value it replaced is kept beside
        // DeviceKey so Disarm puts it back, also after a crash.
        public static void SetMode(string m)
        {
            m = m == "live" ? "live" : "learn";
            if (m == mode) return;
            mode = m;
            if (m == "live") Arm(); else Disarm();
        }

        static void Arm()
        {
            try
            {
                using (RegistryKey t = Registry.LocalMachine.CreateSubKey(TelrezoKey))
                using (RegistryKey p = Registry.LocalMachine.CreateSubKey(PolicyKey))
                {
                    if (t == null || p == null) return;
                    if (t.GetValue("SavedPromptUser") == null) t.SetValue("SavedPromptUser", Convert.ToString(p.GetValue("ConsentPromptBehaviorUser") ?? "none"));
                    p.SetValue("ConsentPromptBehaviorUser", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        public static void Disarm()
        {
            try
            {
                using (RegistryKey t = Registry.LocalMachine.OpenSubKey(TelrezoKey, true))
                {
                    string saved = t != null ? t.GetValue("SavedPromptUser") as string : null;
                    if (saved == null) return;
                    using (RegistryKey p = Registry.LocalMachine.CreateSubKey(PolicyKey))
                    {
                        int v;
                        if (int.TryParse(saved, out v)) p.SetValue("ConsentPromptBehaviorUser", v, RegistryValueKind.DWord);
                        else p.DeleteValue("ConsentPromptBehaviorUser", false);
                    }
                    t.DeleteValue("SavedPromptUser", false);
                }
            }
            catch { }
        }

        public static void WatchConsentLoop()
        {
            HashSet<int> seen = new HashSet<int>();
            while (!Telrezo.Stopping)
            {
                try
                {
                    HashSet<int> now = new HashSet<int>();
                    foreach (Process p in Process.GetProcessesByName("consent"))
                    {
                        now.Add(p.Id);
                        Process prompt = p;
                        if (seen.Add(p.Id)) new Thread(delegate() { Held(prompt); }) { IsBackground = true, Name = "Telrezo prompt" }.Start();
                    }
                    seen.IntersectWith(now);
                }
                catch { }
                Thread.Sleep(500);
            }
        }

        // One prompt. consent.exe's arguments only point into the AppInfo service's memory, so the
        // event names the prompt, not its target. In live mode the prompt waits for the server's
        // decision; unless it is approved, consent.exe is ended, which refuses the elevation.
        static void Held(Process prompt)
        {
            Dictionary<string, object> ev = Telrezo.ReportEvent("uac", "", "", "", "", false);
            int id = ev != null ? Json.Int(ev, "elevation_id") : 0;
            if (mode != "live" || id <= 0) return;
            string decision = "";
            DateTime end = DateTime.UtcNow.AddMinutes(5);
            while (decision == "" && !Telrezo.Stopping && DateTime.UtcNow < end && !Exited(prompt))
            {
                Dictionary<string, object> d = Telrezo.PollDecision(id);
                string s = d != null ? Json.Str(d, "decision") : "";
                if (s == "approved" || s == "denied") decision = s; else Thread.Sleep(2000);
            }
            bool ok = decision == "approved";
            if (!ok) { try { prompt.Kill(); } catch { } }
            Telrezo.ReportResult(id, ok, decision == "" ? "no decision" : decision, 0);
        }

        static bool Exited(Process p) { try { return p.HasExited; } catch { return true; } }
    }
}
