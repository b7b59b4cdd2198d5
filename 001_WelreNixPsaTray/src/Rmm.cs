using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// The tray's own channel to the RMM side of HG PSA: a background check-in whose reply fills
    /// the state below and raises the tray's callbacks, and blocking calls for the user's requests.
    /// Server and key are read through the getters on every call, so a sign-in reaches it at once.
    /// </summary>
    internal static class Rmm
    {
        public sealed class ElevResult
        {
            public bool Ok;
            public string State = "";
            public string Error = "";
        }

        static Func<string> keyOf = delegate { return ""; }, serverOf = delegate { return ""; };
        static Action<string> onSgn, onInfo;
        static Action<string, string, string, bool, string, bool, string> onMessage;
        static Action<string, string, string> onAsk;
        static Action<string, string, bool> onConnected;
        static Action onEnded;
        // Each loop has its own event, so a wake meant for a new loop is never taken by an old one.
        static AutoResetEvent wake = new AutoResetEvent(false);
        static readonly object gate = new object();
        static volatile int generation;
        static readonly HashSet<string> seenMessages = new HashSet<string>();
        static readonly HashSet<string> askedSessions = new HashSet<string>();
        static string liveSession = "";
        static string lastOffer = "";
        // What was last handed on to each part, so a part is touched only when its settings change.
        static string probesSig, driveSig, firewallSig, menuSig;

        public static bool SgnMissing { get; private set; }
        public static string Compliance { get; private set; } = "";
        public static List<string> ComplianceItems { get; private set; } = new List<string>();
        public static bool ZtActive { get; private set; }
        public static bool ZtPaused { get; private set; }
        public static bool ZtMayPause { get; private set; }
        public static bool LanztOn { get; private set; }
        public static bool LanztPaused { get; private set; }
        public static bool LanztCanPause { get; private set; }
        public static bool LanztNeedsPassword { get; private set; }
        /// <summary>Set by the last LanztPause when the server refused its password.</summary>
        public static bool LanztWrongPassword { get; private set; }
        public static int LanztPausedUntil { get; private set; }
        public static int LanztLocalPausedUntil { get; private set; }
        public static string LanztMode { get; private set; } = "";
        public static string LanztPauseMode { get; private set; } = "";
        static KeyValuePair<int, string>[] lanztDurations;
        public static bool TrustedMay { get; private set; }
        public static bool TrustedAuto { get; private set; }
        public static bool ElevMayRequest { get; private set; }
        // Kept as deadlines: the countdown re-reads these every second between check-ins.
        static int elevActiveUntil, elevPendingUntil;
        public static int ElevRemaining { get { return Math.Max(0, elevActiveUntil - Now()); } }
        public static int ElevPending { get { return Math.Max(0, elevPendingUntil - Now()); } }
        public static int WfPauseUntil { get; private set; }
        public static int WfLocalPauseUntil { get; private set; }
        public static bool WfEnabled { get; private set; }
        public static bool WfMayPause { get; private set; }
        /// <summary>An admin-rights offer balloon is showing; clicking it starts a request.</summary>
        public static bool OfferPending { get; set; }

        public static KeyValuePair<int, string>[] LanztDurationList() { return lanztDurations; }

        static int Now() { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // ----- life -----

        public static void Start(Func<string> key, Func<string> server, Action<string> sgnWarning, Action<string> info,
            Action<string, string, string, bool, string, bool, string> message)
        {
            int gen; AutoResetEvent old, mine;
            lock (gate)
            {
                keyOf = key; serverOf = server; onSgn = sgnWarning; onInfo = info; onMessage = message;
                // WireRemote follows; until it does, no remote request is taken.
                onAsk = null; onConnected = null; onEnded = null;
                // A new tray starts afresh: its messages and requests have not been shown yet,
                seenMessages.Clear(); askedSessions.Clear(); liveSession = ""; lastOffer = "";
                LanztLocalPausedUntil = 0; WfLocalPauseUntil = 0; OfferPending = false; LanztWrongPassword = false;
                Fill(null);
                // and hands its settings on again at its first check-in.
                probesSig = driveSig = firewallSig = menuSig = null;
                gen = ++generation;
                old = wake;
                mine = wake = new AutoResetEvent(false);
            }
            // An older loop (a tray started again in this process) wakes and ends.
            old.Set();
            new Thread(delegate () { Loop(gen, mine); }) { IsBackground = true, Name = "HG RMM check-in" }.Start();
        }

        public static void WireRemote(Action<string, string, string> ask, Action<string, string, bool> connected, Action ended)
        {
            lock (gate) { onAsk = ask; onConnected = connected; onEnded = ended; }
        }

        public static void Stop()
        {
            lock (gate) generation++;
            wake.Set();
        }

        /// <summary>Asks for fresh figures now instead of at the next interval.</summary>
        public static void CheckinSoon() { wake.Set(); }

        static void Loop(int gen, AutoResetEvent mine)
        {
            while (gen == generation)
            {
                int every = 60;
                try { every = Checkin(gen); } catch { }
                mine.WaitOne(Math.Max(15, every) * 1000);
            }
        }

        // ----- the check-in -----

        static int Checkin(int gen)
        {
            string key = keyOf(), server = serverOf();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(server)) return 60;
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["version"] = Brand.Version;
            body["device"] = Environment.MachineName;
            body["user"] = Environment.UserName;
            ApiResult r = Api.Post(server, "/oblenia/agent/checkin", body, key);
            // A failed check-in keeps the last known state; a stopped channel applies nothing.
            if (!r.Ok || gen != generation) return 60;
            Dictionary<string, object> d = r.Data;
            bool sgnWas = SgnMissing;
            Fill(d);

            if (SgnMissing && !sgnWas) Raise(delegate { onSgn("HG Secure Connect is missing on this PC. Click here to log a ticket about it."); });
            // An offer is shown once per text; clicking its balloon starts an admin-rights request.
            string offer = Json.Str(Json.Obj(d, "elev"), "offer");
            if (offer != "" && offer != lastOffer && ElevMayRequest) { OfferPending = true; Raise(delegate { onInfo(offer); }); }
            lastOffer = offer;

            Messages(Json.Arr(d, "messages"));
            Remote(Json.Obj(d, "remote"));
            HandOn(d, server, key);
            return Json.Int(d, "every") > 0 ? Json.Int(d, "every") : 60;
        }

        /// <summary>The state from a check-in reply; null gives the state of a device with nothing set.</summary>
        static void Fill(Dictionary<string, object> d)
        {
            SgnMissing = Json.Bool(d, "sgn_missing");
            Dictionary<string, object> c = Json.Obj(d, "compliance");
            Compliance = Json.Str(c, "state");
            ComplianceItems = Strings(Json.Arr(c, "items"));

            Dictionary<string, object> zt = Json.Obj(d, "zt");
            ZtActive = Json.Bool(zt, "active"); ZtPaused = Json.Bool(zt, "paused"); ZtMayPause = Json.Bool(zt, "may_pause");

            Dictionary<string, object> lz = Json.Obj(d, "lanzt");
            LanztOn = Json.Bool(lz, "on"); LanztPaused = Json.Bool(lz, "paused"); LanztPausedUntil = Json.Int(lz, "paused_until");
            LanztCanPause = Json.Bool(lz, "can_pause"); LanztNeedsPassword = Json.Bool(lz, "needs_password");
            LanztMode = Json.Str(lz, "mode"); LanztPauseMode = Json.Str(lz, "pause_mode");
            List<KeyValuePair<int, string>> durs = new List<KeyValuePair<int, string>>();
            object[] da = Json.Arr(lz, "durations");
            if (da != null) foreach (object o in da)
            {
                Dictionary<string, object> x = o as Dictionary<string, object>;
                if (x != null && Json.Int(x, "seconds") > 0) durs.Add(new KeyValuePair<int, string>(Json.Int(x, "seconds"), Json.Str(x, "label")));
            }
            lanztDurations = durs.Count > 0 ? durs.ToArray() : null;

            Dictionary<string, object> tr = Json.Obj(d, "trusted");
            TrustedMay = Json.Bool(tr, "may"); TrustedAuto = Json.Bool(tr, "auto");

            Dictionary<string, object> el = Json.Obj(d, "elev");
            ElevMayRequest = Json.Bool(el, "may_request");
            elevActiveUntil = Json.Int(el, "remaining") > 0 ? Now() + Json.Int(el, "remaining") : 0;
            elevPendingUntil = Json.Int(el, "pending") > 0 ? Now() + Json.Int(el, "pending") : 0;

            Dictionary<string, object> wf = Json.Obj(d, "webfilter");
            WfEnabled = Json.Bool(wf, "enabled"); WfMayPause = Json.Bool(wf, "may_pause"); WfPauseUntil = Json.Int(wf, "pause_until");
        }

        static List<string> Strings(object[] a)
        {
            List<string> l = new List<string>();
            if (a != null) foreach (object o in a) if (o != null && Convert.ToString(o) != "") l.Add(Convert.ToString(o));
            return l;
        }

        static void Raise(Action a) { try { a(); } catch { } }

        // Broadcasts and alerts: each is raised once for the life of the channel.
        static void Messages(object[] list)
        {
            if (list == null) return;
            foreach (object o in list)
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                string id = Json.Str(m, "id");
                if (!seenMessages.Add(id != "" ? "id:" + id : "text:" + Json.Str(m, "title") + "\n" + Json.Str(m, "body"))) continue;
                Raise(delegate
                {
                    onMessage(id, Json.Str(m, "title"), Json.Str(m, "body"), Json.Bool(m, "critical"), Json.Str(m, "severity"),
                        Json.Bool(m, "ack"), Json.Str(m, "key"));
                });
            }
        }

        // A remote-support session: "ask" wants the user's consent once, "live" is connected.
        static void Remote(Dictionary<string, object> rm)
        {
            string sid = Json.Str(rm, "sid"), state = Json.Str(rm, "state"), tech = Json.Str(rm, "tech");
            if (sid != "" && state == "ask" && onAsk != null && askedSessions.Add(sid))
                Raise(delegate { onAsk(sid, tech, Json.Str(rm, "mode")); });
            if (sid != "" && state == "live" && sid != liveSession && onConnected != null)
            {
                liveSession = sid;
                Raise(delegate { onConnected(sid, tech, Json.Bool(rm, "notify")); });
            }
            else if (liveSession != "" && (sid != liveSession || state != "live"))
            {
                liveSession = "";
                Raise(delegate { onEnded(); });
            }
        }

        // The per-device settings that ride on the check-in are handed on when they change.
        static void HandOn(Dictionary<string, object> d, string server, string key)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Every check-in: Brand sees itself whether anything changed, and no "brand" means the defaults.
            try { Brand.ApplyConfig(Json.Obj(d, "brand")); } catch { }

            Dictionary<string, object> p = Json.Obj(d, "probes");
            string sig = p == null ? null : js.Serialize(p) + server + key;
            if (sig != null && sig != probesSig)
            {
                probesSig = sig;
                try
                {
                    ProbeCollectors.Configure(Json.Bool(p, "syslog"), Json.Int(p, "syslog_port"), Json.Bool(p, "netflow"), Json.Int(p, "netflow_port"),
                        Json.Bool(p, "snmptrap"), Json.Int(p, "snmptrap_port"), server, key);
                }
                catch { }
            }

            Dictionary<string, object> dr = Json.Obj(d, "drive");
            sig = dr == null ? null : js.Serialize(dr);
            if (sig != null && sig != driveSig)
            {
                driveSig = sig;
                try { TordaRioSync.Apply(Json.Bool(dr, "on"), Json.Str(dr, "letter"), Json.Str(dr, "cache")); } catch { }
            }

            Dictionary<string, object> fw = Json.Obj(d, "firewall");
            sig = fw == null ? null : js.Serialize(fw);
            if (sig != null && sig != firewallSig)
            {
                firewallSig = sig;
                try { WinVpn.ApplyCloudFirewall(server, key, Json.Bool(fw, "connect"), Json.Str(fw, "tunnel")); } catch { }
            }

            // DropCode limits itself to one fetch every ten minutes and stops once the service is enrolled.
            if (Json.Bool(d, "service_code")) try { ServiceSetup.DropCode(server, key); } catch { }

            object am;
            if (d.TryGetValue("admin_menu", out am) && am is bool && Convert.ToString(am) != menuSig)
            {
                menuSig = Convert.ToString(am);
                try { AdminRequest.SetContextMenu((bool)am); } catch { }
            }
        }

        // ----- the user's requests (blocking; callers run them off the UI thread) -----

        static ApiResult Call(string path, Dictionary<string, object> body)
        {
            string key = keyOf(), server = serverOf();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(server)) return new ApiResult();
            return Api.Post(server, path, body, key);
        }

        public static bool PauseZeroTrust()
        {
            ApiResult r = Call("/oblenia/agent/zt-pause", new Dictionary<string, object>());
            if (r.Ok) { ZtPaused = true; CheckinSoon(); }
            return r.Ok;
        }

        public static bool LanztPause(int seconds, string password)
        {
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["seconds"] = seconds;
            b["password"] = password ?? "";
            ApiResult r = Call("/oblenia/agent/lanzt-pause", b);
            LanztWrongPassword = !r.Ok && Json.Str(r.Data, "error") == "wrong_password";
            if (!r.Ok) return false;
            int until = Json.Int(r.Data, "until");
            LanztLocalPausedUntil = until > 0 ? until : Now() + seconds;
            CheckinSoon();
            return true;
        }

        public static bool LanztResume()
        {
            ApiResult r = Call("/oblenia/agent/lanzt-resume", new Dictionary<string, object>());
            if (r.Ok) { LanztLocalPausedUntil = 0; LanztPausedUntil = 0; LanztPaused = false; CheckinSoon(); }
            return r.Ok;
        }

        /// <summary>The pause password exchanged for a token: null when the call failed, "" for a wrong password.</summary>
        public static string WebfilterUnlock(string password)
        {
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["password"] = password ?? "";
            ApiResult r = Call("/oblenia/agent/webfilter-unlock", b);
            if (!r.Ok) return Json.Str(r.Data, "error") == "wrong_password" ? "" : null;
            string token = Json.Str(r.Data, "token");
            return token != "" ? token : null;
        }

        /// <summary>Pauses web filtering; 0 seconds resumes it. The Unix time the pause ends, 0 or less on failure.</summary>
        public static int WebfilterPause(string token, int seconds)
        {
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["token"] = token ?? "";
            b["seconds"] = seconds;
            ApiResult r = Call("/oblenia/agent/webfilter-pause", b);
            if (!r.Ok) return 0;
            int until = Json.Int(r.Data, "until");
            WfLocalPauseUntil = seconds > 0 ? until : 0;
            if (seconds == 0) WfPauseUntil = 0;
            CheckinSoon();
            return until;
        }

        public static ElevResult RequestElevation(string label, string path, string signer, string sha256, string reason, string source)
        {
            return Elevate(serverOf(), keyOf(), "admin", "", label, path, signer, sha256, reason, source);
        }

        public static ElevResult RequestTool(string toolKey, string reason)
        {
            return Elevate(serverOf(), keyOf(), "tool", toolKey, toolKey, "", "", "", reason, "user");
        }

        public static ElevResult RequestInstall(string name, string path, string signer, string sha256, string reason)
        {
            return Elevate(serverOf(), keyOf(), "install", "", name, path, signer, sha256, reason, "user");
        }

        /// <summary>For the one-shot --request-admin process, which has no running channel.</summary>
        public static ElevResult RequestElevationDirect(string server, string key, string label, string path, string signer, string sha256, string reason, string source)
        {
            return Elevate(server, key, "admin", "", label, path, signer, sha256, reason, source);
        }

        static ElevResult Elevate(string server, string key, string kind, string tool, string label, string path, string signer, string sha256, string reason, string source)
        {
            ElevResult res = new ElevResult();
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(key)) return res;
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["kind"] = kind; b["tool"] = tool; b["label"] = label ?? ""; b["path"] = path ?? ""; b["signer"] = signer ?? "";
            b["sha256"] = sha256 ?? ""; b["reason"] = reason ?? ""; b["source"] = source ?? "";
            ApiResult r = Api.Post(server, "/oblenia/agent/elevation", b, key);
            res.Ok = r.Ok;
            res.State = Json.Str(r.Data, "state");
            // Only the server's own words are shown; without them the caller has its own message.
            res.Error = r.Ok ? "" : Json.Str(r.Data, "error");
            // The countdown for a grant or a waiting request comes with the next check-in.
            if (r.Ok) CheckinSoon();
            return res;
        }

        // ----- remote support -----

        public static void RemoteDecide(string sid, bool allowed)
        {
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["sid"] = sid ?? ""; b["allowed"] = allowed;
            // Called from the UI thread once the user has answered.
            ThreadPool.QueueUserWorkItem(delegate { try { Call("/oblenia/agent/remote-decide", b); CheckinSoon(); } catch { } });
        }

        public static void RemoteEnd(string sid)
        {
            // The banner is already gone, so the check-in must not raise ended for it again.
            if (liveSession == sid) liveSession = "";
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["sid"] = sid ?? "";
            ThreadPool.QueueUserWorkItem(delegate { try { Call("/oblenia/agent/remote-end", b); } catch { } });
        }
    }
}
