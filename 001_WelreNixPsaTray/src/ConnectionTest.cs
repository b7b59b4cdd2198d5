using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// "Test my connection": response time, DNS lookup time and download speed, measured against
    /// Cloudflare's public speed-test service. Call off the UI thread; it takes up to ~20 s.
    /// </summary>
    internal static class ConnectionTest
    {
        /// <summary>Mbps &lt;= 0, or a negative time, means that part could not be measured.</summary>
        public sealed class Result
        {
            public double Mbps;
            public int LatencyMs = -1, DnsMs = -1;
            public string Verdict = "";
            public bool Slow;
        }

        private const string Host = "speed.cloudflare.com";
        // The endpoint sends back as many bytes as asked for: 25 MB is more than 8 s can take on most lines.
        private const string DownPath = "/__down?bytes=25000000";

        public static Result Run()
        {
            Result r = new Result();
            // Looked up before anything else touches the name, so no cache answers for it.
            Stopwatch sw = Stopwatch.StartNew();
            try { Task<IPAddress[]> t = Dns.GetHostAddressesAsync(SiteNet.Host(Host, false)); if (t.Wait(5000) && t.Result.Length > 0) r.DnsMs = (int)sw.ElapsedMilliseconds; } catch { }
            // The best of three connects, so one slow handshake doesn't count against the line.
            for (int i = 0; i < 3; i++)
            {
                int ms = SiteNet.Connect(SiteNet.Probes()[0].Key, SiteNet.Probes()[0].Value, 3000);
                if (ms < 0) break;
                if (r.LatencyMs < 0 || ms < r.LatencyMs) r.LatencyMs = ms;
            }
            r.Mbps = Download(8000);
            r.Slow = r.Mbps <= 0 || r.Mbps < 10 || r.LatencyMs > 150;
            r.Verdict = r.Mbps <= 0 ? "Couldn't reach the internet to measure your connection."
                : r.Slow ? "Your connection is slower than it should be."
                : "Your connection looks good.";
            return r;
        }

        /// <summary>Megabits per second over at most ms milliseconds of download; 0 when nothing came.</summary>
        private static double Download(int ms)
        {
            long bytes = 0;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create("https://" + SiteNet.Host(Host, true) + DownPath);
                rq.Timeout = 10000; rq.ReadWriteTimeout = 5000;
                using (WebResponse rs = rq.GetResponse())
                using (Stream s = rs.GetResponseStream())
                {
                    // The clock starts at the first byte, so connection set-up isn't counted as speed.
                    sw.Restart();
                    byte[] buf = new byte[65536];
                    int n;
                    while (sw.ElapsedMilliseconds < ms && (n = s.Read(buf, 0, buf.Length)) > 0) bytes += n;
                }
            }
            catch { }
            double secs = sw.Elapsed.TotalSeconds;
            return bytes == 0 || secs <= 0 ? 0 : bytes * 8 / secs / 1000000.0;
        }
    }
}
