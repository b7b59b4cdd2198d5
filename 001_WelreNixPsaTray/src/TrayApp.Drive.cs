using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    internal sealed partial class TrayApp
    {
        // The TordaRio drive asks the server for its session and unlocks with the signed-in key;
        // the RMM check-in turns it on (TordaRioSync.Apply). Key and server are read on every call.
        private void WireDrive()
        {
            TordaRioSync.AskSession = delegate
            {
                ApiResult r = Api.Post(settings.Server, "/oblenia/agent/drive/session", new Dictionary<string, object>(), settings.Key);
                return r != null ? r.Data : null;
            };
            TordaRioSync.AskUnlock = delegate(string lib, string path, string password)
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["lib"] = lib; body["path"] = path; body["password"] = password;
                ApiResult r = Api.Post(settings.Server, "/oblenia/agent/drive/unlock", body, settings.Key);
                return r != null ? r.Data : null;
            };
            TordaRioSync.Notify = delegate(string text, bool isError)
            {
                try { ui.BeginInvoke((MethodInvoker)delegate { Balloon(text, isError ? ToolTipIcon.Error : ToolTipIcon.Info); }); } catch { }
            };
            TordaRioSync.Log = delegate(string line) { System.Diagnostics.Trace.WriteLine(line); };
        }
    }
}
