using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace WelreNix.PsaTray
{
    // The user's file libraries as Windows cloud-file placeholders. Files
    // appear on disk but keep no local copy until opened (Explorer's Fetch
    // Data callback downloads only what is read). Local changes are uploaded.
    internal static class TordaRioSync
    {
        // Wired by the tray app.
        public static Func<Dictionary<string, object>> AskSession;                      // returns the session JSON or null
        public static Func<string, string, string, Dictionary<string, object>> AskUnlock; // (lib, path, password)
        public static Action<string, bool> Notify;
        public static Action<string> Log = _ => { };
        public static volatile string Cache = "";    // live tray setting, like Letter
        private static readonly object gate = new object();
        // The folder in use. When the wanted location changes, the drive
        // moves there once uploads are done. The old folder is kept, renamed
        // with a dated suffix, whenever it holds anything.
        private static volatile string currentRoot;
        private static volatile bool uploading;   // the upload loop is pushing files right now
        private static volatile bool moving;      // a move is waiting for the upload queue to drain
        public static string RootOverride;   // tests only, never persisted
        public static volatile string StatusText = "Off";
        public static string Letter = "H";
        public static string StateOverride;   // tests only

        public static string Root
        {
            // A test override comes first, then the folder in use, and only then the default
            // profile folder.
            get { return RootOverride ?? currentRoot ?? ProfileRoot; }
        }

        private static string ProfileRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TordaRio"); }
        }

        private static string VolumeDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "TordaRio", "Volume"); }
        }

        // The volume counts as ready once its marker file exists.
        private static bool VolumeReady
        {
            get { try { return File.Exists(Path.Combine(VolumeDir, ".tordario-volume")); } catch { return false; } }
        }

        private static string WantedRoot()
        {
            if (RootOverride != null) return RootOverride;
            if (string.IsNullOrEmpty(Cache)) return ProfileRoot;
            // Null means "not yet": a cache drive is set but its volume marker is missing, and the
            // caller stays idle.
            if (!VolumeReady) return null;
            var name = Environment.UserName;
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            // Invalid characters become '-', and a blank user name becomes "user".
            return Path.Combine(VolumeDir, string.IsNullOrEmpty(name.Trim()) ? "user" : name.Trim());
        }
        private static string StateDir
        {
            get { return StateOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelreNix", "TordaRio"); }
        }

        public static bool Running { get { return running; } }

        private static HgdClient client;
        private static string engineUrl = "";
        private static readonly Dictionary<string, HgdLibState> libs = new Dictionary<string, HgdLibState>();
        private static readonly ConcurrentDictionary<long, bool> cancelled = new ConcurrentDictionary<long, bool>();
        private static readonly BlockingCollection<string> changed = new BlockingCollection<string>();
        private static readonly ConcurrentDictionary<string, long> suppress = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Thread> threads = new List<Thread>();
        private static volatile bool running;
        private static int generation;   // moved on by each Stop, so the loops of an earlier start end even when the drive runs again
        private static bool Live(int gen) { return running && gen == generation; }
        private static volatile bool frozenNotified;
        private static readonly byte[] Identity = Encoding.UTF8.GetBytes("hgd");
        private static readonly string[] Ignore = { "desktop.ini", "thumbs.db", ".ds_store" };
        private static long tokenExpires;
        private static long connectionKey;
        private static CfApi.CfCallback fetchCb, cancelCb;   // kept alive: unmanaged code calls these
        private static FileSystemWatcher watcher;
        public static long Quota, Used;
        private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
        private static long touchedAt;
        private static volatile bool settled = true;

        public static void Apply(bool on, string letter)
        {
            Apply(on, letter, Cache);
        }

        public static void Apply(bool on, string letter, string cache)
        {
            // A 32-bit process never starts the drive; OnFetchData also reads 64-bit native
            // layouts.
            if (IntPtr.Size != 8) return;   // Explorer placeholders are 64-bit only
            // Cache is set before the gate and before the moving check, so WantedRoot sees the new
            // value even when this call does nothing more.
            Cache = (cache ?? "").Trim().ToUpperInvariant();
            lock (gate)
            {
                // A pending move owns the drive. Other changes are ignored until it finishes.
                if (moving) return;
                if (on && !running) { Letter = CleanLetter(letter); new Thread(Start) { IsBackground = true, Name = "TordaRio start" }.Start(); return; }
                if (!on && running) { Stop(true); return; }
                if (on && running)
                {
                    // The old letter is removed under its old name before Letter changes.
                    if (CleanLetter(letter) != Letter) { RemoveLetter(); Letter = CleanLetter(letter); AddLetter(); }
                    var want = WantedRoot();
                    if (want != null && !string.Equals(want, Root, StringComparison.OrdinalIgnoreCase))
                    { moving = true; new Thread(() => MoveTo(want)) { IsBackground = true, Name = "TordaRio move" }.Start(); }
                }
            }
        }

        private static void MoveTo(string want)
        {
            try
            {
                StatusText = "Moving TordaRio…";
                // Never yank the provider out from under uploads. Wait (up to
                // thirty minutes) for the queue to drain and stay quiet for a
                // few seconds first, so a save is not torn in half.
                var deadline = DateTime.UtcNow.AddMinutes(30);
                int quietIdle = 0;
                // Each pass lasts 5 seconds, and any activity resets the count. Six quiet passes
                // in a row therefore mean about 30 seconds with nothing queued or uploading.
                while (DateTime.UtcNow < deadline && quietIdle < 6)
                {
                    quietIdle = (changed.Count == 0 && !uploading) ? quietIdle + 1 : 0;
                    Thread.Sleep(5000);
                }
                // Returning here skips Start; the drive keeps running at the old root. Because the
                // finally block clears moving, a later Apply can try the move again.
                if (quietIdle < 6) { StatusText = "Waiting to move TordaRio (still uploading)"; return; }

                var old = Root;
                // Stop must run while Root still names the old folder, so that folder's
                // placeholders are removed and its sync root is unregistered. Only after that may
                // currentRoot be cleared.
                lock (gate) Stop(true);
                lock (libs) libs.Clear();
                // The saved records describe files under the old folder. Dropping them makes the
                // new folder pull every library from seq 0.
                try { foreach (var f in Directory.GetFiles(StateDir, "*.json")) File.Delete(f); } catch { }
                try
                {
                    if (Directory.Exists(old) && Directory.EnumerateFileSystemEntries(old).Any())
                    {
                        string dest = old + " (before move " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ")";
                        Directory.Move(old, dest);
                        Log("TordaRio: the old folder is kept as " + dest);
                    }
                    else if (Directory.Exists(old)) Directory.Delete(old);
                }
                catch (Exception e) { Log("TordaRio: could not tidy the old folder: " + e.Message); }
                // With currentRoot null, Root falls back to the profile folder until Start sets it
                // to WantedRoot again.
                currentRoot = null;
                Log("TordaRio moving from " + old + " to " + want);
                // Registration and loading happen outside the gate, exactly
                // as a fresh start does, so the folder reappears in Explorer.
            }
            catch (Exception e) { Log("TordaRio move failed: " + e); }
            finally { moving = false; }
            Start();
        }

        private static string CleanLetter(string l)
        {
            l = (l ?? "").Trim().ToUpperInvariant();
            // Only D to Z is allowed. Anything else, e.g. "c" or "HH", becomes "H".
            return (l.Length == 1 && l[0] >= 'D' && l[0] <= 'Z') ? l : "H";
        }

        private static void Start()
        {
            try
            {
                var first = AskSession != null ? AskSession() : null;
                if (first == null || !first.ContainsKey("ok") || !(first["ok"] is bool) || !(bool)first["ok"])
                {
                    var why = (first != null && first.ContainsKey("error")) ? Convert.ToString(first["error"]) : "TordaRio could not start.";
                    StatusText = why;
                    Log("TordaRio: " + why);
                    return;
                }
                lock (gate)
                {
                    // Checked again under the gate, because Apply and MoveTo may both call Start.
                    if (running) return;
                    var want = WantedRoot();
                    if (want == null)
                    {
                        // The external disk is a condition, not a failure:
                        // the normal case until IT provisions and activates
                        // it. Stay unregistered and dormant; the supervisor
                        // asks again every few minutes.
                        StatusText = "Waiting for the TordaRio disk on " + Cache + ":";
                        return;
                    }
                    currentRoot = want;
                    Directory.CreateDirectory(Root);
                    Directory.CreateDirectory(StateDir);
                    if (!Register()) { StatusText = "Windows did not accept the TordaRio folder."; return; }
                    if (!Connect()) { StatusText = "Windows did not connect the TordaRio folder."; return; }
                    running = true;
                }
                ApplySession(first, true);
                AddLetter();
                StartWatcher();
                Touched();
                Spawn(UploadLoop, "TordaRio upload");
                Spawn(SessionLoop, "TordaRio session");
                StatusText = "Up to date";
                Log("TordaRio started at " + Root);
            }
            catch (Exception e) { StatusText = "TordaRio could not start: " + e.Message; Log("TordaRio start failed: " + e); }
        }

        private static void Spawn(ThreadStart fn, string name)
        {
            var t = new Thread(fn) { IsBackground = true, Name = name, Priority = ThreadPriority.BelowNormal };
            lock (threads) threads.Add(t);
            t.Start();
        }

        public static void Stop(bool unlink)
        {
            // Cleared first, so every loop leaves at its next check.
            running = false;
            Interlocked.Increment(ref generation);
            try { if (watcher != null) { watcher.EnableRaisingEvents = false; watcher.Dispose(); watcher = null; } } catch { }
            RemoveLetter();
            try { if (connectionKey != 0) { CfApi.CfDisconnectSyncRoot(connectionKey); connectionKey = 0; } } catch { }
            if (unlink)
            {
                // Leaving TordaRio: remove the placeholders that hold no local data.
                try
                {
                    // Only dehydrated placeholders are deleted. Files with local bytes stay in the
                    // folder.
                    foreach (var f in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
                        if (CfApi.Dehydrated(f))
                        {
                            try { File.Delete(f); } catch { continue; }
                            // Its record goes too, and the library pulls again from seq 0, so a later start puts
                            // the placeholder back instead of reading it as a local deletion.
                            HgdLibState st; string rel;
                            if (Where(f, out st, out rel)) lock (st) { st.Files.Remove(rel); st.Seq = 0; }
                        }
                }
                catch { }
                UnregisterShell();
                try { CfApi.CfUnregisterSyncRoot(Root); } catch { }
            }
            // Saved and forgotten, so a later start loads each library afresh and starts its pull loop.
            lock (libs) { foreach (var s in libs.Values) SaveState(s); libs.Clear(); }
            StatusText = "Off";
            Log("TordaRio stopped");
        }

        // Explorer's own sync root registration. Name the root after the
        // signed-in Windows account so profiles never collide.
        private static string ShellRootId
        {
            get
            {
                string sid = "user";
                // If the SID cannot be read, every account shares the id "user".
                try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch { }
                return "TordaRio!" + sid + "!Personal";
            }
        }

        private static bool RegisterWithShell()
        {
            try
            {
                var op = Windows.Storage.StorageFolder.GetFolderFromPathAsync(Root);
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Polls the WinRT call every 20 ms for up to 30 seconds. If it is still running
                // after that, registration counts as failed.
                while (op.Status == Windows.Foundation.AsyncStatus.Started && DateTime.UtcNow < deadline)
                    System.Threading.Thread.Sleep(20);
                if (op.Status != Windows.Foundation.AsyncStatus.Completed)
                {
                    Log("TordaRio: Explorer could not open the folder (" + op.Status + ")");
                    return false;
                }
                var folder = op.GetResults();
                var info = new Windows.Storage.Provider.StorageProviderSyncRootInfo();
                info.Id = ShellRootId;
                info.Path = folder;
                info.ProviderId = new Guid("6f1d0c43-6a52-4b1e-9b5b-48474452494b");
                info.DisplayNameResource = Brand.Fix("TordaRio");
                info.IconResource = System.Windows.Forms.Application.ExecutablePath + ",0";
                info.HydrationPolicy = Windows.Storage.Provider.StorageProviderHydrationPolicy.Full;
                info.HydrationPolicyModifier = Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.None;
                info.PopulationPolicy = Windows.Storage.Provider.StorageProviderPopulationPolicy.AlwaysFull;
                info.InSyncPolicy = Windows.Storage.Provider.StorageProviderInSyncPolicy.Default;
                info.HardlinkPolicy = Windows.Storage.Provider.StorageProviderHardlinkPolicy.None;
                info.ShowSiblingsAsGroup = false;
                info.Version = "1.0";
                info.ProtectionMode = Windows.Storage.Provider.StorageProviderProtectionMode.Unknown;
                info.AllowPinning = true;
                info.Context = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary("tordario", Windows.Security.Cryptography.BinaryStringEncoding.Utf8);
                Windows.Storage.Provider.StorageProviderSyncRootManager.Register(info);
                return true;
            }
            catch (Exception e) { Log("TordaRio: Explorer registration: " + e.Message); return false; }
        }

        private static void UnregisterShell()
        {
            try { Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(ShellRootId); } catch { }
        }

        // Tries the Explorer way first. Failing that, clears leftovers from an
        // interrupted run (sync root unregister), then falls back to the
        // low-level registration.
        private static bool Register()
        {
            if (RegisterWithShell()) return true;
            try { CfApi.CfUnregisterSyncRoot(Root); } catch { }
            if (RegisterWithShell()) { Log("TordaRio: moved to Explorer's sync root manager"); return true; }
            return RegisterLowLevel();
        }

        private static bool RegisterLowLevel()
        {
            var ident = Encoding.UTF8.GetBytes("tordario");
            var pin = GCHandle.Alloc(ident, GCHandleType.Pinned);
            try
            {
                var reg = new CfApi.CF_SYNC_REGISTRATION
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(CfApi.CF_SYNC_REGISTRATION)),
                    ProviderName = Brand.Fix("TordaRio"),
                    ProviderVersion = "1.0",
                    SyncRootIdentity = pin.AddrOfPinnedObject(),
                    SyncRootIdentityLength = (uint)ident.Length,
                    ProviderId = new Guid("6f1d0c43-6a52-4b1e-9b5b-48474452494b"),
                };
                var pol = new CfApi.CF_SYNC_POLICIES
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(CfApi.CF_SYNC_POLICIES)),
                    HydrationPrimary = 2,    // full
                    PopulationPrimary = 3,   // always full
                    InSync = 0xFFFFFF,
                };
                // A fresh registration first, then as an update of an existing one.
                int rc = CfApi.CfRegisterSyncRoot(Root, ref reg, ref pol, 6u);
                // A negative result is an error HRESULT.
                if (rc < 0) rc = CfApi.CfRegisterSyncRoot(Root, ref reg, ref pol, 7u);
                if (rc < 0) Log("CfRegisterSyncRoot 0x" + rc.ToString("x8"));
                return rc >= 0;
            }
            finally { pin.Free(); }
        }

        private static bool Connect()
        {
            fetchCb = OnFetchData;
            cancelCb = OnCancelFetch;
            var cbs = new[]
            {
                new CfApi.CF_CALLBACK_REGISTRATION { Type = CfApi.CF_CALLBACK_TYPE_FETCH_DATA, Callback = Marshal.GetFunctionPointerForDelegate(fetchCb) },          // fetch data
                new CfApi.CF_CALLBACK_REGISTRATION { Type = CfApi.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, Callback = Marshal.GetFunctionPointerForDelegate(cancelCb) },         // cancel fetch data
                new CfApi.CF_CALLBACK_REGISTRATION { Type = CfApi.CF_CALLBACK_TYPE_NONE, Callback = IntPtr.Zero },                                 // end of table
            };
            long key;
            int rc = CfApi.CfConnectSyncRoot(Root, cbs, IntPtr.Zero, 4u /* require full file path */, out key);
            if (rc < 0) { Log("CfConnectSyncRoot 0x" + rc.ToString("x8")); return false; }
            connectionKey = key;
            return true;
        }

        // ---- explorer navigation drive letter + provider label ----

        private static void AddLetter()
        {
            try
            {
                var drive = Letter + ":";
                var sb = new StringBuilder(1024);
                // A non-zero result means the letter is already defined.
                if (CfApi.QueryDosDeviceW(drive, sb, sb.Capacity) != 0)
                {
                    // A mapping that points at Root is this drive's own, left from before, and
                    // only gets its label again.
                    if (sb.ToString().IndexOf(Root, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LabelLetter(true);   // our previous mapping of the same letter
                        return;
                    }
                    Log("TordaRio: " + drive + " is already in use; open TordaRio from the tray menu instead.");
                    return;
                }
                // The label is written before the letter is defined, so Explorer shows the name as
                // soon as the drive appears.
                LabelLetter(true);
                CfApi.DefineDosDeviceW(0, drive, Root);
                CfApi.SHChangeNotify(0x100, 5u, drive + "\\", null);   // drive added
            }
            catch { }
        }

        // Explorer's label for the mapped letter, kept in the user's registry
        // ("TordaRio (H:)").
        private static void LabelLetter(bool on)
        {
            try
            {
                var point = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + Letter;
                if (on)
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(point))
                        if (k != null && !string.Equals(k.GetValue("_LabelFromReg") as string, Brand.Fix("TordaRio")))
                        { k.SetValue("_LabelFromReg", Brand.Fix("TordaRio")); CfApi.SHChangeNotify(0x2000, 5u, Letter + ":\\", null); CfApi.SHChangeNotify(0x1000, 5u, "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", null); }
                }
                else
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(point, true)) if (k != null) k.DeleteValue("_LabelFromReg", false);
                }
                // Any custom drive icon for the letter is removed, whether the label is being set
                // or cleared.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + Letter, false);
            }
            catch { }
        }

        private static void RemoveLetter()
        {
            try
            {
                var sb = new StringBuilder(1024);
                // Only a mapping that points at Root is removed, so a letter used by something
                // else is left alone.
                if (CfApi.QueryDosDeviceW(Letter + ":", sb, sb.Capacity) != 0 && sb.ToString().IndexOf(Root, StringComparison.OrdinalIgnoreCase) >= 0)
                { CfApi.DefineDosDeviceW(2u /* remove definition */, Letter + ":", null); LabelLetter(false); }
            }
            catch { }
        }

        // ---------------- session refresh + metadata sync ----------------

        private static void SessionLoop()
        {
            int gen = generation;
            while (Live(gen))
            {
                Thread.Sleep(30000);
                if (!Live(gen)) break;
                // Checked every 30 seconds, the token is renewed within 10 minutes of expiry. An
                // expiry of 0 renews it on every pass.
                if (Now() >= tokenExpires - 600) Refresh();
            }
        }

        public static void Refresh()
        {
            try
            {
                var s = AskSession != null ? AskSession() : null;
                if (s != null && s.ContainsKey("ok") && s["ok"] is bool && (bool)s["ok"]) ApplySession(s, false);
                else if (s != null && s.ContainsKey("error")) StatusText = Convert.ToString(s["error"]);
            }
            catch { }
        }

        private static object[] Arr(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return new object[0];
            var a = v as object[];
            if (a != null) return a;
            var al = v as ArrayList;
            // JSON arrays arrive as object[] or ArrayList depending on the path they took.
            // Anything else is treated as empty.
            return al != null ? al.ToArray() : new object[0];
        }
        private static string S(Dictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        private static long L(Dictionary<string, object> d, string k)
        { object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0; try { return Convert.ToInt64(v); } catch { return 0; } }
        private static bool B(Dictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }

        private static void ApplySession(Dictionary<string, object> s, bool first)
        {
            var url = S(s, "url");
            var token = S(s, "token");
            tokenExpires = L(s, "expires");
            Quota = L(s, "quota"); Used = L(s, "used");
            // The client is rebuilt only when the URL changes. Otherwise only its token is
            // swapped, so running pull loops keep the client they hold.
            if (client == null || url != engineUrl)
            {
                client = new HgdClient(url, token);
                engineUrl = url;
            }
            else client.SetToken(token);

            var unlocked = new HashSet<string>(Arr(s, "unlocked").Select(o => Convert.ToString(o)), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>();
            foreach (var o in Arr(s, "libs"))
            {
                var li = o as Dictionary<string, object>;
                if (li == null) continue;
                var id = S(li, "id");
                seen.Add(id);
                HgdLibState st;
                bool isNew;
                lock (libs) isNew = !libs.TryGetValue(id, out st);
                if (isNew)
                {
                    st = LoadState(id) ?? new HgdLibState { Id = id };
                    st.Name = S(li, "name");
                    if (string.IsNullOrEmpty(st.Folder)) st.Folder = FolderFor(st);
                    st.Perm = S(li, "perm") == "r" ? "r" : "rw";
                    lock (libs) libs[id] = st;
                    EnsureLibFolder(st);
                    var captured = st;
                    Spawn(() => PullLoop(captured), "TordaRio " + id);
                }
                var locked = Arr(li, "locked").Select(x => Convert.ToString(x)).ToList();
                // A folder locked last poll but unlocked now (remote unlock,
                // or a grant that just arrived) never triggered the local
                // unlock path below, so its recorded ver said "listing seen"
                // while no content ever landed - the next pull loop saw that
                // and treated it as already complete forever. Reset it once
                // on the 'now unlocked' edge; later polls see it in
                // st.Locked already and leave the now-real content alone.
                foreach (var p in locked)
                {
                    // Unlock grants are keyed as "libraryId:path", with the path in lower case.
                    bool isUnlocked = unlocked.Contains(id + ":" + p.ToLowerInvariant());
                    var localPath = System.IO.Path.Combine(Root, st.Folder, p.Replace('/', '\\'));
                    if (!InsideLibrary(st, localPath)) continue;
                    if (!isUnlocked)
                    {
                        ClearLockedFolder(st, p, localPath);
                        continue;
                    }
                    if (!st.Locked.Contains(p + "|open"))
                        st.Seq = 0;   // just unlocked locally, or gained a grant
                }
                // Entries are "path" or "path|open"; "|open" marks a folder unlocked on this PC.
                // The edge check above reads this value from the last poll.
                st.Locked = locked.Select(p => p + (unlocked.Contains(id + ":" + p.ToLowerInvariant()) ? "|open" : "")).ToList();
            }
            // Libraries no longer in the session are forgotten. Their pull loops see this and
            // stop.
            lock (libs)
                foreach (var k in libs.Keys.Where(k => !seen.Contains(k)).ToList()) libs.Remove(k);
            if (B(s, "frozen")) Frozen("");
        }

        private static string FolderFor(HgdLibState st)
        {
            string pick;
            string safe = st.Name;
            foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '-');
            safe = safe.Trim().TrimEnd('.');
            // A name made only of dots or blanks ends up empty, so the library id is used instead.
            if (safe == "") safe = st.Id;
            lock (libs)
            {
                pick = safe;
                var n = 2;
                // Other libraries with the same folder name get a number; e.g. two libraries named
                // "Projects" get "Projects" and "Projects (2)".
                while (libs.Values.Any(x => x.Id != st.Id && string.Equals(x.Folder, pick, StringComparison.OrdinalIgnoreCase)))
                    pick = safe + " (" + (n++) + ")";
                return pick;
            }
        }

        private static void EnsureLibFolder(HgdLibState st)
        {
            if (!Directory.Exists(Path.Combine(Root, st.Folder)))
                CreatePlaceholder(Root, st.Folder, true, 0, Now(), false);
        }

        // ---------------- placeholders ----------------

        // Creates one placeholder: the metadata Explorer needs to show it
        // (size, last-write time, attributes); the contents stay on the
        // server. Returns whether Windows accepted it.
        private static bool CreatePlaceholder(string parentDir, string name, bool dir, long size, long mtime, bool hidden)
        {
            var pin = GCHandle.Alloc(Identity, GCHandleType.Pinned);
            try
            {
                var unixEpoch = new DateTime(1970, 1, 1);
                // Negative times are clamped to the Unix epoch.
                var t = DateTime.SpecifyKind(unixEpoch.AddSeconds(Math.Max(0, mtime)), DateTimeKind.Utc).ToFileTimeUtc();
                uint attrs = dir ? (uint)FileAttributes.Directory : (uint)FileAttributes.Normal;
                // Normal is only valid on its own, so it is dropped when Hidden and System are
                // added.
                if (hidden) attrs = (attrs & ~(uint)FileAttributes.Normal) | (uint)FileAttributes.Hidden | (uint)FileAttributes.System;
                var info = new[] { new CfApi.CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = name,
                    FsMetadata = new CfApi.CF_FS_METADATA
                    {
                        BasicInfo = new CfApi.FILE_BASIC_INFO { CreationTime = t, LastAccessTime = t, LastWriteTime = t, ChangeTime = t, FileAttributes = attrs },
                        FileSize = dir ? 0 : size,
                    },
                    FileIdentity = pin.AddrOfPinnedObject(),
                    FileIdentityLength = (uint)Identity.Length,
                    // in sync; folders also without on-demand population
                    Flags = dir ? 3u : 2u,
                } };
                // Suppressed before creation, so the watcher ignores this path for the next 10
                // seconds.
                Suppress(Path.Combine(parentDir, name));
                uint n;
                int rc = CfApi.CfCreatePlaceholders(parentDir, info, 1u, 0u, out n);
                if (rc < 0 || info[0].Result < 0)
                {
                    Log("CfCreatePlaceholders " + name + " 0x" + (rc < 0 ? rc : info[0].Result).ToString("x8"));
                    return false;
                }
                return true;
            }
            finally { pin.Free(); }
        }

        private static void Suppress(string fullPath)
        {
            // Entries are keyed by full path, ignoring case, and block only until their 10-second
            // mark.
            suppress[fullPath] = DateTime.UtcNow.AddSeconds(10).Ticks;
        }
        private static bool Suppressed(string fullPath)
        {
            long until;
            return suppress.TryGetValue(fullPath, out until) && until > DateTime.UtcNow.Ticks;
        }

        private static void Touched()
        {
            touchedAt = DateTime.UtcNow.Ticks;
            settled = false;
        }

        // Keeps the "Sync status" column honest: once nothing has happened
        // for a while, declare the whole tree in sync.
        private static void SettleIfQuiet()
        {
            if (settled || !running || uploading || changed.Count > 0) return;
            // The tree is marked in sync only after 20 seconds without any change.
            if (DateTime.UtcNow.Ticks - touchedAt < TimeSpan.FromSeconds(20).Ticks) return;
            // Set before the walk, so that repeated calls do not walk again. A change during the
            // walk clears it again.
            settled = true;
            try
            {
                foreach (var full in Directory.EnumerateDirectories(Root, "*", SearchOption.AllDirectories))
                {
                    if (!running || changed.Count > 0) { settled = false; return; }
                    try { MarkInSync(full, true); } catch { }
                }
                MarkInSync(Root, true);
            }
            catch (Exception e) { Log("TordaRio: folder status: " + e.Message); }
        }

        private static void MarkInSync(string full, bool isDir)
        {
            using (var h = CfApi.Open(full))
                if (!h.IsInvalid)
                {
                    long usn;
                    var rc = CfApi.CfConvertToPlaceholder(h, Identity, (uint)Identity.Length, 1u /* mark in sync */, out usn, IntPtr.Zero);
                    // Conversion fails on an item that is already a placeholder, so only its
                    // in-sync state is set.
                    if (rc < 0) CfApi.CfSetInSyncState(h, 1 /* in sync */, 0u, IntPtr.Zero);   // already converted
                }
        }

        private static void OnFetchData(IntPtr info, IntPtr prms)
        {
            try
            {
                // Fixed byte offsets into the native callback info and parameters. They must match
                // that layout, which Apply only allows on 64-bit processes.
                long conn = Marshal.ReadInt64(info, 8);
                long transfer = Marshal.ReadInt64(info, 112);
                long request = Marshal.ReadInt64(info, 144);
                long fileSize = Marshal.ReadInt64(info, 80);
                var volume = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 32)) ?? "";
                var rel = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 104)) ?? "";   // the path below the volume
                long off = Marshal.ReadInt64(prms, 16);
                long len = Marshal.ReadInt64(prms, 24);
                // The path is used as it stands when it is already absolute (UNC or
                // drive-qualified); otherwise it is joined to the volume name.
                var full = rel.StartsWith("\\\\") || (rel.Length > 1 && rel[1] == ':') ? rel
                           : volume.TrimEnd('\\') + rel;
                bool stale;
                // Clears any cancel left over for this transfer key, so an old cancel cannot stop
                // this new fetch.
                cancelled.TryRemove(transfer, out stale);
                // The download runs on the thread pool so the native callback returns at once.
                // Hydrate reports success or failure through CfExecute.
                ThreadPool.QueueUserWorkItem(_ => Hydrate(conn, transfer, request, full, fileSize, off, len));
            }
            catch (Exception e) { Log("TordaRio fetch: " + e.Message); }
        }

        private static void OnCancelFetch(IntPtr info, IntPtr prms)
        {
            try { cancelled[Marshal.ReadInt64(info, 112)] = true; } catch { }
        }

        // ---------------- hydration (download on demand) ----------------

        // path -> (library, library-relative path), or null
        private static bool Where(string full, out HgdLibState lib, out string rel)
        {
            lib = null; rel = "";
            var root = Root.TrimEnd('\\') + "\\";
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
            var r = full.Substring(root.Length);
            var bs = r.IndexOf('\\');
            var folder = bs < 0 ? r : r.Substring(0, bs);
            lock (libs) lib = libs.Values.FirstOrDefault(l => string.Equals(l.Folder, folder, StringComparison.OrdinalIgnoreCase));
            // The library's own top-level folder always yields false, like any path outside Root,
            // so neither uploads nor hydration ever treat that folder as a library item; only
            // paths below it get a library-relative path.
            if (lib == null || bs < 0) return false;   // the folder itself, not its contents
            rel = r.Substring(bs + 1).Replace('\\', '/');
            return rel.Length > 0;
        }

        private static void Hydrate(long conn, long transfer, long request, string full, long fileSize, long off, long len)
        {
            HgdLibState lib; string rel;
            bool ok = Where(full, out lib, out rel) && client != null;
            // The request is clipped to the file size. For example, offset 0 with length 3.5 MiB
            // on a 3 MiB file gives three 1 MiB transfers.
            long end = Math.Min(fileSize, off + len);
            long pos = off;
            while (ok && pos < end)
            {
                // A cancel is checked before each 1 MiB piece. A piece already in progress still
                // finishes.
                if (cancelled.ContainsKey(transfer)) return;
                int n = (int)Math.Min(1 << 20, end - pos);
                using (var ms = new MemoryStream(n))
                {
                    if (client.Range(lib.Id, rel, pos, n, ms) != n) { ok = false; break; }
                    var bytes = ms.GetBuffer();
                    ok = Transfer(conn, transfer, request, bytes, pos, n, 0);
                }
                pos += n;
            }
            // On any failure, the part not yet sent is reported once with a failure status, so the
            // reader gets an error instead of waiting.
            if (!ok) { Transfer(conn, transfer, request, null, pos, Math.Max(0, end - pos), unchecked((int)0xC0000001)); Log("TordaRio: could not download " + full); }
        }

        private static bool Transfer(long conn, long transfer, long request, byte[] buf, long offset, long length, int status)
        {
            var pin = buf != null ? GCHandle.Alloc(buf, GCHandleType.Pinned) : default(GCHandle);
            try
            {
                var info = new CfApi.CF_OPERATION_INFO
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(CfApi.CF_OPERATION_INFO)),
                    Type = 0u,   // transfer data
                    ConnectionKey = conn, TransferKey = transfer, RequestKey = request,
                };
                var p = new CfApi.CF_OPERATION_PARAMETERS_TRANSFER
                {
                    ParamSize = 40,   // the transfer-data member: Flags, Completion, Buffer, Offset, Length
                    CompletionStatus = status,
                    Buffer = buf != null ? pin.AddrOfPinnedObject() : IntPtr.Zero,
                    Offset = offset, Length = length,
                };
                var rc = CfApi.CfExecute(ref info, ref p);
                if (rc < 0) Log("CfExecute 0x" + rc.ToString("x8"));
                return rc >= 0;
            }
            finally { if (buf != null) pin.Free(); }
        }

        // ---------------- pulling (server -> disk) ----------------

        private static void PullLoop(HgdLibState st)
        {
            int idle = 5, gen = generation;
            while (Live(gen))
            {
                bool present;
                // A library dropped by ApplySession ends its own pull loop here.
                lock (libs) present = libs.ContainsKey(st.Id);
                if (!present) return;

                // The long poll asks the server to wait 25 seconds, and the request times out
                // after 40, so the server's wait ends first.
                long since = st.Seq;   // a reset of Seq while this poll waits (unlock, restore, 409) must outlive its reply
                var hr = client.Get("/v1/libs/" + HgdClient.Escape(st.Id) + "/changes?since=" + since + "&wait=25&limit=500", 40000);
                if (!hr.Ok)
                {
                    // A 401 refreshes the session token before the retry.
                    if (hr.Status == 401) Refresh();
                    // Backoff doubles from 5 seconds up to 300 (5, 10, 20 … 300). Any successful
                    // poll resets it to 5.
                    Thread.Sleep(idle * 1000); idle = Math.Min(300, idle * 2); continue;
                }
                idle = 5;
                var items = Arr(hr.Data, "items");
                foreach (var o in items)
                {
                    if (!Live(gen)) return;
                    var it = o as Dictionary<string, object>;
                    if (it == null) continue;
                    try
                    {
                        lock (st)
                        {
                            ApplyRemote(st, it);
                            // Canary files are kept as hidden system files.
                            if (B(it, "canary") && !B(it, "deleted")) HideCanary(LocalPath(st, S(it, "path")));
                        }
                    }
                    catch (Exception e) { Log("TordaRio: " + S(it, "path") + ": " + e.Message); }
                    // Seq moves past an item even when applying it threw, so one bad item cannot
                    // stall the library.
                    long next = Math.Max(since, L(it, "seq"));
                    if (Interlocked.CompareExchange(ref st.Seq, next, since) != since) break; since = next;
                }
                long toSeq = L(hr.Data, "seq");
                // Only when the server sent no items may seq jump to the server's value. Otherwise
                // seq follows the items actually applied.
                if (toSeq > since && items.Length == 0) Interlocked.CompareExchange(ref st.Seq, toSeq, since);   // empty locked roots advance past their history
                if (items.Length != 0) { SaveState(st); Touched(); }
                StatusText = "Up to date";
            }
        }

        private static string LocalPath(HgdLibState st, string path)
        {
            var full = Path.Combine(Root, st.Folder, path.Replace('/', '\\'));
            // A server path such as "../other/x" that resolves outside the library throws.
            // PullLoop catches this per item.
            if (!InsideLibrary(st, full)) throw new InvalidDataException("path outside the library: " + path);
            return full;
        }

        // Whether a path resolves to somewhere below the library's folder.
        private static bool InsideLibrary(HgdLibState st, string full)
        {
            try
            {
                // The trailing backslash keeps "Projects" from matching "Projects 2". GetFullPath
                // resolves ".." before the compare.
                var baseDir = Path.GetFullPath(Path.Combine(Root, st.Folder)).TrimEnd('\\') + "\\";
                return Path.GetFullPath(full).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static void EnsureDirs(HgdLibState st, string path)
        {
            var parts = path.Split('/');
            var acc = "";
            // Every part except the last is a folder. For "a/b/c.txt" this ensures "a" and "a/b".
            for (int i = 0; i < parts.Length - 1; i++)
            {
                acc = acc.Length == 0 ? parts[i] : acc + "/" + parts[i];
                var dir = LocalPath(st, acc);
                if (!Directory.Exists(dir))
                {
                    CreatePlaceholder(Path.GetDirectoryName(dir), parts[i], true, 0, Now(), false);
                    st.Files[acc] = new HgdLocal { Path = acc, Kind = "d" };
                }
            }
        }

        // Applies one server change: metadata first, bytes on demand. The
        // first sync after install reconciles an existing directory by hash:
        // identical files become placeholders without moving bytes; anything
        // that differs from the server is kept as a conflict copy.
        private static void ApplyRemote(HgdLibState st, Dictionary<string, object> it)
        {
            var path = S(it, "path");
            var full = LocalPath(st, path);
            HgdLocal known;
            st.Files.TryGetValue(path, out known);
            bool gone = B(it, "deleted") || B(it, "quarantined");
            if (B(it, "quarantined") && File.Exists(full))
                Notify?.Invoke("TordaRio removed " + Path.GetFileName(full) + ": it contained a virus and has been quarantined.", true);

            if (gone)
            {
                if (known != null && known.Kind == "f" && File.Exists(full))
                {
                    // Dropping the record makes the next rescan see the file as new, and it is
                    // uploaded again.
                    if (LocallyChanged(full, known)) { st.Files.Remove(path); return; }   // edited here: their copy wins, re-uploads
                    Suppress(full); try { File.Delete(full); } catch { }
                }
                else if (Directory.Exists(full))
                {
                    Suppress(full); try { Directory.Delete(full, true); } catch { }
                }
                st.Files.Remove(path);
                // Removing a folder also forgets every record below it, e.g. "a" also drops
                // "a/x.txt" and "a/b/y.txt".
                foreach (var k in st.Files.Keys.Where(k => k.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                    st.Files.Remove(k);
                return;
            }

            EnsureDirs(st, path);
            if (S(it, "kind") == "d")
            {
                if (!Directory.Exists(full)) CreatePlaceholder(Path.GetDirectoryName(full), Path.GetFileName(full), true, 0, L(it, "mtime"), false);
                st.Files[path] = new HgdLocal { Path = path, Kind = "d" };
                return;
            }

            long ver = L(it, "ver");
            var hash = S(it, "hash");
            long size = L(it, "size");
            long mtime = L(it, "mtime");
            bool canary = B(it, "canary");

            // Same hash as the known copy means the bytes did not change; only the version number
            // moves forward.
            if (known != null && known.Hash == hash && File.Exists(full))
            {
                known.Ver = ver;   // metadata event echoing our own write
                return;
            }
            // Reconcile case: a fully local file with no record that hashes the same as the server
            // copy is adopted in place, and no bytes are transferred.
            if (known == null && File.Exists(full) && !CfApi.Dehydrated(full) && SameContent(full, size, hash))
            {
                st.Files[path] = new HgdLocal { Path = path, Kind = "f", Ver = ver, Hash = hash, Size = size, Mtime = SafeMtime(full), Canary = canary };
                MarkInSync(full, false);
                return;
            }
            if (!File.Exists(full))
            {
                // a placeholder costs a few KB of NTFS metadata and zero data
                if (CreatePlaceholder(Path.GetDirectoryName(full), Path.GetFileName(full), false, size, mtime, canary))
                {
                    st.Files[path] = new HgdLocal { Path = path, Kind = "f", Ver = ver, Hash = hash, Size = size, Mtime = SafeMtime(full), Canary = canary };
                    if (canary) Pin(full, true);   // this PC is listed too: keep its copy downloaded
                }
                return;
            }
            // The local edit is moved aside before the placeholder takes its name. The renamed
            // copy is then queued and uploads as a separate file.
            if (known != null && LocallyChanged(full, known))
            {
                var conflict = ConflictName(full);
                Suppress(full);
                try { File.Move(full, conflict); } catch { return; }
                CreatePlaceholder(Path.GetDirectoryName(full), Path.GetFileName(full), false, size, mtime, canary);
                st.Files[path] = new HgdLocal { Path = path, Kind = "f", Ver = ver, Hash = hash, Size = size, Mtime = SafeMtime(full), Canary = canary };
                changed.Add(conflict);   // uploads as its own file
                Notify?.Invoke("TordaRio: " + Path.GetFileName(full) + " was changed here and elsewhere; your copy was kept as " + Path.GetFileName(conflict) + ".", false);
                return;
            }
            if (CfApi.Dehydrated(full)) UpdateDehydrated(full, size, mtime);
            else if (!UpdateHydrated(st, path, full, size, mtime, hash)) return;   // writing over real bytes (pinned file); not applied: the old record stays
            // Mtime is stored in ticks of the local file's write time, not the server's seconds.
            // LocallyChanged compares against ticks.
            st.Files[path] = new HgdLocal { Path = path, Kind = "f", Ver = ver, Hash = hash, Size = size, Mtime = SafeMtime(full), Canary = canary };
        }

        // The reconcile case: hash a local file to see whether it is in fact
        // the same as the server's.
        private static bool SameContent(string full, long size, string hash)
        {
            try
            {
                // The size is compared first, so files of a different size are never hashed.
                if (new FileInfo(full).Length != size) return false;
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = SHA256.Create()) return TordaRio.HgdChunker.Hex(sha.ComputeHash(fs)) == hash;
            }
            catch { return false; }
        }

        private static long SafeMtime(string full)
        {
            // Ticks, matching the Mtime kept in records.
            try { return File.GetLastWriteTimeUtc(full).Ticks; } catch { return 0; }
        }

        // Metadata compare only: never hydrates, never reads content.
        private static bool LocallyChanged(string full, HgdLocal known)
        {
            // A dehydrated file has no local bytes, so it never counts as changed. A failed check
            // counts as unchanged.
            if (CfApi.Dehydrated(full)) return false;
            try
            {
                var fi = new FileInfo(full);
                return fi.Length != known.Size || fi.LastWriteTimeUtc.Ticks != known.Mtime;
            }
            catch { return false; }
        }

        private static string ConflictName(string full)
        {
            var dir = Path.GetDirectoryName(full);
            var name = Path.GetFileNameWithoutExtension(full);
            var ext = Path.GetExtension(full);
            return Path.Combine(dir, name + " (conflict " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ")" + ext);
        }

        // Replace a (dehydrated) placeholder's metadata without touching its
        // bytes: it is marked in sync and stays dehydrated.
        private static void UpdateDehydrated(string full, long size, long mtime)
        {
            using (var h = CfApi.Open(full))
            {
                if (h.IsInvalid) return;
                var t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(mtime).ToFileTimeUtc();
                var meta = new CfApi.CF_FS_METADATA
                {
                    BasicInfo = new CfApi.FILE_BASIC_INFO { LastWriteTime = t, ChangeTime = t, FileAttributes = (uint)File.GetAttributes(full) },
                    FileSize = size,
                };
                long usn = 0;
                Suppress(full);
                var rc = CfApi.CfUpdatePlaceholder(h, ref meta, Identity, (uint)Identity.Length, IntPtr.Zero, 0,
                    6u /* mark in sync, dehydrate */, ref usn, IntPtr.Zero);
                if (rc < 0) Log("CfUpdatePlaceholder " + full + " 0x" + rc.ToString("x8"));
            }
        }

        // A downloaded file changed on the server: rebuild it in a temporary
        // file, check its hash, then swap it in.
        private static bool UpdateHydrated(HgdLibState st, string path, string full, long size, long mtime, string hash)
        {
            // Fewest bytes: fetch only the changed chunks and splice local ones in place.
            var cr = client.Get("/v1/libs/" + HgdClient.Escape(st.Id) + "/chunks?path=" + HgdClient.Escape(path), 60000);
            if (!cr.Ok) return false;
            // The pin state is read before the file is replaced.
            bool wasPinned = CfApi.Pinned(full);
            // Reuse chunks we already have: same byte-range hash means same bytes.
            var have = new Dictionary<string, TordaRio.HgdChunk>();
            try
            {
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    string localHash;
                    foreach (var c in TordaRio.HgdChunker.ChunkStream(fs, out localHash, null)) if (!have.ContainsKey(c.Hash)) have[c.Hash] = c;
                }
            }
            catch { }
            var tmp = full + ".hgd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Suppress(tmp);
            bool ok = true;
            using (var outs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            using (var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                foreach (var o in Arr(cr.Data, "chunks"))
                {
                    var m = o as Dictionary<string, object>;
                    var h = S(m, "h"); int n = (int)L(m, "n"); long off = L(m, "o");
                    var bytes = new byte[n];
                    TordaRio.HgdChunk mine;
                    // A local chunk is reused only when both the hash and the length match. Every
                    // other range is downloaded.
                    if (have.TryGetValue(h, out mine) && mine.Length == n)
                    { src.Seek(mine.Offset, SeekOrigin.Begin); int got = 0, r; while (got < n && (r = src.Read(bytes, got, n - got)) > 0) got += r; }
                    else
                    {
                        using (var ms = new MemoryStream(n))
                        { if (client.Range(st.Id, path, off, n, ms) != n) { ok = false; break; } Buffer.BlockCopy(ms.GetBuffer(), 0, bytes, 0, n); }
                    }
                    sha.TransformBlock(bytes, 0, n, null, 0);
                    outs.Write(bytes, 0, n);
                }
                // The rebuilt file must hash to the server's value, or the temporary file is
                // discarded and the original stays untouched.
                if (ok) { sha.TransformFinalBlock(new byte[0], 0, 0); ok = TordaRio.HgdChunker.Hex(sha.Hash) == hash; }
            }
            if (!ok) { try { File.Delete(tmp); } catch { } return false; }
            try
            {
                File.SetLastWriteTimeUtc(tmp, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(mtime));
                Suppress(full);
                // Both temporary names contain ".hgd-", which Ignored skips, so the swap produces
                // no uploads.
                File.Copy(tmp, full + ".hgd-swap", true);
                File.Delete(full);
                File.Move(full + ".hgd-swap", full);
                File.Delete(tmp);
                MarkInSync(full, false);
                // Re-pin the file so one the user kept downloaded stays downloaded after the swap.
                if (wasPinned) Pin(full, true);
            }
            catch (Exception e)
            {
                Log("TordaRio: could not update " + full + ": " + e.Message);
                try { File.Delete(tmp); } catch { }
                return false;
            }
            return true;
        }

        // A canary file is kept as a hidden system file.
        private static void HideCanary(string full)
        {
            try
            {
                if (!File.Exists(full)) return;
                var a = File.GetAttributes(full);
                // Attributes are written only when one of the two bits is missing, so a rescan
                // does not cause a write event each pass.
                if ((a & (FileAttributes.Hidden | FileAttributes.System)) != (FileAttributes.Hidden | FileAttributes.System))
                    File.SetAttributes(full, (a & ~FileAttributes.Normal) | FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception e) { Log("TordaRio: could not hide canary " + full + ": " + e.Message); }
        }

        // Keep a file downloaded, or hand it back.
        public static void Pin(string full, bool keep)
        {
            using (var h = CfApi.Open(full))
                if (!h.IsInvalid)
                    CfApi.CfSetPinState(h, keep ? 1 : 2 /* pinned : unpinned */, 0u, IntPtr.Zero);
        }

        // A locked folder this PC may not open: forget what lies below it
        // and empty it on disk, keeping the folder itself.
        private static void ClearLockedFolder(HgdLibState st, string lockPath, string localDir)
        {
            lock (st) ClearLockedFolderIn(st, lockPath, localDir);
        }

        private static void ClearLockedFolderIn(HgdLibState st, string lockPath, string localDir)
        {
            bool changedAny = false;
            // Records go first, so that later delete events for these entries find nothing to
            // delete on the server.
            foreach (var k in st.Files.Keys.Where(k => k.StartsWith(lockPath + "/", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                st.Files.Remove(k);
                changedAny = true;
            }
            if (!Directory.Exists(localDir)) return;
            try
            {
                foreach (var f in Directory.EnumerateFileSystemEntries(localDir))
                {
                    // Suppressed so the watcher does not turn this emptying into local changes.
                    Suppress(f);
                    if (Directory.Exists(f)) Directory.Delete(f, true);
                    else File.Delete(f);
                    changedAny = true;
                }
            }
            catch { }
            if (changedAny) SaveState(st);
        }

        // ---------------- pushing (disk -> server) ----------------

        private static bool Ignored(string full)
        {
            var n = Path.GetFileName(full).ToLowerInvariant();
            // Skips Office and LibreOffice lock files, ".tmp" files and this code's own ".hgd-"
            // temporary and swap files.
            return Ignore.Contains(n) || n.StartsWith("~$") || n.StartsWith(".~lock") || n.EndsWith(".tmp") || n.Contains(".hgd-");
        }

        private static void StartWatcher()
        {
            watcher = new FileSystemWatcher(Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            FileSystemEventHandler h = (s, e) => { if (!Ignored(e.FullPath)) changed.Add(e.FullPath); };
            watcher.Created += h; watcher.Changed += h; watcher.Deleted += h;
            // Windows file names cannot contain \x01 or \x02, so these markers never collide with
            // a real path.
            watcher.Renamed += (s, e) => changed.Add("\x01" + e.OldFullPath + "\x01" + e.FullPath);
            watcher.Error += (s, e) => changed.Add("\x02rescan");
            watcher.EnableRaisingEvents = true;
            // Queues a full reconcile at start. A watcher error queues another, since its buffer
            // may have dropped events.
            changed.Add("\x02rescan");   // initial reconcile of everything on disk
        }

        private static void UploadLoop()
        {
            int gen = generation;
            while (Live(gen))
            {
                string item;
                if (!changed.TryTake(out item, 5000)) { SettleIfQuiet(); continue; }
                var batch = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { item };
                var deadline = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < deadline)
                {
                    string more;
                    // Every new item restarts the 2-second window, so a burst is gathered into one
                    // batch. The set drops repeated events for the same path.
                    if (changed.TryTake(out more, 500)) { batch.Add(more); deadline = DateTime.UtcNow.AddSeconds(2); }
                }
                uploading = true;
                try
                {
                    // Shorter paths first, so a new folder gets its mkdir before the files inside
                    // it are uploaded.
                    foreach (var p in batch.OrderBy(x => x.Length))
                    {
                        if (!Live(gen)) { changed.Add(p); continue; }   // kept for the loop of the next start
                        try { Handle(p); }
                        catch (Exception e) { Log("TordaRio: " + p + ": " + e.Message); }
                    }
                }
                finally { uploading = false; Touched(); }
                // State is saved for every library after each batch, whether or not anything
                // changed.
                lock (libs) foreach (var s in libs.Values) SaveState(s);
            }
        }

        private static void Handle(string item)
        {
            if (item == "\x02rescan") { Rescan(); return; }
            if (item.StartsWith("\x01"))
            {
                var parts = item.Split('\x01');
                HandleRename(parts[1], parts[2]);
                return;
            }
            // Only paths that still exist are filtered here. A deletion this code made itself is
            // not: it happens under lock(st), which also drops the record, so HandleIn then finds
            // no record and sends no delete.
            if ((File.Exists(item) || Directory.Exists(item)) && Suppressed(item)) return;
            HgdLibState st; string rel;
            if (!Where(item, out st, out rel)) return;
            lock (st) HandleIn(st, rel, item);
        }

        private static void HandleIn(HgdLibState st, string rel, string item)
        {
            Log("TordaRio: local change " + rel + (File.Exists(item) ? " (file)" : Directory.Exists(item) ? " (folder)" : " (gone)"));
            // Read-only libraries only log local changes. The next pull or rescan brings them back
            // in line.
            if (st.Perm != "rw") return;   // read-only library: changes here are not uploaded
            if (Directory.Exists(item))
            {
                if (!st.Files.ContainsKey(rel))
                {
                    var r = client.PostJson("/v1/libs/" + HgdClient.Escape(st.Id) + "/mkdir", new Dictionary<string, object> { { "path", rel } });
                    // The folder's entries are queued too, so a folder copied in whole also has
                    // its contents uploaded.
                    if (r.Ok) { st.Files[rel] = new HgdLocal { Path = rel, Kind = "d" }; MarkInSync(item, true); foreach (var c in Directory.EnumerateFileSystemEntries(item)) changed.Add(c); }
                }
                return;
            }
            if (File.Exists(item))
            {
                if (Ignored(item) || CfApi.Dehydrated(item)) return;
                HgdLocal known;
                st.Files.TryGetValue(rel, out known);
                // A file that was only downloaded has the size and mtime on its record, so it is
                // not uploaded again.
                if (known != null && !LocallyChanged(item, known)) return;   // hydrated but unchanged
                Upload(st, rel, item, known);
                return;
            }
            // A path that is gone and has a record is a local deletion. A path with no record is
            // ignored.
            if (st.Files.TryGetValue(rel, out var was))
            {
                var r = client.PostJson("/v1/libs/" + HgdClient.Escape(st.Id) + "/delete", new Dictionary<string, object> { { "path", rel } });
                if (r.Ok) { st.Files.Remove(rel); foreach (var k in st.Files.Keys.Where(k => k.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)).ToList()) st.Files.Remove(k); }
                // any other reply: the next pull reconciles either way (gone
                // on the server -> we recreate it, still here -> it comes back)
                else if (r.Status == 423) Frozen(r.Error);
            }
        }

        private static void HandleRename(string from, string to)
        {
            if (Suppressed(from) || Suppressed(to)) return;
            HgdLibState fromLib, toLib; string fromRel, toRel;
            bool fromInLib = Where(from, out fromLib, out fromRel), toInLib = Where(to, out toLib, out toRel);
            // A server move is used only within one writable library, and only for an item it
            // already knows. Everything else falls back to separate remove and create events.
            if (fromInLib && toInLib && fromLib == toLib && fromLib.Perm == "rw")
            {
                lock (fromLib)
                {
                    if (fromLib.Files.ContainsKey(fromRel))
                    {
                        var r = client.PostJson("/v1/libs/" + HgdClient.Escape(fromLib.Id) + "/move", new Dictionary<string, object> { { "from", fromRel }, { "to", toRel } });
                        if (r.Ok)
                        {
                            // Re-keys the item and everything below it; e.g. renaming "a/b" to
                            // "c/b" turns "a/b/x.txt" into "c/b/x.txt".
                            foreach (var k in fromLib.Files.Keys.Where(k => k.Equals(fromRel, StringComparison.OrdinalIgnoreCase) || k.StartsWith(fromRel + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                            { var v = fromLib.Files[k]; fromLib.Files.Remove(k); v.Path = toRel + k.Substring(fromRel.Length); fromLib.Files[v.Path] = v; }
                            return;
                        }
                        if (r.Status == 423) { Frozen(r.Error); return; }
                    }
                }
            }
            if (fromInLib) changed.Add(from);   // the remove side, or a cross-library/cross-root move
            if (toInLib) changed.Add(to);     // the create side
        }

        private static void Upload(HgdLibState st, string rel, string full, HgdLocal known)
        {
            List<TordaRio.HgdChunk> chunks;
            string hash;
            long size;
            DateTime written;
            try
            {
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    size = fs.Length;
                    written = File.GetLastWriteTimeUtc(full);
                    chunks = TordaRio.HgdChunker.ChunkStream(fs, out hash, null);
                }
            }
            catch (IOException) { changed.Add(full); Thread.Sleep(1000); return; }   // file still being written
            // Unchanged content after a touch only refreshes size and mtime, so LocallyChanged
            // stops firing.
            if (known != null && known.Hash == hash) { known.Size = size; known.Mtime = written.Ticks; MarkInSync(full, false); return; }

            StatusText = "Uploading " + Path.GetFileName(full);
            var body = new Dictionary<string, object>
            {
                { "path", rel }, { "size", size }, { "mtime", (long)(written - new DateTime(1970, 1, 1)).TotalSeconds },
                { "hash", hash }, { "base", known != null ? known.Ver : 0L },
                { "chunks", chunks.Select(c => new Dictionary<string, object> { { "h", c.Hash }, { "n", c.Length } }).ToArray() }
            };
            var hr = client.PostJson("/v1/libs/" + HgdClient.Escape(st.Id) + "/upload", body);
            if (hr.Status == 409 && hr.Error == "conflict")
            {
                var conflict = ConflictName(full);
                Suppress(full);
                try { File.Move(full, conflict); } catch { return; }
                st.Files.Remove(rel);
                // The feed holds one entry per path, and this file's may lie anywhere in it: reading
                // from seq 0 again places the server's version at the original name.
                st.Seq = 0;   // re-read so the server's version surfaces
                changed.Add(conflict);
                return;
            }
            if (hr.Status == 423) { Frozen(hr.Error); return; }
            // A full drive does not re-queue the file. It only uploads again after a later change
            // or rescan.
            if (hr.Status == 507) { Notify?.Invoke("TordaRio is full: " + Path.GetFileName(full) + " was not uploaded. Free up some space or ask us for more.", true); return; }
            // Other failures re-queue the file and pause the upload loop for 10 seconds.
            if (!hr.Ok) { StatusText = "Waiting to upload (" + (hr.Error != "" ? hr.Error : "offline") + ")"; changed.Add(full); Thread.Sleep(10000); return; }
            if (!B(hr.Data, "same"))
            {
                var id = S(hr.Data, "id");
                var need = new HashSet<string>(Arr(hr.Data, "need").Select(o => Convert.ToString(o)));
                var sent = new HashSet<string>();   // a chunk that repeats within the file is sent once
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    foreach (var c in chunks)
                    {
                        // "need" lists the chunk hashes the server does not have. Each of them is
                        // sent once, even if it repeats within the file.
                        if (!need.Contains(c.Hash) || sent.Contains(c.Hash)) continue;
                        var bytes = new byte[c.Length];
                        fs.Seek(c.Offset, SeekOrigin.Begin);
                        int got = 0, n;
                        while (got < c.Length && (n = fs.Read(bytes, got, c.Length - got)) > 0) got += n;
                        if (!client.PutBytes("/v1/uploads/" + HgdClient.Escape(id) + "/" + c.Hash, bytes, 0, c.Length).Ok)
                        { changed.Add(full); return; }
                        sent.Add(c.Hash);
                    }
                }
                var done = client.PostJson("/v1/uploads/" + HgdClient.Escape(id) + "/commit", new Dictionary<string, object>());
                if (done.Status == 423) { Frozen(done.Error); return; }
                if (!done.Ok) { changed.Add(full); return; }
                var entry = done.Data["entry"] as Dictionary<string, object>;
                st.Files[rel] = new HgdLocal { Path = rel, Kind = "f", Ver = L(entry, "ver"), Hash = hash, Size = size, Mtime = written.Ticks };
            }
            else st.Files[rel] = new HgdLocal { Path = rel, Kind = "f", Ver = L(hr.Data, "ver"), Hash = hash, Size = size, Mtime = written.Ticks };
            MarkInSync(full, false);
            StatusText = "Up to date";
        }

        private static void Rescan()
        {
            List<HgdLibState> snapshot;
            lock (libs) snapshot = libs.Values.ToList();
            foreach (var st in snapshot) lock (st) RescanLib(st);
        }

        private static void RescanLib(HgdLibState st)
        {
            var dir = Path.Combine(Root, st.Folder);
            if (!Directory.Exists(dir)) return;
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var full in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
            {
                if (Ignored(full)) continue;
                var rel = full.Substring(dir.Length + 1).Replace('\\', '/');
                present.Add(rel);
                HgdLocal known;
                if (!st.Files.TryGetValue(rel, out known) || (known.Kind == "f" && LocallyChanged(full, known))) changed.Add(full);
                if (known != null && known.Canary) HideCanary(full);
            }
            var missing = st.Files.Keys.Where(k => !present.Contains(k)).ToList();
            // Both conditions must hold. With 100 records and 60 missing, the files are restored
            // by re-pulling from seq 0. With 100 records and 40 missing, 40 deletions are queued.
            // With 8 missing, they are always queued.
            if (missing.Count > 10 && missing.Count > st.Files.Count / 2)
            {
                // mass deletion is almost always a lost or rebuilt disk, not intent
                Log("TordaRio: " + missing.Count + " items missing from " + dir + "; restoring them rather than deleting from the server.");
                // Pulling from zero recreates every missing item as a placeholder. The dropped
                // records keep the next rescan from seeing them as deleted again.
                st.Seq = 0;
                foreach (var k in missing) st.Files.Remove(k);
                return;
            }
            foreach (var k in missing) changed.Add(Path.Combine(dir, k.Replace('/', '\\')));
        }

        private static void Frozen(string why)
        {
            StatusText = "Paused: possible ransomware";
            // The notice is shown once per process. Later freezes only update the status text.
            if (frozenNotified) return;
            frozenNotified = true;
            Notify?.Invoke("TordaRio has paused this PC's changes because of suspicious file activity (" + (string.IsNullOrEmpty(why) ? "possible ransomware" : why) + "). Your files are safe on the server. Contact IT support now.", true);
        }

        // ---------------- locked projects + unlock ----------------

        public static List<KeyValuePair<string, string>> LockedFolders()
        {
            var list = new List<KeyValuePair<string, string>>();
            lock (libs) foreach (var st in libs.Values)
                foreach (var l in st.Locked)
                    // value = id|path (suffix |open means unlocked on this PC)
                    list.Add(new KeyValuePair<string, string>(st.Id + "|" + l.Replace("|open", ""), st.Folder + "\\" + l.Replace("|open", "").Replace('/', '\\') + (l.EndsWith("|open") ? " (open)" : "")));
            return list;
        }

        public static string Unlock(string libAndPath, string password)
        {
            var i = libAndPath.IndexOf('|');
            if (i < 0 || AskUnlock == null) return "Choose a folder.";
            // The split is made at the first '|', so the library id must not contain '|', while
            // the path may.
            var r = AskUnlock(libAndPath.Substring(0, i), libAndPath.Substring(i + 1), password);
            // An empty string means success. Any other return value is the message to show.
            if (r != null && r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"]) { ApplySession(r, false); return ""; }
            return r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : "TordaRio could not be reached.";
        }

        // ---------------- state ----------------

        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = 268435456 };

        private static void SaveState(HgdLibState st)
        {
            lock (st) try
            {
                var path = Path.Combine(StateDir, st.Id + ".json");
                var o = new Dictionary<string, object>
                {
                    { "id", st.Id }, { "folder", st.Folder }, { "seq", st.Seq },
                    { "files", st.Files.Values.Select(f => new object[] { f.Path, f.Kind, f.Ver, f.Hash, f.Size, f.Mtime, f.Canary }).ToArray() },
                };
                // Written beside the file and then swapped in, so a crash leaves either the old or
                // the new state, never half of one. A failure is ignored; the next save tries
                // again.
                File.WriteAllText(path + ".new", Js.Serialize(o));
                if (File.Exists(path)) File.Replace(path + ".new", path, null); else File.Move(path + ".new", path);
            }
            catch { }
        }

        private static HgdLibState LoadState(string id)
        {
            try
            {
                var path = Path.Combine(StateDir, id + ".json");
                if (!File.Exists(path)) return null;
                var d = Js.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                // The saved folder name is kept. ApplySession only picks a new folder when this
                // one is empty, so renaming a library keeps its folder on disk.
                var st = new HgdLibState { Id = id, Folder = S(d, "folder"), Seq = L(d, "seq") };
                foreach (var o in Arr(d, "files"))
                {
                    var f = o as object[];
                    if (f == null) { var al = o as ArrayList; f = al != null ? al.ToArray() : null; }
                    if (f == null || f.Length < 7) continue;
                    var x = new HgdLocal { Path = Convert.ToString(f[0]), Kind = Convert.ToString(f[1]), Ver = Convert.ToInt64(f[2]), Hash = Convert.ToString(f[3]), Size = Convert.ToInt64(f[4]), Mtime = Convert.ToInt64(f[5]), Canary = Convert.ToBoolean(f[6]) };
                    st.Files[x.Path] = x;
                }
                return st;
            }
            catch { return null; }
        }
    }
}
