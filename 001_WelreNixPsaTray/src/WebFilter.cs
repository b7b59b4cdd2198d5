using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    internal static class WebFilter
    {
        private const string Canary = "filter-active.msp.example";
        private const string Sentinel = "198.51.100.7";
        private static readonly object gate = new object();
        private static DateTime lastPoll = DateTime.MinValue;
        private static volatile string state = "unknown";
        private static bool caTrustedCache = false;
        private static DateTime caTrustedAt = DateTime.MinValue;

        public static bool Enrolled()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false))
                    return k != null && Convert.ToInt32(k.GetValue("WebFilter", 0)) == 1;
            }
            catch { return false; }
        }

        // on | off | unknown
        public static string State() { return state; }

        public static bool CaTrusted()
        {
            // The stamp is set before the lookup, so a failed or empty check is also held as false
            // for the next 60 seconds.
            if ((DateTime.Now - caTrustedAt) < TimeSpan.FromSeconds(60)) return caTrustedCache;
            caTrustedAt = DateTime.Now;
            caTrustedCache = false;
            try
            {
                string thumb;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false))
                    thumb = k != null ? (Convert.ToString(k.GetValue("WfCaThumb", "")) ?? "") : "";
                // Thumbprints pasted as "AB:CD EF" become "ABCDEF" before the store search.
                thumb = thumb.Replace(" ", "").Replace(":", "").ToUpperInvariant();
                // After normalising, anything shorter than 20 characters is treated as not
                // configured.
                if (thumb.Length < 20) return false;
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so a thumbprint match counts whether or not the
                    // certificate's chain or dates are valid.
                    caTrustedCache = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0;
                }
            }
            catch { caTrustedCache = false; }
            return caTrustedCache;
        }

        public static void Poll()
        {
            lock (gate)
            {
                // The stamp is updated under the lock and the probe runs outside it, so callers
                // within the same 60-second window return at once and only one of them probes.
                if ((DateTime.Now - lastPoll) < TimeSpan.FromSeconds(60)) return;
                lastPoll = DateTime.Now;
            }
            Probe();
        }

        // Answer == Sentinel -> "on"; otherwise, and on NXDOMAIN/NODATA, "on" only while
        // pinned to the resolver, else "off"; any other failure -> "unknown".
        public static void Probe()
        {
            try
            {
                IPAddress[] addrs = Dns.GetHostAddresses(Canary);
                foreach (IPAddress a in addrs)
                    if (a.ToString() == Sentinel) { state = "on"; return; }
                state = PinnedToResolver() ? "on" : "off";
            }
            catch (SocketException se)
            {
                // HostNotFound and NoData mean "no sentinel answer" rather than a failed lookup,
                // so they fall back to the pinning check.
                if (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData)
                    state = PinnedToResolver() ? "on" : "off";
                else state = "unknown";
            }
            catch { state = "unknown"; }
        }

        // Pinned when WebFilter=1 and the filter is not released, and the resolver IP is a
        // DNS server of an operational interface or is carried by the managed NRPT rule
        // (Comment "HG web filtering") in DnsPolicyConfig.
        private static bool PinnedToResolver()
        {
            string ip;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false))
                {
                    if (k == null || Convert.ToInt32(k.GetValue("WebFilter", 0)) != 1) return false;
                    object released = k.GetValue("WfReleased", null);
                    // A missing WfReleased value means not released; any non-zero value releases
                    // the filter.
                    if (released != null && Convert.ToInt32(released) != 0) return false;
                    ip = (k.GetValue("WfResolver", "") ?? "").ToString();
                }
            }
            catch { return false; }
            if (string.IsNullOrEmpty(ip)) return false;

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    // Loopback adapters are skipped even when they list the resolver.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (IPAddress a in ni.GetIPProperties().DnsAddresses)
                        if (a.ToString() == ip) return true;
                }
            }
            catch { /* keep going to the NRPT check */ }

            try
            {
                using (RegistryKey policy = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig", false))
                {
                    if (policy != null)
                    {
                        foreach (string subName in policy.GetSubKeyNames())
                        {
                            using (RegistryKey rule = policy.OpenSubKey(subName, false))
                            {
                                if (rule == null) continue;
                                if ((rule.GetValue("Comment", "") ?? "").ToString() != "HG web filtering") continue;
                                // GenericDNSServers may list several servers in one string, split by
                                // ';', so the resolver has to equal one of them.
                                if (Array.IndexOf((rule.GetValue("GenericDNSServers", "") ?? "").ToString().Split(';'), ip) >= 0) return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
