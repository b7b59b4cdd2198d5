using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// The admin's password that stops the user signing out of or quitting the tray. The policy
    /// comes with each poll and is kept on disk, so the lock holds from start-up, before the first
    /// poll, and while the server cannot be reached.
    /// </summary>
    internal static class TrayLock
    {
        private static readonly object gate = new object();
        private static bool locked;
        private static string message = "";
        // The newest restart (Unix seconds) already reported from tray-restart.flag.
        private static long restartsSeen;

        private static string CacheFile { get { return Path.Combine(Settings.Folder, "traylock.json"); } }

        public static bool Locked { get { lock (gate) return locked; } }
        public static string Message { get { lock (gate) return message; } }

        public static void LoadCache()
        {
            lock (gate)
            {
                locked = false; message = ""; restartsSeen = 0;
                try
                {
                    if (!File.Exists(CacheFile)) return;
                    Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(CacheFile)) as Dictionary<string, object>;
                    locked = Json.Bool(d, "locked");
                    message = Json.Str(d, "message");
                    restartsSeen = (long)Json.Num(d, "restarts_seen");
                }
                catch { }
            }
        }

        // Called with gate held.
        private static void SaveCache()
        {
            try
            {
                Directory.CreateDirectory(Settings.Folder);
                File.WriteAllText(CacheFile, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "locked", locked }, { "message", message }, { "restarts_seen", restartsSeen }
                }));
            }
            catch { }
        }

        public static void Poll(string server, string key)
        {
            ApiResult r = Api.Post(server, "/oblenia/agent/tray-lock", null, key);
            // A failed poll keeps the last policy: going offline must not lift the lock.
            if (!r.Ok) return;
            bool nowLocked = Json.Bool(r.Data, "locked");
            string nowMessage = Json.Str(r.Data, "message");
            lock (gate)
            {
                if (nowLocked == locked && nowMessage == message) return;
                locked = nowLocked; message = nowMessage;
                SaveCache();
            }
        }

        /// <summary>The server compares the password; no answer means no.</summary>
        public static bool Verify(string server, string key, string password)
        {
            ApiResult r = Api.Post(server, "/oblenia/agent/tray-lock/verify",
                new Dictionary<string, object> { { "password", password ?? "" } }, key, 10000);
            return r.Ok && Json.Bool(r.Data, "valid");
        }

        public static void Report(string server, string key, string evt, string detail)
        {
            try
            {
                Api.Post(server, "/oblenia/agent/tray-lock/event", new Dictionary<string, object>
                {
                    { "event", evt }, { "detail", detail }, { "user", Environment.UserName }
                }, key);
            }
            catch { }
        }

        /// <summary>Tells the OBLENIA service this quit was allowed, so its TrayWatch does not start
        /// the tray again.</summary>
        public static void MarkApprovedQuit()
        {
            // Without the service nobody watches the tray, and the pipe would only wait out its
            // connect timeout.
            if (!ServiceSetup.Installed()) return;
            NetFix.Pipe(new Dictionary<string, object> { { "action", "tray-approved" } }, 3000);
        }

        /// <summary>Reports the restarts TrayWatch has written to tray-restart.flag (one Unix time a
        /// line) that were not reported yet.</summary>
        public static void ReportRestarts(string server, string key)
        {
            string path = Path.Combine(ServiceSetup.DataDir, "tray-restart.flag");
            if (!File.Exists(path)) return;
            long seen; lock (gate) seen = restartsSeen;
            List<object> fresh = new List<object>();
            long newest = seen;
            foreach (string line in File.ReadAllLines(path))
            {
                long t;
                if (!long.TryParse(line.Trim(), out t) || t <= seen) continue;
                fresh.Add(t);
                newest = Math.Max(newest, t);
            }
            if (fresh.Count == 0) return;
            if (!Api.Post(server, "/oblenia/agent/tray-restarts", new Dictionary<string, object> { { "restarts", fresh } }, key).Ok) return;
            lock (gate) { restartsSeen = newest; SaveCache(); }
        }
    }
}
