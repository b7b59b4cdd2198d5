// Stand-in for the HG PSA calls of the tray (001): its sign-in, its status poll and the small calls beside
// it (shared/SERVER.md, "Tray (001)" table, team chat aside). Data file keys read here:
//   "user":      {"name": "Jo Tech"}            the account a sign-in approves (name handed back by /collect)
//   "signin":    {"expires": 600, "every": 2, "refused": "why"}   start's timings; "refused" refuses every code
//   "status":    {...}                          the /hgpsa/tray/status reply as SERVER.md lists it (every, user,
//                links, notices, tickets, chats, calls, team, reminders, app, quiet, lunchAlert...); ok:true is
//                added (unless the data sets "ok"), notices whose key was acknowledged (/ack) are left out and their keys added to "acked"
//   "articles":  [{"id", "title", "summary"}]    knowledge base for /hgpsa/team-chat/articles (q filters)
//   "vpn":       {"assigned", "name", "type", "id", "config", "always_on"}   /oblenia/agent/vpn
//   "privacy":   {"enabled", "watch": [], "ignore_publishers": []}        /oblenia/agent/privacy-policy
//   "serviceCode": "32 hex"                     /oblenia/agent/service/code (a fresh one when absent)
//   "appFile":   "/path/to/new.exe"             the bytes /hgpsa/app/telrezo serves (404 when absent)
//   "keys":      ["key", ...]                   keys accepted besides those handed out at sign-in
//   "fail":      {"/path": 503}                 (StubServer core) answer that path with the status
// State: "signin:<poll>" = {code, approved, at}, "key:<key>" = user name, "acks" = acknowledged notice keys,
// and "<path>" = the last body of each report call (webfilter-state, vpn-state, report-phish...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    public sealed partial class StubServer
    {
        /// <summary>The answer to a key the stand-in does not know.</summary>
        static Reply SignedOutReply() { return new Reply(401, Obj("ok", false, "signedOut", true, "error", "This PC was signed out of HG PSA.")); }

        /// <summary>A copy of a data-file object with ok:true unless the data sets its own "ok", so a handler never changes the data it read.</summary>
        static Dictionary<string, object> OkCopy(Dictionary<string, object> d)
        {
            Dictionary<string, object> c = new Dictionary<string, object>(d);
            if (!c.ContainsKey("ok")) c["ok"] = true;
            return c;
        }

        partial void RoutesSignIn()
        {
            Route("POST", "/lansavel/tray/start", r =>
            {
                string code = new Random().Next(100000, 999999).ToString("000-000");
                string poll = Guid.NewGuid().ToString("N");
                lock (Sync) State["signin:" + poll] = Obj("code", code, "approved", false, "at", DateTime.UtcNow);
                Dictionary<string, object> s = DObj("signin");
                return Obj("ok", true, "code", code, "poll", poll, "approve", Url + "/lansavel/tray/approve?code=" + Uri.EscapeDataString(code),
                    "expires", s.ContainsKey("expires") ? s["expires"] : 600, "every", s.ContainsKey("every") ? s["every"] : 2);
            });
            // What the browser opens: approves the code for the account in the data file.
            Route("GET", "/lansavel/tray/approve", r =>
            {
                string code; r.Query.TryGetValue("code", out code);
                bool found = false;
                lock (Sync)
                    foreach (KeyValuePair<string, object> kv in State)
                    {
                        Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                        if (kv.Key.StartsWith("signin:") && p != null && (string)p["code"] == code) { p["approved"] = true; found = true; }
                    }
                return new Reply(found ? 200 : 404, System.Text.Encoding.UTF8.GetBytes(found ? "This PC is connected. You can close this page." : "That code is not known."))
                    { ContentType = "text/plain; charset=utf-8" };
            });
            Route("POST", "/lansavel/tray/collect", r =>
            {
                object v;
                Dictionary<string, object> p;
                lock (Sync) p = State.TryGetValue("signin:" + r.Str("poll"), out v) ? (Dictionary<string, object>)v : null;
                Dictionary<string, object> s = DObj("signin");
                int expires = s.ContainsKey("expires") ? Convert.ToInt32(s["expires"]) : 600;
                if (p == null || (DateTime.UtcNow - (DateTime)p["at"]).TotalSeconds > expires) return Obj("ok", true, "status", "expired");
                if (s.ContainsKey("refused")) return Obj("ok", true, "status", "refused", "error", Convert.ToString(s["refused"]));
                if (!(bool)p["approved"]) return Obj("ok", true, "status", "pending");
                // The poll token is spent once the key is handed out.
                string key = "k-" + Guid.NewGuid().ToString("N");
                string name = Convert.ToString(DObj("user").ContainsKey("name") ? DObj("user")["name"] : "");
                lock (Sync) { State.Remove("signin:" + r.Str("poll")); State["key:" + key] = name; }
                return Obj("ok", true, "status", "ok", "key", key, "name", name);
            });
        }

        /// <summary>The notice and alert keys acknowledged through /hgpsa/tray/ack.</summary>
        List<string> Acks() { lock (Sync) return State.ContainsKey("acks") ? new List<string>((List<string>)State["acks"]) : new List<string>(); }

        partial void RoutesTray()
        {
            Route("POST", "/hgpsa/tray/status", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                Dictionary<string, object> st = OkCopy(DObj("status"));
                List<string> acks = Acks();
                object[] notices = st.ContainsKey("notices") ? ToArr(st["notices"]) : new object[0];
                st["notices"] = notices.Where(n => { Dictionary<string, object> d = n as Dictionary<string, object>; return d == null || !d.ContainsKey("key") || !acks.Contains(Convert.ToString(d["key"])); }).ToArray();
                st["acked"] = (st.ContainsKey("acked") ? ToArr(st["acked"]) : new object[0]).Concat(acks).Distinct().ToArray();
                return st;
            });
            Route("POST", "/hgpsa/tray/ack", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                lock (Sync)
                {
                    if (!State.ContainsKey("acks")) State["acks"] = new List<string>();
                    if (r.Str("key") != "") ((List<string>)State["acks"]).Add(r.Str("key"));
                }
                return Obj("ok", true);
            });
            Route("POST", "/hgpsa/tray/signout", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                lock (Sync) State.Remove("key:" + r.Key);
                return Obj("ok", true);
            });
            Route("POST", "/hgpsa/team-chat/articles", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                string q = r.Str("q").Trim();
                return Obj("ok", true, "articles", DArr("articles").Where(a =>
                {
                    Dictionary<string, object> d = a as Dictionary<string, object>;
                    return d != null && (q == "" || (Convert.ToString(d.ContainsKey("title") ? d["title"] : "") + " " + Convert.ToString(d.ContainsKey("summary") ? d["summary"] : ""))
                        .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }).ToArray());
            });
            // Calls that only report: their last body is kept under their path.
            foreach (string path in new[] { "/oblenia/agent/report-phish", "/oblenia/agent/webfilter-state", "/oblenia/agent/vpn-state",
                                             "/oblenia/agent/privacy-events", "/oblenia/agent/syslog", "/oblenia/agent/netflow", "/oblenia/agent/snmptrap" })
            {
                string p = path;
                Route("POST", p, r =>
                {
                    if (!KeyOk(r)) return SignedOutReply();
                    lock (Sync) State[p] = r.Body;
                    return Obj("ok", true);
                });
            }
            Route("POST", "/oblenia/agent/vpn", r => KeyOk(r) ? OkCopy(D("vpn") is Dictionary<string, object> ? DObj("vpn") : Obj("assigned", false)) : (object)SignedOutReply());
            Route("GET", "/oblenia/agent/privacy-policy", r => KeyOk(r) ? OkCopy(D("privacy") is Dictionary<string, object> ? DObj("privacy") : Obj("enabled", false)) : (object)SignedOutReply());
            Route("POST", "/oblenia/agent/service/code", r =>
                KeyOk(r) ? Obj("ok", true, "code", DStr("serviceCode") != "" ? DStr("serviceCode") : Guid.NewGuid().ToString("N")) : (object)SignedOutReply());
            // The update download is fetched without a key.
            Route("GET", "/hgpsa/app/telrezo", r =>
                DStr("appFile") != "" && File.Exists(DStr("appFile")) ? new Reply(200, File.ReadAllBytes(DStr("appFile"))) : new Reply(404, Obj("ok", false, "error", "No app file.")));
        }

        static object[] ToArr(object v)
        {
            object[] a = v as object[];
            if (a != null) return a;
            System.Collections.ArrayList l = v as System.Collections.ArrayList;
            return l != null ? l.ToArray() : new object[0];
        }
    }
}
