using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Drives the per-PC VPN tunnel from the tray. It pulls the assigned profile from the server,
    /// installs or starts the tunnel service (first through the OBLENIA-VPN pipe, then through
    /// elevated batch files), keeps snooze state in memory and reports state changes back. Fields
    /// guarded by gate are touched from timer threads too.
    /// </summary>
    internal static class WinVpn
    {
        [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")] private static extern ulong GetTickCount64();
        private const string TunnelName = "hgvpn";
        private const string WgService = "WireGuardTunnel$" + TunnelName;
        private const string OvpnService = "OpenVPNService";
        private const string OvpnConfigName = TunnelName + ".ovpn";
        private const string WgMsiUrl = "https://download.wireguard.com/windows-client/wireguard-amd64-0.5.3.msi";
        private const string ServiceSddl =
            "D:(A;;CCDCLCSWRPWPDTLOCRRC;;;SY)" +
            "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
            "(A;;CCLCSWRPWPLOCRRC;;;IU)" +
            "(A;;CCLCSWLOCRRC;;;SU)";

        private static readonly object gate = new object();
        private static bool assigned;
        private static int profileId;
        private static string profileName = "";
        private static string profileType = "wireguard";
        private static bool profileAlwaysOn;
        private static string configText = "";
        private static string configHash = "";

        private static bool snoozeReboot;

        private static bool cachedRunning;
        private static bool netHooked;
        private static bool ensuredManual;

        private static DateTime lastPoll = DateTime.MinValue;
        private static DateTime lastFetch = DateTime.MinValue;

        /// <summary>
        /// The service name follows the current profile type. If a poll switches the type, later
        /// Start, Stop and Running calls act on the other service.
        /// </summary>
        private static string Svc() { lock (gate) { return profileType == "openvpn" ? OvpnService : WgService; } }

        public static bool Assigned { get { lock (gate) { return assigned; } } }
        public static bool IsWireGuard { get { lock (gate) { return profileType != "openvpn"; } } }
        public static string Name { get { lock (gate) { return profileName; } } }
        public static bool SnoozeUntilReboot { get { return snoozeReboot; } }
        public static DateTime SnoozeEndsAt { get { return snoozeUntil; } }
        private const string VpnKey = @"Software\WelreNix\HGVPN";

        public static string State()
        {
            lock (gate) { if (!assigned) return "off"; }
            if (SnoozeActive()) return "snoozed";
            bool up = Running();
            TrackUptime(up);
            return up ? "on" : "off";
        }

        /// <summary>
        /// Uses only the last cached sc result and never runs sc.exe.
        /// </summary>
        public static string StateCached()
        {
            lock (gate) { if (!assigned) return "off"; }
            if (SnoozeActive()) return "snoozed";
            return cachedRunning ? "on" : "off";
        }

        private static DateTime connectedSince = DateTime.MinValue;

        /// <summary>
        /// Examples: 3725 s gives "1h 2m", 90 s gives "1m", 45 s gives "45s". An empty string is
        /// returned when the tunnel is down, no start time is known or the clock moved backwards.
        /// </summary>
        public static string UptimeLabel()
        {
            DateTime since = connectedSince;
            if (since == DateTime.MinValue || !Running()) return "";
            TimeSpan up = DateTime.Now - since;
            if (up.TotalSeconds < 0) return "";
            if (up.TotalHours >= 1) return ((int)up.TotalHours) + "h " + up.Minutes + "m";
            if (up.TotalMinutes >= 1) return up.Minutes + "m";
            return ((int)up.TotalSeconds) + "s";
        }

        /// <summary>
        /// GetTickCount64 gives milliseconds since boot.
        /// </summary>
        private static DateTime BootTime()
        { try { return DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64()); } catch { return DateTime.MinValue; } }

        /// <summary>
        /// Start times persist in HKCU so the uptime survives a tray restart. A stored time from
        /// before the last boot is ignored, and boot time is used instead, with Now as the last
        /// resort.
        /// </summary>
        private static void TrackUptime(bool up)
        {
            if (!up)
            {
                if (connectedSince != DateTime.MinValue) { connectedSince = DateTime.MinValue; StoreSince(DateTime.MinValue); }
                return;
            }
            if (connectedSince != DateTime.MinValue) return;
            DateTime since = LoadSince();
            DateTime boot = BootTime();
            connectedSince = (since != DateTime.MinValue && (boot == DateTime.MinValue || since > boot)) ? since
                           : boot != DateTime.MinValue ? boot : DateTime.Now;
            StoreSince(connectedSince);
        }

        private static void MarkConnectedNow() { connectedSince = DateTime.Now; StoreSince(connectedSince); }

        private static DateTime LoadSince()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(VpnKey, false))
                {
                    string s = k != null ? k.GetValue("ConnectedSince") as string : null;
                    long ticks;
                    return s != null && long.TryParse(s, out ticks) && ticks > 0 ? new DateTime(ticks) : DateTime.MinValue;
                }
            } catch { return DateTime.MinValue; }
        }

        private static void StoreSince(DateTime when)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(VpnKey)) if (k != null) k.SetValue("ConnectedSince", when == DateTime.MinValue ? "0" : when.Ticks.ToString()); } catch { }
        }

        /// <summary>
        /// Snooze lives only in static fields. Restarting the tray ends any snooze, including
        /// "until reboot".
        /// </summary>
        private static bool SnoozeActive()
        {
            return snoozeReboot || snoozeUntil == DateTime.MaxValue || snoozeUntil > DateTime.Now;
        }

        /// <summary>
        /// Poll runs at most every 30 s and fetches the profile at most every 90 s. The network
        /// hook and the reported state are handled on every call that has a server and a key.
        /// </summary>
        public static void Poll(string server, string key)
        {
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(key)) return;
            lastServer = server; lastKey = key;
            HookNetworkChange();
            if (DateTime.Now - lastPoll < TimeSpan.FromSeconds(30)) return;
            lastPoll = DateTime.Now;
            EnsureManualStart();

            if (DateTime.Now - lastFetch >= TimeSpan.FromSeconds(90))
            {
                lastFetch = DateTime.Now;
                try
                {
                    ApiResult r = Api.Post(server, "/oblenia/agent/vpn", new Dictionary<string, object>(), key);
                    if (r != null && r.Ok)
                    {
                        bool nowAssigned = Json.Bool(r.Data, "assigned", false);
                        lock (gate)
                        {
                            assigned = nowAssigned;
                            if (nowAssigned)
                            {
                                profileName = Json.Str(r.Data, "name");
                                // Any type other than "openvpn" is treated as WireGuard.
                                profileType = Json.Str(r.Data, "type") == "openvpn" ? "openvpn" : "wireguard";
                                profileId = Json.Int(r.Data, "id");
                                configText = Json.Str(r.Data, "config");
                                profileAlwaysOn = Json.Bool(r.Data, "always_on", false);
                            }
                            else { profileName = ""; configText = ""; profileAlwaysOn = false; }
                        }
                        // When the server withdraws the assignment, the tunnel is stopped and
                        // removed through the service. The stored hash is cleared only if the
                        // teardown succeeds; otherwise manual start is re-applied.
                        if (!nowAssigned)
                        {
                            try
                            {
                                if (Running()) { CancelSnooze(); string ig; Stop(out ig); }
                                if (Installed())
                                {
                                    if (TeardownViaService()) { lock (gate) { configHash = ""; } StoreHash(""); }
                                    else { ensuredManual = false; EnsureManualStart(); }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            ReportIfChanged(server, key);
        }
        /// <summary>
        /// Resetting both timestamps makes the next Poll fetch the profile at once.
        /// </summary>
        public static void PollSoon() { lastPoll = DateTime.MinValue; lastFetch = DateTime.MinValue; }

        /// <summary>
        /// Only a running, assigned tunnel is snoozed, and always for 20 minutes.
        /// </summary>
        public static bool SnoozeForPublicWifi(string server, string key)
        {
            try
            {
                lock (gate) { if (!assigned) return false; }
                if (!Running()) return false;
                string msg; Snooze(20, server, key, out msg);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only the "always" and "untrusted" tunnel modes act here. Connecting is skipped while
        /// snoozed.
        /// </summary>
        public static void ApplyCloudFirewall(string server, string key, bool connect, string tunnel)
        {
            if (tunnel != "always" && tunnel != "untrusted") return;
            lock (gate) { if (!assigned) return; }
            try
            {
                if (connect)
                {
                    if (SnoozeActive() || Running()) return;
                    string msg; Connect(server, key, out msg);
                }
                else
                {
                    if (!Running()) return;
                    CancelSnooze();
                    string msg; Stop(out msg);
                    Report(server, key);
                }
            }
            catch { }
        }

        private static string lastReported = "";
        private static DateTime snoozeUntil = DateTime.MinValue;
        private static DateTime runningAt = DateTime.MinValue;

        /// <summary>
        /// State and snooze end (Unix seconds, 0 when none or until reboot) form one token, for
        /// example "snoozed:1200" or "on:0". A post is sent only when the token changes. Report
        /// clears it to force a post.
        /// </summary>
        private static void ReportIfChanged(string server, string key)
        {
            lock (gate) { if (!assigned) return; }
            string state = State();
            long until = 0;
            if (state == "snoozed" && !snoozeReboot && snoozeUntil != DateTime.MaxValue && snoozeUntil != DateTime.MinValue)
                until = (long)(snoozeUntil.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string token = state + ":" + until;
            if (token == lastReported) return;
            lastReported = token;
            try
            {
                ApiResult r = Api.Post(server, "/oblenia/agent/vpn-state", new Dictionary<string, object> { { "state", state }, { "until", until } }, key);
                // A post lost to the network or a server error is not recorded, so the next poll
                // sends this state again.
                if (r.Status == 0 || r.Status >= 500) lastReported = "";
            }
            catch { }
        }

        /// <summary>
        /// Clearing lastReported forces the next ReportIfChanged to post even when the state has
        /// not changed.
        /// </summary>
        private static void Report(string server, string key) { lastReported = ""; ReportIfChanged(server, key); }

        public static bool Connect(string server, string key, out string msg)
        {
            bool isAssigned; bool wg; string cfg;
            lock (gate) { isAssigned = assigned; wg = profileType != "openvpn"; cfg = configText; }
            if (!isAssigned) { msg = "No VPN is assigned to this PC."; return false; }

            CancelSnooze();
            // The config counts as changed when the service is missing or the stored hash differs.
            // Changing the "v2|" prefix in Hash therefore forces a full reinstall on every PC.
            bool changed = !Installed() || Hash(cfg) != StoredHash();
            bool ok;
            if (wg)
            {
                // With no local wireguard.exe, SetupWireGuard receives "" and downloads the MSI
                // itself.
                if (WireGuardExe() == "") ok = SetupPreferService(true, cfg, out msg);
                else { ok = changed ? SetupPreferService(true, cfg, out msg) : Start(out msg); if (!ok && !changed) ok = SetupPreferService(true, cfg, out msg); }
            }
            else
            {
                if (OpenVpnDir() == "") { msg = "OpenVPN is not installed on this PC yet — deploy it from HG RMM first."; return false; }
                ok = changed ? SetupPreferService(false, cfg, out msg) : Start(out msg);
                if (!ok && !changed) ok = SetupPreferService(false, cfg, out msg);
            }
            Report(server, key);
            return ok;
        }

        public static void Disconnect(string server, string key, out string msg)
        {
            CancelSnooze();
            string ig; Stop(out ig);
            ensuredManual = false; EnsureManualStart();
            Report(server, key);
            msg = "VPN turned off.";
        }

        /// <summary>
        /// A negative minutes value snoozes until reboot. The message uses integer hours: 90 gives
        /// "1 hour", 120 gives "2 hours", 45 gives "45 minutes".
        /// </summary>
        public static void Snooze(int minutes, string server, string key, out string msg)
        {
            if (minutes < 0) { snoozeUntil = DateTime.MaxValue; snoozeReboot = true; }
            else { snoozeUntil = DateTime.Now.AddMinutes(minutes); snoozeReboot = false; }
            string ig; Stop(out ig);
            ArmTimer(server, key);
            Report(server, key);
            string when = minutes >= 60 ? (minutes / 60) + " hour" + (minutes >= 120 ? "s" : "") : minutes + " minutes";
            msg = minutes < 0 ? "VPN off until the next reboot." : "VPN off for " + when + "; it reconnects on its own.";
        }

        private static Timer snoozeTimer;

        /// <summary>
        /// Timer delays are clamped between 1 s and int.MaxValue ms (about 24.8 days). When the
        /// timer fires, it clears the snooze, starts the service and reports.
        /// </summary>
        private static void ArmTimer(string server, string key)
        {
            DisposeTimer();
            if (snoozeReboot || snoozeUntil == DateTime.MaxValue || snoozeUntil == DateTime.MinValue) return;
            double ms = (snoozeUntil - DateTime.Now).TotalMilliseconds;
            if (ms < 1000) ms = 1000;
            if (ms > int.MaxValue) ms = int.MaxValue;
            string s = server, k = key;
            snoozeTimer = new Timer(delegate(object o) { CancelSnooze(); string msg; Start(out msg); Report(s, k); }, null, (int)ms, Timeout.Infinite);
        }

        private static void CancelSnooze() { snoozeUntil = DateTime.MinValue; snoozeReboot = false; DisposeTimer(); }

        private static void DisposeTimer()
        {
            if (snoozeTimer != null) { try { snoozeTimer.Dispose(); } catch { } snoozeTimer = null; }
        }

        /// <summary>
        /// The pipe service is tried first. On success the config hash is stored, so the next
        /// Connect with the same profile only starts the service instead of reinstalling it.
        /// </summary>
        private static bool SetupPreferService(bool wg, string conf, out string msg)
        {
            if (SetupViaService(wg ? "wireguard" : "openvpn", conf))
            {
                runningAt = DateTime.MinValue;
                string hash = Hash(conf);
                lock (gate) { configHash = hash; }
                StoreHash(hash);
                MarkConnectedNow();
                msg = "VPN connected.";
                return true;
            }
            return wg ? SetupWireGuard(WireGuardExe(), out msg) : SetupOpenVpn(OpenVpnDir(), out msg);
        }

        private static bool SetupViaService(string type, string config)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "OBLENIA-VPN", PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    Dictionary<string, object> req = new Dictionary<string, object>();
                    req["action"] = "setup"; req["type"] = type; req["config"] = config; req["always_on"] = profileAlwaysOn ? "1" : "0"; req["url"] = WgMsiUrl;
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(req));
                    // The request goes out as a single JSON line and the reply is read as a single
                    // line. The 90 s wait covers a service that may first download and install
                    // WireGuard from the url field. Any exception, timeout or missing "ok" returns
                    // false, so the caller falls back to the elevated batch path.
                    pipe.WaitForPipeDrain();
                    System.Threading.Tasks.Task<string> rd = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    string txt = rd.Wait(90000) ? rd.Result : null;
                    if (string.IsNullOrEmpty(txt)) return false;
                    Dictionary<string, object> resp = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt);
                    return resp != null && resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                }
            }
            catch { return false; }
        }

        private static bool TeardownViaService()
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "OBLENIA-VPN", PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    Dictionary<string, object> req = new Dictionary<string, object>();
                    req["action"] = "teardown"; req["type"] = IsWireGuard ? "wireguard" : "openvpn";
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(req));
                    pipe.WaitForPipeDrain();
                    System.Threading.Tasks.Task<string> rd = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    string txt = rd.Wait(30000) ? rd.Result : null;
                    if (string.IsNullOrEmpty(txt)) return false;
                    Dictionary<string, object> resp = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt);
                    return resp != null && resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The flag is set only after a reply wait of up to 8 s, or when no service is installed.
        /// Any failure leaves it false, so the next poll retries. The reply content is not checked.
        /// </summary>
        private static void EnsureManualStart()
        {
            if (ensuredManual) return;
            try
            {
                if (!Installed()) { ensuredManual = true; return; }
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "OBLENIA-VPN", PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    Dictionary<string, object> req = new Dictionary<string, object>(); req["action"] = "demand";
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(req));
                    pipe.WaitForPipeDrain();
                    new StreamReader(pipe, Encoding.UTF8).ReadLineAsync().Wait(8000);
                    ensuredManual = true;
                }
            }
            catch { }
        }

        internal static bool ReleaseWebFilterDns(int seconds)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "OBLENIA-VPN", PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    Dictionary<string, object> req = new Dictionary<string, object>();
                    req["action"] = "wf-release"; req["seconds"] = seconds;
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(req));
                    pipe.WaitForPipeDrain();
                    System.Threading.Tasks.Task<string> rd = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    string txt = rd.Wait(15000) ? rd.Result : null;
                    if (string.IsNullOrEmpty(txt)) return false;
                    Dictionary<string, object> resp = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt);
                    return resp != null && resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                }
            }
            catch { return false; }
        }

        internal static bool ReleaseWebFilterDnsElevated()
        {
            string ip = "";
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false)) { if (k != null) ip = Convert.ToString(k.GetValue("WfResolver", "")) ?? ""; } } catch { }
            // The address is pasted inside a single-quoted PowerShell literal, so only hex digits,
            // colons and dots are allowed, 3 to 45 characters. Anything else becomes "" and the
            // script skips the DoH and netsh steps.
            if (!Regex.IsMatch(ip, @"^[0-9A-Fa-f:.]{3,45}$")) ip = "";
            // WfReleaseUntil is stored as Unix seconds plus 180. For example, a release run at t =
            // 1000 s writes 1180.
            string ps =
                "$ErrorActionPreference='SilentlyContinue';" +
                "$ResolverIp='" + ip + "';" +
                "$b='HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Dnscache\\Parameters\\DnsPolicyConfig';" +
                "try{Get-DnsClientNrptRule -EA 0|?{$_.Comment -eq 'HG web filtering' -or ($_.Namespace -contains '.')}|%{Remove-DnsClientNrptRule -Name $_.Name -Force -EA 0}}catch{};" +
                "if(Test-Path $b){Get-ChildItem $b -EA 0|%{ if((Get-ItemProperty $_.PSPath -Name Comment -EA 0).Comment -eq 'HG web filtering'){Remove-Item $_.PSPath -Recurse -Force -EA 0} }};" +
                "Get-DnsClientServerAddress -AddressFamily IPv4 -EA 0|?{(Get-NetAdapter -InterfaceIndex $_.InterfaceIndex -EA 0).Status -eq 'Up'}|%{Set-DnsClientServerAddress -InterfaceIndex $_.InterfaceIndex -ResetServerAddresses -EA 0};" +
                "if($ResolverIp){try{Remove-DnsClientDohServerAddress -ServerAddress $ResolverIp -EA 0}catch{};netsh dns delete encryption server=$ResolverIp | Out-Null};" +
                "Clear-DnsClientCache -EA 0;" +
                "try{Restart-Service -Name Dnscache -Force -EA 0}catch{};" +
                "try{Set-ItemProperty 'HKLM:\\SOFTWARE\\WelreNix\\OBLENIA' -Name WfReleased -Value 1 -Type DWord -Force -EA 0}catch{};" +
                "try{Set-ItemProperty 'HKLM:\\SOFTWARE\\WelreNix\\OBLENIA' -Name WfReleaseUntil -Value ([int64]((Get-Date).ToUniversalTime()-(Get-Date '1970-01-01')).TotalSeconds+180) -Type QWord -Force -EA 0}catch{};";
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));
            return RunElevated("powershell.exe -NoProfile -ExecutionPolicy Bypass -EncodedCommand " + enc + "\r\n", 60000);
        }

        /// <summary>
        /// TLS 1.2 is set process-wide here. An empty download counts as failure, and a partial
        /// file is deleted on exceptions.
        /// </summary>
        private static bool DownloadTo(string url, string path)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient()) { wc.Headers.Add("User-Agent", "HG-PSA-Tray/" + Brand.Version); wc.DownloadFile(url, path); }
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch { try { File.Delete(path); } catch { } return false; }
        }

        private static bool SetupWireGuard(string wg, out string msg)
        {
            msg = "";
            string profile; lock (gate) { profile = configText; }
            if (profile == "") { msg = "The VPN profile is empty."; return false; }

            string src = Path.Combine(Path.GetTempPath(), "hgvpn-" + Guid.NewGuid().ToString("N"));
            string staged = Path.Combine(src, TunnelName + ".conf");
            try { Directory.CreateDirectory(src); File.WriteAllText(staged, profile, new UTF8Encoding(false)); }
            catch (Exception ex) { msg = "Could not stage the VPN profile: " + ex.Message; return false; }

            string confDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "vpn");
            string confDst = Path.Combine(confDir, TunnelName + ".conf");

            string installMsi = "";
            string msi = "";
            if (wg == "")
            {
                msi = Path.Combine(Path.GetTempPath(), "hg-wireguard-" + Guid.NewGuid().ToString("N") + ".msi");
                if (!DownloadTo(WgMsiUrl, msi)) { msg = "Could not download WireGuard."; return false; }
                wg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
                installMsi = "msiexec /i \"" + msi + "\" /qn /norestart\r\nping 127.0.0.1 -n 8 >nul\r\n";
            }

            // The MSI step waits about 7 s (8 pings) for the install. After the copy, "if
            // errorlevel 1" aborts before the old tunnel is removed. icacls drops inherited ACEs
            // and leaves read access for SYSTEM and Administrators only. An existing tunnel
            // service is uninstalled before reinstalling. The hgwait loop retries for roughly 15 s
            // because the new service may not accept "start= demand" right away.
            bool batchOk = RunElevated(
                installMsi +
                "if not exist \"" + confDir + "\" mkdir \"" + confDir + "\"\r\n" +
                "if exist \"" + confDst + "\" del /f /q \"" + confDst + "\"\r\n" +
                "copy /y \"" + staged + "\" \"" + confDst + "\"\r\n" +
                "if errorlevel 1 exit /b 1\r\n" +
                "icacls \"" + confDst + "\" /inheritance:r /grant:r *S-1-5-18:R *S-1-5-32-544:R >nul\r\n" +
                "sc.exe query \"" + WgService + "\" >nul 2>&1\r\n" +
                "if not errorlevel 1 \"" + wg + "\" /uninstalltunnelservice " + TunnelName + "\r\n" +
                "ping 127.0.0.1 -n 3 >nul\r\n" +
                "\"" + wg + "\" /installtunnelservice \"" + confDst + "\"\r\n" +
                "set n=0\r\n" +
                ":hgwait\r\nping 127.0.0.1 -n 2 >nul\r\nset /a n+=1\r\n" +
                "sc.exe config \"" + WgService + "\" start= demand >nul 2>&1\r\n" +
                "sc.exe qc \"" + WgService + "\" | find /i \"DEMAND_START\" >nul\r\n" +
                "if errorlevel 1 if %n% lss 15 goto hgwait\r\n" +
                "sc.exe sdset \"" + WgService + "\" \"" + ServiceSddl + "\"\r\n" +
                "del /q \"" + staged + "\"\r\n",
                installMsi == "" ? 60000 : 120000);
            // Staged files are removed here as well in case the batch never reached its own del.
            try { File.Delete(staged); } catch { }
            try { Directory.Delete(src, true); } catch { }
            try { if (msi != "") File.Delete(msi); } catch { }

            // Clearing runningAt forces a fresh sc query. The tunnel gets 1.5 s to come up, then
            // one unelevated start and another 2.5 s.
            runningAt = DateTime.MinValue;
            System.Threading.Thread.Sleep(1500);
            if (!Running()) { string o; RunCapture("sc.exe", "start \"" + WgService + "\"", out o); runningAt = DateTime.MinValue; System.Threading.Thread.Sleep(2500); }
            if (Running())
            {
                string hash = Hash(profile);
                lock (gate) { configHash = hash; }
                StoreHash(hash);
                MarkConnectedNow();
                msg = "VPN connected.";
                return true;
            }
            msg = batchOk ? "The VPN could not start — check the profile in HG RMM, or contact WelreNix." : "VPN setup was cancelled or blocked.";
            return false;
        }

        private static bool SetupOpenVpn(string dir, out string msg)
        {
            msg = "";
            string profile; lock (gate) { profile = configText; }
            if (profile == "") { msg = "The VPN profile is empty."; return false; }

            string src = Path.Combine(Path.GetTempPath(), "hgvpn-" + Guid.NewGuid().ToString("N") + ".ovpn");
            try { File.WriteAllText(src, profile, new UTF8Encoding(false)); }
            catch (Exception ex) { msg = "Could not stage the VPN profile: " + ex.Message; return false; }

            string autoDir = Path.Combine(dir, "config-auto");
            string dst = Path.Combine(autoDir, OvpnConfigName);
            // The profile is copied into OpenVPN's config-auto folder under OvpnConfigName, then
            // the service is set to demand start and started.
            bool batchOk = RunElevated(
                "if not exist \"" + autoDir + "\" mkdir \"" + autoDir + "\"\r\n" +
                "copy /y \"" + src + "\" \"" + dst + "\"\r\n" +
                "sc.exe config \"" + OvpnService + "\" start= demand\r\n" +
                "sc.exe sdset \"" + OvpnService + "\" \"" + ServiceSddl + "\"\r\n" +
                "sc.exe start \"" + OvpnService + "\"\r\ndel /q \"" + src + "\"\r\n", 60000);
            try { File.Delete(src); } catch { }

            runningAt = DateTime.MinValue;
            System.Threading.Thread.Sleep(2500);
            if (Running())
            {
                string hash = Hash(profile);
                lock (gate) { configHash = hash; }
                StoreHash(hash);
                MarkConnectedNow();
                msg = "VPN connected.";
                return true;
            }
            msg = batchOk ? "The VPN could not start — check the profile, or contact WelreNix." : "VPN setup was cancelled or blocked.";
            return false;
        }

        private static string OpenVpnDir()
        {
            foreach (string root in new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string d = Path.Combine(root, "OpenVPN");
                if (File.Exists(Path.Combine(d, "bin", "openvpn.exe"))) return d;
            }
            return "";
        }

        /// <summary>
        /// The unelevated start is tried first, so a UAC prompt appears only when that fails. After
        /// the elevated start, 800 ms pass before the state is checked.
        /// </summary>
        private static bool Start(out string msg)
        {
            if (Running()) { msg = "VPN connected."; return true; }
            string svc = Svc();
            string o;
            RunCapture("sc.exe", "start \"" + svc + "\"", out o);
            runningAt = DateTime.MinValue;
            if (Running()) { MarkConnectedNow(); msg = "VPN connected."; return true; }
            RunElevated("sc.exe start \"" + svc + "\"\r\n", 20000);
            runningAt = DateTime.MinValue;
            System.Threading.Thread.Sleep(800);
            bool up = Running();
            if (up) MarkConnectedNow();
            msg = up ? "VPN connected." : "The VPN could not start.";
            return up;
        }

        private static void Stop(out string msg)
        {
            msg = "";
            string svc = Svc();
            string o;
            // Elevation is used only when the plain sc stop exits non-zero and the service still runs;
            // one already stopped or not installed needs no prompt.
            if (!RunCapture("sc.exe", "stop \"" + svc + "\"", out o)) { runningAt = DateTime.MinValue; if (Running()) RunElevated("sc.exe stop \"" + svc + "\"\r\n", 20000); }
            runningAt = DateTime.MinValue;
        }

        /// <summary>
        /// sc.exe results are cached for 5 s. Callers that just changed the service reset runningAt
        /// to MinValue to force a new query. START_PENDING counts as running.
        /// </summary>
        private static bool Running()
        {
            if (DateTime.Now - runningAt < TimeSpan.FromSeconds(5)) return cachedRunning;
            string o;
            RunCapture("sc.exe", "query \"" + Svc() + "\"", out o);
            cachedRunning = o.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0
                         || o.IndexOf("START_PENDING", StringComparison.OrdinalIgnoreCase) >= 0;
            runningAt = DateTime.Now;
            return cachedRunning;
        }

        /// <summary>
        /// sc query output contains STATE only when the service exists.
        /// </summary>
        public static bool Installed() { string o; RunCapture("sc.exe", "query \"" + Svc() + "\"", out o); return o.IndexOf("STATE", StringComparison.OrdinalIgnoreCase) >= 0; }

        private static string WireGuardExe()
        {
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                string p = Path.Combine(r, "WireGuard", "wireguard.exe");
                if (File.Exists(p)) return p;
            }
            return "";
        }

        private static bool RunCapture(string exe, string args, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read to the end before waiting. A non-zero exit or a run
                    // past 20 s returns false.
                    output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit(20000);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch (Exception ex) { output = ex.Message; return false; }
        }

        /// <summary>
        /// The "runas" verb raises a UAC prompt. Declining it throws and returns false. The result
        /// is true only for exit code 0 within waitMs; a timeout leaves the process running and
        /// returns false.
        /// </summary>
        private static bool RunElevated(string batchBody, int waitMs)
        {
            string bat = Path.Combine(Path.GetTempPath(), "hgvpn-" + Guid.NewGuid().ToString("N") + ".bat");
            try
            {
                File.WriteAllText(bat, "@echo off\r\n" + batchBody, new UTF8Encoding(false));
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
                psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return false;
                    p.WaitForExit(waitMs);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch { return false; }
            finally { try { System.Threading.Thread.Sleep(200); File.Delete(bat); } catch { } }
        }

        private static string Hash(string s) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("v2|" + s))).Replace("-", ""); }

        private static string StoredHash()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(VpnKey, false))
                    return k == null ? "" : (k.GetValue("ConfigHash") as string ?? "");
            }
            catch { return ""; }
        }

        private static void StoreHash(string hash)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(VpnKey)) if (k != null) k.SetValue("ConfigHash", hash ?? ""); } catch { }
        }

        private static string lastServer = "";
        private static string lastKey = "";

        private static volatile bool bouncing;
        private static Timer netChangeTimer;
        private static string lastNetFingerprint = "";
        private static DateTime lastBounce = DateTime.MinValue;

        private static void HookNetworkChange()
        {
            if (netHooked) return;
            netHooked = true;
            try
            {
                lastNetFingerprint = UnderlyingNetworkFingerprint();
                NetworkChange.NetworkAddressChanged += delegate(object s, EventArgs e) { OnNetworkAddressChanged(); };
            }
            catch { }
        }

        /// <summary>
        /// Address events are debounced. Each one pushes the evaluation 4 s later.
        /// </summary>
        private static void OnNetworkAddressChanged()
        {
            lock (gate) { if (!assigned) return; }
            if (SnoozeActive()) return;
            try
            {
                if (netChangeTimer == null) netChangeTimer = new Timer(delegate(object o) { EvaluateNetworkChange(); }, null, 4000, Timeout.Infinite);
                else netChangeTimer.Change(4000, Timeout.Infinite);
            }
            catch { }
        }

        /// <summary>
        /// The fingerprint is updated before the other checks, so a change seen while snoozed or
        /// disconnected is not acted on later. An empty fingerprint means no usable network or a
        /// failure. Bounces are at least 8 s apart.
        /// </summary>
        private static void EvaluateNetworkChange()
        {
            if (bouncing) return;
            string fp = UnderlyingNetworkFingerprint();
            if (fp == lastNetFingerprint) return;
            lastNetFingerprint = fp;
            if (fp == "") return;
            lock (gate) { if (!assigned) return; }
            if (SnoozeActive()) return;
            if (!Running()) return;
            if (DateTime.Now - lastBounce < TimeSpan.FromSeconds(8)) return;
            DoReconnectBounce();
        }

        /// <summary>
        /// Only the service is stopped here. The fingerprint is re-read afterwards so address
        /// changes from the stop itself do not count as a new network, and the poll timers are
        /// cleared.
        /// </summary>
        private static void DoReconnectBounce()
        {
            if (bouncing) return;
            bouncing = true;
            try
            {
                string ig;
                Stop(out ig);
            }
            catch { }
            finally
            {
                lastBounce = DateTime.Now;
                lastNetFingerprint = UnderlyingNetworkFingerprint();
                bouncing = false;
                try { PollSoon(); } catch { }
            }
        }

        /// <summary>
        /// Tunnel, loopback and VPN adapters are excluded so the tunnel's own addresses never
        /// change the result. Only gateways and IPv4 addresses are included, and the sorting makes
        /// enumeration order irrelevant.
        /// </summary>
        private static string UnderlyingNetworkFingerprint()
        {
            try
            {
                List<string> parts = new List<string>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    NetworkInterfaceType t = ni.NetworkInterfaceType;
                    if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) continue;
                    string desc = ni.Description + " " + ni.Name;
                    if (desc.IndexOf("WireGuard", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (desc.IndexOf("TAP-Win", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (desc.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (desc.IndexOf(TunnelName, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    IPInterfaceProperties p = ni.GetIPProperties();
                    foreach (GatewayIPAddressInformation g in p.GatewayAddresses)
                        if (g != null && g.Address != null) parts.Add("gw:" + g.Address.ToString());
                    foreach (UnicastIPAddressInformation u in p.UnicastAddresses)
                        if (u != null && u.Address != null && u.Address.AddressFamily == AddressFamily.InterNetwork) parts.Add("ip:" + u.Address.ToString());
                }
                parts.Sort(StringComparer.OrdinalIgnoreCase);
                return string.Join("|", parts);
            }
            catch { return ""; }
        }
    }
}
