using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // Reads the Windows-level network settings and, on demand, applies or restores them elevated.
    // Nothing needs to be downloaded — the settings are built into Windows itself.
    internal static class NetOpt
    {
        /// <summary>
        /// These are full key paths in the form Registry.GetValue takes, with the root hive spelled
        /// out.
        /// </summary>
        const string SystemProfileKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        const string PschedKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\Psched";
        const string InternetSettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Every text field starts as "" instead of null, so callers can show or compare them
        /// without null checks.
        /// </summary>
        internal sealed class Item
        {
            public string Key = "", Title = "", Current = "", Recommended = "", Detail = "";
            public bool Optimal;
        }

        public static List<Item> Check()
        {
            var items = new List<Item>();
            // The netsh output is read once and shared by the two TCP checks. If netsh fails, it
            // is "".
            string tcp = RunRead("netsh", "int tcp show global");
            items.Add(Autotuning(tcp));
            items.Add(Rss(tcp));
            items.Add(Throttling());
            items.Add(Qos());
            items.Add(WinInet());
            items.Add(Firefox());
            items.Add(Chromium());
            return items;
        }

        /// <summary>
        /// An empty list counts as all optimal.
        /// </summary>
        public static bool AllOptimal(List<Item> items)
        {
            foreach (Item it in items) if (!it.Optimal) return false;
            return true;
        }

        static Item Autotuning(string tcp)
        {
            string v = Field(tcp, "Receive Window Auto-Tuning Level");
            // An empty value means netsh gave no output or the label wasn't found. That counts as
            // optimal, so an unreadable setting is never flagged.
            bool ok = v == "" || v.Equals("normal", StringComparison.OrdinalIgnoreCase);
            return new Item { Key = "autotuning", Title = "TCP Receive Window Auto-Tuning",
                Current = v == "" ? "unknown" : v, Recommended = "normal", Optimal = ok,
                Detail = "Lets Windows size the TCP receive window to the connection. 'normal' is best for modern broadband; 'disabled' throttles fast links." };
        }

        static Item Rss(string tcp)
        {
            string v = Field(tcp, "Receive-Side Scaling State");
            bool ok = v == "" || v.Equals("enabled", StringComparison.OrdinalIgnoreCase);
            return new Item { Key = "rss", Title = "Receive-Side Scaling (RSS)",
                Current = v == "" ? "unknown" : v, Recommended = "enabled", Optimal = ok,
                Detail = "Spreads network interrupts across CPU cores, keeping throughput high on multi-core PCs." };
        }

        static Item Throttling()
        {
            // If the value is absent, it is treated as 10.
            long v = RegLong(SystemProfileKey, "NetworkThrottlingIndex", 10);
            bool ok = v < 0 || v > 70;        // 0xFFFFFFFF (disabled) reads as a negative int
            return new Item { Key = "throttle", Title = "Network Throttling Index",
                Current = v < 0 ? "disabled (unthrottled)" : v.ToString(), Recommended = "disabled", Optimal = ok,
                Detail = "Windows caps network throughput to reserve CPU for multimedia (default 10). Disabling it lets a fast connection run flat out." };
        }

        static Item Qos()
        {
            // -1 stands for "value absent", which is shown as the 20% default. Only an explicit 0
            // counts as optimal.
            long v = RegLong(PschedKey, "NonBestEffortLimit", -1);
            bool ok = v == 0;
            return new Item { Key = "qos", Title = "QoS reserved bandwidth",
                Current = v < 0 ? "20% reserved (default)" : v + "%", Recommended = "0% reserved", Optimal = ok,
                Detail = "Windows reserves 20% of the link for QoS by default. Setting it to 0 frees that for normal traffic." };
        }

        static Item WinInet()
        {
            // If the value is absent or 0, it is shown as the default of 2. Only 10 or more counts
            // as optimal.
            long v = RegLong(InternetSettingsKey, "MaxConnectionsPerServer", 0);
            bool ok = v >= 10;
            return new Item { Key = "wininet", Title = "Legacy app connections per server",
                Current = v <= 0 ? "default (2)" : v.ToString(), Recommended = "10", Optimal = ok,
                Detail = "How many connections WinINet-based apps (and Internet Explorer) open per server. Modern browsers manage their own and are unaffected." };
        }

        static Item Firefox()
        {
            string[] profiles = FirefoxProfiles();
            // With no profiles there is nothing to tune, so this is optimal and doesn't block
            // AllOptimal.
            if (profiles.Length == 0)
                return new Item { Key = "firefox", Title = "Firefox connections", Current = "Firefox not found",
                    Recommended = "—", Optimal = true, Detail = "Firefox isn't installed on this PC, so there's nothing to tune here." };
            bool tuned = false;
            foreach (string p in profiles)
            {
                // The marker must match the one Apply writes. One tuned profile is enough, and
                // profiles that can't be read are skipped.
                try { string userJs = Path.Combine(p, "user.js"); if (File.Exists(userJs) && File.ReadAllText(userJs).Contains("HG network tweaks")) tuned = true; } catch { }
            }
            return new Item { Key = "firefox", Title = "Firefox connections", Current = tuned ? "tuned" : "default",
                Recommended = "tuned", Optimal = tuned, Detail = "Raises Firefox's maximum and per-server connections (via user.js). Restart Firefox for it to take effect." };
        }

        static Item Chromium()
        {
            // Chrome and Edge manage their own connections and use HTTP/2 multiplexing, so there's no
            // per-connection setting to change — this is informational rather than an action.
            return new Item { Key = "chromium", Title = "Chrome / Edge connections", Current = "managed automatically",
                Recommended = "—", Optimal = true, Detail = "Chrome and Edge manage their own connections and use HTTP/2 multiplexing, so there's no per-connection setting to change. The TCP tweaks above still benefit them." };
        }

        // Applies (restore = false) or removes (restore = true) every setting, elevated, and returns
        // "" on success, "cancelled" if UAC was refused, or an error message.
        public static string Apply(bool restore)
        {
            var ps = new StringBuilder();
            // Errors are silenced so one failing step doesn't stop the steps after it.
            ps.Append("$ErrorActionPreference='SilentlyContinue';");
            // TCP global
            ps.Append("netsh int tcp set global autotuninglevel=normal | Out-Null;");
            ps.Append("netsh int tcp set global rss=enabled | Out-Null;");
            // Network throttling
            if (restore)
            {
                // Restore writes the default of 10 back instead of removing the value.
                ps.Append("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile' -Name NetworkThrottlingIndex -Value 10 -Type DWord -Force;");
                ps.Append("Remove-ItemProperty -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched' -Name NonBestEffortLimit -Force -ErrorAction SilentlyContinue;");
                ps.Append("Remove-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -Name MaxConnectionsPerServer -Force -ErrorAction SilentlyContinue;");
                ps.Append("Remove-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -Name MaxConnectionsPer1_0Server -Force -ErrorAction SilentlyContinue;");
            }
            else
            {
                // [uint32]::MaxValue stores 0xFFFFFFFF, which Throttling reads back as a negative
                // number and reports as disabled.
                ps.Append("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile' -Name NetworkThrottlingIndex -Value ([uint32]::MaxValue) -Type DWord -Force;");
                // The policy key may not exist, and Set-ItemProperty needs the key to be there
                // first.
                ps.Append("if (-not (Test-Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched')) { New-Item -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched' -Force | Out-Null };");
                ps.Append("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched' -Name NonBestEffortLimit -Value 0 -Type DWord -Force;");
                ps.Append("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -Name MaxConnectionsPerServer -Value 10 -Type DWord -Force;");
                ps.Append("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -Name MaxConnectionsPer1_0Server -Value 10 -Type DWord -Force;");
            }
            // Firefox user.js — an identical marked block in each profile, removed on restore.
            foreach (string p in FirefoxProfiles())
            {
                // PowerShell also treats the typographic single quotes as quote characters.
                string userJs = p.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                    .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "\\user.js";
                // The path is inside single quotes, so each quote character in it has been doubled
                // above; a ' in a folder name becomes ''. A missing file starts as empty text.
                ps.Append("$f='" + userJs + "'; if (Test-Path -LiteralPath $f) { $c = [string](Get-Content -Raw -LiteralPath $f) } else { $c = '' };");
                // Any earlier block is removed first, so applying twice never leaves two blocks.
                // (?s) lets .*? run across lines and stop at the first end marker.
                ps.Append("$c = [regex]::Replace($c, '(?s)// HG network tweaks.*?// end HG network tweaks', '').TrimEnd();");
                if (!restore)
                {
                    ps.Append("$block = @('// HG network tweaks','user_pref(\"network.http.max-connections\", 900);','user_pref(\"network.http.max-persistent-connections-per-server\", 10);','user_pref(\"network.http.max-urgent-start-excessive-connections-per-host\", 6);','// end HG network tweaks') -join [Environment]::NewLine;");
                    // Trim drops the leading blank lines when the file was empty or held only the
                    // old block.
                    ps.Append("$c = ($c + [Environment]::NewLine + [Environment]::NewLine + $block).Trim();");
                }
                ps.Append("Set-Content -LiteralPath $f -Value $c -Encoding UTF8 -Force;");
            }

            // EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode gives.
            // This keeps the script's quotes out of the command line.
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps.ToString()));
            try
            {
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                // The runas verb needs shell execute, so the elevated script's output can't be
                // captured. "" means only that it was started and waited on, not that every step
                // worked.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The wait is capped at 60 seconds. Process.Start can return null here.
                using (Process p = Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
                return "";
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is the Win32 code returned when the user declines the UAC prompt.
                return ex.NativeErrorCode == 1223 ? "cancelled" : ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ---- helpers ----
        static string[] FirefoxProfiles()
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
                // Without a Firefox profiles folder, the result is an empty array rather than an
                // error.
                return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
            }
            catch { return new string[0]; }
        }

        static long RegLong(string key, string name, long dflt)
        {
            // A missing key or value gives null and so the default. A value that can't convert to
            // a number also gives the default.
            try { object v = Registry.GetValue(key, name, null); return v == null ? dflt : Convert.ToInt64(v); }
            catch { return dflt; }
        }

        // Pulls the value out of a "   Name  :  Value" line of netsh output.
        static string Field(string text, string label)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Line endings are normalised before splitting. The first line containing the label
            // wins, and the value is whatever follows the first colon after the label.
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                int k = line.IndexOf(label, StringComparison.OrdinalIgnoreCase);
                if (k >= 0)
                {
                    int colon = line.IndexOf(':', k);
                    if (colon >= 0) return line.Substring(colon + 1).Trim();
                }
            }
            return "";
        }

        static string RunRead(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return "";
                    // Standard output is read to the end before waiting, so a full output pipe
                    // can't leave netsh blocked while this waits on it.
                    string o = p.StandardOutput.ReadToEnd();
                    // Past 15 seconds the process is killed, and whatever output was read is still
                    // returned.
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } }
                    return o;
                }
            }
            catch { return ""; }
        }
    }
}
