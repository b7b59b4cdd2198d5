using System;
using System.Collections.Generic;

namespace WelreNix.PsaTray
{
    // Plain-English connectivity check: is a website or service reachable from
    // this computer? Walks name → basic reachability → the secure web port →
    // the website's own response, and stops at the first failed step so the
    // user (or technician) can see exactly where it breaks.
    internal static class WinReach
    {
        /// <summary>
        /// One line of the result; Detail is the plain-English text shown for that step.
        /// </summary>
        internal sealed class Step
        {
            public string Name = "";
            public bool Ok;
            public string Detail = "";
        }

        // Reduce whatever the user typed (https://google.com/maps, "user@…") to a bare host.
        public static string Host(string input)
        {
            string h = (input ?? "").Trim();
            int i = h.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0) h = h.Substring(i + 3);
            int at = h.IndexOf('@');
            if (at >= 0) h = h.Substring(at + 1);
            int slash = h.IndexOf('/');
            if (slash >= 0) h = h.Substring(0, slash);
            int colon = h.IndexOf(':');
            if (colon >= 0) h = h.Substring(0, colon);
            h = h.Trim();
            var sb = new System.Text.StringBuilder();
            // Keeps only ASCII letters, digits, dots and hyphens, so no quote character reaches
            // the single-quoted $h literal in Test's script.
            foreach (char c in h)
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-') sb.Append(c);
            return sb.ToString();
        }

        // Runs the chain in-process (call off the UI thread) and returns the steps
        // in order — it stops at the first failure since the rest would be moot.
        public static List<Step> Test(string rawInput)
        {
            string host = Host(rawInput);
            var steps = new List<Step>();
            // Null, or input with no usable characters, stops here before any PowerShell runs.
            if (host == "")
            {
                steps.Add(new Step { Name = "Address", Ok = false, Detail = "Please type a website or service address." });
                return steps;
            }

            // One bounded script so the PowerShell start-up cost is paid once.
            string script =
                "$ErrorActionPreference='SilentlyContinue';" +
                "$h='" + host + "';" +
                "$ip=(Resolve-DnsName $h -Type A | Where-Object {$_.IPAddress} | Select-Object -First 1).IPAddress; \"ip=$ip\";" +
                "$avg=(Test-Connection $h -Count 2 | Measure-Object ResponseTime -Average).Average; \"pingms=$avg\";" +
                "$tc=Test-NetConnection $h -Port 443 -WarningAction SilentlyContinue; \"port=$($tc.TcpTestSucceeded)\";" +
                "try { $r=Invoke-WebRequest \"https://$h\" -UseBasicParsing -TimeoutSec 8 -MaximumRedirection 3; \"http=$($r.StatusCode)\" } catch { if ($_.Exception.Response) { \"http=$([int]$_.Exception.Response.StatusCode)\" } else { \"http=0\" } }";

            var vals = new Dictionary<string, string>();
            try
            {
                // All four probes always run. Stopping at the first failure happens only when the
                // steps are built below.
                string raw = PcHealth.RunPs(script);
                foreach (string line in raw.Replace("\r", "").Split('\n'))
                {
                    int p = line.IndexOf('=');
                    if (p > 0) vals[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
            }
            // PowerShell not running is its own failure, not a failed name lookup.
            catch (Exception ex) { steps.Add(new Step { Name = "Running the checks", Ok = false, Detail = "Couldn't run the checks: " + ex.Message }); return steps; }

            string ip = Get(vals, "ip");
            // No A-record address means the name lookup failed, and the chain ends here.
            bool nameOk = ip != "";
            steps.Add(new Step { Name = "Name lookup (DNS)", Ok = nameOk, Detail = nameOk ? (host + " → " + ip) : ("Couldn't look up " + host + ". Your DNS or internet may be down, or the address is wrong.") });
            if (!nameOk) return steps;

            string pingMs = Get(vals, "pingms");
            bool reach = pingMs != "";
            // Ok is always true: a missing ping reply is reported but never ends the chain.
            steps.Add(new Step { Name = "Reachable (ping)", Ok = true, Detail = reach ? ("Responding, about " + pingMs + " ms.") : "No ping reply — many servers block ping, so this alone isn't a problem." });

            // Only a literal "True" from Test-NetConnection passes. Anything else, including a
            // missing line, ends the chain.
            bool port = Get(vals, "port").Equals("True", StringComparison.OrdinalIgnoreCase);
            steps.Add(new Step { Name = "Secure port (443)", Ok = port, Detail = port ? "Open — the connection gets through." : "Blocked or closed. A firewall, web filter or VPN may be in the way." });
            if (!port) return steps;

            string http = Get(vals, "http");
            // 401 and 403 count as up because the server did answer. For example, "302" passes,
            // "404" and "500" fail, and "0" or empty means no response at all.
            bool httpOk = http.StartsWith("2") || http.StartsWith("3") || http == "401" || http == "403";
            steps.Add(new Step { Name = "Website response", Ok = httpOk, Detail = (http == "0" || http == "") ? "No response — the service may be down or blocking us." : ("HTTP " + http + (httpOk ? " — the service is up." : " — the service answered with an error.")) });

            return steps;
        }

        private static string Get(Dictionary<string, string> m, string k) { string v; return m.TryGetValue(k, out v) ? v : ""; }
    }
}
