using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    internal static class Program
    {
        // DPI awareness for the WinForms windows. Must run before any window is created; failure is ignored.
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which is why every call
        /// to it is wrapped in try.
        /// </summary>
        [DllImport("shell32.dll", PreserveSig = false)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Service mode never shows UI and bypasses both the single-instance mutex and Installer.Ensure().
            if (Array.IndexOf(args, "--service") >= 0)
            {
                // ServiceBase.Run blocks until the service stops, so the return below ends the
                // process afterwards.
                System.ServiceProcess.ServiceBase.Run(new EvService());
                return;
            }
            // Make the process DPI aware BEFORE any window or GDI call. Silent if unsupported or already set.
            try { Program.SetProcessDPIAware(); } catch { }
            // Visual styles MUST be enabled before the first window/control is created.
            Application.EnableVisualStyles();
            // This must also come before the first window; it throws once any control exists.
            Application.SetCompatibleTextRenderingDefault(false);
            // Give the .exe an explicit shell identity early, before any notification work. Idempotent.
            try { RegisterToastIdentity(); } catch { }
            // "--wait <pid>" handoff: wait at most 30000 ms for that process to exit, then run
            // CleanOld. With no value after --wait both steps are skipped; with a non-numeric
            // value only the wait is skipped.
            int waitIdx = Array.IndexOf(args, "--wait");
            if (waitIdx >= 0 && waitIdx + 1 < args.Length)
            {
                int pid;
                if (int.TryParse(args[waitIdx + 1], out pid))
                {
                    // GetProcessById throws when the process has already exited, which counts as
                    // done waiting.
                    try { Process.GetProcessById(pid).WaitForExit(30000); } catch { }
                }
                try { Installer.CleanOld(Application.ExecutablePath); } catch { }
            }
            // Support-session helper mode: runs WITHOUT the single-instance mutex or Installer.Ensure.
            if (Array.IndexOf(args, "--support-sys-helper") >= 0)
            {
                try { SupportDesktop.RunSupervisor(args); } catch { }
                return;
            }
            // True means this process has handed off and must exit. An exception is swallowed, and
            // the agent carries on from its current location.
            try { if (Installer.Ensure(args)) return; } catch { }   // not installed yet -> installed copy launching
            bool createdNew;
            // Per-user name in the session-local namespace. A second instance does not get
            // ownership and exits unless it is a preview.
            using (Mutex mutex = new Mutex(true, @"Local\Telrezo-" + Environment.UserName, out createdNew))
            {
                // --preview runs alongside the real agent to demo icon/state changes
                if (!createdNew && Array.IndexOf(args, "--preview") < 0) return;
                // This is assigned, not OR-ed, so TLS 1.2 is the only protocol for every later
                // HTTPS call in this process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try { ModernUi.Start(); } catch { }   // before anything opens a dialog/overlay
                try { XboxModeAtSignIn.AtStartup(); } catch { }
                // The Telrezo tray runs on the same message loop beside the main tray, only where
                // Telrezo is enrolled or asked for: it opens its set-up prompt soon after it starts.
                TelrezoTrayApp telrezo = Telrezo.Enrolled() || Array.IndexOf(args, "--telrezo") >= 0 ? new TelrezoTrayApp(args) : null;
                Application.Run(new TrayApp(args));
                GC.KeepAlive(telrezo);
                GC.KeepAlive(mutex);
            }
        }

        // Register this exe as its own identity so toasts are attributed to it, with a proper icon.
        internal static void RegisterToastIdentity()
        {
            // The same id names the registry key and is passed to the shell below; changing one
            // without the other breaks toast attribution.
            string aumid = "WelreNix.Telrezo";
            try
            {
                // Cache the brand logo as a .png and point the notification icon there.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelreNix");
                Directory.CreateDirectory(dir);
                string iconPath = Path.Combine(dir, "Telrezo.png");
                // A failed write is ignored; IconUri is then set only if a copy from an earlier
                // run exists.
                try { File.WriteAllBytes(iconPath, Brand.LogoPng()); } catch { }
                // HKCU only, so no elevation is needed.
                using (RegistryKey aumidKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + aumid))
                {
                    if (aumidKey != null)
                    {
                        aumidKey.SetValue("DisplayName", Brand.NotifyName);
                        if (File.Exists(iconPath))
                            aumidKey.SetValue("IconUri", iconPath);
                    }
                }
            }
            catch { }
            // This runs even when the registry step failed, because it sits outside the outer try.
            try { Program.SetCurrentProcessExplicitAppUserModelID(aumid); } catch { }
        }
    }

    // ---------------------------------------------------------------------------
    // DPAPI-protected per-user settings. The agent secret is stored encrypted to the
    // signed-in user (Windows DPAPI, CurrentUser scope, entropy-tagged) rather than as
    // plaintext on disk.

    internal sealed class Settings
    {
        /// <summary>
        /// These initialisers are what Load returns for a missing file or unreadable JSON.
        /// </summary>
        public string Server = "https://tray-server.example";
        public string ProtectedKey = "";
        public string UserName = "";
        public bool OpenCalls = true;
        public bool PopupCalls = true;
        public bool PopupCallReminders = true;
        public bool TicketAlerts = true;
        public string LunchAlertDay = "";           // yyyy-MM-dd
        // Launch at sign-in: a HKCU\Software\Microsoft\Windows\CurrentVersion\Run value pointing at this
        // copy with --startup. Defaults ON. Toggling OFF removes the Run value.
        public bool StartWithWindows = true;

        /// <summary>
        /// Unlike the Seen lists, this starts null and stays null unless the file holds a
        /// knownTickets array; Save then writes null back.
        /// </summary>
        public List<int> KnownTickets;
        public List<int> SeenCalls = new List<int>();
        public List<int> SeenReminders = new List<int>();
        public List<int> SeenChats = new List<int>();
        /// <summary>
        /// Also null until loaded from the file, so readers must handle null.
        /// </summary>
        public Dictionary<string, int> SeenReplies;   // ticket id -> admin-reply count already shown, so we don't re-fire
        public Dictionary<string, int> SeenTicketReply;   // support-desk ticket id -> len of last admin msg shown
        // Support-request ids already acknowledged, so each fires only once.
        public HashSet<string> AckedPids = new HashSet<string>();
        public int SeenChatMessage;
        public int SeenTeamMessage;
        /// <summary>
        /// Changing these bytes makes every stored ProtectedKey undecryptable, and Key then returns
        /// "".
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("HG PSA Tray key");   // DPAPI binding (scope+entropy)

        // Test mode: when HGPSA_TRAY_TEST_HOME is set, settings.json is read/written under that directory
        // and the HKCU\...\Run key is neither read nor written.
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "Telrezo";

        /// <summary>
        /// %AppData%\HG PSA\Telrezo, or the test root when HGPSA_TRAY_TEST_HOME is non-empty. The
        /// variable is read on every access.
        /// </summary>
        public static string Folder
        {
            get
            {
                string testRoot = TestFolder;
                return string.IsNullOrEmpty(testRoot)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HG PSA", RunName)
                    : testRoot;
            }
        }

        public static string TestFolder
        {
            get { return Environment.GetEnvironmentVariable("HGPSA_TRAY_TEST_HOME") ?? ""; }
        }

        static string FilePath { get { return Path.Combine(Folder, "settings.json"); } }

        /// <summary>
        /// Never throws. A failure part-way, such as a non-numeric list element, returns the fields
        /// read so far with defaults for the rest.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                Dictionary<string, object> d = new JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                if (d == null) return s;
                string server = Json.Str(d, "server");
                // A saved server must pass the same rules as one typed into the Server dialog.
                string checkedServer = Api.CleanServer(server);
                // When CleanServer rejects the saved value, the built-in default stays.
                if (checkedServer != null) s.Server = checkedServer;
                s.ProtectedKey = Json.Str(d, "key");
                s.UserName = Json.Str(d, "user");
                s.OpenCalls = Json.Bool(d, "openCalls", true);
                s.PopupCalls = Json.Bool(d, "popupCalls", true);
                s.PopupCallReminders = Json.Bool(d, "popupCallReminders", true);
                s.TicketAlerts = Json.Bool(d, "ticketAlerts", true);
                s.LunchAlertDay = Json.Str(d, "lunchAlertDay");
                s.StartWithWindows = Json.Bool(d, "startWithWindows", true);
                object[] knownTickets = Json.Arr(d, "knownTickets");
                if (knownTickets != null) { s.KnownTickets = new List<int>(); foreach (object o in knownTickets) s.KnownTickets.Add(Convert.ToInt32(o)); }
                object[] seenCalls = Json.Arr(d, "seenCalls");
                if (seenCalls != null) foreach (object o in seenCalls) s.SeenCalls.Add(Convert.ToInt32(o));
                object[] seenReminders = Json.Arr(d, "seenReminders");
                if (seenReminders != null) foreach (object o in seenReminders) s.SeenReminders.Add(Convert.ToInt32(o));
                object[] seenChats = Json.Arr(d, "seenChats");
                if (seenChats != null) foreach (object o in seenChats) s.SeenChats.Add(Convert.ToInt32(o));
                object[] ackedPids = Json.Arr(d, "ackedPids");
                // Empty ids are dropped, and the set absorbs duplicates.
                if (ackedPids != null) foreach (object o in ackedPids) { string pid = Convert.ToString(o); if (!string.IsNullOrEmpty(pid)) s.AckedPids.Add(pid); }
                s.SeenChatMessage = Json.Int(d, "seenChatMessage");
                s.SeenTeamMessage = Json.Int(d, "seenTeamMessage");
                Dictionary<string, object> seenReplies = Json.Obj(d, "seenReplies");
                // Each entry has its own try, so a bad value skips only that entry, unlike the
                // lists above, where one bad element ends the load.
                if (seenReplies != null) { s.SeenReplies = new Dictionary<string, int>(); foreach (KeyValuePair<string, object> p in seenReplies) { try { s.SeenReplies[p.Key] = Convert.ToInt32(p.Value); } catch { } } }
                Dictionary<string, object> seenTicketReply = Json.Obj(d, "seenTicketReply");
                if (seenTicketReply != null) { s.SeenTicketReply = new Dictionary<string, int>(); foreach (KeyValuePair<string, object> p in seenTicketReply) { try { s.SeenTicketReply[p.Key] = Convert.ToInt32(p.Value); } catch { } } }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Errors are swallowed, so a caller cannot tell whether the file was written.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["server"] = Server;
                d["key"] = ProtectedKey;
                d["user"] = UserName;
                d["openCalls"] = OpenCalls;
                d["popupCalls"] = PopupCalls;
                d["popupCallReminders"] = PopupCallReminders;
                d["ticketAlerts"] = TicketAlerts;
                d["lunchAlertDay"] = LunchAlertDay;
                d["startWithWindows"] = StartWithWindows;
                d["knownTickets"] = KnownTickets;
                // This trims the in-memory list too, keeping the newest 100 at the end; 130
                // entries lose the first 30.
                if (SeenCalls.Count > 100) SeenCalls.RemoveRange(0, SeenCalls.Count - 100);
                d["seenCalls"] = SeenCalls;
                if (SeenReminders.Count > 100) SeenReminders.RemoveRange(0, SeenReminders.Count - 100);
                d["seenReminders"] = SeenReminders;
                if (SeenChats.Count > 100) SeenChats.RemoveRange(0, SeenChats.Count - 100);
                d["seenChats"] = SeenChats;
                List<string> ackPidsOut = new List<string>(AckedPids);
                // Output is cut only above 500, down to the last 300 in set enumeration order; the
                // in-memory set keeps everything. 500 ids are written in full, while 501 become
                // 300.
                if (ackPidsOut.Count > 500) ackPidsOut = ackPidsOut.GetRange(ackPidsOut.Count - 300, 300);
                d["ackedPids"] = ackPidsOut;
                d["seenChatMessage"] = SeenChatMessage;
                d["seenTeamMessage"] = SeenTeamMessage;
                d["seenReplies"] = SeenReplies;
                d["seenTicketReply"] = SeenTicketReply;
                // Write the complete copy to a sibling temp file first, then move it over the old file.
                string tempPath = FilePath + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tempPath, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
                // File.Move fails when the target exists, so the old file is deleted first.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tempPath, FilePath);
            }
            catch { }
        }

        // DPAPI-encrypted at rest (CurrentUser scope + entropy-tagged, so only this
        // user on this machine can decrypt it; it never falls back to plaintext).
        public string Key
        {
            get
            {
                // Returns "" when nothing is stored, when the text is not valid base64, or when
                // DPAPI cannot decrypt it for this user.
                if (string.IsNullOrEmpty(ProtectedKey)) return "";
                try
                {
                    byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedKey), Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(raw);
                }
                catch { return ""; }
            }
            set
            {
                // Null or empty clears the stored key. Protect errors are not caught here and
                // reach the caller.
                if (string.IsNullOrEmpty(value)) { ProtectedKey = ""; return; }
                byte[] raw = Encoding.UTF8.GetBytes(value);
                ProtectedKey = Convert.ToBase64String(ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser));
            }
        }

        // Write/remove the HKCU Run value (per-user startup, no admin). It always points at the running
        // executable, so a stale value is repointed on every start.
        public void ApplyStartWithWindows()
        {
            if (TestFolder != "") return;   // isolation contract: never touch the real Run key in test mode
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // When the Run key is missing, nothing is written.
                    if (key == null) return;
                    if (StartWithWindows)
                    {
                        // Quoted so a path containing spaces stays one argument.
                        string desired = "\"" + Application.ExecutablePath + "\" --startup";
                        key.SetValue(RunName, desired);
                    }
                    else
                    {
                        // With throwOnMissingValue false, a value removed in between does not
                        // throw.
                        if (key.GetValue(RunName) != null) key.DeleteValue(RunName, false);
                    }
                }
            }
            catch { }
        }
    }
}
