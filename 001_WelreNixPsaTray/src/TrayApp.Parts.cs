using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    sealed partial class TrayApp : ApplicationContext
    {
        // Blocks logged before the tray started are old news; each later one is shown once.
        private readonly long smartAppSince = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private readonly HashSet<string> smartAppShown = new HashSet<string>();
        private DateTime smartAppStamp;

        /// <summary>Shows the monitoring notice and sends the user's acknowledgement. UI thread.</summary>
        void ShowConsent()
        {
            // One notice at a time: the poll and the menu can both ask for it.
            if (consentOpen || !Consent.Required) return;
            consentOpen = true;
            string pick;
            try
            {
                pick = ChoiceForm.Ask(Consent.Title != "" ? Consent.Title : "Monitoring notice",
                    Consent.Text != "" ? Consent.Text : "This computer is monitored by your IT provider.",
                    new[] { "I understand", "Later" });
            }
            finally { consentOpen = false; }
            // "Later" or closing the notice leaves it waiting in the menu.
            if (pick != "I understand") return;
            string server = settings.Server, key = settings.Key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (!Consent.Acknowledge(server, key))
                    Balloon("Your acknowledgement of the monitoring notice could not be sent. It will be asked again.", ToolTipIcon.Warning);
            });
        }

        /// <summary>Shows each program the OBLENIA service blocked (smartapp-blocks.jsonl, one JSON
        /// object a line) once, as a toast. Poll thread.</summary>
        void CheckSmartApp()
        {
            string path = Path.Combine(ServiceSetup.DataDir, "smartapp-blocks.jsonl");
            if (!File.Exists(path)) return;
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            if (stamp == smartAppStamp) return;
            smartAppStamp = stamp;
            string[] lines;
            // The service may be appending at this moment.
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(f)) lines = r.ReadToEnd().Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line == "" || smartAppShown.Contains(line)) continue;
                Dictionary<string, object> entry;
                try { entry = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>; } catch { continue; }
                if (entry == null || (long)Json.Num(entry, "at") < smartAppSince) continue;
                smartAppShown.Add(line);
                if (!NotifyGate.ShowInfo) continue;
                string name = Json.Str(entry, "name"), reason = Json.Str(entry, "reason"), publisher = Json.Str(entry, "publisher");
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        Toast.Show("smartapp-" + name, Brand.Red, "APP BLOCKED", name,
                            reason != "" ? reason : publisher != "" ? "From " + publisher : "This app is not allowed on this PC.",
                            "Ask your IT team if you need it", 20000, null);
                    });
                }
                catch { }
            }
        }

        /// <summary>Records a self-service fix with the server, off the calling thread.</summary>
        void LogSelfFix(string key, string title, string note)
        {
            string server = settings.Server, auth = settings.Key;
            if (auth == "") return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Api.Post(server, "/oblenia/agent/self-fix", new Dictionary<string, object>
                    {
                        { "fix", key }, { "title", title }, { "note", note ?? "" }, { "user", Environment.UserName }
                    }, auth);
                }
                catch { }
            });
        }
    }
}
