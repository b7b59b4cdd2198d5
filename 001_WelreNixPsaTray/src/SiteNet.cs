using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// The site network tests: plain-English checks, in the order a connection is built (adapter,
    /// router, name lookup, internet, sign-in page, our server), each one short and bounded in
    /// time so a dead network gives answers, not a hang.
    /// </summary>
    internal static class SiteNet
    {
        /// <summary>Info is for a check that could not judge; the window gives it the neutral accent.</summary>
        public enum Level { Ok, Warn, Bad, Info }

        public sealed class Result
        {
            public string Title = "", Status = "", Detail = "";
            public Level Level;
        }

        private static readonly string[] names = { "Network connection", "Router", "Name lookup (DNS)", "Internet", "Wi-Fi sign-in page", "Support server" };

        public static string[] Names() { return (string[])names.Clone(); }

        public static Result Run(string name)
        {
            switch (name)
            {
                case "Network connection": return Adapter(name);
                case "Router": return Router(name);
                case "Name lookup (DNS)": return Lookup(name);
                case "Internet": return Internet(name);
                case "Wi-Fi sign-in page": return Portal(name);
                case "Support server": return Server(name);
            }
            return R(name, Level.Info, "Not a check this version knows", "");
        }

        private static Result R(string title, Level level, string status, string detail)
        {
            return new Result { Title = title, Level = level, Status = status, Detail = detail };
        }

        private static List<NetworkInterface> Up()
        {
            List<NetworkInterface> up = new List<NetworkInterface>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel) up.Add(ni);
            }
            catch { }
            return up;
        }

        private static Result Adapter(string title)
        {
            List<string> lines = new List<string>();
            foreach (NetworkInterface ni in Up())
            {
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    long speed = -1;
                    try { speed = ni.Speed; } catch { }
                    lines.Add(ni.Name + " · " + ua.Address + (speed > 0 ? " · " + speed / 1000000 + " Mbps" : ""));
                }
            }
            return lines.Count > 0
                ? R(title, Level.Ok, "Connected", string.Join("\n", lines.ToArray()))
                : R(title, Level.Bad, "Not connected to a network", "Check the cable, or that Wi-Fi is on and joined.");
        }

        private static Result Router(string title)
        {
            IPAddress gw = null;
            foreach (NetworkInterface ni in Up())
                foreach (GatewayIPAddressInformation g in ni.GetIPProperties().GatewayAddresses)
                    if (gw == null && g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) gw = g.Address;
            if (gw == null) return R(title, Level.Bad, "No router found", "This PC has no way out of the local network.");
            try
            {
                using (Ping p = new Ping())
                {
                    PingReply r = p.Send(gw, 1500);
                    if (r.Status == IPStatus.Success)
                        return R(title, r.RoundtripTime > 100 ? Level.Warn : Level.Ok, r.RoundtripTime > 100 ? "Slow to answer (" + r.RoundtripTime + " ms)" : "Answering (" + r.RoundtripTime + " ms)", gw.ToString());
                }
            }
            catch { }
            return R(title, Level.Warn, "Doesn't answer ping", gw + " — many routers don't, so this alone isn't a problem.");
        }

        private static Result Lookup(string title)
        {
            List<string> servers = new List<string>();
            foreach (NetworkInterface ni in Up())
                foreach (IPAddress a in ni.GetIPProperties().DnsAddresses) if (!servers.Contains(a.ToString())) servers.Add(a.ToString());
            string detail = "DNS servers: " + (servers.Count == 0 ? "none" : string.Join(", ", servers.ToArray()));
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                Task<IPAddress[]> t = Dns.GetHostAddressesAsync(Host("www.microsoft.com", false));
                if (t.Wait(5000) && t.Result.Length > 0)
                {
                    long ms = sw.ElapsedMilliseconds;
                    return ms > 300 ? R(title, Level.Warn, "Working, but slow (" + ms + " ms)", detail) : R(title, Level.Ok, "Working (" + ms + " ms)", detail);
                }
            }
            catch { }
            return R(title, Level.Bad, "Names aren't being looked up", detail);
        }

        private static Result Internet(string title)
        {
            // Two well-known public addresses, so one provider's outage isn't read as ours.
            int ms = -1;
            foreach (KeyValuePair<string, int> p in Probes()) if ((ms = Connect(p.Key, p.Value, 3000)) >= 0) break;
            if (ms < 0) return R(title, Level.Bad, "No internet connection", "Nothing answered on the internet; the router or the line may be down.");
            return ms > 150 ? R(title, Level.Warn, "Connected, but slow to respond (" + ms + " ms)", "") : R(title, Level.Ok, "Connected (" + ms + " ms)", "");
        }

        /// <summary>The public addresses the internet checks connect to; the HGPSA_NET_PROBE setting ("host:port")
        /// points them at another machine, as a test points them at this one.</summary>
        internal static KeyValuePair<string, int>[] Probes()
        {
            string p = Environment.GetEnvironmentVariable("HGPSA_NET_PROBE") ?? "";
            int i = p.LastIndexOf(':'), port;
            if (i > 0 && int.TryParse(p.Substring(i + 1), out port)) return new[] { new KeyValuePair<string, int>(p.Substring(0, i), port) };
            return new[] { new KeyValuePair<string, int>("1.1.1.1", 443), new KeyValuePair<string, int>("8.8.8.8", 443) };
        }

        /// <summary>A public host a check names, or the HGPSA_NET_PROBE machine in its place (withPort: "host:port", for a URL).</summary>
        internal static string Host(string name, bool withPort)
        {
            if (Environment.GetEnvironmentVariable("HGPSA_NET_PROBE") == null) return name;
            KeyValuePair<string, int> p = Probes()[0];
            return withPort ? p.Key + ":" + p.Value : p.Key;
        }

        private static Result Portal(string title)
        {
            // Windows' own probe: anything but its exact text means a sign-in page is answering instead.
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create("http://" + Host("www.msftconnecttest.com", true) + "/connecttest.txt");
                rq.Timeout = 5000; rq.ReadWriteTimeout = 5000; rq.AllowAutoRedirect = false;
                using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
                using (StreamReader sr = new StreamReader(rs.GetResponseStream()))
                {
                    if (rs.StatusCode == HttpStatusCode.OK && sr.ReadToEnd().Trim() == "Microsoft Connect Test")
                        return R(title, Level.Ok, "No sign-in page in the way", "");
                    return R(title, Level.Warn, "A Wi-Fi sign-in page is in the way", "Open a browser and sign in to the Wi-Fi.");
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return R(title, Level.Warn, "A Wi-Fi sign-in page is in the way", "Open a browser and sign in to the Wi-Fi.");
            }
            catch (Exception ex) { return R(title, Level.Info, "Couldn't check", ex.Message); }
        }

        private static Result Server(string title)
        {
            Uri u;
            string server = "";
            try { server = Settings.Load().Server; } catch { }
            if (!Uri.TryCreate(server ?? "", UriKind.Absolute, out u)) return R(title, Level.Info, "No support server set", "");
            int ms = Connect(u.Host, u.Port, 5000);
            return ms >= 0 ? R(title, Level.Ok, "Reachable (" + ms + " ms)", u.Host) : R(title, Level.Bad, "Can't reach " + u.Host, "A firewall, web filter or VPN may be in the way, or the server is down.");
        }

        /// <summary>Milliseconds to open a TCP connection, or -1 when none opened within the time.</summary>
        internal static int Connect(string host, int port, int timeoutMs)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (TcpClient c = new TcpClient())
                    return c.ConnectAsync(host, port).Wait(timeoutMs) && c.Connected ? (int)sw.ElapsedMilliseconds : -1;
            }
            catch { return -1; }
        }
    }
}
