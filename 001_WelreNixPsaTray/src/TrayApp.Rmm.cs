using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    internal sealed partial class TrayApp : ApplicationContext
    {
        /// <summary>Sends the LAN Zero Trust pause (runs on a pool thread) and says how it went.</summary>
        private void MenuLanztDoPause(int seconds, string password)
        {
            bool ok = Rmm.LanztPause(seconds, password);
            bool wrong = !ok && Rmm.LanztWrongPassword;
            int until = Rmm.LanztLocalPausedUntil;
            try
            {
                ui.BeginInvoke((MethodInvoker)delegate
                {
                    string when = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(until).ToLocalTime().ToString("HH:mm");
                    icon.ShowBalloonTip(6000, Brand.NotifyName, wrong
                        ? "Wrong password — LAN Zero Trust was not paused."
                        : ok ? "LAN Zero Trust is paused until " + when + ". It switches back on by itself."
                        : "LAN Zero Trust could not be paused right now. Please try again in a moment.",
                        ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                    BuildMenu();
                });
            }
            catch { }
        }

        /// <summary>Tells the RMM the user has read a broadcast. Called from the UI thread, so it posts off it.</summary>
        private void PostMessageAck(string id)
        {
            string server = settings.Server, key = settings.Key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Api.Post(server, "/oblenia/agent/message-ack", new Dictionary<string, object> { { "id", id } }, key); } catch { }
            });
        }
    }
}
