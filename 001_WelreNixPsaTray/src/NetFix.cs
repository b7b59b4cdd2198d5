using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// "Check & fix DNS / proxy": finds the settings that stop websites loading (a proxy that does
    /// not answer, DNS set by hand to a server that does not answer, web filtering's DNS without
    /// its secure connection) and resets them, through the OBLENIA service where the change needs
    /// an administrator.
    /// </summary>
    internal static class NetFix
    {
        public sealed class Finding
        {
            public string Kind = "", Where = "", Detail = "";
            /// <summary>The adapter's interface id, for the DNS findings.</summary>
            internal string Adapter = "";
        }

        private const string InetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// One JSON line to the OBLENIA-VPN pipe and one JSON line back, as WinVpn does. Null when
        /// the service is not there, does not answer within timeoutMs, or answers something that is
        /// not a JSON object.
        /// </summary>
        public static Dictionary<string, object> Pipe(Dictionary<string, object> request, int timeoutMs)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "OBLENIA-VPN", PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(new JavaScriptSerializer().Serialize(request));
                    System.Threading.Tasks.Task<string> reply = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    string line = reply.Wait(timeoutMs) ? reply.Result : null;
                    if (string.IsNullOrEmpty(line)) return null;
                    return new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>;
                }
            }
            catch { return null; }
        }

        public static List<Finding> Check()
        {
            List<Finding> found = new List<Finding>();
            // Only a proxy that does not answer is flagged: a working company proxy is left alone.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InetKey))
                {
                    string p = k == null ? "" : Convert.ToString(k.GetValue("ProxyServer", ""));
                    if (k != null && Convert.ToInt32(k.GetValue("ProxyEnable", 0)) == 1 && !Answers(p))
                        found.Add(new Finding { Kind = "proxy", Where = "Internet Options proxy", Detail = "set to " + p + ", which doesn't answer" });
                }
            }
            catch { }
            // The WinHTTP proxy (Windows services, Office sign-in): "Direct access" prints no server line.
            string winhttpProxy = After(TrayApp.RunHidden("netsh", "winhttp show proxy"), "Proxy Server(s)");
            if (winhttpProxy != "" && !Answers(winhttpProxy))
                found.Add(new Finding { Kind = "winhttp", Where = "WinHTTP proxy", Detail = "set to " + winhttpProxy + ", which doesn't answer" });

            string resolver = "";
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false)) if (k != null) resolver = (Convert.ToString(k.GetValue("WfResolver", "")) ?? "").Trim(); } catch { }
            NetworkInterface[] nics;
            try { nics = NetworkInterface.GetAllNetworkInterfaces(); } catch { nics = new NetworkInterface[0]; }
            foreach (NetworkInterface ni in nics)
            {
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                string ns = NameServers(ni.Id);
                // No stored servers means automatic (DHCP) DNS, which is what a reset gives anyway.
                if (ns == "") continue;
                if (resolver != "" && ns.Contains(resolver))
                {
                    // netsh lists a registered secure-DNS template as its https address.
                    if (TrayApp.RunHidden("netsh", "dns show encryption server=" + resolver).IndexOf("https://", StringComparison.OrdinalIgnoreCase) < 0)
                        found.Add(new Finding { Kind = "wfhalf", Where = ni.Name, Detail = "web filtering's DNS is set but its secure connection is missing", Adapter = ni.Id });
                    continue;
                }
                bool any = false;
                foreach (string s in ns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) if (DnsAnswers(s)) { any = true; break; }
                if (!any) found.Add(new Finding { Kind = "dns", Where = ni.Name, Detail = "DNS set by hand to " + ns + ", which doesn't answer", Adapter = ni.Id });
            }
            // A policy requiring secure DNS fails every lookup when that server can't be reached.
            // It is the organisation's setting, so it is shown, never changed.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", false))
                    if (k != null && Convert.ToInt32(k.GetValue("DoHPolicy", 0)) == 3)
                        found.Add(new Finding { Kind = "windoh", Where = "Windows secure DNS", Detail = "required by a policy, so names can't be looked up whenever the secure server is unreachable" });
            }
            catch { }
            return found;
        }

        public static bool ServiceRunning()
        {
            try { using (ServiceController sc = new ServiceController("OBLENIA")) return sc.Status == ServiceControllerStatus.Running; }
            catch { return false; }
        }

        /// <summary>
        /// Resets what was found and says what changed; "" when nothing did. The proxy in Internet
        /// Options is the user's own; DNS and the WinHTTP proxy go through the service's net-reset
        /// (or one elevated PowerShell when it is not there), and web filtering's secure DNS is
        /// re-registered by the service's wf-repair. Without the service, a web-filter adapter is
        /// set back to automatic DNS instead.
        /// </summary>
        public static string Reset(List<Finding> found)
        {
            List<string> done = new List<string>(), adapters = new List<string>();
            bool winhttp = false, wfRepair = false;
            bool service = found.Exists(delegate(Finding f) { return f.Kind == "wfhalf"; }) && ServiceRunning();
            foreach (Finding f in found)
            {
                if (f.Kind == "proxy")
                {
                    try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InetKey, true)) if (k != null) { k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord); done.Add("turned off the Internet Options proxy"); } } catch { }
                }
                else if (f.Kind == "winhttp") winhttp = true;
                else if (f.Kind == "wfhalf" && service) wfRepair = true;
                else if (f.Adapter != "") adapters.Add(f.Adapter);
            }
            if (wfRepair)
            {
                Dictionary<string, object> r = Pipe(new Dictionary<string, object> { { "action", "wf-repair" } }, 60000);
                done.Add(r != null && Json.Bool(r, "ok") ? "re-registered web filtering's secure DNS" : "couldn't repair web filtering" + (r != null && Json.Str(r, "error") != "" ? " (" + Json.Str(r, "error") + ")" : ""));
            }
            if (adapters.Count > 0 || winhttp)
            {
                Dictionary<string, object> r = Pipe(new Dictionary<string, object> { { "action", "net-reset" }, { "adapters", string.Join(",", adapters.ToArray()) }, { "winhttp", winhttp ? "1" : "0" } }, 60000);
                string what = (adapters.Count > 0 ? "set DNS back to automatic" : "") + (adapters.Count > 0 && winhttp ? " and " : "") + (winhttp ? "reset the WinHTTP proxy" : "");
                if (r != null && Json.Bool(r, "ok"))
                    done.Add(what + (Json.Int(r, "skipped") > 0 ? " (web filtering's adapter left as it is)" : ""));
                else
                {
                    string err = ResetElevated(adapters, winhttp);
                    done.Add(err == "" ? what : err == "cancelled" ? "left DNS as it was: permission wasn't given" : "couldn't reset DNS: " + err);
                }
            }
            if (done.Count == 0) return "";
            string note = string.Join("; ", done.ToArray()) + ".";
            return char.ToUpperInvariant(note[0]) + note.Substring(1);
        }

        /// <summary>Without the service: one PowerShell run as administrator (Windows asks).</summary>
        private static string ResetElevated(List<string> adapters, bool winhttp)
        {
            StringBuilder ps = new StringBuilder("$ErrorActionPreference='SilentlyContinue';");
            foreach (string a in adapters)
            {
                // Only interface GUIDs reach the script, so nothing typed elsewhere becomes a command.
                Guid g;
                if (Guid.TryParse(a, out g))
                    ps.Append("Get-NetAdapter|?{$_.InterfaceGuid -eq '" + g.ToString("B") + "'}|Set-DnsClientServerAddress -ResetServerAddresses;");
            }
            if (winhttp) ps.Append("netsh winhttp reset proxy|Out-Null;");
            ps.Append("ipconfig /flushdns|Out-Null;");
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(ps.ToString())))
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (Process p = Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
                return "";
            }
            catch (Win32Exception we) { return we.NativeErrorCode == 1223 ? "cancelled" : we.Message; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Closes and reopens Chrome (and Edge and Firefox when asked), which keep their own DNS
        /// cache. "" when none of them was running.
        /// </summary>
        public static string RestartBrowsers(bool edge, bool firefox)
        {
            List<string> names = new List<string> { "chrome" }, done = new List<string>();
            if (edge) names.Add("msedge");
            if (firefox) names.Add("firefox");
            foreach (string n in names)
            {
                try
                {
                    Process[] ps = Process.GetProcessesByName(n);
                    if (ps.Length == 0) continue;
                    foreach (Process p in ps) { try { p.CloseMainWindow(); } catch { } }
                    Thread.Sleep(2000);
                    foreach (Process p in Process.GetProcessesByName(n)) { try { p.Kill(); } catch { } }
                    Process.Start(new ProcessStartInfo(n + ".exe") { UseShellExecute = true });
                    done.Add(n == "msedge" ? "Edge" : char.ToUpperInvariant(n[0]) + n.Substring(1));
                }
                catch { }
            }
            return done.Count == 0 ? "" : "Restarted " + string.Join(" and ", done.ToArray()) + ".";
        }

        /// <summary>The servers stored by hand for an adapter (IPv4 and IPv6); "" for automatic.</summary>
        private static string NameServers(string id)
        {
            string ns = "";
            foreach (string stack in new[] { "Tcpip", "Tcpip6" })
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + stack + @"\Parameters\Interfaces\" + id, false))
                        if (k != null) ns = (ns + " " + Convert.ToString(k.GetValue("NameServer", ""))).Trim();
                }
                catch { }
            }
            return ns;
        }

        /// <summary>The value after the colon on netsh's line with that label; "" when absent.</summary>
        private static string After(string text, string label)
        {
            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                int i = line.IndexOf(label, StringComparison.OrdinalIgnoreCase), c = i < 0 ? -1 : line.IndexOf(':', i);
                if (c >= 0) return line.Substring(c + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Whether a proxy accepts a connection. Takes "host:port" or the per-protocol form
        /// "http=host:port;https=host:port" (the first entry counts).
        /// </summary>
        private static bool Answers(string proxy)
        {
            string p = (proxy ?? "").Split(';')[0].Trim();
            if (p.Contains("=")) p = p.Substring(p.IndexOf('=') + 1);
            if (p.Contains("://")) p = p.Substring(p.IndexOf("://") + 3);
            int colon = p.LastIndexOf(':'), port;
            if (colon < 0 || !int.TryParse(p.Substring(colon + 1).Trim('/'), out port)) { port = 80; colon = p.Length; }
            return p != "" && SiteNet.Connect(p.Substring(0, colon), port, 2000) >= 0;
        }

        /// <summary>Whether a DNS server answers a plain query for www.microsoft.com within 2 s.</summary>
        private static bool DnsAnswers(string server)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(server, out ip)) return false;
            try
            {
                List<byte> q = new List<byte> { 0x4e, 0x46, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
                foreach (string label in "www.microsoft.com".Split('.')) { q.Add((byte)label.Length); q.AddRange(Encoding.ASCII.GetBytes(label)); }
                q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
                using (UdpClient u = new UdpClient(ip.AddressFamily))
                {
                    u.Client.ReceiveTimeout = 2000;
                    u.Send(q.ToArray(), q.Count, new IPEndPoint(ip, 53));
                    IPEndPoint from = null;
                    byte[] a = u.Receive(ref from);
                    return a.Length >= 12 && a[0] == 0x4e && a[1] == 0x46;
                }
            }
            catch { return false; }
        }
    }
}
