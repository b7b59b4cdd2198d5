using System;
using System.Collections.Generic;
using System.Text;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Decodes SNMP v1 and v2c traps (and v2c informs) from their BER bytes for the trap collector.
    /// v3 messages are not decoded: without the users' keys they are counted by reason in SnmpV3.
    /// </summary>
    internal static class Snmp
    {
        const string SysUpTime = "1.3.6.1.2.1.1.3.0", TrapOid = "1.3.6.1.6.3.1.1.4.1.0", TrapEnterprise = "1.3.6.1.6.3.1.1.4.3.0";

        /// <summary>The trap as a dictionary, or null when the datagram is not a v1/v2c trap.</summary>
        public static Dictionary<string, object> ParseTrap(byte[] data, string host)
        {
            // Bytes that break off or carry a wrong tag are not a trap either.
            try { return Parse(data, host); } catch (Exception) { return null; }
        }

        static Dictionary<string, object> Parse(byte[] data, string host)
        {
            int pos = 0;
            int end = Enter(data, ref pos, 0x30, data.Length);
            long version = Integer(Read(data, ref pos, 0x02, end));
            if (version == 3) { SnmpV3.Drop(data, pos, end); return null; }
            if (version != 0 && version != 1) return null;
            Dictionary<string, object> t = new Dictionary<string, object>();
            t["host"] = host ?? "";
            t["version"] = version == 0 ? "v1" : "v2c";
            t["community"] = Encoding.UTF8.GetString(Read(data, ref pos, 0x04, end));
            byte tag = data[pos];
            // v1 sends only Trap-PDUs; v2c sends SNMPv2-Trap-PDUs and InformRequests.
            if (version == 0 ? tag != 0xA4 : tag != 0xA7 && tag != 0xA6) return null;
            int pdu = Enter(data, ref pos, tag, end);
            t["pdu"] = tag == 0xA6 ? "inform" : "trap";
            if (tag == 0xA4)
            {
                string enterprise = Oid(Read(data, ref pos, 0x06, pdu));
                byte[] addr = Read(data, ref pos, 0x40, pdu);
                long generic = Integer(Read(data, ref pos, 0x02, pdu)), specific = Integer(Read(data, ref pos, 0x02, pdu));
                t["enterprise"] = enterprise;
                t["agent_addr"] = addr.Length == 4 ? new System.Net.IPAddress(addr).ToString() : "";
                t["generic"] = generic;
                t["specific"] = specific;
                t["uptime"] = Unsigned(Read(data, ref pos, 0x43, pdu));
                // RFC 3584: generic traps 0-5 are snmpTraps.(g+1); an enterprise trap is enterprise.0.specific.
                t["trap_oid"] = generic >= 0 && generic < 6 ? "1.3.6.1.6.3.1.1.5." + (generic + 1) : enterprise + ".0." + specific;
            }
            else
            {
                Read(data, ref pos, 0x02, pdu); Read(data, ref pos, 0x02, pdu); Read(data, ref pos, 0x02, pdu);   // request id, error status and index
                // v2c has no agent address nor generic and specific numbers.
                t["enterprise"] = ""; t["agent_addr"] = null; t["generic"] = null; t["specific"] = null; t["uptime"] = 0L; t["trap_oid"] = "";
            }
            List<object> binds = new List<object>();
            int list = Enter(data, ref pos, 0x30, pdu);
            while (pos < list)
            {
                int vb = Enter(data, ref pos, 0x30, list);
                string oid = Oid(Read(data, ref pos, 0x06, vb));
                byte type = data[pos];
                byte[] v = Read(data, ref pos, type, vb);
                pos = vb;
                Dictionary<string, object> b = new Dictionary<string, object>();
                b["oid"] = oid; b["type"] = TypeName(type); b["value"] = Value(type, v);
                // In v2c the first two bindings carry the uptime and the trap's own OID.
                if (oid == SysUpTime && tag != 0xA4) { t["uptime"] = b["value"]; continue; }
                if (oid == TrapOid && tag != 0xA4) { t["trap_oid"] = b["value"]; continue; }
                if (oid == TrapEnterprise && tag != 0xA4) t["enterprise"] = b["value"];
                binds.Add(b);
            }
            t["varbinds"] = binds.ToArray();
            return t;
        }

        // ----- BER -----

        /// <summary>Reads a tag and length at pos; returns the end of the contents, pos at their start.</summary>
        internal static int Enter(byte[] d, ref int pos, byte tag, int limit)
        {
            if (pos + 2 > limit || d[pos] != tag) throw new FormatException("tag");
            pos++;
            int len = d[pos++];
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7F;
                if (n == 0 || n > 3 || pos + n > limit) throw new FormatException("length");
                len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | d[pos++];
            }
            if (pos + len > limit) throw new FormatException("length");
            return pos + len;
        }

        internal static byte[] Read(byte[] d, ref int pos, byte tag, int limit)
        {
            int end = Enter(d, ref pos, tag, limit);
            byte[] v = new byte[end - pos];
            Array.Copy(d, pos, v, 0, v.Length);
            pos = end;
            return v;
        }

        internal static long Integer(byte[] v)
        {
            if (v.Length == 0 || v.Length > 8) throw new FormatException("integer");
            long x = (sbyte)v[0];   // two's complement: the first byte carries the sign
            for (int i = 1; i < v.Length; i++) x = (x << 8) | v[i];
            return x;
        }

        static long Unsigned(byte[] v)
        {
            long x = 0;
            foreach (byte b in v) x = (x << 8) | b;
            return x;
        }

        static string Oid(byte[] v)
        {
            if (v.Length == 0) return "";
            StringBuilder sb = new StringBuilder();
            long sub = 0;
            bool first = true;
            foreach (byte b in v)
            {
                sub = (sub << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0) continue;
                // The first sub-identifier packs two arcs: 40 * X + Y, with X at most 2.
                if (first) { long x = Math.Min(sub / 40, 2); sb.Append(x).Append('.').Append(sub - 40 * x); first = false; }
                else sb.Append('.').Append(sub);
                sub = 0;
            }
            return sb.ToString();
        }

        static string TypeName(byte tag)
        {
            switch (tag)
            {
                case 0x02: return "integer";
                case 0x04: return "octets";
                case 0x05: return "null";
                case 0x06: return "oid";
                case 0x40: return "ipaddress";
                case 0x41: return "counter32";
                case 0x42: return "gauge32";
                case 0x43: return "timeticks";
                case 0x44: return "opaque";
                case 0x46: return "counter64";
                case 0x80: return "nosuchobject";
                case 0x81: return "nosuchinstance";
                case 0x82: return "endofmibview";
                default: return "0x" + tag.ToString("x2");
            }
        }

        static object Value(byte tag, byte[] v)
        {
            switch (tag)
            {
                case 0x02: return Integer(v);
                case 0x06: return Oid(v);
                case 0x40: return v.Length == 4 ? new System.Net.IPAddress(v).ToString() : Hex(v);
                case 0x41: case 0x42: case 0x43: case 0x46: return Unsigned(v);
                case 0x04:
                    // Text is sent as text; binary (MAC addresses, bitmaps) as hex.
                    foreach (byte b in v) if (b < 0x20 && b != 9 && b != 10 && b != 13) return Hex(v);
                    return Encoding.UTF8.GetString(v);
                case 0x05: case 0x80: case 0x81: case 0x82: return null;
                default: return Hex(v);
            }
        }

        static string Hex(byte[] v)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in v) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// SNMP v3 messages the collector drops, counted by reason. The trap thread adds and the flush
    /// timer takes, so both go through the lock.
    /// </summary>
    internal static class SnmpV3
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, long> drops = new Dictionary<string, long>();

        public static bool HasDrops { get { lock (gate) return drops.Count > 0; } }

        /// <summary>The counts since the last take, then cleared; null when there are none.</summary>
        public static Dictionary<string, object> TakeDrops()
        {
            lock (gate)
            {
                if (drops.Count == 0) return null;
                Dictionary<string, object> d = new Dictionary<string, object>();
                foreach (KeyValuePair<string, long> kv in drops) d[kv.Key] = kv.Value;
                drops.Clear();
                return d;
            }
        }

        /// <summary>Counts a v3 message by its security level (msgFlags), read from msgGlobalData.</summary>
        internal static void Drop(byte[] data, int pos, int end)
        {
            string reason;
            try
            {
                int global = Snmp.Enter(data, ref pos, 0x30, end);
                Snmp.Read(data, ref pos, 0x02, global);                // msgID
                Snmp.Read(data, ref pos, 0x02, global);                // msgMaxSize
                byte[] flags = Snmp.Read(data, ref pos, 0x04, global);
                int f = flags.Length == 1 ? flags[0] : -1;
                reason = f < 0 ? "malformed" : (f & 2) != 0 ? "auth_priv" : (f & 1) != 0 ? "auth_no_priv" : "no_auth_no_priv";
            }
            catch { reason = "malformed"; }
            lock (gate) { long n; drops.TryGetValue(reason, out n); drops[reason] = n + 1; }
        }
    }
}
