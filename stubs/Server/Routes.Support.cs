// The support helper (001 SupportDesktop.cs, --support-sys-helper): the session's desktop side for a signed-in
// user. Data file key:
//   "support": {"id": the live session, "control", "files": [requests for RemoteFiles], "input": [batches]}
//              (no "id", or another one: the session has ended)
// Each request and input batch is handed out once. State: "support:given:<id>" = how many were handed out,
// "support:replies" = the replies and actions the helper sent back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public sealed partial class StubServer
    {
        partial void RoutesSupport()
        {
            Route("POST", "/oblenia/agent/support/desktop", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unknown key"));
                Dictionary<string, object> s = DObj("support");
                string sid = r.Str("session");
                lock (Sync)
                {
                    object v; if (!State.TryGetValue("support:replies", out v)) State["support:replies"] = v = new List<object>();
                    foreach (string k in new[] { "files", "actions" })
                        if (r.Body.ContainsKey(k) && r.Body[k] is object[]) ((List<object>)v).AddRange((object[])r.Body[k]);
                }
                if (sid == "" || !s.ContainsKey("id") || Convert.ToString(s["id"]) != sid) return Obj("ok", true, "live", null);
                object[] files = s.ContainsKey("files") ? s["files"] as object[] ?? new object[0] : new object[0];
                object[] input = s.ContainsKey("input") ? s["input"] as object[] ?? new object[0] : new object[0];
                int given;
                lock (Sync) { object g; given = State.TryGetValue("support:given:" + sid, out g) ? (int)g : 0; State["support:given:" + sid] = files.Length + input.Length; }
                return Obj("ok", true, "live", Obj("id", sid, "control", s.ContainsKey("control") && true.Equals(s["control"]),
                    "files", files.Skip(Math.Min(given, files.Length)).ToArray(), "input", input.Skip(Math.Max(0, given - files.Length)).ToArray()));
            });
        }
    }
}
