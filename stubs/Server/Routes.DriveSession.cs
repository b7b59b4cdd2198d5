// The tray's TordaRio drive session and folder unlock (001 TrayApp.Drive.cs, TordaRioSync.AskSession/AskUnlock),
// with the signed-in key. The session's url is this stand-in, whose drive engine is Routes.Drive.cs; the token
// it hands out is stored as State "key:<token>" so the engine accepts it. Data file keys:
//   "drive_session": {"token", "expires", "quota", "used", "frozen", "libs": [{id, name, perm, locked[]}]}
//                    (absent: the drive is not on for this PC)
//   "drive_passwords": {"<lib>:<path>": "<password>"}  the locked folders' passwords
// State: "drive:unlocked" = the "lib:path" grants (lower-case path) unlocked so far.
using System;
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        object DriveSession()
        {
            Dictionary<string, object> d = DObj("drive_session");
            if (d.Count == 0) return Obj("ok", false, "error", "TordaRio is not on for this PC");
            Dictionary<string, object> s = new Dictionary<string, object>(d);
            string token = s.ContainsKey("token") ? Convert.ToString(s["token"]) : "drive-token";
            lock (Sync)
            {
                State["key:" + token] = "";
                object u; s["unlocked"] = State.TryGetValue("drive:unlocked", out u) ? ((List<string>)u).ToArray() : new string[0];
            }
            s["ok"] = true; s["url"] = Url; s["token"] = token;
            return s;
        }

        partial void RoutesDriveSession()
        {
            Route("POST", "/oblenia/agent/drive/session", r => KeyOk(r) ? DriveSession() : new Reply(401, Obj("ok", false, "error", "unknown key")));

            Route("POST", "/oblenia/agent/drive/unlock", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unknown key"));
                Dictionary<string, object> pw = DObj("drive_passwords");
                string grant = r.Str("lib") + ":" + r.Str("path");
                if (!pw.ContainsKey(grant) || Convert.ToString(pw[grant]) != r.Str("password")) return Obj("ok", false, "error", "Wrong password");
                lock (Sync)
                {
                    object u; if (!State.TryGetValue("drive:unlocked", out u)) State["drive:unlocked"] = u = new List<string>();
                    ((List<string>)u).Add(r.Str("lib") + ":" + r.Str("path").ToLowerInvariant());
                }
                return DriveSession();
            });
        }
    }
}
