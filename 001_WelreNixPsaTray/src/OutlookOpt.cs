using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// One-click Outlook tuning: make a slow, bloated Outlook fast again.
    ///  - cached-mail window   how far back to keep synced mail offline (months; 0 = all)
    ///  - shared folders       don't auto-download every shared mailbox
    ///  - hardware acceleration off (a very common fix for sluggish/jumpy Outlook)
    /// Read from the registry; an item is "OK" when it already matches the recommendation.
    /// </summary>
    internal static class OutlookOpt
    {
        /// <summary>Cached Mode window: keep N months of mail offline.</summary>
        private const int CACHED_WINDOW_MONTHS = 3;

        /// <summary>
        /// Cached after the first lookup, including the empty result when neither version is
        /// present, so the registry is probed once per process.
        /// </summary>
        private static string ver;

        private static string Ver()
        {
            if (ver != null) return ver;
            ver = "";
            // Newest first, so a profile with both keys resolves to 16.0.
            foreach (string v in new string[] { "16.0", "15.0" })
            {
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + v + "\\Outlook")) { if (k != null) { ver = v; break; } } } catch { }
            }
            return ver;
        }

        public static bool Installed()
        {
            return Ver() != "";
        }

        /// <summary>
        /// Full-path forms for Registry.GetValue/SetValue; the Sub forms below are relative to
        /// CurrentUser, for OpenSubKey.
        /// </summary>
        private static string CachedModeKey() { return "HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\" + Ver() + "\\Outlook\\Cached Mode"; }
        private static string GraphicsKey() { return "HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\" + Ver() + "\\Common\\Graphics"; }
        private static string CachedModeSub() { return "Software\\Microsoft\\Office\\" + Ver() + "\\Outlook\\Cached Mode"; }
        private static string GraphicsSub() { return "Software\\Microsoft\\Office\\" + Ver() + "\\Common\\Graphics"; }

        /// <summary>The current state of each tunable setting.</summary>
        public static List<Item> Check()
        {
            List<Item> items = new List<Item>();
            // Cards appear in this order.
            items.Add(CachedWindow());
            items.Add(SharedFolders());
            items.Add(HardwareAccel());
            items.Add(DataFile());
            items.Add(Addins());
            return items;
        }

        private static long RegLong(string key, string name, long dflt)
        {
            // Registry.GetValue returns null both for a missing key and for a missing value, so
            // either gives dflt. An unconvertible value also gives dflt.
            try { object v = Microsoft.Win32.Registry.GetValue(key, name, null); return v == null ? dflt : Convert.ToInt64(v); }
            catch { return dflt; }
        }

        private static Item CachedWindow()
        {
            // -1 marks "not set", kept apart from a stored 0 (all mail).
            long v = RegLong(CachedModeKey(), "SyncWindowSetting", -1);
            // Outlook stores 0 = all mail, or a month count. Recommend a modest window.
            bool ok = v >= 1 && v <= 12;
            string current = v < 0 ? "not set (all mail)" : v == 0 ? "all mail" : v + " month" + (v == 1 ? "" : "s");
            return new Item { Key = "cached", Title = "Cached mail window", Current = current, Recommended = CACHED_WINDOW_MONTHS + " months", Optimal = ok,
                Detail = "Keeping all mail cached makes the offline data file huge and slow to sync. 1–3 months is plenty day-to-day; older mail stays on the server and opens on demand." };
        }

        private static Item SharedFolders()
        {
            // Unset (-1) is reported as "on (default)".
            long v = RegLong(CachedModeKey(), "DownloadSharedFolders", -1);   // 0 = off (recommended)
            bool ok = v == 0;
            return new Item { Key = "shared", Title = "Download shared mailboxes", Current = v == 0 ? "off" : "on (default)", Recommended = "off", Optimal = ok,
                Detail = "By default Outlook downloads every shared mailbox you're in to the local cache, which can balloon it. Off keeps shared mailboxes online — still fully usable." };
        }

        private static Item HardwareAccel()
        {
            long v = RegLong(GraphicsKey(), "DisableHardwareAcceleration", -1); // 1 = off (recommended)
            bool ok = v == 1;
            return new Item { Key = "hwaccel", Title = "Hardware graphics acceleration", Current = v == 1 ? "off" : "on (default)", Recommended = "off", Optimal = ok,
                Detail = "On some graphics drivers this makes Outlook stutter, scroll slowly or flicker. Turning it off is a common, safe fix." };
        }

        /// <summary>Size of the largest local Outlook data file.</summary>
        private static Item DataFile()
        {
            long size = LargestOst();
            // 1073741824 bytes = 1 GB. Example: 27,917,287,424 bytes shows "26.0 GB" and is not
            // optimal.
            double gb = size / 1073741824.0;
            // -1 (no file) counts as optimal; gb is then negative, so the healthy Detail text is
            // used.
            bool ok = size < 0 || gb < 25;   // a healthy cache; very large slows everything
            string current = size < 0 ? "none found" : gb.ToString("0.0") + " GB";
            return new Item { Key = "ost", Title = "Outlook data file (.ost) size", Current = current, Recommended = "under 25 GB", Optimal = ok,
                Detail = gb >= 25 ? "This cached data file is very large, which slows Outlook. Reduce the cached-mail window above, then use “Rebuild data file” below to shrink it." : "The cached data file is a healthy size." };
        }

        /// <summary>Number of Outlook add-ins that load at startup.</summary>
        private static Item Addins()
        {
            int n = CountEnabledAddins();
            // More than six startup add-ins marks this item as not optimal.
            bool ok = n <= 6;
            return new Item { Key = "addins", Title = "Outlook add-ins", Current = n + " enabled", Recommended = "only what you use", Optimal = ok,
                Detail = "Each add-in (Teams, Zoom, CRM plug-ins, antivirus hooks) adds to start-up and send time, and a slow one can stall Outlook. Review them in Outlook: File ▸ Options ▸ Add-ins, and disable any you don't use." };
        }

        private static int CountEnabledAddins()
        {
            int n = 0;
            // Both hives are counted, so an add-in registered under each is counted twice.
            RegistryKey[] roots = new RegistryKey[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine };
            foreach (RegistryKey root in roots)
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey("Software\\Microsoft\\Office\\" + Ver() + "\\Outlook\\Addins"))
                    {
                        if (k == null) continue;
                        foreach (string name in k.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey addin = k.OpenSubKey(name))
                                {
                                    object loadBehavior = addin == null ? null : addin.GetValue("LoadBehavior");
                                    // Unreadable or non-numeric LoadBehavior values are skipped by
                                    // the inner catch.
                                    if (loadBehavior != null && Convert.ToInt32(loadBehavior) >= 3) n++;   // 3 = loads at startup
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            return n;
        }

        /// <summary>Largest Outlook data file (.ost) under %LocalAppData%\Microsoft\Outlook (bytes), or -1.</summary>
        private static long LargestOst()
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");
                if (!System.IO.Directory.Exists(dir)) return -1;
                // Stays -1 when the folder has no .ost files; unreadable files are skipped.
                long best = -1;
                foreach (string f in System.IO.Directory.GetFiles(dir, "*.ost"))
                {
                    try { long s = new System.IO.FileInfo(f).Length; if (s > best) best = s; } catch { }
                }
                return best;
            }
            catch { return -1; }
        }

        /// <summary>Apply the recommended settings; or remove them to restore defaults.</summary>
        public static void Apply(bool restore)
        {
            try
            {
                if (restore)
                {
                    // DeleteValue ignores a missing value, so restoring twice is harmless.
                    DeleteValue(CachedModeSub(), "SyncWindowSetting");
                    DeleteValue(CachedModeSub(), "DownloadSharedFolders");
                    DeleteValue(GraphicsSub(), "DisableHardwareAcceleration");
                }
                else
                {
                    // Registry.SetValue creates the key when it is missing. The values written are
                    // the ones Check treats as optimal.
                    Registry.SetValue(CachedModeKey(), "SyncWindowSetting", CACHED_WINDOW_MONTHS, RegistryValueKind.DWord);
                    Registry.SetValue(CachedModeKey(), "DownloadSharedFolders", 0, RegistryValueKind.DWord);
                    Registry.SetValue(GraphicsKey(), "DisableHardwareAcceleration", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        private static void DeleteValue(string subkey, string name)
        {
            // Opened writable; a missing key is skipped.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(subkey, true)) { if (k != null) k.DeleteValue(name, false); } } catch { }
        }

        /// <summary>True when an Outlook process is running.</summary>
        public static bool OutlookRunning()
        {
            // Process names are matched without the .exe extension.
            try { return System.Diagnostics.Process.GetProcessesByName("OUTLOOK").Length > 0; } catch { return false; }
        }

        /// <summary>Close Outlook (gracefully if possible), force-close if it balks, then reopen with the new config.</summary>
        public static void RestartOutlook()
        {
            try
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("OUTLOOK"))
                {
                    // CloseMainWindow only asks Outlook to close; any process still running after
                    // the wait is killed below.
                    try { p.CloseMainWindow(); } catch { }
                }
                System.Threading.Thread.Sleep(2000);
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("OUTLOOK"))
                {
                    try { if (!p.HasExited) p.Kill(); } catch { }
                }
                // The pause lets the old process finish exiting before a new one starts.
                System.Threading.Thread.Sleep(1200);
                // UseShellExecute lets the shell locate outlook.exe through its registered path.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("outlook.exe") { UseShellExecute = true }); } catch { }
            }
            catch { }
        }

        /// <summary>Rebuild Outlook's offline data file. Closes Outlook, sets
        /// the cached OST aside (nothing on the server is touched) and reopens so Outlook re-syncs a fresh copy.</summary>
        public static string RebuildOst()
        {
            try
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("OUTLOOK"))
                {
                    try { p.CloseMainWindow(); } catch { }
                }
                System.Threading.Thread.Sleep(2500);
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("OUTLOOK"))
                {
                    try { if (!p.HasExited) p.Kill(); } catch { }
                }
                System.Threading.Thread.Sleep(1500);
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");
                int moved = 0;
                if (System.IO.Directory.Exists(dir))
                {
                    // Renamed files no longer end in .ost, so this scan and LargestOst skip them
                    // next time.
                    foreach (string f in System.IO.Directory.GetFiles(dir, "*.ost"))
                    {
                        // A file that is still locked fails to move and is left in place; moved
                        // counts only successful renames.
                        try { System.IO.File.Move(f, f + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss")); moved++; } catch { }
                    }
                }
                // Outlook is started again whether or not any file moved.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("outlook.exe") { UseShellExecute = true }); } catch { }
                // "no-ost" also covers the case where every .ost failed to move.
                return moved > 0 ? "" : "no-ost";
            }
            catch (Exception ex) { return ex.Message; }
        }

        internal sealed class Item
        {
            /// <summary>
            /// Fields default to empty strings, so card labels never receive null.
            /// </summary>
            public string Key = "", Title = "", Current = "", Recommended = "", Detail = "";
            public bool Optimal;
        }
    }
}
