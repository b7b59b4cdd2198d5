/*
 * Runs one executable as two cooperating halves, a LocalSystem service loop and a per-user tray
 * menu, which exchange data only through files in a shared folder under common application data.
 * The service loop posts a check-in to the server using the enrollment code in token.dat. It
 * passes the returned mode to the consent watcher, can strip standing admins, and writes a
 * key=value state file on every pass. The tray rereads that state file every five seconds and
 * whenever its menu opens, and it asks for an early check-in by writing a command file that the
 * loop consumes and deletes. Setup collects the code, saves it, and then runs one elevated cmd.exe
 * that copies the exe and creates and starts the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// =====================================================================
// Telrezo — endpoint privilege management
// One exe: LocalSystem service + tray.
// No pipes/sockets between the two parts.
// =====================================================================
namespace WelreNix.PsaTray
{
    /// <summary>
    /// Static holder for the paths, server calls, file protocol and service loop that both the
    /// service and the tray call into.
    /// </summary>
    static class Telrezo
    {
        public const string ServiceName = "Telrezo";
        const string RegKey = "SOFTWARE\\Telrezo";
        const string UserAgent = "Telrezo-Win";

        /// <summary>
        /// Recomputed and re-created on every access. A failed create is swallowed, so the path is
        /// still returned and any later file operation fails inside its caller's own try block.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }
        /// <summary>
        /// Each of these paths is rebuilt through DataDir on every use, so each access also
        /// attempts to create the directory.
        /// </summary>
        static string TokenFile { get { return Path.Combine(DataDir, "token.dat"); } }
        static string StateFile { get { return Path.Combine(DataDir, "state.json"); } }
        static string CommandFile { get { return Path.Combine(DataDir, "command.json"); } }
        // The "Server" value beside DeviceKey points the service and the portal link elsewhere (same rules as the tray's server).
        internal static string Server() { try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegKey)) { string v = k != null ? Api.CleanServer(k.GetValue("Server") as string) : null; if (v != null) return v; } } catch { } return "https://portal.example"; }

        // ---- enrollment (the install credential) ------------------------
        public static string Token()
        {
            // Trim drops any trailing newline. Any read error, including access denied once
            // LockToken has run, yields "" just like a missing file.
            try { if (File.Exists(TokenFile)) return (File.ReadAllText(TokenFile) ?? "").Trim(); } catch { }
            return "";
        }
        public static bool Enrolled() { return File.Exists(TokenFile); }   // the tray may not read the file once the service has locked it
        public static void SetToken(string t)
        {
            // A null or empty value deletes the file, which makes Enrolled false. Anything else
            // overwrites the file with the trimmed text. Errors are ignored.
            try { if (string.IsNullOrEmpty(t)) { if (File.Exists(TokenFile)) File.Delete(TokenFile); } else File.WriteAllText(TokenFile, t.Trim()); } catch { }
        }
        /// <summary>
        /// Returns a stable per-machine id stored in HKLM. The first call seeds it from the Windows
        /// MachineGuid, or from a random GUID if that can't be read, and persists it so later calls
        /// return the same value.
        /// </summary>
        public static string DeviceKey()
        {
            try
            {
                // CreateSubKey needs write access to HKLM. Without it the call throws and the
                // method falls back to the machine name.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegKey))
                {
                    if (k == null) return Environment.MachineName;
                    string v = k.GetValue("DeviceKey") as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                    string machineGuid = "";
                    try { using (RegistryKey c = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                          { if (c != null) machineGuid = c.GetValue("MachineGuid") as string; } } catch { }
                    // Reusing MachineGuid means a deleted DeviceKey value is recreated with the
                    // same id. Only a missing MachineGuid produces a fresh random one.
                    string newKey = string.IsNullOrEmpty(machineGuid) ? Guid.NewGuid().ToString() : machineGuid;
                    k.SetValue("DeviceKey", newKey);
                    return newKey;
                }
            }
            catch { }
            // Reached whenever registry access throws, so callers always get a non-empty id.
            return Environment.MachineName;
        }

        // ---- server -----------------------------------------------------
        public static State CheckIn()
        {
            // A fresh State has ok=false, so every early return below reports failure.
            State st = new State();
            string token = Token();
            // With no code there is no network call at all.
            if (token.Length == 0) { st.error = "Not set up yet"; return st; }
            // -1 marks the count as unknown, and the field is then left out of the request body.
            int standingAdmins = -1;
            try { standingAdmins = EvElev.StandingAdminCount(); } catch { }
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["token"] = token;
            body["machine_uid"] = DeviceKey();
            body["name"] = Environment.MachineName;
            body["platform"] = "windows";
            body["os"] = OsName();
            body["agent_version"] = Brand.Version;
            if (standingAdmins >= 0) body["standing_admins"] = standingAdmins;
            // 30-second timeout. The response must pass every test below before any of its fields
            // are trusted.
            ApiResult r = Api.Post(Server(), "/telrezo/agent/checkin", body, null, 30000);
            if (r == null || r.Status != 200 || r.Data == null || !Json.Bool(r.Data, "ok", false))
            {
                // Error text precedence: the server's "error" field, then the HTTP status, then a
                // generic no-answer text when there is no result or the status is 0. For example,
                // a 503 with no error field gives "Server answered 503".
                st.error = r != null && r.Data != null ? Json.Str(r.Data, "error") : "";
                if (st.error.Length == 0) st.error = r != null && r.Status != 0 ? "Server answered " + r.Status : "No answer from Telrezo";
                return st;
            }
            st.ok = true;
            st.mode = Json.Str(r.Data, "mode");
            // An empty or missing mode falls back to learn, matching the State default.
            if (st.mode.Length == 0) st.mode = "learn";
            st.enforce = Json.Bool(r.Data, "enforce", false);
            st.pending = Json.Int(r.Data, "pending");
            int pollSecs = Json.Int(r.Data, "poll_seconds");
            // Clamps the poll interval to 20–600 s, with a non-positive or missing value treated
            // as 60. For example, 5 becomes 20, 900 becomes 600 and 120 stays 120.
            st.pollSeconds = Math.Max(20, Math.Min(600, pollSecs <= 0 ? 60 : pollSecs));
            Dictionary<string, object> stripAdmin = Json.Obj(r.Data, "strip_admin");
            // The keep list is read only when stripping is enabled. Each entry is converted to a
            // string and trimmed, and blank entries are dropped.
            if (stripAdmin != null && Json.Bool(stripAdmin, "enabled", false))
            {
                st.stripEnabled = true;
                object[] keep = Json.Arr(stripAdmin, "keep");
                if (keep != null) foreach (object kv in keep) { string s = ((kv ?? "").ToString()).Trim(); if (s.Length > 0) st.keep.Add(s); }
            }
            return st;
        }
        /// <summary>
        /// Sends one elevation event and returns the server's parsed reply, or null on any non-200
        /// answer. A missing source defaults to "uac", and null strings are sent as "".
        /// </summary>
        public static Dictionary<string, object> ReportEvent(string source, string targetName, string targetPath, string publisher, string hash, bool signed)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["token"] = Token();
            body["machine_uid"] = DeviceKey();
            body["source"] = string.IsNullOrEmpty(source) ? "uac" : source;
            body["target_name"] = targetName ?? "";
            body["target_path"] = targetPath ?? "";
            body["publisher"] = publisher ?? "";
            body["hash"] = hash ?? "";
            body["signed"] = signed;
            ApiResult r = Api.Post(Server(), "/telrezo/agent/event", body, null, 30000);
            if (r == null || r.Status != 200) return null;
            return r.Data;
        }
        /// <summary>
        /// Asks the server about one elevation id with a 20-second timeout. The result is null
        /// unless the status is 200.
        /// </summary>
        public static Dictionary<string, object> PollDecision(int elevationId)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["token"] = Token();
            body["machine_uid"] = DeviceKey();
            body["elevation_id"] = elevationId;
            ApiResult r = Api.Post(Server(), "/telrezo/agent/decision", body, null, 20000);
            if (r == null || r.Status != 200) return null;
            return r.Data;
        }
        /// <summary>
        /// An elevationId of 0 or less sends no elevation fields, which lets ServiceLoop report
        /// only admins_removed. Errors are swallowed and nothing is returned.
        /// </summary>
        public static void ReportResult(int elevationId, bool ok, string result, int adminsRemoved)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["token"] = Token();
            body["machine_uid"] = DeviceKey();
            if (elevationId > 0)
            {
                body["elevation_id"] = elevationId;
                body["ok"] = ok;
                body["state"] = ok ? "done" : "failed";
                // The result text is capped at 255 characters. For example, a 300-character
                // message is sent as its first 255 characters.
                body["result"] = (result ?? "").Length > 255 ? result.Substring(0, 255) : (result ?? "");
            }
            if (adminsRemoved > 0) body["admins_removed"] = adminsRemoved;
            try { Api.Post(Server(), "/telrezo/agent/result", body, null, 20000); } catch { }
        }

        // ---- shared state (tray reads, service writes) ------------------
        public static void RequestRecheck() { WriteCommand("recheck"); }
        /// <summary>
        /// Writes key=value lines with a fresh random nonce on each call. TakeCommand reads back
        /// only the action line.
        /// </summary>
        static void WriteCommand(string action)
        {
            try { File.WriteAllText(CommandFile, "action=" + action + "\nnonce=" + Guid.NewGuid().ToString("N") + "\n"); } catch { }
        }
        /// <summary>
        /// Reads and then deletes the file so each command is acted on once. Returns the first
        /// action= value, or "" when there is no file or it can't be read.
        /// </summary>
        static string TakeCommand()
        {
            try
            {
                if (!File.Exists(CommandFile)) return "";
                string s = File.ReadAllText(CommandFile);
                File.Delete(CommandFile);
                foreach (string line in s.Split('\n'))
                    if (line.StartsWith("action=")) return line.Substring(7).Trim();
            }
            catch { }
            return "";
        }
        /// <summary>
        /// The defaults (learn mode, 60 s poll) are what the loop uses before its first successful
        /// check-in.
        /// </summary>
        internal sealed class State
        {
            public bool ok, enforce, stripEnabled;
            public int pending;
            public string error = "", mode = "learn";
            public int pollSeconds = 60;
            public List<string> keep = new List<string>();
            public string company = "Telrezo";
        }
        /// <summary>
        /// Only the fields the tray shows are written; pollSeconds and keep stay in memory.
        /// Carriage returns and newlines in the free-text fields become spaces, so a value can
        /// never start a new key=value line for ParseKv.
        /// </summary>
        static void Save(State st)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("ok=").Append(st.ok ? 1 : 0).Append('\n');
                sb.Append("mode=").Append(st.mode ?? "learn").Append('\n');
                sb.Append("enforce=").Append(st.enforce ? 1 : 0).Append('\n');
                sb.Append("pending=").Append(st.pending).Append('\n');
                sb.Append("strip=").Append(st.stripEnabled ? 1 : 0).Append('\n');
                sb.Append("company=").Append((st.company ?? "").Replace("\r", " ").Replace("\n", " ")).Append('\n');
                sb.Append("error=").Append((st.error ?? "").Replace("\r", " ").Replace("\n", " ")).Append('\n');
                File.WriteAllText(StateFile, sb.ToString());
            }
            catch { }
        }
        /// <summary>
        /// Returns null when the file is missing or unreadable, which the tray shows as
        /// "Starting…".
        /// </summary>
        public static Dictionary<string, string> ReadState()
        {
            try { if (File.Exists(StateFile)) return ParseKv(File.ReadAllText(StateFile)); } catch { }
            return null;
        }
        /// <summary>
        /// Splits each line at its first '=', so values may contain '='. For example, "error=a=b"
        /// gives key error and value a=b. Lines without '=' or starting with it are skipped, and a
        /// repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> ParseKv(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (text == null) return d;
            foreach (string line in text.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        // ---- watcher thread (inside the service) ------------------------
        static string OsName()
        {
            // For example, this produces "Windows 10.0 build 19045"; any failure yields just
            // "Windows".
            try { return "Windows " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor + " build " + Environment.OSVersion.Version.Build; }
            catch { return "Windows"; }
        }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC. It is used only to space out admin stripping.
        /// </summary>
        static long NowSec() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        /// <summary>
        /// Volatile so the loop thread sees a stop set from the service controller's thread.
        /// </summary>
        static volatile bool _stop;
        public static bool Stopping { get { return _stop; } }
        public static void StopService() { _stop = true; }

        /// <summary>
        /// Runs on EvService's thread until StopService is called. Each pass takes about five
        /// seconds: consume a command, check in once the poll interval has elapsed, then rewrite
        /// the state file.
        /// </summary>
        public static void ServiceLoop()
        {
            // Reset on entry so a stop followed by a restart in the same process runs the loop
            // again.
            _stop = false;
            // Lets the user-session tray create command.json and token.dat in the shared folder.
            MakeDirUsersWritable(DataDir);
            // MinValue makes the first pass check in immediately.
            DateTime last = DateTime.MinValue;
            State st = new State();
            long lastStrip = 0;
            // In-process consent watcher.
            Thread consentWatch = new Thread(new ThreadStart(delegate() { EvElev.WatchConsentLoop(); }));
            // Background, so it never keeps the process alive after the loop returns.
            consentWatch.IsBackground = true;
            try { consentWatch.Start(); } catch { }
            while (!_stop)
            {
                try
                {
                    string cmd = TakeCommand();
                    // Resetting last makes the interval test below pass on this same pass.
                    if (cmd == "recheck") last = DateTime.MinValue;
                    if ((DateTime.UtcNow - last).TotalSeconds >= st.pollSeconds)
                    {
                        // Reapplied before every check-in, so a token file the tray writes later
                        // is locked down again on the next pass.
                        LockToken();
                        State again = CheckIn();
                        // A failed check-in keeps the previous mode, poll interval and keep list
                        // but marks the state not ok and records the error.
                        if (again.ok) st = again; else { st.error = again.error; st.ok = false; }
                        last = DateTime.UtcNow;
                        // Without a successful check-in the watcher falls back to learn mode.
                        EvElev.SetMode(st.ok ? st.mode : "learn");
                        // Stripping needs a successful check-in with both enforce and strip
                        // enabled, and runs at most once per 600 seconds.
                        if (st.ok && st.enforce && st.stripEnabled && NowSec() - lastStrip > 600)
                        {
                            lastStrip = NowSec();
                            // Elevation id 0 makes ReportResult send only the removed-admin count.
                            try { int n = EvElev.StripStandingAdmins(st.keep); if (n > 0) ReportResult(0, true, "", n); } catch { }
                        }
                    }
                    // Runs on every pass, so the tray always sees a state file no older than about
                    // five seconds.
                    Save(st);
                }
                catch { }
                // 20 × 250 ms is a five-second pause, but a stop request is noticed within a
                // quarter second.
                for (int i = 0; i < 20 && !_stop; i++) Thread.Sleep(250);
            }
            // Called once the loop has ended, whether it was stopped by OnStop or OnShutdown.
            try { EvElev.Disarm(); } catch { }
        }

        /// <summary>
        /// Grants BUILTIN\Users Modify on the folder, inherited by its files and subfolders, so the
        /// tray running as the signed-in user can write its files. Failures are ignored.
        /// </summary>
        static void MakeDirUsersWritable(string dir)
        {
            try
            {
                System.Security.AccessControl.DirectorySecurity ds = Directory.GetAccessControl(dir);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users,
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                Directory.SetAccessControl(dir, ds);
            }
            catch { }
        }

        // The code is the service's secret: only SYSTEM and Administrators may read, change or delete it.
        static void LockToken()
        {
            try
            {
                if (!File.Exists(TokenFile)) return;
                System.Security.AccessControl.FileSecurity fs = new System.Security.AccessControl.FileSecurity();
                fs.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
                // Protecting the file's rules drops all inherited ones, including the Users Modify
                // rule added to the folder, so only the two explicit rules below remain and the
                // file's owner is SYSTEM.
                fs.SetAccessRuleProtection(true, false);
                foreach (WellKnownSidType t in new WellKnownSidType[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    fs.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(t, null),
                        System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                File.SetAccessControl(TokenFile, fs);
            }
            catch { }
        }

        // ---- install / status -------------------------------------------
        public static bool ServiceInstalled()
        {
            // Exact, case-sensitive name match over all installed services. Any enumeration error
            // reads as not installed.
            try
            {
                foreach (ServiceController c in ServiceController.GetServices())
                    if (c.ServiceName == ServiceName) return true;
            }
            catch { }
            return false;
        }
        // ---- the installer: one elevated command ------------------------
        public static string InstallService()
        {
            // Builds a single cmd.exe line so the user sees only one elevation prompt. Copying is
            // skipped when the exe already runs from the install path.
            string src = Application.ExecutablePath;
            string dst = Path.Combine(Installer.MachineDir, Installer.ExeName);
            bool needCopy = !string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase);
            StringBuilder cmd = new StringBuilder("/c ");
            if (needCopy)
            {
                // "2>nul &" ignores the error from an existing folder, while each "&&" stops the
                // chain at the first failing step.
                cmd.Append("md \"").Append(Installer.MachineDir).Append("\" 2>nul & ");
                cmd.Append("copy /y \"").Append(src).Append("\" \"").Append(dst).Append("\" && ");
            }
            // The escaped inner quotes keep a destination path with spaces intact inside binPath,
            // and the service is started with the --service argument.
            cmd.Append("sc create ").Append(ServiceName).Append(" binPath= \"\\\"").Append(dst).Append("\\\" --service\" start= auto DisplayName= \"Telrezo\" && ");
            cmd.Append("sc description ").Append(ServiceName).Append(" \"Telrezo endpoint privilege management\" && ");
            cmd.Append("sc start ").Append(ServiceName);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmd.ToString());
                psi.UseShellExecute = true;
                // The runas verb asks for elevation, which is why UseShellExecute must be true.
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                Process p = Process.Start(psi);
                // Success is judged by whether the service now exists, not by cmd's exit code. The
                // wait is capped at 30 seconds.
                p.WaitForExit(30000);
                return ServiceInstalled() ? "" : "Telrezo could not finish setting up (did you allow the admin prompt?).";
            }
            catch (Exception e) { return e.Message.Contains("cancel") ? "Setup was cancelled." : "Could not set up Telrezo: " + e.Message; }
        }
    }

    // =================================================================
    // The Windows SERVICE part — runs as LocalSystem.
    // =================================================================
    sealed class EvService : ServiceBase
    {
        Thread _t;
        /// <summary>
        /// The name must equal Telrezo.ServiceName, the name that sc create registers.
        /// </summary>
        public EvService() { ServiceName = "Telrezo"; CanStop = true; CanShutdown = true; }
        protected override void OnStart(string[] args)
        {
            // OnStart must return promptly, so the loop runs on its own background thread.
            _t = new Thread(new ThreadStart(Telrezo.ServiceLoop));
            _t.IsBackground = true;
            _t.Start();
        }
        protected override void OnStop()
        {
            Telrezo.StopService();
            // Waits up to 8 seconds for the loop to notice the flag and call Disarm.
            try { if (_t != null) _t.Join(8000); } catch { }
        }
        /// <summary>
        /// Shutdown only raises the flag and does not wait for the loop thread.
        /// </summary>
        protected override void OnShutdown() { Telrezo.StopService(); }
    }

    // =================================================================
    // The TRAY part — runs in the user's session.
    // =================================================================
    sealed class TelrezoTrayApp : ApplicationContext
    {
        readonly NotifyIcon icon;
        readonly ContextMenuStrip menu;
        readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// The last parsed state file, or null when none could be read. It is refreshed by every
        /// Rebuild.
        /// </summary>
        Dictionary<string, string> _st;
        Font bold;   // one for every rebuild of the menu

        /// <summary>
        /// Shows the icon, schedules Setup or FinishSetup depending on enrollment and service
        /// state, and starts a five-second timer that rebuilds the menu from the state file.
        /// </summary>
        public TelrezoTrayApp(string[] args)
        {
            menu = new ContextMenuStrip();
            icon = new NotifyIcon();
            icon.Text = "Telrezo";
            icon.Visible = true;
            icon.ContextMenuStrip = menu;
            try { icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { try { icon.Icon = SystemIcons.Shield; } catch { } }
            // Rebuilding on Opening means the menu always reflects the latest state file.
            menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs ev) { Rebuild(); };
            Rebuild();
            // A WinForms timer ticks only once a message loop runs, so these dialogs open after
            // construction has finished.
            if (!Telrezo.Enrolled()) DeferToUi(delegate { Setup(); });
            else if (!Telrezo.ServiceInstalled()) DeferToUi(delegate { FinishSetup(); });
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000;
            timer.Tick += delegate(object s, EventArgs e) { Rebuild(); };
            timer.Start();
            KeepOnTaskbar();
        }

        // Windows demotes new icons into the overflow; try to promote ours.
        void KeepOnTaskbar()
        {
            // Tries every 2 seconds and stops after the first success or 30 attempts, about one
            // minute.
            int tries = 0;
            System.Windows.Forms.Timer look = new System.Windows.Forms.Timer();
            look.Interval = 2000;
            look.Tick += delegate(object s, EventArgs e) { if (TrayPin.Promote() || ++tries >= 30) { look.Stop(); look.Dispose(); } };
            look.Start();
        }

        /// <summary>
        /// Stops and disposes the timer before running a, so a runs exactly once even if it opens a
        /// modal dialog that keeps pumping messages.
        /// </summary>
        void DeferToUi(Action a)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 700;
            t.Tick += delegate(object s, EventArgs e) { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        /// <summary>
        /// S is true only for the exact value "1". V returns "" for a missing key or missing state.
        /// </summary>
        bool S(string k) { string v; return _st != null && _st.TryGetValue(k, out v) && v == "1"; }
        string V(string k) { string v; return _st != null && _st.TryGetValue(k, out v) ? v : ""; }

        /// <summary>
        /// Checked in priority order: enrollment, then service installation, then state presence,
        /// then check-in success, and only then the mode.
        /// </summary>
        string StatusLine()
        {
            if (!Telrezo.Enrolled()) return "Not set up — click Set up Telrezo";
            if (!Telrezo.ServiceInstalled()) return "Almost there — click Finish setup";
            if (_st == null) return "Starting…";
            if (!S("ok")) { string e = V("error"); return e.Length > 0 ? e : "Checking…"; }
            // Only the mode "live" counts as live; any other mode shows the learning text.
            if (V("mode") == "live") return S("strip") ? "Live — admin rights managed & removed" : "Live — admin rights managed";
            return "Learning — watching, nothing enforced yet";
        }

        void Rebuild()
        {
            // Reread from disk on each rebuild, so the tray holds no state of its own between
            // rebuilds.
            _st = Telrezo.ReadState();
            string company = V("company");
            if (company.Length == 0) company = "Telrezo";
            menu.Items.Clear();
            menu.Items.Add(Header(company));
            menu.Items.Add(Disabled(StatusLine()));
            menu.Items.Add(new ToolStripSeparator());

            if (!Telrezo.Enrolled())
            {
                menu.Items.Add(Item("Set up Telrezo…", delegate(object s, EventArgs e) { Setup(); }));
            }
            else if (!Telrezo.ServiceInstalled())
            {
                menu.Items.Add(Item("Finish setup…", delegate(object s, EventArgs e) { FinishSetup(); }));
            }
            else
            {
                // A missing or unparsable value leaves pend at 0, so no pending line is shown.
                int pend; int.TryParse(V("pending"), out pend);
                // For example, 1 gives "1 request awaiting approval…" and 3 gives "3 requests…".
                if (pend > 0) menu.Items.Add(Disabled(pend + " request" + (pend == 1 ? "" : "s") + " awaiting approval in your portal"));
                menu.Items.Add(Item("Check now", delegate(object s, EventArgs e) { Telrezo.RequestRecheck(); }));
                // The same server the service uses, with the path appended, opened through the
                // shell.
                menu.Items.Add(Item("Open my portal…", delegate(object s, EventArgs e) { try { Process.Start(Telrezo.Server() + "/telrezo/app"); } catch { } }));
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Disabled(company + "  " + Brand.Version));
        }

        ToolStripMenuItem Header(string title)
        {
            ToolStripMenuItem h = new ToolStripMenuItem(title); h.Enabled = false;
            // The bold font is created on first use and reused across rebuilds.
            h.Font = bold ?? (bold = new Font(h.Font, FontStyle.Bold)); return h;
        }
        ToolStripMenuItem Disabled(string title) { ToolStripMenuItem d = new ToolStripMenuItem(title); d.Enabled = false; return d; }
        ToolStripMenuItem Item(string title, EventHandler on) { ToolStripMenuItem m = new ToolStripMenuItem(title); m.Click += on; return m; }

        // ---- setup / install --------------------------------------------
        void Setup()
        {
            // Prompt returns null on Cancel and "" for blank input; both leave setup untouched.
            string code = Prompt("Set up Telrezo", "Enter the setup code from your Telrezo dashboard (portal.example).", false);
            if (string.IsNullOrEmpty(code)) return;
            Telrezo.SetToken(code);
            FinishSetup();
        }
        void FinishSetup()
        {
            // If the service already exists, a recheck request is enough for the loop to use the
            // new code on its next pass.
            if (Telrezo.ServiceInstalled()) { Telrezo.RequestRecheck(); Rebuild(); return; }
            // Blocks the UI thread for up to 30 seconds while the elevated command runs.
            string err = Telrezo.InstallService();
            if (err.Length == 0) MessageBox.Show("Telrezo is now managing admin rights on this PC.", "Telrezo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(err, "Telrezo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Rebuild();
        }
        /// <summary>
        /// Builds a fixed 432-pixel-wide dialog sized from measured text. Returns the trimmed text
        /// on OK, otherwise null; password masks the input.
        /// </summary>
        static string Prompt(string title, string text, bool password)
        {
            using (Form f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = false; f.MaximizeBox = false; f.TopMost = true; f.ShowInTaskbar = false;
                f.AutoScaleMode = AutoScaleMode.None; f.Font = SystemFonts.MessageBoxFont;
                // Measures the text wrapped at 400 pixels so the label is tall enough for every
                // line.
                Size textSize = TextRenderer.MeasureText(text, f.Font, new Size(400, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                Label lbl = new Label(); lbl.Left = 16; lbl.Top = 16; lbl.Width = 400; lbl.Height = textSize.Height + 2; lbl.Text = text;
                TextBox tb = new TextBox(); tb.Left = 16; tb.Top = lbl.Bottom + 12; tb.Width = 400;
                if (password) tb.UseSystemPasswordChar = true;
                // Button width is at least 90, or the wider caption plus 28 pixels of padding.
                int bw = Math.Max(90, Math.Max(TextRenderer.MeasureText("Cancel", f.Font).Width, TextRenderer.MeasureText("OK", f.Font).Width) + 28);
                int bh = Math.Max(28, TextRenderer.MeasureText("Cancel", f.Font).Height + 14);
                int by = tb.Bottom + 16;
                Button cancel = new Button(); cancel.Text = "Cancel"; cancel.Width = bw; cancel.Height = bh; cancel.Top = by; cancel.DialogResult = DialogResult.Cancel;
                Button ok = new Button(); ok.Text = "OK"; ok.Width = bw; ok.Height = bh; ok.Top = by; ok.DialogResult = DialogResult.OK;
                // Right-aligns the buttons: Cancel ends 16 pixels from the right edge and OK sits
                // 10 pixels to its left.
                cancel.Left = 432 - 16 - cancel.Width; ok.Left = cancel.Left - 10 - ok.Width;
                f.Controls.Add(lbl); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.ClientSize = new Size(432, by + bh + 16);
                f.AcceptButton = ok; f.CancelButton = cancel;
                // TopMost plus Activate on Shown brings the dialog to the front with the caret in
                // the box, even when it is opened from the tray.
                f.Shown += delegate(object s, EventArgs e) { f.Activate(); tb.Focus(); };
                return f.ShowDialog() == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }
    }
}
