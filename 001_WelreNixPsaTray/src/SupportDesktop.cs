using System;
using System.Collections.Generic;
using System.Threading;
using HGShared;
using IxveTor;

namespace WelreNix.PsaTray
{
    // The support session's desktop side for a signed-in user: "--support-sys-helper <session>",
    // started by the tray when the RMM channel reports the session connected, beside the tray (no
    // single-instance guard). The service streams only when nobody is signed in, so here the
    // technician's "files" requests and input reach this desktop through the server, and are
    // answered with the parts shared with the service (RemoteFiles, InputBroker) as this user,
    // not as SYSTEM. It ends when the server no longer reports the session.
    internal static class SupportDesktop
    {
        internal static void RunSupervisor(string[] args)
        {
            int i = Array.IndexOf(args, "--support-sys-helper");
            string sid = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
            if (sid == "") return;
            Settings s = Settings.Load();
            List<string> outbox = new List<string>(), acts = new List<string>();
            RemoteFiles.Outbound = delegate(string m) { lock (outbox) outbox.Add(m); };
            int misses = 0;
            try
            {
                // A server out of reach for about half a minute ends the helper too.
                while (misses < 10)
                {
                    string[] sent, done;
                    lock (outbox) { sent = outbox.ToArray(); outbox.Clear(); }
                    lock (acts) { done = acts.ToArray(); acts.Clear(); }
                    Dictionary<string, object> b = new Dictionary<string, object>();
                    b["session"] = sid; b["files"] = sent; b["actions"] = done;
                    ApiResult r = Api.Post(s.Server, "/oblenia/agent/support/desktop", b, s.Key);
                    if (r == null || !r.Ok)
                    {
                        lock (outbox) outbox.InsertRange(0, sent);
                        lock (acts) acts.InsertRange(0, done);
                        misses++; Thread.Sleep(3000); continue;
                    }
                    misses = 0;
                    Dictionary<string, object> live = Json.Obj(r.Data, "live");
                    if (live == null || Json.Str(live, "id") != sid) break;   // the server ended it
                    bool control = Json.Bool(live, "control");
                    foreach (object q in Json.Arr(live, "files") ?? new object[0])
                    {
                        string reply = RemoteFiles.Handle(Convert.ToString(q), control, false, delegate(string a) { lock (acts) acts.Add(a); });
                        if (reply != null) lock (outbox) outbox.Add(reply);
                    }
                    if (control)
                        foreach (object e in Json.Arr(live, "input") ?? new object[0])
                            try { InputBroker.ApplyBatch(Convert.ToString(e)); } catch { }
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                try { InputBroker.ReleaseAllHeld(); } catch { }
                try { RemoteFiles.EndSession(); } catch { }
            }
        }
    }
}
