using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Screen time: a heartbeat each minute tells the server how long the PC was in use, and the
    /// reply carries the state (ok, warn, over, outside_hours), the apps and sites that are limited,
    /// and the answer to the last request for more time.
    /// </summary>
    internal static class ScreenTime
    {
        private static readonly object gate = new object();
        private static string state = "";
        private static bool limited;
        private static string[] apps = new string[0], sites = new string[0];
        // The request for more time whose answer was already shown.
        private static string answered = "";

        public static void Beat(string server, string key, int seconds, Action<string, string> onState, Action<string, int> onMoreTime)
        {
            ApiResult r = Api.Post(server, "/oblenia/agent/screen-time", new Dictionary<string, object> { { "seconds", seconds } }, key);
            // A failed beat keeps the last state, so going offline does not lift the limits.
            if (!r.Ok) return;
            string newState = Json.Str(r.Data, "state"), was;
            lock (gate)
            {
                was = state;
                state = newState;
                limited = Json.Bool(r.Data, "limited");
                apps = Strings(Json.Arr(r.Data, "apps"));
                sites = Strings(Json.Arr(r.Data, "sites"));
            }
            // A state is announced when it starts, not on every beat.
            if (newState != was) onState(newState, Json.Str(r.Data, "message"));
            Dictionary<string, object> req = Json.Obj(r.Data, "request");
            string id = Json.Str(req, "id"), status = Json.Str(req, "status");
            if (id == "" || (status != "approved" && status != "denied")) return;
            lock (gate) { if (answered == id) return; answered = id; }
            onMoreTime(status, Json.Int(req, "minutes"));
        }

        /// <summary>The state of the last beat.</summary>
        public static void Snapshot(out bool outside, out bool limitedNow, out string[] appsNow, out string[] sitesNow)
        {
            lock (gate)
            {
                outside = state == "outside_hours";
                limitedNow = limited;
                appsNow = apps;
                sitesNow = sites;
            }
        }

        /// <summary>Asks for more time; returns the message for the user.</summary>
        public static string AskMore(string server, string key, int minutes, string reason)
        {
            ApiResult r = Api.Post(server, "/oblenia/agent/screen-time/more", new Dictionary<string, object>
            {
                { "minutes", minutes }, { "reason", reason ?? "" }
            }, key);
            if (!r.Ok) return "Your request for more time could not be sent" + (r.Error != "" ? ": " + r.Error : ". Please try again.");
            string msg = Json.Str(r.Data, "message");
            return msg != "" ? msg : "Your request for " + minutes + " more minutes was sent. You will see the answer here.";
        }

        private static string[] Strings(object[] a)
        {
            List<string> l = new List<string>();
            if (a != null) foreach (object o in a) if (o != null && Convert.ToString(o).Trim() != "") l.Add(Convert.ToString(o).Trim());
            return l.ToArray();
        }
    }

    /// <summary>Ends the apps the last screen-time beat limits while outside the allowed hours.</summary>
    internal static class AppBlock
    {
        public static void Sweep(Action<string> onBlocked)
        {
            bool outside, limited;
            string[] apps, sites;
            ScreenTime.Snapshot(out outside, out limited, out apps, out sites);
            if (!outside) return;
            Process me = Process.GetCurrentProcess();
            foreach (string app in apps)
            {
                // "chrome", "chrome.exe" and a full path all name the process "chrome".
                string name;
                Process[] found;
                try { name = Path.GetFileNameWithoutExtension(app); found = Process.GetProcessesByName(name); } catch { continue; }
                bool ended = false;
                foreach (Process p in found)
                {
                    // Only this user's session, and never the tray itself.
                    try { using (p) if (p.Id != me.Id && p.SessionId == me.SessionId) { p.Kill(); ended = true; } }
                    catch { }
                }
                if (ended) onBlocked(name);
            }
        }
    }
}
