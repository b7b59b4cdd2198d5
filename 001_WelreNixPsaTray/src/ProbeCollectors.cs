using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Raw syslog (UDP, default 5514), NetFlow v5 (UDP, default 2055) and SNMP trap (UDP, default 1620)
    /// listeners inside the agent. Listeners batch and POST to the relay
    /// (/oblenia/agent/syslog, /oblenia/agent/netflow, /oblenia/agent/snmptrap).
    /// Each listener is gated on the per-device config; port 0/negative = default port.
    /// </summary>
    internal static class ProbeCollectors
    {
        /// <summary>
        /// Guards the buffers, server and key, and listener start and stop; receive threads take it
        /// only to append.
        /// </summary>
        static readonly object gate = new object();
        static string server = "", key = "";

        static readonly List<Dictionary<string, object>> syslogBuf = new List<Dictionary<string, object>>();
        static readonly Dictionary<string, long[]> flowAgg = new Dictionary<string, long[]>();   // key -> bytes,packets,flows
        static readonly Dictionary<string, string[]> flowKeyParts = new Dictionary<string, string[]>();

        /// <summary>
        /// A listener restarts only when it is off or its port has changed. The flush timer is
        /// created once, first fires after 30 s and then every 30 s, and stays after all listeners
        /// are turned off.
        /// </summary>
        public static void Configure(bool syslogOn, int syslogPort, bool flowOn, int flowPort,
                                     bool trapOn, int trapPort, string srv, string k)
        {
            if (syslogPort <= 0) syslogPort = 5514;
            if (flowPort <= 0) flowPort = 2055;
            if (trapPort <= 0) trapPort = 1620;
            lock (gate)
            {
                // Flushes read these under the same lock, so the next batch uses the new
                // credentials.
                server = srv; key = k;
                if (syslogOn) { if (!syslogRun || syslogPortCur != syslogPort) StartSyslog(syslogPort); }
                else if (syslogRun) StopSyslog();
                if (flowOn) { if (!flowRun || flowPortCur != flowPort) StartFlow(flowPort); }
                else if (flowRun) StopFlow();
                if (trapOn) { if (!trapRun || trapPortCur != trapPort) StartTrap(trapPort); }
                else if (trapRun) StopTrap();
                if ((syslogOn || flowOn || trapOn) && flushTimer == null)
                    flushTimer = new Timer(delegate { Flush(); }, null, 30000, 30000);
            }
        }

        // ---------------- syslog ----------------
        static UdpClient syslogSock;
        static Thread syslogThread;
        static volatile bool syslogRun;
        static int syslogPortCur;

        static void StartSyslog(int port)
        {
            StopSyslog();
            try
            {
                // Binds all IPv4 interfaces and throws when the port is taken.
                syslogSock = new UdpClient(port);   // any IP
                syslogPortCur = port;
                syslogRun = true;
                syslogThread = new Thread(SyslogLoop) { IsBackground = true };
                syslogThread.Start();
            }
            catch
            {   // port busy / not admin — stay quiet, retry on next config change
                syslogRun = false;
                try { if (syslogSock != null) syslogSock.Close(); } catch { }
                syslogSock = null;
            }
        }

        static void StopSyslog()
        {
            syslogRun = false;
            try { if (syslogSock != null) syslogSock.Close(); } catch { }
            syslogSock = null;
        }

        static void SyslogLoop()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            // StopSyslog closes the socket; Receive then throws and the loop breaks.
            while (syslogRun && syslogSock != null)
            {
                byte[] data; string host;
                try { data = syslogSock.Receive(ref ep); host = ep.Address.ToString(); }
                catch { break; }
                if (data == null || data.Length == 0) continue;
                string msg = Encoding.UTF8.GetString(data).TrimEnd('\n', '\r', '\0');
                // Without a "<PRI>" prefix the severity stays 6. With "<34>", PRI is 34 and
                // severity is 34 % 8 = 2. The prefix is stripped only when ">" sits at index 2 to
                // 5, even if the number fails to parse.
                int sev = 6; string tag = "";
                // RFC3164: leading "<PRI>"; we map PRI -> severity 0-7 (PRI%8 is already syslog severity)
                if (msg.StartsWith("<")) { int gt = msg.IndexOf('>'); if (gt > 1 && gt < 6) { int pri; if (int.TryParse(msg.Substring(1, gt - 1), out pri) && pri >= 0) sev = pri % 8; msg = msg.Substring(gt + 1); } }
                // The tag is a token of up to 32 characters before an optional "[pid]" and ": ",
                // so "sshd[812]: Accepted" gives "sshd".
                Match m = Regex.Match(msg, @"(?:^|\s)([A-Za-z0-9_./\-]{1,32})(?:\[\d+\])?:\s");
                if (m.Success) tag = m.Groups[1].Value;
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["host"] = host; item["severity"] = sev; item["tag"] = tag;
                // The message is capped at 500 characters.
                item["message"] = msg.Length > 500 ? msg.Substring(0, 500) : msg;
                // Unix seconds, UTC.
                item["ts"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // FlushSyslog only copies and queues under the lock; the POST itself runs on the
                // thread pool.
                lock (gate) { syslogBuf.Add(item); if (syslogBuf.Count >= 300) FlushSyslog(); }
            }
        }

        // ---------------- NetFlow v5 ----------------
        static UdpClient flowSock;
        static Thread flowThread;
        static volatile bool flowRun;
        static int flowPortCur;

        static void StartFlow(int port)
        {
            StopFlow();
            try
            {
                flowSock = new UdpClient(port);
                flowPortCur = port;
                flowRun = true;
                flowThread = new Thread(FlowLoop) { IsBackground = true };
                flowThread.Start();
            }
            catch { flowRun = false; try { if (flowSock != null) flowSock.Close(); } catch { } flowSock = null; }
        }

        static void StopFlow()
        {
            flowRun = false;
            try { if (flowSock != null) flowSock.Close(); } catch { }
            flowSock = null;
        }

        /// <summary>
        /// Big-endian reads; callers keep o + 3 inside the array.
        /// </summary>
        static uint BE32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        static int BE16(byte[] b, int o) { return (b[o] << 8) | b[o + 1]; }

        static void FlowLoop()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            while (flowRun && flowSock != null)
            {
                byte[] data;
                try { data = flowSock.Receive(ref ep); }
                catch { break; }
                // A v5 header is 24 bytes, with the version in its first two.
                if (data == null || data.Length < 24) continue;
                if (BE16(data, 0) != 5) continue;   // v5 only
                int count = BE16(data, 2);
                const int rec = 48;
                int off = 24;
                // The header count is trusted only as far as whole 48-byte records fit, so a
                // 120-byte datagram claiming 30 records yields 2.
                for (int i = 0; i < count && off + rec <= data.Length; i++, off += rec)
                {
                    // NetFlow v5 record offsets: source and destination addresses at 0 and 4,
                    // packets at 16, bytes at 20, destination port at 34, protocol at 38.
                    string src = data[off] + "." + data[off + 1] + "." + data[off + 2] + "." + data[off + 3];
                    string dst = data[off + 4] + "." + data[off + 5] + "." + data[off + 6] + "." + data[off + 7];
                    long pkts = BE32(data, off + 16);
                    long bytes = BE32(data, off + 20);
                    int port = BE16(data, off + 34);
                    int proto = data[off + 38];
                    string p = proto == 6 ? "tcp" : (proto == 17 ? "udp" : (proto == 1 ? "icmp" : proto.ToString()));
                    // Zero-byte records are ignored.
                    if (bytes <= 0) continue;
                    // The source port is not part of the key, so all flows between two hosts to
                    // one port and protocol add up in a single entry.
                    string k = src + "|" + dst + "|" + p + "|" + port;
                    lock (gate)
                    {
                        long[] a; if (!flowAgg.TryGetValue(k, out a)) { a = new long[3]; flowAgg[k] = a; flowKeyParts[k] = new string[] { src, dst, p, port.ToString() }; }
                        a[0] += bytes; a[1] += pkts; a[2] += 1;
                    }
                }
                // This is checked once per datagram, so the map can pass 4000 by one datagram's
                // records before it is flushed.
                lock (gate) { if (flowAgg.Count >= 4000) FlushFlow(); }
            }
        }

        // ---------------- flush ----------------
        static void Flush()
        {
            lock (gate)
            {
                // The timer ticks every 30 s, but flow data is sent at most every 120 s unless the
                // 4000-entry cap forces a flush.
                if (syslogBuf.Count > 0 && (DateTime.UtcNow - lastSyslogFlush).TotalSeconds >= 30) FlushSyslog();
                if (flowAgg.Count > 0 && (DateTime.UtcNow - lastFlowFlush).TotalSeconds >= 120) FlushFlow();
                if ((trapBuf.Count > 0 || SnmpV3.HasDrops) && (DateTime.UtcNow - lastTrapFlush).TotalSeconds >= 30) FlushTrap();
            }
        }

        static void FlushSyslog()
        {
            // Without both server and key, the buffer is kept rather than dropped until they are
            // configured.
            if (syslogBuf.Count == 0 || key == "" || server == "") return;
            // Copy and clear under the lock. Server and key are copied too, so a later Configure
            // does not change a batch in flight. A failed POST loses that batch.
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>(syslogBuf);
            syslogBuf.Clear();
            lastSyslogFlush = DateTime.UtcNow;
            string srv = server, k = key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> req = new Dictionary<string, object>();
                    req["items"] = items.ToArray();
                    Api.Post(srv, "/oblenia/agent/syslog", req, k);
                }
                catch { }
            });
        }

        static void FlushFlow()
        {
            if (flowAgg.Count == 0 || key == "" || server == "") return;
            List<object> items = new List<object>();
            foreach (KeyValuePair<string, long[]> kv in flowAgg)
            {
                string[] parts = flowKeyParts[kv.Key];
                Dictionary<string, object> it = new Dictionary<string, object>();
                it["src"] = parts[0]; it["dst"] = parts[1]; it["proto"] = parts[2];
                it["port"] = int.Parse(parts[3]);
                it["bytes"] = kv.Value[0]; it["packets"] = kv.Value[1]; it["flows"] = kv.Value[2];
                items.Add(it);
            }
            flowAgg.Clear(); flowKeyParts.Clear();
            lastFlowFlush = DateTime.UtcNow;
            string srv = server, k = key;
            // The day is local time at flush, not when the records arrived.
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> req = new Dictionary<string, object>();
                    req["day"] = day;
                    req["items"] = items.ToArray();
                    Api.Post(srv, "/oblenia/agent/netflow", req, k);
                }
                catch { }
            });
        }


        // ---------------- SNMP trap ----------------
        static readonly List<Dictionary<string, object>> trapBuf = new List<Dictionary<string, object>>();
        static UdpClient trapSock;
        static Thread trapThread;
        static volatile bool trapRun;
        static int trapPortCur;

        static void StartTrap(int port)
        {
            StopTrap();
            try
            {
                trapSock = new UdpClient(port);   // any IP
                trapPortCur = port;
                trapRun = true;
                trapThread = new Thread(TrapLoop) { IsBackground = true };
                trapThread.Start();
            }
            catch
            {   // port busy / not admin — stay quiet, retry on next config change
                trapRun = false;
                try { if (trapSock != null) trapSock.Close(); } catch { }
                trapSock = null;
            }
        }

        static void StopTrap()
        {
            trapRun = false;
            try { if (trapSock != null) trapSock.Close(); } catch { }
            trapSock = null;
        }

        static void TrapLoop()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            while (trapRun && trapSock != null)
            {
                byte[] data; string host;
                try { data = trapSock.Receive(ref ep); host = ep.Address.ToString(); }
                catch { break; }
                // Datagrams under 2 bytes are skipped before parsing.
                if (data == null || data.Length < 2) continue;
                // Parse errors on bad input are contained to this one datagram (never crash the agent).
                Dictionary<string, object> trap = null;
                try { trap = Snmp.ParseTrap(data, host); } catch { trap = null; }
                if (trap == null) continue;   // not a valid trap
                trap["ts"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                lock (gate) { trapBuf.Add(trap); if (trapBuf.Count >= 300) FlushTrap(); }
            }
        }

        static void FlushTrap()
        {
            // also flushes when only v3 drop-reason counters have rolled up (no decodable traps)
            if ((trapBuf.Count == 0 && !SnmpV3.HasDrops) || key == "" || server == "") return;
            // Drop counters can be sent with an empty items array.
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>(trapBuf);
            trapBuf.Clear();
            Dictionary<string, object> v3Drops = SnmpV3.TakeDrops();
            lastTrapFlush = DateTime.UtcNow;
            string srv = server, k = key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> req = new Dictionary<string, object>();
                    req["items"] = items.ToArray();
                    if (v3Drops != null) req["v3_drops"] = v3Drops;
                    Api.Post(srv, "/oblenia/agent/snmptrap", req, k);
                }
                catch { }
            });
        }
        /// <summary>
        /// MinValue makes the first timer tick always past the interval.
        /// </summary>
        static DateTime lastSyslogFlush = DateTime.MinValue, lastFlowFlush = DateTime.MinValue, lastTrapFlush = DateTime.MinValue;
        static Timer flushTimer;
    }
}
