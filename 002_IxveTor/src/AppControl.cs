using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IxveTor
{
    internal static class AppControl
    {
        private static volatile bool running;
        private static volatile bool breakerEvaluate;
        private static long breakerUntil;
        private static long lastPolicy;
        private static System.Management.ManagementEventWatcher watcher;
        private static System.Threading.Timer timer;

        private sealed class Policy
        {
            public bool excepted, killSwitch;
            public string version = "";
            public string mode = "off";
            public int failOpenMs = 2000;
            public int maxBlocksPerMin = 20;
            public readonly List<string> trustedPublishers = new List<string>();
            public readonly List<string[]> allow = new List<string[]>();
            public readonly List<string> riskyPaths = new List<string>();
            public readonly HashSet<string> knownGood = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        private static volatile Policy pol = new Policy();
        private static readonly object evLock = new object();
        private static readonly List<Dictionary<string, object>> events = new List<Dictionary<string, object>>();
        private static readonly List<long> blockTimes = new List<long>();
        private static readonly Dictionary<string, HashCache> hashes = new Dictionary<string, HashCache>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> seenApproved = new HashSet<string>();

        private sealed class Verdict { public string action, reason; }
        private sealed class Sig { public bool valid; public string subject = ""; public string status = "unsigned"; }
        private sealed class HashCache { public long size, mtime; public string sha = ""; }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr h, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder buf, ref int size);
        [DllImport("ntdll.dll")] private static extern int NtSuspendProcess(IntPtr h);
        [DllImport("ntdll.dll")] private static extern int NtResumeProcess(IntPtr h);

        private const uint PROCESS_TERMINATE = 0x0001;
        private const uint PROCESS_SUSPEND_RESUME = 0x0800;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private static string PolicyFile { get { return Path.Combine(StoreDir(), "policy.json"); } }
        private static string StoreDir() { return Path.Combine(Store.Dir, "SmartApp"); }
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        public static void Start()
        {
            running = true;
            try { Directory.CreateDirectory(StoreDir()); } catch { }
            LoadPolicyCache();
            EnsureWatcher();
            timer = new System.Threading.Timer(delegate { Tick(); }, null, 15000, 30000);
        }

        public static void Stop()
        {
            running = false;
            try { if (watcher != null) { watcher.Stop(); watcher.Dispose(); } } catch { }
            try { if (timer != null) timer.Dispose(); } catch { }
            FlushEvents();
        }

        private static void EnsureWatcher()
        {
            bool want = running && pol.mode != "off" && !pol.excepted;
            try
            {
                if (want && watcher == null)
                {
                    watcher = new System.Management.ManagementEventWatcher(new System.Management.WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                    watcher.EventArrived += OnProcessStart;
                    watcher.Start();
                    Store.Log("App control: watching process starts (" + pol.mode + ").");
                }
                else if (!want && watcher != null)
                {
                    try { watcher.Stop(); watcher.Dispose(); } catch { }
                    watcher = null;
                    Store.Log("App control: stopped watching process starts.");
                }
            }
            catch (Exception e)
            {
                Store.Log("App control: the process watcher could not start (" + e.Message + ").");
            }
        }

        private static void Tick()
        {
            if (!running) return;
            FetchPolicy();
            if (pol.mode != "off")
            {
                FetchRequests();
                FlushEvents();
            }
            if (breakerEvaluate && Now >= breakerUntil) breakerEvaluate = false;
        }

        private static void FetchPolicy() { FetchPolicy(false); }

        public static void RefreshNow() { FetchPolicy(true); }

        private static void FetchPolicy(bool force)
        {
            if (!force && Now - lastPolicy < 180) return;
            if (Store.Server == "" || Store.Key == "") return;
            lastPolicy = Now;
            try
            {
                ApiResult r = Api.Post(Store.Server, "/oblenia/agent/smartapp-policy", new Dictionary<string, object>(), Store.Key);
                if (r == null || !r.Ok) return;
                pol = Parse(r.Data);
                SavePolicyCache(r.Data);
                EnsureWatcher();
            }
            catch { }
        }

        private static Policy Parse(Dictionary<string, object> d)
        {
            Policy p = new Policy();
            p.version = Json.Str(d, "version");
            string mode = Json.Str(d, "mode");
            p.mode = (mode == "on" || mode == "off" || mode == "evaluate") ? mode : "evaluate";
            p.excepted = Json.Bool(d, "excepted", false);
            p.killSwitch = Json.Bool(d, "kill_switch", false);
            int fo = Json.Int(d, "fail_open_ms");
            p.failOpenMs = fo > 0 ? Math.Max(250, Math.Min(10000, fo)) : 2000;
            int bm = Json.Int(d, "max_blocks_per_min");
            p.maxBlocksPerMin = bm > 0 ? Math.Min(1000, bm) : 20;
            object[] tp = Json.Arr(d, "trusted_publishers");
            if (tp != null) foreach (object o in tp) { string s = Convert.ToString(o); if (s != "") p.trustedPublishers.Add(s); }
            object[] rp = Json.Arr(d, "risky_paths");
            if (rp != null) foreach (object o in rp) { string s = Convert.ToString(o); if (s != "") p.riskyPaths.Add(ExpandEnv(s)); }
            object[] kg = Json.Arr(d, "known_good");
            if (kg != null) foreach (object o in kg) { string s = Convert.ToString(o); if (s != "") p.knownGood.Add(s); }
            object[] al = Json.Arr(d, "allow");
            if (al != null)
            {
                foreach (object o in al)
                {
                    Dictionary<string, object> it = o as Dictionary<string, object>;
                    if (it == null) continue;
                    string t = Json.Str(it, "type");
                    string v = Json.Str(it, "value");
                    if (t != "" && v != "") p.allow.Add(new string[] { t, t == "path" ? ExpandEnv(v) : v });
                }
            }
            return p;
        }

        private static string ExpandEnv(string s) { try { return Environment.ExpandEnvironmentVariables(s); } catch { return s; } }

        private static void SavePolicyCache(Dictionary<string, object> raw)
        {
            try { Directory.CreateDirectory(StoreDir()); File.WriteAllText(PolicyFile, new JavaScriptSerializer().Serialize(raw), new UTF8Encoding(false)); } catch { }
        }

        private static void LoadPolicyCache()
        {
            try
            {
                if (!File.Exists(PolicyFile)) return;
                Dictionary<string, object> raw = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(PolicyFile)) as Dictionary<string, object>;
                if (raw != null) pol = Parse(raw);
            }
            catch { }
        }

        private static void OnProcessStart(object sender, System.Management.EventArrivedEventArgs e)
        {
            if (!running) return;
            Policy p = pol;
            if (p.excepted || p.killSwitch || p.mode == "off") return;
            int pid, ppid, session;
            try
            {
                pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
                ppid = Convert.ToInt32(e.NewEvent.Properties["ParentProcessID"].Value);
                session = Convert.ToInt32(e.NewEvent.Properties["SessionID"].Value);
            }
            catch { return; }
            if (pid <= 4 || session == 0) return;
            bool enforce = p.mode == "on" && !breakerEvaluate;
            IntPtr h = IntPtr.Zero;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            bool suspended = false;
            try
            {
                h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | (enforce ? (PROCESS_SUSPEND_RESUME | PROCESS_TERMINATE) : 0), false, (uint)pid);
                if (h == IntPtr.Zero) return;
                if (enforce) { try { NtSuspendProcess(h); suspended = true; } catch { } }
                string path = ImagePath(h);
                if (path == "") { if (suspended) Resume(h); return; }
                if (Skip(path, ppid)) { if (suspended) Resume(h); return; }
                Verdict v = Decide(p, path);
                long decideMs = sw.ElapsedMilliseconds;
                if (enforce && decideMs > p.failOpenMs)
                {
                    if (suspended) Resume(h);
                    Log(path, ppid, "allowed_by_request", "fail-open: evaluation too slow", decideMs);
                    return;
                }
                if (v.action == "allow") { if (suspended) Resume(h); return; }
                if (enforce)
                {
                    if (TripBreaker(p)) { if (suspended) Resume(h); Log(path, ppid, "would_block", "circuit breaker: too many blocks, switched to evaluate", decideMs); return; }
                    try { TerminateProcess(h, 1); } catch { }
                    if (suspended) { try { NtResumeProcess(h); } catch { } }
                    Log(path, ppid, "blocked", v.reason, decideMs);
                }
                else
                {
                    Log(path, ppid, "would_block", v.reason, decideMs);
                }
            }
            catch
            {
                if (suspended && h != IntPtr.Zero) Resume(h);
            }
            finally
            {
                if (h != IntPtr.Zero) try { CloseHandle(h); } catch { }
            }
        }

        private static void Resume(IntPtr h) { try { NtResumeProcess(h); } catch { } }

        private static bool TripBreaker(Policy p)
        {
            long now = Now;
            lock (blockTimes)
            {
                blockTimes.RemoveAll(delegate(long t) { return now - t > 60; });
                blockTimes.Add(now);
                if (blockTimes.Count > p.maxBlocksPerMin)
                {
                    breakerEvaluate = true;
                    breakerUntil = now + 300;
                    blockTimes.Clear();
                    Store.Log("App control: more than " + p.maxBlocksPerMin + " blocks in a minute — switched to evaluate for 5 minutes (circuit breaker).");
                    return true;
                }
            }
            return false;
        }

        private static bool Skip(string path, int ppid)
        {
            string lower = path.ToLowerInvariant();
            string win = (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows").ToLowerInvariant();
            if (lower.StartsWith(win + @"\")) return true;
            if (lower.Contains(@"\windowsapps\")) return true;
            if (lower.StartsWith(StoreDir().ToLowerInvariant())) return true;
            try
            {
                if (ppid > 0)
                {
                    using (System.Diagnostics.Process pp = System.Diagnostics.Process.GetProcessById(ppid))
                    {
                        string pn = pp.ProcessName.ToLowerInvariant();
                        if (pn == "trustedinstaller" || pn == "wuauclt" || pn == "msiexec" || pn == "tiworker") return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static Verdict Decide(Policy p, string path)
        {
            Sig sig = Signer(path);
            if (sig.valid && sig.subject.IndexOf("WelreNix", StringComparison.OrdinalIgnoreCase) >= 0) return Allow("WelreNix signed");
            if (sig.valid)
            {
                if (sig.subject.IndexOf("Microsoft Windows", StringComparison.OrdinalIgnoreCase) >= 0 || sig.subject.IndexOf("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Allow("Microsoft-signed");
            }
            string name = "";
            try { name = Path.GetFileName(path); } catch { }
            string sha = Sha(path);
            foreach (string[] a in p.allow)
            {
                string t = a[0], v = a[1];
                if (t == "hash" && sha != "" && string.Equals(sha, v, StringComparison.OrdinalIgnoreCase)) return Allow("on the allow list (hash)");
                if (t == "name" && string.Equals(name, v, StringComparison.OrdinalIgnoreCase)) return Allow("on the allow list (name)");
                if (t == "path" && (string.Equals(path, v, StringComparison.OrdinalIgnoreCase) || path.StartsWith(v, StringComparison.OrdinalIgnoreCase))) return Allow("on the allow list (path)");
                if (t == "pub" && sig.valid && sig.subject.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) return Allow("on the allow list (publisher)");
            }
            if (sig.valid)
            {
                foreach (string tp in p.trustedPublishers)
                {
                    if (sig.subject.IndexOf(tp, StringComparison.OrdinalIgnoreCase) >= 0) return Allow("trusted publisher");
                }
            }
            if (sig.valid && sha != "" && p.knownGood.Contains(sha)) return Allow("known good");
            return new Verdict { action = "block", reason = sig.valid ? ("signed by " + Short(sig.subject) + ", not recognised") : ("not signed (" + sig.status + ")") };
        }

        private static Verdict Allow(string why) { return new Verdict { action = "allow", reason = why }; }

        private static string Short(string subject)
        {
            try
            {
                foreach (string part in subject.Split(','))
                {
                    string s = part.Trim();
                    if (s.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return s.Substring(3);
                }
            }
            catch { }
            return subject;
        }

        private static Sig Signer(string path)
        {
            Sig s = new Sig();
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 c = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
                s.subject = c.Subject ?? "";
                using (System.Security.Cryptography.X509Certificates.X509Chain ch = new System.Security.Cryptography.X509Certificates.X509Chain())
                {
                    ch.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                    s.valid = ch.Build(c);
                    s.status = s.valid ? "valid" : "untrusted chain";
                }
            }
            catch { s.subject = ""; s.valid = false; s.status = "unsigned"; }
            return s;
        }

        private static string Sha(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length > 256L * 1024 * 1024) return "";
                lock (hashes)
                {
                    HashCache c;
                    if (hashes.TryGetValue(path, out c) && c.size == fi.Length && c.mtime == fi.LastWriteTimeUtc.ToFileTimeUtc()) return c.sha;
                }
                string sha;
                using (FileStream fs = File.OpenRead(path))
                using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    sha = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "");
                }
                HashCache nc = new HashCache { size = fi.Length, mtime = fi.LastWriteTimeUtc.ToFileTimeUtc(), sha = sha };
                lock (hashes) { hashes[path] = nc; if (hashes.Count > 2000) hashes.Clear(); }
                return sha;
            }
            catch { return ""; }
        }

        private static string ImagePath(IntPtr h)
        {
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int size = sb.Capacity;
                if (QueryFullProcessImageName(h, 0, sb, ref size)) return sb.ToString();
            }
            catch { }
            return "";
        }

        private static void Log(string path, int ppid, string action, string reason, long ms)
        {
            string name = "";
            try { name = Path.GetFileName(path); } catch { }
            Sig sig = Signer(path);
            string parent = "";
            try { if (ppid > 0) using (System.Diagnostics.Process pp = System.Diagnostics.Process.GetProcessById(ppid)) parent = pp.ProcessName; } catch { }
            Dictionary<string, object> ev = new Dictionary<string, object>
            {
                { "at", Now },
                { "path", path },
                { "name", name },
                { "sha256", Sha(path) },
                { "publisher", Short(sig.subject) },
                { "signed", sig.valid },
                { "sig_status", sig.status },
                { "parent", parent },
                { "user", "" },
                { "action", action },
                { "ms", ms }
            };
            lock (evLock)
            {
                events.Add(ev);
                if (events.Count > 400) events.RemoveRange(0, events.Count - 400);
            }
            if (action == "blocked")
            {
                try
                {
                    Directory.CreateDirectory(Store.DataDir);
                    string blocksFile = Path.Combine(Store.DataDir, "smartapp-blocks.jsonl");
                    Dictionary<string, object> line = new Dictionary<string, object>
                    {
                        { "at", Now }, { "name", name }, { "path", path }, { "sha256", Sha(path) },
                        { "publisher", Short(sig.subject) }, { "signed", sig.valid }, { "reason", reason }
                    };
                    File.AppendAllText(blocksFile, new JavaScriptSerializer().Serialize(line) + "\n", new UTF8Encoding(false));
                    try
                    {
                        string[] all = File.ReadAllLines(blocksFile);
                        if (all.Length > 200) File.WriteAllLines(blocksFile, new List<string>(all).GetRange(all.Length - 200, 200).ToArray(), new UTF8Encoding(false));
                    }
                    catch { }
                }
                catch { }
            }
        }

        private static void FlushEvents()
        {
            if (Store.Server == "" || Store.Key == "") return;
            List<Dictionary<string, object>> batch;
            lock (evLock)
            {
                if (events.Count == 0) return;
                int n = Math.Min(200, events.Count);
                batch = events.GetRange(0, n);
                events.RemoveRange(0, n);
            }
            try
            {
                ApiResult r = Api.Post(Store.Server, "/oblenia/agent/smartapp-events", new Dictionary<string, object> { { "events", batch } }, Store.Key);
                if (r == null || r.Status == 0)
                {
                    lock (evLock) { events.InsertRange(0, batch); }
                }
            }
            catch
            {
                lock (evLock) { events.InsertRange(0, batch); }
            }
        }

        private static void FetchRequests()
        {
            if (Store.Server == "" || Store.Key == "") return;
            try
            {
                ApiResult r = Api.Post(Store.Server, "/oblenia/agent/smartapp-requests", new Dictionary<string, object>(), Store.Key);
                if (r == null || !r.Ok) return;
                object[] arr = Json.Arr(r.Data, "requests");
                if (arr == null) return;
                bool newApproval = false;
                foreach (object o in arr)
                {
                    Dictionary<string, object> it = o as Dictionary<string, object>;
                    if (it == null) continue;
                    if (Json.Str(it, "status") != "approved") continue;
                    string id = Json.Str(it, "id");
                    if (id == "" || seenApproved.Contains(id)) continue;
                    seenApproved.Add(id);
                    newApproval = true;
                }
                if (newApproval) RefreshNow();
            }
            catch { }
        }
    }
}
