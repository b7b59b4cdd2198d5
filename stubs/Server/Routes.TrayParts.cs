// Stand-in for the tray's lock, monitoring notice, screen time and self-fix log (001 TrayLock.cs, Consent.cs,
// ScreenTime.cs, TrayApp.Parts.cs). Data file keys read here:
//   "traylock":   {"locked", "message", "password"}       the lock policy; verify compares with "password"
//   "consent":    {"required", "version", "title", "text"}  required until this version is acknowledged
//   "screentime": {"state", "message", "limited", "apps": [], "sites": [], "decision": "approved"|"denied"}
//                 "decision" answers a pending request for more time at the next beat
// State: "traylock:events", "traylock:restarts", "consent:acks", "selffix" = lists of what was sent;
//        "screentime:request" = {id, minutes, reason, status}; "screentime:seconds" = the seconds reported.
using System;
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        partial void RoutesTrayParts()
        {
            // Appends a body to a list kept in State under k.
            void Keep(string k, object v)
            {
                lock (Sync)
                {
                    if (!State.ContainsKey(k)) State[k] = new List<object>();
                    ((List<object>)State[k]).Add(v);
                }
            }

            Route("POST", "/oblenia/agent/tray-lock", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                Dictionary<string, object> d = DObj("traylock");
                return Obj("ok", true, "locked", d.ContainsKey("locked") && true.Equals(d["locked"]), "message", d.ContainsKey("message") ? Convert.ToString(d["message"]) : "");
            });
            Route("POST", "/oblenia/agent/tray-lock/verify", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                Dictionary<string, object> d = DObj("traylock");
                string pw = d.ContainsKey("password") ? Convert.ToString(d["password"]) : "";
                return Obj("ok", true, "valid", pw != "" && r.Str("password") == pw);
            });
            Route("POST", "/oblenia/agent/tray-lock/event", r => { if (!KeyOk(r)) return SignedOutReply(); Keep("traylock:events", r.Body); return Obj("ok", true); });
            Route("POST", "/oblenia/agent/tray-restarts", r => { if (!KeyOk(r)) return SignedOutReply(); Keep("traylock:restarts", r.Body); return Obj("ok", true); });
            Route("POST", "/oblenia/agent/self-fix", r => { if (!KeyOk(r)) return SignedOutReply(); Keep("selffix", r.Body); return Obj("ok", true); });

            Route("POST", "/oblenia/agent/consent", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                Dictionary<string, object> d = DObj("consent");
                string version = d.ContainsKey("version") ? Convert.ToString(d["version"]) : "";
                bool acked;
                lock (Sync) acked = State.ContainsKey("consent:acks") && ((List<object>)State["consent:acks"]).Contains(version);
                return Obj("ok", true, "required", d.ContainsKey("required") && true.Equals(d["required"]) && !acked, "version", version,
                    "title", d.ContainsKey("title") ? d["title"] : "", "text", d.ContainsKey("text") ? d["text"] : "");
            });
            Route("POST", "/oblenia/agent/consent/ack", r => { if (!KeyOk(r)) return SignedOutReply(); Keep("consent:acks", r.Str("version")); return Obj("ok", true); });

            Route("POST", "/oblenia/agent/screen-time", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                Dictionary<string, object> d = OkCopy(DObj("screentime"));
                string decision = d.ContainsKey("decision") ? Convert.ToString(d["decision"]) : "";
                d.Remove("decision");
                lock (Sync)
                {
                    State["screentime:seconds"] = Convert.ToInt32(State.ContainsKey("screentime:seconds") ? State["screentime:seconds"] : 0) + (int)Convert.ToDouble(r.Body.ContainsKey("seconds") ? r.Body["seconds"] : 0);
                    Dictionary<string, object> req = State.ContainsKey("screentime:request") ? (Dictionary<string, object>)State["screentime:request"] : null;
                    if (req != null && (string)req["status"] == "pending" && (decision == "approved" || decision == "denied")) req["status"] = decision;
                    if (req != null) d["request"] = new Dictionary<string, object>(req);
                }
                return d;
            });
            Route("POST", "/oblenia/agent/screen-time/more", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                int minutes = (int)Convert.ToDouble(r.Body.ContainsKey("minutes") ? r.Body["minutes"] : 0);
                if (minutes <= 0) return new Reply(400, Obj("ok", false, "error", "No minutes asked for."));
                string id = Guid.NewGuid().ToString("N").Substring(0, 12);
                lock (Sync) State["screentime:request"] = Obj("id", id, "minutes", minutes, "reason", r.Str("reason"), "status", "pending");
                return Obj("ok", true, "id", id);
            });
        }
    }
}
