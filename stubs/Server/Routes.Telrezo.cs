// Telrezo's calls (001 Telrezo.cs, EvElev.cs): no key, the set-up code ("token") in the body. Data file key:
//   "telrezo": {"tokens": [set-up codes accepted], "mode", "enforce", "pending", "poll_seconds",
//               "strip_admin": {"enabled", "keep": []}, "decision": "approved|denied|pending" for every
//               elevation, "error": a refusal for every check-in}
// State: "telrezo:next" = the last elevation id handed out.
using System;
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        partial void RoutesTelrezo()
        {
            Func<Req, Reply> refuse = r =>
            {
                Dictionary<string, object> t = DObj("telrezo");
                if (t.ContainsKey("error")) return new Reply(403, Obj("ok", false, "error", Convert.ToString(t["error"])));
                object[] tokens = t.ContainsKey("tokens") ? t["tokens"] as object[] ?? new object[0] : new object[0];
                return r.Str("token") != "" && Array.IndexOf(tokens, r.Str("token")) >= 0 ? null : new Reply(403, Obj("ok", false, "error", "Unknown set-up code"));
            };

            Route("POST", "/telrezo/agent/checkin", r =>
            {
                Reply no = refuse(r); if (no != null) return no;
                Dictionary<string, object> d = new Dictionary<string, object>(DObj("telrezo"));
                d.Remove("tokens"); d.Remove("decision");
                d["ok"] = true;
                return d;
            });

            Route("POST", "/telrezo/agent/event", r =>
            {
                Reply no = refuse(r); if (no != null) return no;
                int id; lock (Sync) { object v; id = (State.TryGetValue("telrezo:next", out v) ? (int)v : 0) + 1; State["telrezo:next"] = id; }
                return Obj("ok", true, "elevation_id", id);
            });

            Route("POST", "/telrezo/agent/decision", r =>
            {
                Reply no = refuse(r); if (no != null) return no;
                Dictionary<string, object> t = DObj("telrezo");
                return Obj("ok", true, "elevation_id", r.Body.ContainsKey("elevation_id") ? r.Body["elevation_id"] : 0,
                    "decision", t.ContainsKey("decision") ? Convert.ToString(t["decision"]) : "pending");
            });

            Route("POST", "/telrezo/agent/result", r => refuse(r) ?? (object)Obj("ok", true));
        }
    }
}
