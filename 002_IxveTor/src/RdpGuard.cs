using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace IxveTor
{
    // Locks the built-in Windows firewall rules for inbound Remote Desktop to the server's lists (or
    // blocks it) and keeps Network Level Authentication enforced. Reverts the firewall group when the
    // policy is turned off.
    internal static class RdpGuard
    {
        private const string RdpGroup = "@FirewallAPI.dll,-28752";   // localised "Remote Desktop"
        private static string lastSig;

        public static void Apply(string server, Dictionary<string, object> data)
        {
            Dictionary<string, object> rp = Json.Obj(data, "rdp_protect");
            if (rp == null) return;
            bool enabled = Json.Bool(rp, "enabled", false);
            bool revert = Json.Bool(rp, "revert", false);
            if (!enabled && !revert) return;

            string sig; string psScript; string result;
            if (enabled)
            {
                bool nla = Json.Bool(rp, "nla", true);
                bool lan = Json.Bool(rp, "lan", true);
                List<string> allow = new List<string>();
                if (lan) allow.Add("LocalSubnet");
                object[] addrs = Json.Arr(rp, "allow") ?? new object[0];
                foreach (object a in addrs)
                {
                    string s = (Convert.ToString(a) ?? "").Trim();
                    if (ValidAddr(s)) allow.Add(s);
                }
                sig = "on|nla=" + nla + "|" + string.Join(",", allow.ToArray());
                if (sig == lastSig) return;

                StringBuilder ps = new StringBuilder();
                ps.Append("$ErrorActionPreference='SilentlyContinue';");
                ps.Append("Get-NetFirewallRule -DisplayName 'CALRIVAN RDP Protect*' | Remove-NetFirewallRule;");
                ps.Append("Get-NetFirewallRule -Group '").Append(RdpGroup).Append("' | Disable-NetFirewallRule;");
                if (allow.Count > 0)
                {
                    List<string> quoted = new List<string>();
                    foreach (string s in allow) quoted.Add("'" + s + "'");
                    ps.Append("New-NetFirewallRule -DisplayName 'CALRIVAN RDP Protect - allow' -Direction Inbound -Action Allow -Protocol TCP -LocalPort 3389 -RemoteAddress @(")
                      .Append(string.Join(",", quoted.ToArray()))
                      .Append(") -Profile Any | Out-Null;");
                }
                if (nla) ps.Append("Set-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp' -Name UserAuthentication -Value 1;");
                psScript = ps.ToString();
                result = allow.Count > 0 ? "protected" : "blocked";
            }
            else
            {
                sig = "revert";
                if (sig == lastSig) return;
                psScript = "$ErrorActionPreference='SilentlyContinue';"
                         + "Get-NetFirewallRule -DisplayName 'CALRIVAN RDP Protect*' | Remove-NetFirewallRule;"
                         + "Get-NetFirewallRule -Group '" + RdpGroup + "' | Enable-NetFirewallRule;";
                result = "off";
            }

            try
            {
                RunPs(psScript);
                lastSig = sig;
                Store.Log("RDP Protect: " + result + (enabled ? " (" + sig + ")" : ""));
                try { Api.Post(server, "/oblenia/agent/rdp-protect-state", new Dictionary<string, object> { { "state", result } }, Store.Key); } catch { }
            }
            catch (Exception ex)
            {
                Store.Log("RDP Protect error: " + ex.Message);
            }
        }

        private static bool ValidAddr(string s)
        {
            // LocalSubnet or CIDR / IP, optionally with a /prefix.
            if (string.IsNullOrEmpty(s)) return false;
            if (s.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase)) return true;
            return Regex.IsMatch(s, @"^[0-9A-Fa-f:.]+(/[0-9]{1,3})?$");
        }

        private static void RunPs(string script)
        {
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
            }
        }
    }
}
