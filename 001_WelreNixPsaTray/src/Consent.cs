using System;
using System.Collections.Generic;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// The monitoring notice the user must see and acknowledge. The server says whether this user
    /// still has to acknowledge it, and which version of the text is current.
    /// </summary>
    internal static class Consent
    {
        private static readonly object gate = new object();
        private static volatile bool required;
        private static string version = "", title = "", text = "";
        // The version already put in front of the user by Poll; later it waits in the menu.
        private static string asked;

        public static bool Required { get { return required; } }
        public static string Title { get { lock (gate) return title; } }
        public static string Text { get { lock (gate) return text; } }

        public static void Poll(string server, string key, Action onRequired)
        {
            ApiResult r = Api.Post(server, "/oblenia/agent/consent", null, key);
            if (!r.Ok) return;
            bool show;
            lock (gate)
            {
                version = Json.Str(r.Data, "version");
                title = Json.Str(r.Data, "title");
                text = Json.Str(r.Data, "text");
                required = Json.Bool(r.Data, "required");
                // Shown once for each version, not on every poll.
                show = required && asked != version;
                if (show) asked = version;
            }
            if (show) onRequired();
        }

        /// <summary>Sends the user's acknowledgement of the version shown; true when the server took it.</summary>
        public static bool Acknowledge(string server, string key)
        {
            string v; lock (gate) v = version;
            ApiResult r = Api.Post(server, "/oblenia/agent/consent/ack", new Dictionary<string, object>
            {
                { "version", v }, { "user", Environment.UserName }
            }, key);
            if (r.Ok) required = false;
            return r.Ok;
        }
    }
}
