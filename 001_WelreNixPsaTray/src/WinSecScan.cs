using System;
using System.Collections.Generic;

namespace WelreNix.PsaTray
{
    // Read-only security posture + a quick Defender scan, for the customer's
    // own "check my computer" experience.
    // Nothing here changes system settings — the scan only reports.
    internal static class WinSecScan
    {
        /// <summary>
        /// One posture row. Good drives the tick-or-warning styling; Value is the text shown beside
        /// the name.
        /// </summary>
        internal sealed class Check
        {
            public string Name = "";
            public bool Good;
            public string Value = "";
        }

        // One thorough, read-only pull.
        private const string PostureScript =
            "$ErrorActionPreference='SilentlyContinue';" +
            "$m=Get-MpComputerStatus;" +
            "\"rtp=$($m.RealTimeProtectionEnabled)\";" +
            "\"av=$($m.AntivirusEnabled)\";" +
            "\"sigage=$($m.AntivirusSignatureAge)\";" +
            "\"quickage=$($m.QuickScanAge)\";" +
            "$fwOff=(Get-NetFirewallProfile | Where-Object {$_.Enabled -eq $false} | Measure-Object).Count;" +
            "\"fwoff=$fwOff\";" +
            "$bl=(Get-BitLockerVolume -MountPoint $env:SystemDrive).ProtectionStatus;" +
            " \"bitlocker=$bl\";" +
            "$pr=(Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending') -or (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired');" +
            " \"reboot=$pr\";";

        public static List<Check> Posture()
        {
            var vals = new Dictionary<string, string>();
            try
            {
                string raw = PcHealth.RunPs(PostureScript);
                // Each script line is key=value. Splitting at the first '=' keeps any later '='
                // inside the value. Lines without a key (p <= 0) are skipped, and a repeated key
                // keeps its last value.
                foreach (string line in raw.Replace("\r", "").Split('\n'))
                {
                    int p = line.IndexOf('=');
                    if (p > 0) vals[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
            }
            // A script that could not run is one failed row, not Off and Not needed rows.
            catch (Exception ex) { return new List<Check> { new Check { Name = "Security checks", Good = false, Value = "Couldn't run: " + ex.Message } }; }

            var rows = new List<Check>();

            // PowerShell prints booleans as True/False. A missing line reads as empty and is
            // therefore shown as Off.
            bool rtp = Truthy(Get(vals, "rtp"));
            rows.Add(new Check { Name = "Microsoft Defender (real-time)", Good = rtp, Value = rtp ? "On" : "Off" });

            // Definitions up to 3 days old count as current. No sigage line means "Unknown" and
            // not good.
            int sigAge; int.TryParse(Get(vals, "sigage"), out sigAge);
            bool sigOk = Get(vals, "sigage") != "" && sigAge <= 3;
            rows.Add(new Check { Name = "Virus definitions", Good = sigOk, Value = Get(vals, "sigage") == "" ? "Unknown" : (sigAge <= 3 ? "Up to date" : sigAge + " days old") });

            // fwoff is the number of disabled firewall profiles; only 0 is good.
            int fwOff; int.TryParse(Get(vals, "fwoff"), out fwOff);
            bool fw = Get(vals, "fwoff") != "" && fwOff == 0;
            rows.Add(new Check { Name = "Firewall", Good = fw, Value = Get(vals, "fwoff") == "" ? "Unknown" : (fwOff == 0 ? "On (all profiles)" : fwOff + " profile(s) off") });

            string bl = Get(vals, "bitlocker");
            // Only a ProtectionStatus of "On" is good; any other text is shown as it came back.
            bool blOk = bl.Equals("On", StringComparison.OrdinalIgnoreCase);
            rows.Add(new Check { Name = "BitLocker (disk encryption)", Good = blOk, Value = bl == "" ? "Unknown" : bl });

            bool reboot = Truthy(Get(vals, "reboot"));
            rows.Add(new Check { Name = "Restart", Good = !reboot, Value = reboot ? "A restart is pending" : "Not needed" });

            return rows;
        }

        // Quick Defender scan — synchronous (a quick scan is usually under a
        // couple of minutes); returns a short plain-English result.
        public static string QuickScan()
        {
            // Counts detections first seen in the past hour, so anything found shortly before this
            // scan is included too.
            string script =
                "$ErrorActionPreference='SilentlyContinue';" +
                "Start-MpScan -ScanType QuickScan;" +
                "$t = Get-MpThreatDetection | Where-Object { $_.InitialDetectionTime -gt (Get-Date).AddHours(-1) };" +
                "\"threats=\" + (($t | Measure-Object).Count)";
            try
            {
                string raw = PcHealth.RunPs(script);
                // Stays 0 when no threats= line comes back, which reads as a clean result.
                int threats = 0;
                foreach (string line in raw.Replace("\r", "").Split('\n'))
                    if (line.StartsWith("threats=")) int.TryParse(line.Substring("threats=".Length).Trim(), out threats);
                return threats == 0
                    ? "Quick scan finished — no threats found."
                    : "Quick scan finished — " + threats + " item(s) detected and handled by Defender. Please log a ticket so we can check.";
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than an exception, so the caller can show the
                // result directly.
                return "Couldn't run the scan: " + ex.Message;
            }
        }

        private static string Get(Dictionary<string, string> m, string k) { string v; return m.TryGetValue(k, out v) ? v : ""; }
        /// <summary>
        /// Accepts "True" in any case, or "1"; null and empty are false.
        /// </summary>
        private static bool Truthy(string s) { return s != null && (s.Equals("True", StringComparison.OrdinalIgnoreCase) || s == "1"); }
    }
}
