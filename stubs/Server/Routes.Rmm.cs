// The tray's RMM channel (001 Rmm.cs): the check-in answers the data file's "rmm" object, with what
// the actions below have stored laid over it. Passwords live outside "rmm" (rmm_lanzt_password,
// rmm_webfilter_password) so the check-in never hands them out; "rmm_elevation" {state, error, seconds}
// answers elevation requests.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed partial class StubServer
    {
        static int RmmNow() { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        object RmmState(string k) { lock (Sync) { object v; return State.TryGetValue("rmm:" + k, out v) ? v : null; } }
        void RmmStore(string k, object v) { lock (Sync) { if (v == null) State.Remove("rmm:" + k); else State["rmm:" + k] = v; } }

        static Dictionary<string, object> RmmSub(Dictionary<string, object> d, string k)
        {
            object v; if (d.TryGetValue(k, out v) && v is Dictionary<string, object>) return (Dictionary<string, object>)v;
            Dictionary<string, object> n = new Dictionary<string, object>(); d[k] = n; return n;
        }

        static int RmmNum(object v) { try { return v == null ? 0 : Convert.ToInt32(v); } catch { return 0; } }

        partial void RoutesRmm()
        {
            Reply denied = new Reply(401, Obj("ok", false, "error", "unknown key"));

            Route("POST", "/oblenia/agent/checkin", r =>
            {
                if (!KeyOk(r)) return denied;
                // A copy of the data file's object, so the overlays never touch the data itself.
                Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(ToJson(DObj("rmm"))) as Dictionary<string, object>;
                int now = RmmNow();
                if (RmmState("zt_paused") != null) RmmSub(d, "zt")["paused"] = true;
                int lz = RmmNum(RmmState("lanzt_until"));
                if (lz > now) { RmmSub(d, "lanzt")["paused"] = true; RmmSub(d, "lanzt")["paused_until"] = lz; }
                int wf = RmmNum(RmmState("wf_until"));
                if (wf > now) RmmSub(d, "webfilter")["pause_until"] = wf;
                int ea = RmmNum(RmmState("elev_active_until")), ep = RmmNum(RmmState("elev_pending_until"));
                if (ea > now) RmmSub(d, "elev")["remaining"] = ea - now;
                else if (ep > now) RmmSub(d, "elev")["pending"] = ep - now;
                // Acknowledged broadcasts, and alerts whose key the tray acknowledged, are not sent again.
                if (d.ContainsKey("messages"))
                {
                    List<object> keep = new List<object>();
                    List<string> acks = Acks();
                    foreach (object m in RmmArr(d["messages"]))
                    {
                        Dictionary<string, object> md = m as Dictionary<string, object>;
                        if (md == null || ((!md.ContainsKey("id") || RmmState("acked:" + md["id"]) == null)
                            && (!md.ContainsKey("key") || !acks.Contains(Convert.ToString(md["key"]))))) keep.Add(m);
                    }
                    d["messages"] = keep.ToArray();
                }
                // A remote request the user answered is live when allowed, and gone when refused or ended.
                if (d.ContainsKey("remote"))
                {
                    Dictionary<string, object> rm = RmmSub(d, "remote");
                    string sid = rm.ContainsKey("sid") ? Convert.ToString(rm["sid"]) : "";
                    object allowed = RmmState("remote:" + sid);
                    if (RmmState("remote_ended:" + sid) != null || false.Equals(allowed)) d.Remove("remote");
                    else if (true.Equals(allowed)) rm["state"] = "live";
                }
                d["ok"] = true;
                return d;
            });

            Route("POST", "/oblenia/agent/zt-pause", r =>
            {
                if (!KeyOk(r)) return denied;
                Dictionary<string, object> zt = DObj("rmm").ContainsKey("zt") ? DObj("rmm")["zt"] as Dictionary<string, object> : null;
                if (zt == null || !true.Equals(zt.ContainsKey("may_pause") ? zt["may_pause"] : null)) return Obj("ok", false, "error", "not_allowed");
                RmmStore("zt_paused", true);
                return Obj("ok", true);
            });

            Route("POST", "/oblenia/agent/lanzt-pause", r =>
            {
                if (!KeyOk(r)) return denied;
                string pw = DStr("rmm_lanzt_password");
                if (pw != "" && r.Str("password") != pw) return Obj("ok", false, "error", "wrong_password");
                int secs = RmmNum(r.Body.ContainsKey("seconds") ? r.Body["seconds"] : null);
                if (secs <= 0) return Obj("ok", false, "error", "bad_duration");
                int until = RmmNow() + secs;
                RmmStore("lanzt_until", until);
                return Obj("ok", true, "until", until);
            });

            Route("POST", "/oblenia/agent/lanzt-resume", r =>
            {
                if (!KeyOk(r)) return denied;
                RmmStore("lanzt_until", null);
                return Obj("ok", true);
            });

            Route("POST", "/oblenia/agent/webfilter-unlock", r =>
            {
                if (!KeyOk(r)) return denied;
                if (r.Str("password") != DStr("rmm_webfilter_password")) return Obj("ok", false, "error", "wrong_password");
                string token = Guid.NewGuid().ToString("N");
                RmmStore("wf_token:" + token, true);
                return Obj("ok", true, "token", token);
            });

            Route("POST", "/oblenia/agent/webfilter-pause", r =>
            {
                if (!KeyOk(r)) return denied;
                if (RmmState("wf_token:" + r.Str("token")) == null) return new Reply(403, Obj("ok", false, "error", "bad_token"));
                int secs = RmmNum(r.Body.ContainsKey("seconds") ? r.Body["seconds"] : null);
                int until = RmmNow() + Math.Max(0, secs);
                RmmStore("wf_until", secs > 0 ? (object)until : null);
                return Obj("ok", true, "until", until);
            });

            Route("POST", "/oblenia/agent/elevation", r =>
            {
                if (!KeyOk(r)) return denied;
                Dictionary<string, object> e = DObj("rmm_elevation");
                string err = e.ContainsKey("error") ? Convert.ToString(e["error"]) : "";
                if (err != "") return Obj("ok", false, "error", err);
                string state = e.ContainsKey("state") ? Convert.ToString(e["state"]) : "pending";
                int secs = RmmNum(e.ContainsKey("seconds") ? e["seconds"] : null);
                bool go = state == "approved" || state == "granted" || state == "active";
                RmmStore(go ? "elev_active_until" : "elev_pending_until", RmmNow() + (secs > 0 ? secs : 900));
                return Obj("ok", true, "state", state, "id", Guid.NewGuid().ToString("N").Substring(0, 12));
            });

            Route("POST", "/oblenia/agent/remote-decide", r =>
            {
                if (!KeyOk(r)) return denied;
                if (r.Str("sid") == "" || !(r.Body.ContainsKey("allowed") && r.Body["allowed"] is bool)) return Obj("ok", false, "error", "bad_request");
                RmmStore("remote:" + r.Str("sid"), r.Body["allowed"]);
                return Obj("ok", true);
            });

            Route("POST", "/oblenia/agent/remote-end", r =>
            {
                if (!KeyOk(r)) return denied;
                RmmStore("remote_ended:" + r.Str("sid"), true);
                return Obj("ok", true);
            });

            Route("POST", "/oblenia/agent/message-ack", r =>
            {
                if (!KeyOk(r)) return denied;
                if (r.Str("id") == "") return Obj("ok", false, "error", "no id");
                RmmStore("acked:" + r.Str("id"), true);
                return Obj("ok", true);
            });
        }

        static object[] RmmArr(object v)
        {
            object[] a = v as object[]; if (a != null) return a;
            System.Collections.ArrayList l = v as System.Collections.ArrayList;
            return l != null ? l.ToArray() : new object[0];
        }
    }
}
