// The OBLENIA service (002): enrolment, its check-in and the calls its parts make, answered from
// the data file's "service" object:
//   enrol {"<code>": "<key>"}            codes the enrolment accepts, once each, and the key each gives
//   checkin {...}                        the check-in reply (drive_volume, rdp_protect, smartapp_version, restart_deadline, every)
//   smartapp_policy {...}, smartapp_requests [...]
//   ryzenadj {url, sha256}               where the power tool is fetched from
// What the reports carry is kept in State under "service:<name>".
using System;
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        Dictionary<string, object> ServiceData(string k)
        {
            object v; return DObj("service").TryGetValue(k, out v) && v is Dictionary<string, object> ? new Dictionary<string, object>((Dictionary<string, object>)v) : new Dictionary<string, object>();
        }

        partial void RoutesService()
        {
            Reply denied = new Reply(401, Obj("ok", false, "error", "unknown key"));
            Func<string, Func<Req, object>> keep = name => r =>
            {
                if (!KeyOk(r)) return denied;
                lock (Sync) State["service:" + name] = r.Body;
                return Obj("ok", true);
            };

            Route("POST", "/oblenia/agent/service/enrol", r =>
            {
                string code = r.Str("code"), key = Convert.ToString(ServiceData("enrol").ContainsKey(code) ? ServiceData("enrol")[code] : "");
                lock (Sync)
                {
                    if (key == "" || State.ContainsKey("service:used:" + code)) return new Reply(403, Obj("ok", false, "error", "This enrolment code is not valid."));
                    State["service:used:" + code] = r.Str("name");
                    State["key:" + key] = true;
                }
                return Obj("ok", true, "key", key);
            });

            Route("POST", "/oblenia/agent/service/checkin", r =>
            {
                if (!KeyOk(r)) return denied;
                Dictionary<string, object> d = ServiceData("checkin"); d["ok"] = true; return d;
            });

            Route("POST", "/oblenia/agent/smartapp-policy", r =>
            {
                if (!KeyOk(r)) return denied;
                Dictionary<string, object> d = ServiceData("smartapp_policy"); d["ok"] = true; return d;
            });

            Route("POST", "/oblenia/agent/smartapp-requests", r =>
            {
                if (!KeyOk(r)) return denied;
                object v; DObj("service").TryGetValue("smartapp_requests", out v);
                return Obj("ok", true, "requests", v ?? new object[0]);
            });

            Route("POST", "/oblenia/agent/service/ryzenadj", r =>
            {
                if (!KeyOk(r)) return denied;
                Dictionary<string, object> d = ServiceData("ryzenadj");
                if (!d.ContainsKey("url")) return new Reply(404, Obj("ok", false, "error", "no tool here"));
                d["ok"] = true; return d;
            });

            Route("POST", "/oblenia/agent/service/recovery-key", r =>
            {
                if (!KeyOk(r)) return denied;
                if (r.Str("key") == "" || r.Str("key_id") == "") return new Reply(400, Obj("ok", false, "error", "key and key_id are needed"));
                lock (Sync) State["service:recovery-key"] = r.Body;
                return Obj("ok", true);
            });

            Route("POST", "/oblenia/agent/smartapp-events", keep("smartapp-events"));
            Route("POST", "/oblenia/agent/rdp-protect-state", keep("rdp-protect-state"));
            Route("POST", "/oblenia/agent/service/drive-volume", keep("drive-volume"));
        }
    }
}
