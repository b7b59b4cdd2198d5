// The service's remote screen (002 SysStreamer.cs): POST /oblenia/agent/service/remote answers the data file's
// "remote" object {hot, live{mode, id, offer, control, monitor, width, brand, brand_logo, ice_servers[], b_ice[]}}
// with ok:true; without "live" there is no session (and a running one ends).
// State: "remote:last" = the last body posted, "remote:rtc" = every rtc object the sessions sent, oldest first
// (session, answer, ice[], diag, screens, shown, actions[]).
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        partial void RoutesRemote()
        {
            Route("POST", "/oblenia/agent/service/remote", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unknown key"));
                lock (Sync)
                {
                    State["remote:last"] = r.Body;
                    object rtc, all;
                    if (r.Body.TryGetValue("rtc", out rtc) && rtc != null)
                    {
                        if (!State.TryGetValue("remote:rtc", out all)) State["remote:rtc"] = all = new List<object>();
                        ((List<object>)all).Add(rtc);
                    }
                }
                Dictionary<string, object> reply = new Dictionary<string, object>(DObj("remote"));
                reply["ok"] = true;
                return reply;
            });
        }
    }
}
