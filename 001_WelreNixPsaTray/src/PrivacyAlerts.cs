using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Polls a server policy, then reports new camera, microphone or location use, new startup
    /// entries, new browser extensions and hosts-file edits. All state is static and is changed
    /// only while Gate is held.
    /// </summary>
    internal static class PrivacyAlerts
    {
        readonly static object Gate = new object();
        static DateTime policyAt = DateTime.MinValue;
        static DateTime scanAt = DateTime.MinValue;
        static HashSet<string> watch = new HashSet<string>();
        static HashSet<string> ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool enabled;
        static string BaselinePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "OBLENIA", "privacy-baseline.json"); } }

        public static void Poll(string server, string key)
        {
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(key)) return;
            // A call that overlaps a running one returns at once instead of waiting, so a slow
            // fetch or scan never piles up callers.
            if (!Monitor.TryEnter(Gate)) return;
            try
            {
                DateTime now = DateTime.UtcNow;
                // The first call always fetches because policyAt starts at MinValue. The time is
                // stored even when the fetch fails, so the old policy stays in force for another
                // 55 minutes.
                if ((now - policyAt).TotalMinutes >= 55) { FetchPolicy(server, key); policyAt = now; }
                if (!enabled || watch.Count == 0) return;
                // Scans run at most once every 50 seconds. scanAt is set before scanning, so a
                // scan that throws is not retried on the next call.
                if ((now - scanAt).TotalSeconds < 50) return;
                scanAt = now;

                var events = new List<Dictionary<string, object>>();
                // Each scan is guarded separately, so a failure in one still lets the other's
                // events be sent.
                try { ScanSensors(events); } catch { }
                try { ScanBaselined(events); } catch { }
                Send(server, key, events);
            }
            catch { }
            finally { Monitor.Exit(Gate); }
        }

        private static void FetchPolicy(string server, string key)
        {
            try
            {
                var r = Api.Get(server, "/oblenia/agent/privacy-policy", key, 15000);
                if (!r.Ok) return;
                // The new policy is applied only when the whole reply is Ok: status 200, a JSON
                // object and a true "ok".
                enabled = Json.Bool(r.Data, "enabled");
                var newWatch = new HashSet<string>();
                var watchList = Json.Arr(r.Data, "watch");
                // Names are lower-cased because the watch set compares case-sensitively with
                // "camera", "startup", "hosts" and the like. A missing "watch" array leaves an
                // empty set, which stops all scanning.
                if (watchList != null) foreach (var x in watchList) { var s = Convert.ToString(x); if (!string.IsNullOrEmpty(s)) newWatch.Add(s.ToLowerInvariant()); }
                // Each set is built in full, then swapped in.
                watch = newWatch;
                var newIgnore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var ignoreList = Json.Arr(r.Data, "ignore_publishers");
                if (ignoreList != null) foreach (var x in ignoreList) { var s = Convert.ToString(x); if (!string.IsNullOrEmpty(s)) newIgnore.Add(s.Trim()); }
                ignore = newIgnore;
            }
            catch { }
        }

        private static void Send(string server, string key, List<Dictionary<string, object>> events)
        {
            if (events.Count == 0) return;
            var keep = new List<Dictionary<string, object>>();
            foreach (var e in events)
            {
                string pub = e.ContainsKey("publisher") ? Convert.ToString(e["publisher"]) : "";
                // Publisher names match the ignore list without regard to case. An event with no
                // publisher is never filtered.
                if (pub != "" && ignore.Contains(pub)) continue;
                keep.Add(e);
                // At most 200 events go out per scan. The rest are not sent later, because
                // sensorSeen and the saved baseline already count them as seen.
                if (keep.Count >= 200) break;
            }
            if (keep.Count == 0) return;
            try { Api.Post(server, "/oblenia/agent/privacy-events", new Dictionary<string, object> { { "events", keep } }, key); } catch { }
        }

        // ----- camera / mic / location -----
        readonly static HashSet<string> sensorSeen = new HashSet<string>(); // sensor subkeys currently held open

        private static void ScanSensors(List<Dictionary<string, object>> events)
        {
            // Each pair is the ConsentStore subkey name and the kind that is reported and checked
            // against the watch list. The "webcam" store is reported as "camera".
            string[][] kinds = { new[] { "webcam", "camera" }, new[] { "microphone", "microphone" }, new[] { "location", "location" } };
            var inUse = new HashSet<string>();
            foreach (var k in kinds)
            {
                string kind = k[1];
                if (!watch.Contains(kind)) continue;
                // Both hives use the same "kind|app" key, so an app listed under both is reported
                // once.
                foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    try
                    {
                        using (var store = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\" + k[0]))
                        {
                            if (store == null) continue;
                            ScanConsentContainer(store, kind, false, inUse, events);
                            using (var nonPackagedKey = store.OpenSubKey("NonPackaged"))
                            {
                                if (nonPackagedKey != null) ScanConsentContainer(nonPackagedKey, kind, true, inUse, events);
                            }
                        }
                    }
                    catch { }
                }
            }
            // Only sensors still held open count; ending clears them for next time.
            lock (sensorSeen) { sensorSeen.RemoveWhere(s => !inUse.Contains(s)); }
        }

        private static void ScanConsentContainer(RegistryKey container, string kind, bool nonPackaged, HashSet<string> inUse, List<Dictionary<string, object>> events)
        {
            foreach (var sub in container.GetSubKeyNames())
            {
                try
                {
                    using (var app = container.OpenSubKey(sub))
                    {
                        if (app == null) continue;
                        long start = ToLong(app.GetValue("LastUsedTimeStart"));
                        long stop = ToLong(app.GetValue("LastUsedTimeStop"));
                        // Open means a start time is recorded with no stop time. A value that is
                        // missing or not numeric reads as 0 and counts as closed.
                        if (start == 0 || stop != 0) continue; // not currently open
                        string key = kind + "|" + sub;
                        inUse.Add(key);
                        bool firstSeen;
                        lock (sensorSeen) { firstSeen = sensorSeen.Add(key); }
                        // Only the first scan that finds an app holding a sensor reports it. Once
                        // the sensor is released, the pruning in ScanSensors lets the next open
                        // report again.
                        if (!firstSeen) continue;
                        string path = "", name = sub, pub = "", sha = "";
                        if (nonPackaged)
                        {
                            // NonPackaged subkeys name the program path with '#' in place of '\',
                            // so "C:#Tools#app.exe" becomes "C:\Tools\app.exe". Packaged apps
                            // carry only their subkey name.
                            path = sub.Replace('#', '\\');
                            name = SafeFileName(path);
                            pub = SignerOf(path);
                            sha = HashFile(path);
                        }
                        events.Add(Event(kind, name, path, pub, sha, ""));
                    }
                }
                catch { }
            }
        }

        // ----- startup items and browser extensions -----
        private static void ScanBaselined(List<Dictionary<string, object>> events)
        {
            var baseline = LoadBaseline();
            // A missing, unreadable or corrupt baseline file all count as a first run, which
            // records the current state without raising alerts.
            bool firstEver = baseline == null;
            if (baseline == null) baseline = new Dictionary<string, object>();

            var startup = CollectStartup();
            DiffSet("startup", baseline, "startup", startup, firstEver, events, true);

            var exts = CollectExtensions();
            DiffSet("extension", baseline, "extensions", exts, firstEver, events, false);

            // hosts file
            if (watch.Contains("hosts"))
            {
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts");
                string hash = HashFile(hostsPath);
                string prev = baseline.ContainsKey("hostsHash") ? Convert.ToString(baseline["hostsHash"]) : "";
                // No alert fires on the first run, when no hash was stored yet, or when the file
                // can't be hashed. An empty hash is still saved, so the next readable hash becomes
                // the new reference without an alert.
                if (!firstEver && prev != "" && hash != "" && hash != prev)
                    events.Add(Event("hosts", "hosts", hostsPath, "", "", "The hosts file was edited"));
                baseline["hostsHash"] = hash;
            }

            // Startup and extension sets are saved even for kinds that are not watched. Turning a
            // kind on later reports only items added after that.
            SaveBaseline(baseline, startup, exts);
        }

        private static void DiffSet(string kind, Dictionary<string, object> baseline, string field, HashSet<string> current, bool firstEver, List<Dictionary<string, object>> events, bool startupLike)
        {
            var prev = ToSet(baseline, field);
            if (!watch.Contains(kind)) return;
            // Only additions are reported. A removed item is silent, and a changed command line
            // under the same value name shows up as a new item.
            if (firstEver) return; // arm silently: everything present at first install is the known set
            foreach (var item in current)
            {
                if (prev.Contains(item)) continue;
                string nameOnly = item, detail = item;
                int tab = item.IndexOf('\t');
                // Items are "name<TAB>detail". Without a tab, the whole item serves as both.
                if (tab >= 0) { nameOnly = item.Substring(0, tab); detail = item.Substring(tab + 1); }
                if (startupLike)
                {
                    string exe = ExeFromCommand(detail);
                    string name = exe != "" ? SafeFileName(exe) : nameOnly;
                    events.Add(Event(kind, name, exe, exe != "" ? SignerOf(exe) : "", exe != "" ? HashFile(exe) : "", detail));
                }
                else
                {
                    // For extensions, the detail already holds the "Added: ..." text built in
                    // CollectExtensions.
                    events.Add(Event(kind, "browser", "", "", "", detail));
                }
            }
        }

        private static HashSet<string> CollectStartup()
        {
            var found = new HashSet<string>();
            string[][] runKeys = {
                new[] { "HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Run" },
                new[] { "HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce" },
                new[] { "HKLM", "Software\\Microsoft\\Windows\\CurrentVersion\\Run" },
                new[] { "HKLM", "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce" },
                new[] { "HKLM", "Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run" }
            };
            foreach (var rk in runKeys)
            {
                try
                {
                    using (var key = (rk[0] == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(rk[1]))
                    {
                        if (key == null) continue;
                        foreach (var vn in key.GetValueNames())
                        {
                            // The unnamed default value is skipped.
                            if (vn == "") continue;
                            string v = Convert.ToString(key.GetValue(vn));
                            // Values are cut to 650 characters before going into the set, so the
                            // saved baseline compares equal on the next scan.
                            found.Add(vn + "\t" + Trim(v, 650));
                        }
                    }
                }
                catch { }
            }
            var folders = new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup };
            foreach (var sf in folders)
            {
                try
                {
                    string dir = Environment.GetFolderPath(sf);
                    if (dir == "" || !Directory.Exists(dir)) continue;
                    foreach (var f in Directory.GetFiles(dir))
                    {
                        string n = Path.GetFileName(f);
                        if (string.Equals(n, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                        // For startup-folder files, the detail is the file path itself, which
                        // ExeFromCommand then reads as a command.
                        found.Add(n + "\t" + Trim(f, 650));
                    }
                }
                catch { }
            }
            return found;
        }

        private static HashSet<string> CollectExtensions()
        {
            var found = new HashSet<string>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[][] roots = { new[] { "Chrome", Path.Combine(local, "Google\\Chrome\\User Data") },
                                 new[] { "Edge", Path.Combine(local, "Microsoft\\Edge\\User Data") } };
            foreach (var root in roots)
            {
                try
                {
                    if (!Directory.Exists(root[1])) continue;
                    // Every folder under User Data is tried as a profile. Folders without an
                    // Extensions subfolder are skipped.
                    foreach (var profile in Directory.GetDirectories(root[1]))
                    {
                        string extDir = Path.Combine(profile, "Extensions");
                        if (!Directory.Exists(extDir)) continue;
                        foreach (var idDir in Directory.GetDirectories(extDir))
                        {
                            string id = Path.GetFileName(idDir);
                            // Short folder names are skipped because extension ids are 32
                            // characters. The same id in several profiles yields one set entry.
                            if (id.Length < 20) continue;
                            string name = ExtensionName(idDir);
                            found.Add(id + "\tAdded: \"" + name + "\" (" + root[0] + " id " + id.Substring(0, Math.Min(8, id.Length)) + ")");
                        }
                    }
                }
                catch { }
            }
            return found;
        }

        private static string ExtensionName(string idDir)
        {
            // Reads the manifest's name field; a localized placeholder ("__MSG_x__") falls back to "extension".
            try
            {
                foreach (var ver in Directory.GetDirectories(idDir))
                {
                    string manifest = Path.Combine(ver, "manifest.json");
                    if (!File.Exists(manifest)) continue;
                    // Takes the first "name" string in the manifest, at most 120 characters with
                    // no quote inside.
                    var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(manifest), "\"name\"\\s*:\\s*\"([^\"]{0,120})\"");
                    if (m.Success)
                    {
                        string n = m.Groups[1].Value;
                        return n.StartsWith("__MSG_") ? "extension" : n;
                    }
                }
            }
            catch { }
            return "extension";
        }

        // ----- helpers -----
        private static Dictionary<string, object> Event(string kind, string name, string path, string publisher, string sha, string detail)
        {
            // "at" is Unix time in seconds. Text fields are capped, and sha256 is either 64 hex
            // characters or empty.
            return new Dictionary<string, object>
            {
                { "kind", kind },
                { "at", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds },
                { "name", Trim(name, 190) },
                { "path", Trim(path, 690) },
                { "publisher", Trim(publisher, 190) },
                { "sha256", sha },
                { "detail", Trim(detail, 690) },
                { "user", Trim(SafeUser(), 110) }
            };
        }

        private static Dictionary<string, object> LoadBaseline()
        {
            try
            {
                if (!File.Exists(BaselinePath)) return null;
                string j = File.ReadAllText(BaselinePath);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(j);
            }
            catch { return null; }
        }

        private static void SaveBaseline(Dictionary<string, object> baseline, HashSet<string> startup, HashSet<string> exts)
        {
            try
            {
                // Other keys read from the file, such as hostsHash, stay in the dictionary and are
                // written back.
                baseline["startup"] = new List<string>(startup);
                baseline["extensions"] = new List<string>(exts);
                string dir = Path.GetDirectoryName(BaselinePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(BaselinePath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(baseline));
            }
            catch { }
        }

        private static HashSet<string> ToSet(Dictionary<string, object> d, string k)
        {
            var s = new HashSet<string>();
            try
            {
                object v;
                if (d != null && d.TryGetValue(k, out v) && v != null)
                {
                    var arr = v as object[];
                    if (arr == null)
                    {
                        // JavaScriptSerializer returns arrays as ArrayList when deserializing into
                        // Dictionary<string, object>, and as object[] through DeserializeObject.
                        // Both forms are accepted.
                        var al = v as ArrayList; if (al != null) arr = al.ToArray();
                    }
                    if (arr != null) foreach (var x in arr) { var t = Convert.ToString(x); if (t != "") s.Add(t); }
                }
            }
            catch { }
            return s;
        }

        private static long ToLong(object v)
        {
            if (v == null) return 0;
            try { return Convert.ToInt64(v); } catch { return 0; }
        }

        private static string ExeFromCommand(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return "";
            try
            {
                string c = cmd.Trim();
                // "\"C:\\Program Files\\App\\app.exe\" /tray" yields C:\Program Files\App\app.exe.
                // Empty quotes fall through to the checks below.
                if (c.StartsWith("\""))
                {
                    int end = c.IndexOf('"', 1);
                    if (end > 1) return c.Substring(1, end - 1);
                }
                // Unquoted text that names an existing file (a startup-folder item, whose path holds
                // "Start Menu") is taken whole.
                if (File.Exists(c)) return c;
                int i = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // Unquoted, the text is cut after the first ".exe", so "C:\Tools\x.exe /s" yields
                // C:\Tools\x.exe. Otherwise it is cut at the first space.
                if (i >= 0) return c.Substring(0, i + 4).Trim();
                int sp = c.IndexOf(' ');
                return sp > 0 ? c.Substring(0, sp) : c;
            }
            catch { return ""; }
        }

        private static string SignerOf(string path)
        {
            try { return TrayTrust.SignerName(path); } catch { return ""; }
        }

        private static string HashFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                var fi = new FileInfo(path);
                // Files over 300 MB return an empty hash rather than being read.
                if (fi.Length > 300L * 1024 * 1024) return ""; // skip huge files
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    var hash = sha.ComputeHash(fs);
                    var sb = new System.Text.StringBuilder();
                    foreach (var b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        private static string SafeFileName(string path)
        {
            try { return Path.GetFileName(path) ?? ""; } catch { return ""; }
        }

        private static string SafeUser()
        {
            try { return Environment.UserName ?? ""; } catch { return ""; }
        }

        private static string Trim(string s, int max)
        {
            if (s == null) return "";
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
