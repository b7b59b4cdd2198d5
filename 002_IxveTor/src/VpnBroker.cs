using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.AccessControl;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxveTor
{
    internal static class VpnBroker
    {
        private const string PipeName    = "OBLENIA-VPN";
        private const string TunnelName  = "hgvpn";
        private const string WgService   = "WireGuardTunnel$" + TunnelName;
        private const string OvpnService = "OpenVPNService";
        private const string OvpnConfigName = "hgvpn.ovpn";
        private const string WgManagerService = "WireGuardManager";

        // Service DACL: SYSTEM and Administrators manage the service (Administrators
        // also get WriteDac and ownership), interactive users may query and start
        // it, service logons may only query it.
        private const string ServiceSddl = "D:(A;;CCDCLCSWRPWPDTLOCRRC;;;SY)"
                                         + "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)"
                                         + "(A;;CCLCSWRPWPLOCRRC;;;IU)"
                                         + "(A;;CCLCSWLOCRRC;;;SU)";

        private static volatile bool running = false;
        private static Thread thread;
        private static Timer watch;
        private static DateTime upSince = DateTime.MinValue;
        private static int failedProbes;
        private static DateTime lastFailOpen = DateTime.MinValue;
        private static int watching;
        private static bool autoLogged;
        private static bool strictLogged;
        private static string escrowedKeyId = "";
        [ThreadStatic] private static uint callerPid;
        private static readonly HashSet<string> daclRepaired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime lastWgVersionCheck = DateTime.MinValue;
        private const int DispatchLimitMs = 330000;

        // OpenVPN reads extra config — and on Windows a profile can also read key
        // material from the filesystem. These directives would let a profile run
        // code or touch files as SYSTEM, so a profile that carries any of them is
        // refused. http-proxy is safe as long as none of its sub-files is named.
        private static readonly HashSet<string> OvpnRefused = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "up","down","route-up","route-pre-down","ipchange","client-connect","client-disconnect",
            "learn-address","tls-verify","auth-user-pass-verify","script-security","plugin",
            "cd","chroot","config","management","management-client-user","management-client-group",
            "writepid","log","log-append","status","tmp-dir","iproute","daemon","service",
            "dev-node","win-sys","tls-export-cert",
            "pkcs11-providers","providers","engine"
        };
        private static readonly HashSet<string> OvpnFileArgs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "auth-user-pass","askpass","http-proxy-user-pass","ca","capath","cert","key",
            "tls-auth","tls-crypt","tls-crypt-v2","pkcs12","crl-verify","secret","dh","extra-certs",
            "http-proxy"
        };

        // SYSTEM's ACE as some machines have it (without change-config access),
        // and the same ACE with that access added back.
        private const string OldSystemAce = "(A;;CCLCSWRPWPDTLOCRRC;;;SY)";
        private const string NewSystemAce = "(A;;CCDCLCSWRPWPDTLOCRRC;;;SY)";

        public static void Start()
        {
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "CALRIVAN RMM VPN broker" };
            thread.Start();
            // Fail-open: a tunnel that is up but whose server is not answering loses
            // the office DNS and most sites with it, so drop it and let the PC work.
            watch = new Timer(delegate { Watch(); }, null, 30000, 60000);
        }

        // Strict mode switches the fail-open safety net OFF, so a dead VPN never
        // lets a machine work outside the office network.
        private static bool AlwaysOnArmed()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Store.RegPath))
                    return k != null && string.Equals(k.GetValue("VpnAlwaysOn") as string, "1", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // One guard for all timer ticks: a slow pass must not interleave with the
        // next one over the same state.
        private static void Watch()
        {
            if (Interlocked.Exchange(ref watching, 1) == 1) return;
            try
            {
                MaintainWireGuard();
                if (!Installed(WgService)) { upSince = DateTime.MinValue; failedProbes = 0; return; }
                // The tunnel must stay on manual start. Set it back on every pass,
                // but log it only once.
                if (ForceDemand(WgService) && !autoLogged)
                {
                    autoLogged = true;
                    Store.Log("VPN: the tunnel service had been set to start automatically; set it back to manual.");
                }
                if (!Running(WgService)) { upSince = DateTime.MinValue; failedProbes = 0; return; }

                if (upSince == DateTime.MinValue) upSince = DateTime.UtcNow;

                // Within 30 minutes of a fail-open, a tunnel that is back up is judged
                // at once and on a single failed probe; otherwise it gets 90s to settle.
                bool cooling = (DateTime.UtcNow - lastFailOpen) < TimeSpan.FromMinutes(30);
                if (!cooling && (DateTime.UtcNow - upSince) < TimeSpan.FromSeconds(90)) return;

                long latest  = LatestHandshake();           // seconds since the 1970 epoch (WireGuard)
                long nowUnix = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                bool deadVpn = latest <= 0 || (nowUnix - latest) > 180;

                if (!deadVpn) { failedProbes = 0; return; }

                // No handshake — but if the PC can still reach the internet, leave the
                // tunnel alone and let it retry.
                if (InternetReachable()) { failedProbes = 0; return; }

                failedProbes++;
                if (failedProbes < (cooling ? 1 : 2)) return;

                // Strict mode: never drop the tunnel while the safety net is off.
                if (AlwaysOnArmed()) { failedProbes = 0; if (!strictLogged) { strictLogged = true; Store.Log("VPN: server not answering, but strict always-on is armed — keeping the tunnel up and blocking traffic (no fail-open)."); } return; }

                // Stop the tunnel service; the agent re-establishes it when it can.
                Sc("stop \"" + WgService + "\"");
                lastFailOpen = DateTime.UtcNow;
                failedProbes = 0;
                upSince = DateTime.MinValue;
                Store.Log("VPN: the tunnel was up but the VPN server is not answering (no handshake, no internet) — stopped it so this PC keeps its internet.");
                try
                {
                    using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Store.RegPath))
                        if (k != null) k.SetValue("VpnFailOpenAt", nowUnix.ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
                catch { }
            }
            catch { }
            finally { Interlocked.Exchange(ref watching, 0); }
        }

        // Latest handshake across the tunnel's peers, in seconds since 1970 (WireGuard
        // reports 0 when it has never handshaken). -1 if it could not be read.
        private static long LatestHandshake()
        {
            string exe = WireGuardExe();
            if (exe == "") return -1;
            string wg = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exe) ?? "", "wg.exe");
            if (!System.IO.File.Exists(wg)) return -1;
            string outp = Run(wg, "show " + TunnelName + " latest-handshakes");
            long latest = -1;
            foreach (string raw in outp.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] cols = raw.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long t;
                if (cols.Length >= 2 && long.TryParse(cols[cols.Length - 1], out t)) latest = Math.Max(latest, t);
            }
            return latest;
        }

        // Is the wider internet reachable right now? 5s per target at most, two
        // targets, so a full offline confirmation costs ~10s on a worker thread.
        private static bool InternetReachable()
        {
            foreach (string ip in new[] { "1.1.1.1", "8.8.8.8" })
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        IAsyncResult a = c.BeginConnect(IPAddress.Parse(ip), 443, null, null);
                        if (a.AsyncWaitHandle.WaitOne(5000) && c.Connected) { c.EndConnect(a); return true; }
                    }
                }
                catch { }
            }
            return false;
        }

        public static void Stop()
        {
            running = false;
            // Don't tear the tunnel down on service stop - it should keep running.
        }

        // Interactive users get ReadWrite only; SYSTEM and local administrators
        // get full control.
        private static PipeSecurity Security()
        {
            var sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier("S-1-5-4"),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return sec;
        }

        private static void Loop()
        {
            // Reclaim the tunnel services from any profile that was set to start itself.
            try { DemoteTunnels(); } catch { }

            // One client at a time; after a failure, pause briefly before the pipe
            // is offered again.
            while (running)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(
                        PipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None, 8192, 8192, Security()))
                    {
                        pipe.WaitForConnection();
                        if (!running) break;
                        Handle(pipe);
                    }
                }
                catch { Thread.Sleep(1500); }
            }
        }

        private static void Handle(NamedPipeServerStream pipe)
        {
            string reply;
            try
            {
                // Authenticate the caller BEFORE reading anything: a local user
                // able to open the pipe may not drive the service.
                uint pid; string path;
                if (!TrustedPipe.IsOurTray(pipe, out pid, out path))
                    reply = "{\"ok\":false,\"error\":\"Caller not permitted.\"}";
                else
                {
                    callerPid = pid;
                    if (path != "") TrayWatch.RememberTray(path);

                    var readTask = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    string line = readTask.Wait(15000) ? readTask.Result : null;

                    // The dispatch runs on its own thread with the caller PID on it,
                    // so one request that stops answering can never strand the pipe.
                    reply = string.IsNullOrEmpty(line) ? "{\"ok\":false,\"error\":\"No request.\"}" : DispatchGuarded(line, pid);
                }
            }
            catch (Exception ex) { reply = "{\"ok\":false,\"error\":" + new JavaScriptSerializer().Serialize(ex.Message) + "}"; }
            try
            {
                new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(reply);
                pipe.WaitForPipeDrain();
            }
            catch { }
        }

        // Runs one request on its own long-running thread and stops waiting once a
        // ceiling passes, so a request that never returns cannot strand the pipe.
        private static string DispatchGuarded(string line, uint pid)
        {
            Task<string> t = Task.Factory.StartNew(delegate
            {
                callerPid = pid;
                return Dispatch(line);
            }, TaskCreationOptions.LongRunning);
            try { if (t.Wait(DispatchLimitMs)) return t.Result; }
            catch (AggregateException ae) { Exception ex = ae.InnerException ?? ae; return "{\"ok\":false,\"error\":" + new JavaScriptSerializer().Serialize(ex.Message) + "}"; }
            try { Store.Log("A tray request did not finish in " + (DispatchLimitMs / 1000) + "s; the pipe was freed for the next one."); } catch { }
            return "{\"ok\":false,\"error\":\"The CALRIVAN agent took too long on that request. Try again.\"}";
        }

        // Only the user-mode tray may use the pipe.
        private static bool CallerIsOurTray(NamedPipeServerStream pipe)
        {
            return TrustedPipe.IsOurTray(pipe);
        }

        private static string Dispatch(string json)
        {
            Dictionary<string, object> req;
            try { req = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
            catch { return Fail("Bad request."); }

            string action = Get(req, "action");

            // ---- fix-a-problem actions (user-triggered, audited) --------------
            //
            // These let the user clear a network block without a technician. They are
            // deliberately narrow: nothing here touches the tunnel, the profile, or
            // the credentials.

            int seconds;
            if (action == "wf-release")
            {
                if (!int.TryParse(Get(req, "seconds"), out seconds) || seconds <= 0) seconds = 180;
                seconds = Math.Min(seconds, 600);
                WebFilterLocal.Release(seconds);
                return Ok();
            }

            // Bring the tunnel back to manual start — see ForceDemand().
            if (action == "demand") { DemoteTunnels(); return Ok(); }

            if (action == "net-reset")
            {
                string ad = Get(req, "adapters"); bool winhttp = Get(req, "winhttp") == "1";
                return NetReset(ad, winhttp);
            }

            if (action == "net-repair")  return NetRepair();
            if (action == "wf-repair")   return WfRepair();
            // The user approved the tray on the Windows security prompt: pass the
            // caller's process on to the tray watch.
            if (action == "tray-approved") { TrayWatch.MarkApproved(callerPid); return Ok(); }

            // ---- protect this PC (BitLocker / HVCI) ---------------------------
            // A BitLocker key goes to the server before any change.

            if (action == "sec-check") return "{\"ok\":true,\"lines\":" + new JavaScriptSerializer().Serialize(SecFix.Check()) + "}";
            if (action == "sec-fix")   return "{\"ok\":true,\"done\":" + new JavaScriptSerializer().Serialize(SecFix.TurnOn(Get(req, "controls"))) + "}";

            // Escrow first, enable second, and only from a key id the server
            // confirmed, so a failed escrow can never leave the tray holding the
            // only copy of the key.
            if (action == "bl-key")
            {
                string keyId, key, msg;
                if (!SecFix.BitLockerKey(out keyId, out key, out msg)) return Fail(msg);
                bool escrowed = false;
                try
                {
                    var body = new Dictionary<string, object>();
                    body["key"] = key; body["key_id"] = keyId; body["volume"] = "C:";
                    var r = Api.Post(Store.Server, "/oblenia/agent/service/recovery-key", body, Store.Key);
                    escrowed = r != null && r.Ok;
                }
                catch { }
                key = null;
                if (!escrowed) return Fail("the recovery key could not be stored safely with Quasavel Group, so BitLocker was not switched on. Please try again later or log a ticket.");
                escrowedKeyId = keyId;
                return "{\"ok\":true,\"escrowed\":true,\"key_id\":" + new JavaScriptSerializer().Serialize(keyId) + "}";
            }

            if (action == "bl-enable")
            {
                if (escrowedKeyId == "" || Get(req, "key_id") != escrowedKeyId)
                    return Fail("the recovery key has not been stored with Quasavel Group yet.");
                string msg;
                if (!SecFix.BitLockerEnable(Get(req, "key_id"), out msg)) return Fail(msg);
                return "{\"ok\":true,\"message\":" + new JavaScriptSerializer().Serialize(msg) + "}";
            }

            // ---- laptop power (TDP) -------------------------------------------
            if (action == "tdp-info")   return RyzenAdj.Info();
            if (action == "tdp-set")    { int w; if (!int.TryParse(Get(req, "watts"), out w)) return Fail("No watts given."); return RyzenAdj.Set(w); }
            if (action == "tdp-reset")  return RyzenAdj.Reset();

            // ---- memory integrity (Windows HVCI) ------------------------------
            if (action == "mi-info")    return MemIntegrity.Info();
            if (action == "mi-guard")   return MemIntegrity.SetGuard(Get(req, "on") == "1" || Get(req, "on") == "true");

            string type = Get(req, "type") == "openvpn" ? "openvpn" : "wireguard";
            string config = Get(req, "config");

            if (action == "teardown")
            {
                if (type == "openvpn") Sc("stop \"" + OvpnService + "\"");
                else
                {
                    string exe = WireGuardExe();
                    if (exe != "") Run(exe, "/uninstalltunnelservice " + TunnelName);
                }
                // Clear the strict-mode flag so a later profile swap can't inherit it.
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Store.RegPath)) if (k != null) k.SetValue("VpnAlwaysOn", "0", Microsoft.Win32.RegistryValueKind.String); } catch { }
                return Ok();
            }
            if (action != "setup") return Fail("Unknown action.");
            if (config == "") return Fail("Empty config.");

            // Strict mode is recorded before the tunnel comes up, so the fail-open
            // safety net never acts on a stale setting. Absent = off.
            try
            {
                using (var mk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Store.RegPath))
                    if (mk != null) mk.SetValue("VpnAlwaysOn", Get(req, "always_on") == "1" || Get(req, "always_on") == "true" ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }

            // A profile is run by a service as SYSTEM. Refuse anything that would make
            // it exec other programs or read files it should not have.
            string bad = (type == "openvpn") ? UnsafeOpenVpn(config) : UnsafeWireGuard(config);
            if (bad != "")
            {
                Store.Log("VPN: refused a profile from the tray: " + bad);
                return Fail("This VPN profile contains a setting that is not allowed (" + bad + "). Ask Quasavel Group to check the profile.");
            }

            // WireGuard is installed from WireGuard's own signed build the first time
            // a machine needs it.
            string installErr;
            if (type == "wireguard" && WireGuardExe() == "" && !InstallWireGuard(out installErr)) return Fail(installErr);

            string err;
            bool started = (type == "openvpn")
                ? SetupOpenVpn(config, out err)
                : SetupWireGuard(config, out err);
            if (!started) return Fail(err);
            return Ok();
        }

        // Puts the network back the way Windows works out of the box, for machines
        // whose adapters were left pointing at a VPN server that no longer answers —
        // nothing resolves, though the connection still looks healthy. Only hands DNS
        // back to automatic DHCP and resets the browser proxy; it never touches IP,
        // routes, firewall rules or a driver, and it records nothing about the user.
        // `adapters` is a comma-separated list of interface GUIDs chosen by the tray;
        // anything that is not a GUID is dropped, so no command line is built from
        // free text.
        private static string NetReset(string adapters, bool winhttp)
        {
            // Matched as well as the well-known address, so an adapter still pointed
            // at the filter is never rewritten.
            string ourResolver = "";
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Store.RegPath, false))
                    if (k != null) ourResolver = (Convert.ToString(k.GetValue("WfResolver", "")) ?? "").Trim();
            }
            catch { }

            int reset = 0, skipped = 0;
            foreach (string raw in (adapters ?? "").Split(','))
            {
                Guid g;
                if (!Guid.TryParse(raw.Trim(), out g)) continue;
                string key = g.ToString("B");
                string dns = "";
                // Skip any adapter currently pointed at the web filter's resolver.
                foreach (string stack in new[] { "Tcpip", "Tcpip6" })
                {
                    try
                    {
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + stack + @"\Parameters\Interfaces\" + key, false))
                            if (k != null) dns += " " + Convert.ToString(k.GetValue("NameServer", ""));
                    }
                    catch { }
                }
                if (dns.Contains("203.0.113.10") || (ourResolver != "" && dns.Contains(ourResolver))) { skipped++; continue; }
                // Hand the interface back to DHCP first, then clear the stored statics
                // so "automatic" really means DHCP.
                int ifIndex = -1;
                try
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (!string.Equals(ni.Id, key, StringComparison.OrdinalIgnoreCase)) continue;
                        System.Net.NetworkInformation.IPv4InterfaceProperties p = ni.GetIPProperties().GetIPv4Properties();
                        if (p != null) ifIndex = p.Index;
                    }
                }
                catch { }
                if (ifIndex > 0)
                    Run(SysExe.Of("powershell.exe"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Set-DnsClientServerAddress -InterfaceIndex " + ifIndex + " -ResetServerAddresses -ErrorAction SilentlyContinue\"");
                foreach (string stack in new[] { "Tcpip", "Tcpip6" })
                {
                    try
                    {
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + stack + @"\Parameters\Interfaces\" + key, true))
                            if (k != null && !string.IsNullOrEmpty(Convert.ToString(k.GetValue("NameServer", "")))) k.SetValue("NameServer", "", Microsoft.Win32.RegistryValueKind.String);
                    }
                    catch { }
                }
                reset++;
            }
            if (winhttp) Run(SysExe.Of("netsh.exe"), "winhttp reset proxy");
            Run(SysExe.Of("ipconfig.exe"), "/flushdns");
            Store.Log("Fix a problem: DNS/proxy reset from the tray (" + reset + " adapter(s) set back to automatic DNS" + (skipped > 0 ? ", " + skipped + " left alone (CALRIVAN web filtering)" : "") + (winhttp ? ", WinHTTP proxy reset" : "") + ").");
            return "{\"ok\":true,\"reset\":" + reset + ",\"skipped\":" + skipped + "}";
        }

        // The full repair, for when a reversible DNS reset is not enough. Winsock and
        // the IP stack are reset, which needs a restart to finish. A lookup is run
        // before and after so the log can show what changed.
        private static string NetRepair()
        {
            string before = NetOut(SysExe.Of("nslookup.exe"), "hgmssp.example");

            // Strip every active hosts-file line that names hgmssp; a stale override
            // there stops the machine finding the servers at all. A backup is kept.
            string removedHosts = "";
            bool didHosts = false;
            try
            {
                string hostsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                if (System.IO.File.Exists(hostsPath))
                {
                    string[] lines = System.IO.File.ReadAllLines(hostsPath);
                    List<string> kept = new List<string>();
                    foreach (string raw in lines)
                    {
                        string t = raw.Trim();
                        if (t.Length > 0 && !t.StartsWith("#") && t.IndexOf("hgmssp", StringComparison.OrdinalIgnoreCase) >= 0) removedHosts += t + "\n";
                        else kept.Add(raw);
                    }
                    if (removedHosts != "")
                    {
                        try { System.IO.File.Copy(hostsPath, hostsPath + ".hgbak", true); } catch { }
                        System.IO.File.WriteAllLines(hostsPath, kept);
                        didHosts = true;
                    }
                }
            }
            catch { }

            Run(SysExe.Of("ipconfig.exe"), "/flushdns");
            Run(SysExe.Of("ipconfig.exe"), "/registerdns");

            // A proxy pointed at something unreachable is the commonest "nothing is
            // down but nothing works" case.
            Run(SysExe.Of("netsh.exe"), "winhttp reset proxy");
            // Then clear every interface's static DNS.
            Run(SysExe.Of("powershell.exe"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Get-DnsClientServerAddress -ErrorAction SilentlyContinue | Select-Object -ExpandProperty InterfaceIndex -Unique | ForEach-Object { try { Set-DnsClientServerAddress -InterfaceIndex $_ -ResetServerAddresses -ErrorAction SilentlyContinue } catch {} }\"");
            Run(SysExe.Of("netsh.exe"), "winsock reset");
            Run(SysExe.Of("netsh.exe"), "int ip reset");

            // Queried again after the resets, so the log shows whether the lookup
            // now works.
            Run(SysExe.Of("ipconfig.exe"), "/flushdns");
            string after = NetOut(SysExe.Of("nslookup.exe"), "hgmssp.example");

            Store.Log("Fix a problem: FULL network repair run from the tray" + (didHosts ? " (stripped stale hgmssp hosts entries)" : "") + " — reboot required.");
            var js = new JavaScriptSerializer();
            return "{\"ok\":true,\"reboot\":true,\"hosts_removed\":" + (didHosts ? "true" : "false") + ",\"hosts\":" + js.Serialize(removedHosts.Trim()) + ",\"before\":" + js.Serialize(Trim2k(before)) + ",\"after\":" + js.Serialize(Trim2k(after)) + "}";
        }

        // Output of one of the fixed diagnostics commands, capped at 15s.
        private static string NetOut(string exe, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (var p = System.Diagnostics.Process.Start(psi)) return ProcOut.Read(p, 15000);
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static string Trim2k(string s)
        {
            s = (s ?? "").Trim();
            return s.Length > 2000 ? s.Substring(0, 2000) : s;
        }

        // Re-registers the DNS filter's secure-DNS entry without rewriting its
        // configuration: the resolver and the DoH template are read back from the
        // registry rather than taken from the caller, so the command pipe cannot be
        // steered at another resolver.
        private static string WfRepair()
        {
            string resolver = "";
            string host = "";
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Store.RegPath, false))
                {
                    if (k != null)
                    {
                        resolver = (Convert.ToString(k.GetValue("WfResolver", "")) ?? "").Trim();
                        host     = (Convert.ToString(k.GetValue("WfDoh", "")) ?? "").Trim();
                    }
                }
            }
            catch { }
            System.Net.IPAddress ip;
            if (!System.Net.IPAddress.TryParse(resolver, out ip)) return Fail("Web filtering is not set up on this PC.");

            System.Uri doh;
            // Checked just as firmly on this side: a copy tampered with at rest must
            // still be refused before netsh is handed it.
            if (!System.Uri.TryCreate(host, System.UriKind.Absolute, out doh) || doh.Scheme != "https" || host.IndexOfAny(new[] { '"', ' ', '&', '|', '^', '<', '>' }) >= 0)
                return Fail("Web filtering's secure DNS address is missing.");
            // Canonical form only for the resolver address.
            resolver = ip.ToString();

            // Remove and re-register rather than relying on "already registered" alone:
            // the failure this exists for is a secure-DNS entry that is present but has
            // stopped being used, which "add" would silently leave stale.
            Run(SysExe.Of("netsh.exe"), "dns delete encryption server=" + resolver);
            Run(SysExe.Of("netsh.exe"), "dns add encryption server=" + resolver + " dohtemplate=" + host + " autoupgrade=yes udpfallback=no");
            Run(SysExe.Of("ipconfig.exe"), "/flushdns");

            string shown = Run(SysExe.Of("netsh.exe"), "dns show encryption server=" + resolver);
            bool ok = shown.IndexOf(doh.Host, StringComparison.OrdinalIgnoreCase) >= 0;
            Store.Log("Fix a problem: web filtering's secure DNS re-registered from the tray (" + (ok ? "OK" : "could not be confirmed") + ").");
            return ok ? Ok() : Fail("The secure DNS connection could not be registered.");
        }

        // ------------------------------------------------------- start type

        // Tunnel-hosting services stay on demand start, so only the agent decides
        // when a tunnel comes up.
        private static void DemoteTunnels()
        {
            if (Installed(WgService)) ForceDemand(WgService);
            if (Installed(OvpnService)) ForceDemand(OvpnService);
        }

        // Sets one tunnel service back to on-demand and removes any delayed-start
        // flag left inside it. Returns true when it had to change the start type.
        private static bool ForceDemand(string svc)
        {
            bool changed = false;
            if (Run(SysExe.Of("sc.exe"), "qc \"" + svc + "\"").IndexOf("AUTO_START", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Sc("config \"" + svc + "\" start= demand");
                changed = true;
            }
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc, true))
                {
                    if (k != null)
                    {
                        object sv = k.GetValue("Start");
                        if (sv is int && (int)sv == 2) { k.SetValue("Start", 3, Microsoft.Win32.RegistryValueKind.DWord); changed = true; }
                        if (k.GetValue("DelayedAutostart") != null) { try { k.DeleteValue("DelayedAutostart", false); } catch { } }
                    }
                }
            }
            catch { }
            RepairDacl(svc);
            return changed;
        }

        // Some machines have the tunnel services with SYSTEM's ACE missing the
        // change-config right, so the start type cannot be set back. The fix adds
        // that one right back and nothing more.
        private static void RepairDacl(string svc)
        {
            if (daclRepaired.Contains(svc)) return;
            try
            {
                string raw = Run(SysExe.Of("sc.exe"), "sdshow \"" + svc + "\"").Trim();
                if (raw.IndexOf(OldSystemAce, StringComparison.OrdinalIgnoreCase) < 0) return;
                string fixedSddl = raw.Replace(OldSystemAce, NewSystemAce);
                if (Sc("sdset \"" + svc + "\" \"" + fixedSddl + "\"").IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    daclRepaired.Add(svc); Store.Log("VPN: repaired the permissions on " + svc + ".");
                    return;
                }
                // If sc.exe refuses it, write the descriptor to the service's Security
                // value instead, so the next restart applies it.
                var rsd = new RawSecurityDescriptor(fixedSddl.StartsWith("O:", StringComparison.OrdinalIgnoreCase) ? fixedSddl : "O:SYG:SY" + fixedSddl);
                byte[] bin = new byte[rsd.BinaryLength]; rsd.GetBinaryForm(bin, 0);
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc + @"\Security"))
                    if (k != null) k.SetValue("Security", bin, Microsoft.Win32.RegistryValueKind.Binary);
                daclRepaired.Add(svc); Store.Log("VPN: repaired the permissions on " + svc + " (takes effect after a restart).");
            }
            catch { }
        }

        // ------------------------------------------------------------ WireGuard

        // VPN profiles are written under ProgramData, not under a user profile.
        private static string ConfDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quasavel Group", "vpn");
        }

        private static bool SetupWireGuard(string config, out string err)
        {
            err = "";
            string exe = WireGuardExe();
            if (exe == "") { err = "WireGuard is not installed on this PC."; return false; }

            string dir  = ConfDir();
            string conf = Path.Combine(dir, TunnelName + ".conf");
            try
            {
                Directory.CreateDirectory(dir);

                // The file may already be read-only and locked down by an earlier
                // setup. Give SYSTEM back full access if a plain delete fails.
                if (File.Exists(conf))
                {
                    try { File.SetAttributes(conf, FileAttributes.Normal); } catch { }
                    try { File.Delete(conf); }
                    catch { Run(SysExe.Of("icacls.exe"), "\"" + conf + "\" /grant *S-1-5-18:F"); File.Delete(conf); }
                }
                File.WriteAllText(conf, config, new UTF8Encoding(false));
                // Verify it actually landed — a config that silently isn't there
                // otherwise surfaces as a miserable "failed to start" later on.
                if (File.ReadAllText(conf, Encoding.UTF8) != config) { err = "The VPN profile could not be saved on this PC."; return false; }

                Run(SysExe.Of("icacls.exe"), "\"" + conf + "\" /inheritance:r /grant:r *S-1-5-18:R *S-1-5-32-544:R");

                if (Installed(WgService))
                {
                    Run(exe, "/uninstalltunnelservice " + TunnelName);
                    Thread.Sleep(2500);
                }
                Run(exe, "/installtunnelservice \"" + conf + "\"");

                for (int i = 0; i < 20 && !Installed(WgService); i++)
                    Thread.Sleep(500);

                // The tunnel service never rides along with every boot. Repeat the
                // change on purpose: the install above can overwrite the start type.
                for (int i = 0; i < 5; i++)
                {
                    ForceDemand(WgService);
                    if (Run(SysExe.Of("sc.exe"), "qc \"" + WgService + "\"").IndexOf("DEMAND_START", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    Thread.Sleep(1000);
                }

                Sc("\"" + conf + "\"");

                if (!Running(WgService))
                {
                    Sc("start \"" + WgService + "\"");
                    Thread.Sleep(2500);
                }

                // Keep WireGuard's own UI and update prompts switched off.
                try { SilenceWireGuard(); } catch { }
                if (!Running(WgService)) { err = "The tunnel did not start."; return false; }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        private static bool SetupOpenVpn(string config, out string err)
        {
            err = "";
            string dir = OpenVpnDir();
            if (dir == "") { err = "OpenVPN is not installed on this PC."; return false; }

            string confDir = Path.Combine(dir, "config-auto");
            string conf    = Path.Combine(confDir, OvpnConfigName);
            try
            {
                Directory.CreateDirectory(confDir);
                File.WriteAllText(conf, config, new UTF8Encoding(false));

                Sc("config \"" + OvpnService + "\" start= demand");

                Sc("\"" + conf + "\"");
                if (!Running(OvpnService))
                {
                    Sc("start \"" + OvpnService + "\"");
                    Thread.Sleep(2500);
                }

                if (!Running(OvpnService)) { err = "The tunnel did not start."; return false; }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // Returns the first directive an OpenVPN profile may not carry, or "".
        // Inline blocks such as <ca> ... </ca> are data and are skipped.
        private static string UnsafeOpenVpn(string config)
        {
            string inlineTag = "";
            foreach (string raw in config.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim();
                if (t == "" || t.StartsWith("#") || t.StartsWith(";")) continue;
                if (inlineTag != "")
                {
                    if (string.Equals(t, "</" + inlineTag + ">", StringComparison.OrdinalIgnoreCase)) inlineTag = "";
                    continue;
                }
                if (t.StartsWith("<") && t.EndsWith(">") && !t.StartsWith("</"))
                {
                    inlineTag = t.Substring(1, t.Length - 2).Trim();
                    continue;
                }
                string[] parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string name = parts[0].TrimStart('-');
                if (OvpnRefused.Contains(name)) return name;
                if (name.Equals("http-proxy", StringComparison.OrdinalIgnoreCase))
                {
                    if (parts.Length > 3 && !parts[3].Equals("[inline]", StringComparison.OrdinalIgnoreCase)
                        && !parts[3].Equals("auto", StringComparison.OrdinalIgnoreCase)
                        && !parts[3].StartsWith("auto-", StringComparison.OrdinalIgnoreCase))
                        return name + " with a file";
                }
                else if (OvpnFileArgs.Contains(name) && parts.Length > 1 && !parts[1].Equals("[inline]", StringComparison.OrdinalIgnoreCase))
                    return name + " with a file";
            }
            return "";
        }

        // WireGuard runs PreUp/PostUp/PreDown/PostDown as commands, so a profile
        // that carries any of them is refused.
        private static string UnsafeWireGuard(string config)
        {
            foreach (string raw in config.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim();
                int eq = t.IndexOf('=');
                if (eq <= 0) continue;
                string name = t.Substring(0, eq).Trim();
                if (name.Equals("PreUp", StringComparison.OrdinalIgnoreCase) || name.Equals("PostUp", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("PreDown", StringComparison.OrdinalIgnoreCase) || name.Equals("PostDown", StringComparison.OrdinalIgnoreCase))
                    return name;
            }
            return "";
        }

        // OpenVPN's install folder, or "" when openvpn.exe is not found.
        private static string OpenVpnDir()
        {
            foreach (string pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (String.IsNullOrEmpty(pf)) continue;
                string d = Path.Combine(pf, "OpenVPN");
                if (File.Exists(Path.Combine(d, "bin", "openvpn.exe"))) return d;
            }
            return "";
        }

        // ------------------------------------------------------------- service

        private static bool Installed(string svc)
        {
            // sc.exe needs no WMI, so it also works in environments where the
            // Win32_Service provider is disabled (stripped-down images).
            string o = Run(SysExe.Of("sc.exe"), "query \"" + svc + "\"");
            return o.IndexOf("STATE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Running(string svc)
        {
            string o = Run(SysExe.Of("sc.exe"), "query \"" + svc + "\"");
            return o.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   o.IndexOf("START_PENDING", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------- WireGuard

        // Path of wireguard.exe, or "" when WireGuard is not installed.
        private static string WireGuardExe()
        {
            foreach (string pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (String.IsNullOrEmpty(pf)) continue;
                string p = Path.Combine(pf, "WireGuard", "wireguard.exe");
                if (File.Exists(p)) return p;
            }
            return "";
        }

        // WireGuard's own signer. A download that fails this check is deleted and
        // never executed.
        private const string WgPublisher = "WireGuard LLC";

        private static bool InstallWireGuard(out string err)
        {
            err = "";
            if (WireGuardExe() != "") return true;
            bool ok = DownloadAndInstallWg(WgMsiUrl, out err);
            if (ok) { try { SilenceWireGuard(); } catch { } }
            return ok;
        }

        // Downloads, verifies the SIGNER, and installs. Never executes an unverified
        // file, and never executes one that did not download completely.
        private static bool DownloadAndInstallWg(string url, out string err)
        {
            err = "";
            string msi = Path.Combine(Store.WorkDir, "hg-wireguard-" + Guid.NewGuid().ToString("N") + ".msi");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient()) wc.DownloadFile(url, msi);
            }
            catch (Exception ex) { err = "Could not download WireGuard: " + ex.Message; try { File.Delete(msi); } catch { } return false; }

            if (!String.Equals(Authenticode.SignerName(msi), WgPublisher, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(msi); } catch { }
                Store.Log("VPN: the WireGuard download was not signed by WireGuard LLC — not installed.");
                err = "The WireGuard download could not be verified, so it was not installed."; return false;
            }

            // Silent install, no restart.
            try { Run(SysExe.Of("msiexec.exe"), "/i \"" + msi + "\" /qn /norestart"); }
            catch (Exception ex) { err = "Could not install WireGuard: " + ex.Message; }
            try { File.Delete(msi); } catch { }
            for (int i = 0; i < 30 && WireGuardExe() == ""; i++) Thread.Sleep(1000);
            if (WireGuardExe() != "") return true;
            if (err == "") err = "WireGuard downloaded but did not install.";
            return false;
        }

        // -------------------------------------------------------- WireGuard upkeep
        //
        // WireGuard's own updater is switched off, so the agent keeps it current:
        // every few hours it compares the installed build with the newest one
        // published and, while no tunnel is running, installs the newer signed MSI.

        private const string WgIndexUrl = "https://download.wireguard.com/windows-client/";
        private const string WgMsiUrl = "https://download.wireguard.com/windows-client/wireguard-amd64-1.1.1.msi";

        // The version wanted when the release index cannot be read.
        private const string WgWantedVersion = "1.1.1";

        private static Version WgInstalledVersion()
        {
            string exe = WireGuardExe();
            if (exe == "") return null;
            try
            {
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(exe);
                string raw = (fv.ProductVersion ?? fv.FileVersion ?? "").Trim();
                Match m = Regex.Match(raw, @"\d+(\.\d+){1,3}");
                return m.Success ? new Version(m.Value) : null;
            }
            catch { return null; }
        }

        // The newest version WireGuard publishes, if the release index can be read.
        private static void LatestWg(out Version ver, out string url)
        {
            ver = null; url = "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string html;
                using (WebClient wc = new WebClient()) { wc.Headers.Add("User-Agent", "OBLENIA"); html = wc.DownloadString(WgIndexUrl); }
                Version best = null; string bestHref = "";
                foreach (Match m in Regex.Matches(html, @"wireguard-amd64-(\d+(?:\.\d+){1,3})\.msi"))
                { Version v; if (Version.TryParse(m.Groups[1].Value, out v) && (best == null || v > best)) { best = v; bestHref = m.Value; } }
                if (best != null) { ver = best; url = WgIndexUrl + bestHref; }
            }
            catch { }
        }

        // Installs the newest published WireGuard (or the pinned version when the
        // index cannot be read) while its tunnel service is stopped.
        private static void EnsureWireGuardCurrent()
        {
            if (WireGuardExe() == "") return;
            Version inst = WgInstalledVersion();
            Version wanted;
            try { wanted = new Version(WgWantedVersion); } catch { wanted = null; }
            Version latest; string latestUrl;
            LatestWg(out latest, out latestUrl);
            Version want = latest ?? wanted;
            string url = (latest != null && latestUrl != "") ? latestUrl : WgMsiUrl;
            if (want == null) return;                           // unknown — leave it
            if (inst != null && inst >= want) return;           // already current
            if (Running(WgService)) return;                     // never mid-tunnel
            string err;
            if (DownloadAndInstallWg(url, out err))
            {
                Store.Log("VPN: updated WireGuard to " + want + " (was " + (inst != null ? inst.ToString() : "unknown") + ").");
                try { SilenceWireGuard(); } catch { }
            }
            else if (err != "") Store.Log("VPN: could not update WireGuard to " + want + ": " + err);
        }

        // The agent owns the tunnel, so WireGuard's own UI is switched off through
        // its LimitedOperatorUI policy, and its manager service (tray icon and update
        // prompts) is stopped and disabled. Running tunnels are not affected.
        private static void SilenceWireGuard()
        {
            if (WireGuardExe() == "") return;

            try
            {
                using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WireGuard", true)
                             ?? Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WireGuard"))
                    if (rk != null) { object v = rk.GetValue("LimitedOperatorUI"); if (!(v is int) || (int)v != 1) rk.SetValue("LimitedOperatorUI", 1, Microsoft.Win32.RegistryValueKind.DWord); }
            }
            catch { }

            if (!Installed(WgManagerService)) return;

            try
            {
                bool disabled = Run(SysExe.Of("sc.exe"), "qc \"" + WgManagerService + "\"").IndexOf("DISABLED", StringComparison.OrdinalIgnoreCase) >= 0;
                bool stopped  = !Running(WgManagerService);
                if (disabled && stopped) return;                 // already exactly as wanted
                // Stop first, then disable.
                if (!stopped) Sc("stop \"" + WgManagerService + "\"");
                if (!disabled) Sc("config \"" + WgManagerService + "\" start= disabled");
                try
                {
                    using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + WgManagerService, true))
                        if (rk != null) { object v = rk.GetValue("Start"); if (!(v is int) || (int)v != 4) rk.SetValue("Start", 4, Microsoft.Win32.RegistryValueKind.DWord); }
                }
                catch { }
                Store.Log("VPN: silenced WireGuard's own UI/update notifications (manager service stopped and disabled; tunnels run headless).");
            }
            catch { }
        }

        // Called from the watch timer: keeps WireGuard silenced on every pass and
        // checks for a newer build every six hours.
        private static void MaintainWireGuard()
        {
            try { SilenceWireGuard(); } catch { }
            if (DateTime.UtcNow - lastWgVersionCheck < TimeSpan.FromHours(6)) return;
            lastWgVersionCheck = DateTime.UtcNow;
            try { EnsureWireGuardCurrent(); } catch { }
        }

        internal static string Sc(string args) { return Run(SysExe.Of("sc.exe"), args); }

        private static string Run(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var p = Process.Start(psi)) return ProcOut.Read(p, 60000);
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ------------------------------------------------------------ plumbing

        // Reads a request field as text; a missing or null field gives "".
        private static string Get(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }
        private static string Ok() { return "{\"ok\":true}"; }
        private static string Fail(string msg) { return "{\"ok\":false,\"error\":" + new JavaScriptSerializer().Serialize(msg) + "}"; }
    }
}
