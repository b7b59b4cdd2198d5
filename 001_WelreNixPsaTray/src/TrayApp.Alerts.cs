using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    sealed partial class TrayApp : ApplicationContext
    {
        // ---------- the assistant's own window (opened from the cog) ----------
        void OpenAssistant()
        {
            // Nothing opens when the assistant feature is switched off.
            if (!Brand.On("assistant")) return;
            if (assistantWindow == null || assistantWindow.IsDisposed)
            {
                assistantWindow = new AssistantForm(settings, assistantName,
                    delegate { OpenSecurityDetails(); },
                    delegate(Control c) { ShowHamburger(c); });
                // Clearing the field on close makes the next open build a fresh window instead of
                // touching a disposed one.
                assistantWindow.FormClosed += delegate { assistantWindow = null; };
                assistantWindow.Show();
            }
            else
            {
                assistantWindow.Show();
            }
            // Bring the window back to normal size and to the front.
            assistantWindow.WindowState = FormWindowState.Normal;
            // Restoring the size and activating run on both paths, so a minimised window also
            // comes back.
            assistantWindow.Activate();
        }

        // ---------- team chat ----------
        void HandleTeamChat()
        {
            if (team == null) return;
            int lastId = Json.Int(team, "lastId");
            // Message ids only count when they are above the last one seen, so each message alerts
            // once. A zero or missing id is ignored.
            if (lastId <= 0 || lastId <= settings.SeenTeamMessage) return;
            settings.SeenTeamMessage = lastId;
            // The id is saved before any toast shows. A restart will not alert the same message
            // again.
            settings.Save();
            int chatId = Json.Int(team, "chat");

            // When the chat window is already visible it is refreshed and no toast is shown.
            if (chatWindow != null && !chatWindow.IsDisposed && chatWindow.Visible)
            {
                chatWindow.Refresh(false);
                return;
            }
            // Animated toast, so the message catches your eye.
            StartFlashing();
            Toast.Show("team-" + chatId, Brand.Pink, "MESSAGE FROM A COLLEAGUE",
                Json.Str(team, "from"), Short(Json.Str(team, "words"), 90), "Click to answer", 20000,
                delegate { StopFlashing(); OpenTeamChat(chatId); });
        }

        void OpenTeamChat(int chatId)
        {
            if (chatWindow == null || chatWindow.IsDisposed)
            {
                chatWindow = new TeamChatForm(settings, chatId);
                chatWindow.FormClosed += delegate { chatWindow = null; };
                chatWindow.Show();
            }
            else
            {
                chatWindow.Show();
            }
            chatWindow.WindowState = FormWindowState.Normal;
            chatWindow.Activate();
        }

        // ---------- office live chat ----------
        void HandleWaitingChats()
        {
            bool changed = false;
            foreach (object o in chats)
            {
                Dictionary<string, object> c = o as Dictionary<string, object>;
                if (c == null) continue;
                int id = Json.Int(c, "id");
                // Chats are marked seen even when ticket alerts are off, so turning alerts on
                // later does not replay old chats.
                if (settings.SeenChats.Contains(id)) continue;
                settings.SeenChats.Add(id);
                changed = true;
                if (!settings.TicketAlerts) continue;
                StartFlashing();
                string url = Json.Str(c, "url");
                string client = Json.Str(c, "client");
                Toast.Show("chat-" + id, Brand.Orange, "SOMEBODY WANTS TO CHAT",
                    Json.Str(c, "name"), client != "" ? client : "Not a client we know", "Click to answer it", 25000,
                    delegate { StopFlashing(); Api.Open(settings.Server, url); });
            }
            // Close the toast once the chat stops waiting: someone answered it or gave
            // up. Their tag is not in the live list any more.
            foreach (string tag in Toast.Tags())
            {
                // The tags checked here all start with the five-character "chat-", so Substring(5)
                // leaves just the id.
                if (!tag.StartsWith("chat-")) continue;
                int id;
                bool live = false;
                foreach (object o in chats)
                {
                    Dictionary<string, object> c = o as Dictionary<string, object>;
                    if (c != null && ("chat-" + Json.Int(c, "id")) == tag) live = true;
                }
                // A chat toast closes once its id is gone from the live list.
                if (int.TryParse(tag.Substring(5), out id) && !live) Toast.Close(tag);
            }
            if (changed) settings.Save();
        }

        // ---------- incoming calls ----------
        void HandleCalls(object[] calls)
        {
            List<int> live = new List<int>();
            bool seenChanged = false;
            foreach (object o in calls)
            {
                Dictionary<string, object> c = o as Dictionary<string, object>;
                // Only ringing calls count as live. A call that is answered or dropped falls out
                // of the list, and the loop below closes its toast.
                if (c == null || Json.Str(c, "state") != "ringing") continue;
                int id = Json.Int(c, "id");
                live.Add(id);
                // Each call id is opened or popped once. Later polls only keep it in the live
                // list.
                if (settings.SeenCalls.Contains(id)) continue;
                settings.SeenCalls.Add(id);
                seenChanged = true;

                string url = Json.Str(c, "url");
                if (settings.OpenCalls) Api.Open(settings.Server, url);
                if (settings.PopupCalls)
                {
                    string who = Json.Str(c, "name");
                    string at = Json.Str(c, "client");
                    string person;
                    // The fallbacks cover every mix of name and client. For example, "Jo" and
                    // "Acme" give "Jo — Acme", and neither gives "No user matched".
                    if (who != "" && at != "") person = who + " — " + at;
                    else if (who != "") person = who;
                    else if (at != "") person = at;
                    else person = "No user matched";

                    string line = Json.Str(c, "line");
                    string dialled = Json.Str(c, "dialled");
                    string headline = line != "" ? "INCOMING — " + line.ToUpperInvariant() : "INCOMING CALL";
                    // The line name wins over the dialled number. If both are empty the "rang"
                    // part is left off.
                    string trunk = line != "" ? line : dialled;
                    string detail = trunk != "" ? person + "   ·   rang " + trunk : person;

                    Toast.Show("call-" + id, Brand.Green, headline, Json.Str(c, "number"), detail,
                        settings.OpenCalls ? "The call screen is opening in your browser" : "Click to open the call screen",
                        30000, delegate { StopFlashing(); Api.Open(settings.Server, url); });
                }
            }
            foreach (string tag in Toast.Tags())
            {
                int id;
                // "call-" is five characters, so Substring(5) is the call id.
                if (tag.StartsWith("call-") && int.TryParse(tag.Substring(5), out id) && !live.Contains(id))
                    Toast.Close(tag);
            }
            if (seenChanged) settings.Save();
        }

        // ---------- call reminders assigned to you ----------
        // Fires once per reminder, and flashes + pins the screen, because the whole point
        // of the reminder is that you might not be looking at the tray icon.
        void HandleReminders(object[] reminders)
        {
            bool changed = false;
            foreach (object o in reminders)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) continue;
                int id = Json.Int(r, "id");
                // Reminders are recorded even when reminder popups are off, so none fire late
                // after switching them on.
                if (settings.SeenReminders.Contains(id)) continue;
                settings.SeenReminders.Add(id);
                changed = true;
                if (!settings.PopupCallReminders) continue;

                string name = Json.Str(r, "name");
                string phone = Json.Str(r, "phone");
                string refno = Json.Str(r, "ref");
                string url = Json.Str(r, "url");
                int at = Json.Int(r, "at");
                // Zero or a missing time leaves the time part out.
                string when = at > 0 ? DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("HH:mm") : "";

                string who = phone != "" ? name + "  ·  " + phone : name;
                // For example, ref "123" and 14:30 give "Ticket 123  ·  at 14:30". With no ref
                // this is just "at 14:30".
                string ticket = (refno != "" ? "Ticket " + refno : "") + (when != "" ? (refno != "" ? "  ·  " : "") + "at " + when : "");

                StartFlashing();
                Toast.Show("callremind-" + id, Brand.Green, "CALL THIS PERSON", who, ticket,
                    url != "" ? "Click to open the ticket" : "", 30000,
                    delegate { StopFlashing(); if (url != "") Api.Open(settings.Server, url); });
            }
            if (changed) settings.Save();
        }

        // ---------- lunch procedure alert ----------
        void HandleLunchAlert(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (settings.LunchAlertDay == today) return;
            settings.LunchAlertDay = today;
            settings.Save();
            Toast.Show("lunch-" + today, Brand.Amber, "WELRENIX LUNCH PROCEDURE", message, "",
                "Lunch is 12–2pm — clock out for lunch and back in on time", 30000, delegate { });
        }

        // ---------- tickets ----------
        void HandleTickets()
        {
            List<int> live = new List<int>();
            List<Dictionary<string, object>> fresh = new List<Dictionary<string, object>>();
            foreach (object o in tickets)
            {
                Dictionary<string, object> tk = o as Dictionary<string, object>;
                if (tk == null) continue;
                int id = Json.Int(tk, "id");
                live.Add(id);
                // Tickets the user assigned to themselves never count as new.
                if (settings.KnownTickets != null && !settings.KnownTickets.Contains(id) &&
                    !Json.Bool(tk, "assignedBySelf", false)) fresh.Add(tk);
            }

            // First time we ever see the list we just record it. Without this the tray
            // would announce every ticket that was already open the moment you sign in.
            bool first = settings.KnownTickets == null;
            // The save is skipped when the count is the same and nothing new appeared.
            bool unchanged = !first && settings.KnownTickets.Count == live.Count && fresh.Count == 0;
            settings.KnownTickets = live;
            if (!unchanged) settings.Save();
            // The list is recorded before this return, so tickets seen while alerts are off are
            // not announced later.
            if (first || fresh.Count == 0 || !settings.TicketAlerts) return;

            StartFlashing();
            if (fresh.Count == 1)
            {
                Dictionary<string, object> tk = fresh[0];
                string pri = Json.Str(tk, "priority").ToLowerInvariant();
                // p1 shows red, p2 amber and anything else pink.
                Color colour = pri == "p1" ? Brand.Red : pri == "p2" ? Brand.Amber : Brand.Pink;
                string url = Json.Str(tk, "url");
                string client = Json.Str(tk, "client");
                var body = client != "" ? client : "Click to open it";
                var lifeMs = 15000;
                if (Json.Bool(tk, "needsResponse", false))
                {
                    // A missing or zero response time shows as 15 minutes.
                    var mins = Json.Int(tk, "responseMins"); if (mins <= 0) mins = 15;
                    var deadline = Json.Int(tk, "responseDeadline");
                    body = "⏱ Respond to the client within " + mins + " min" + (deadline > 0 ? " (by " + EpochLocalHHmm(deadline) + ")" : "") + (client != "" ? " · " + client : "");
                    // Tickets needing a response stay on screen for 30 s instead of 15 s.
                    lifeMs = 30000;
                }
                Toast.Show("ticket-" + Json.Int(tk, "id"), colour, "NEW TICKET ASSIGNED TO YOU",
                    Json.Str(tk, "number") + "  ·  " + Json.Str(tk, "priorityLabel"),
                    Short(Json.Str(tk, "subject"), 80), body, lifeMs,
                    delegate
                    {
                        StopFlashing();
                        Api.Open(settings.Server, url);
                    });
            }
            else
            {
                StringBuilder lines = new StringBuilder();
                for (int i = 0; i < fresh.Count && i < 3; i++)
                {
                    if (i > 0) lines.Append("\n");
                    lines.Append(Json.Str(fresh[i], "number") + "  " + Short(Json.Str(fresh[i], "subject"), 44));
                }
                Toast.Show("tickets", Brand.Pink, "NEW TICKETS ASSIGNED TO YOU",
                    fresh.Count + " new tickets", lines.ToString(),
                    fresh.Count <= 3 ? "Click to see your tickets" : "and " + (fresh.Count - 3) + " more · click to see them all",
                    15000,
                    delegate
                    {
                        StopFlashing();
                        Api.Open(settings.Server, Link("mine", "/admin/hgpsa?view=mine"));
                    });
            }
        }

        // ---------- ticket SLA / response-deadline warnings ----------
        static int UnixNow() { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        static string EpochLocalHHmm(int ts)
        {
            // Zero or negative means no time, so the text is left empty.
            if (ts <= 0) return "";
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime().ToString("HH:mm");
        }

        void HandleTicketSla()
        {
            if (!settings.TicketAlerts) return;
            int now = UnixNow();
            foreach (object o in tickets)
            {
                Dictionary<string, object> tk = o as Dictionary<string, object>;
                if (tk == null) continue;
                int id = Json.Int(tk, "id");
                string no = Json.Str(tk, "number");
                string subject = Short(Json.Str(tk, "subject"), 80);
                string url = Json.Str(tk, "url");
                string client = Json.Str(tk, "client");
                // 1) first-response deadline passed and the client is still waiting
                if (Json.Bool(tk, "needsResponse", false))
                {
                    int deadline = Json.Int(tk, "responseDeadline");
                    int mins = Json.Int(tk, "responseMins"); if (mins <= 0) mins = 15;
                    // The "resp:" key allows one alert per ticket id for the run, or until the set
                    // is cleared.
                    if (deadline > 0 && now >= deadline && ticketSlaAlerted.Add("resp:" + id))
                    {
                        StartFlashing();
                        Toast.Show("respq-" + id, Brand.Red, "CLIENT STILL WAITING",
                            no + "  ·  " + mins + " min first-response passed", subject,
                            "Respond to the client now" + (client != "" ? " · " + client : ""), 30000,
                            delegate { StopFlashing(); Api.Open(settings.Server, url); });
                    }
                }
                // 2) SLA due soon or already breached
                int due = Json.Int(tk, "slaDue");
                if (due > 0)
                {
                    // For example, a warning of 5 minutes alerts once slaDue is 300 seconds or
                    // less away.
                    int warn = Json.Int(tk, "slaWarnMins"); if (warn <= 0) warn = 5;
                    if (due - now <= warn * 60)
                    {
                        bool breached = now >= due;
                        string kind = Json.Str(tk, "slaKind") == "resolve" ? "resolution" : "response";
                        // The key holds the due time and the state. One ticket can alert once as
                        // "soon" and once more when breached, and again if its due time moves.
                        string key = "sla:" + id + ":" + due + ":" + (breached ? "b" : "s");
                        if (ticketSlaAlerted.Add(key))
                        {
                            StartFlashing();
                            Toast.Show("sla-" + id, Brand.Red, breached ? "SLA BREACHED" : "SLA BREACHING SOON",
                                no + "  ·  " + kind + " SLA " + (breached ? "overdue" : "due " + EpochLocalHHmm(due)), subject,
                                (client != "" ? client + " · " : "") + "Click to open it", 30000,
                                delegate { StopFlashing(); Api.Open(settings.Server, url); });
                        }
                    }
                }
            }
            // keep the set bounded
            if (ticketSlaAlerted.Count > 500) ticketSlaAlerted.Clear();
        }

        void HandleTicketReplies()
        {
            // Remember the newest reply each ticket has.
            if (settings.SeenTicketReply == null) settings.SeenTicketReply = new Dictionary<string, int>();
            Dictionary<string, int> seen = settings.SeenTicketReply;
            List<Dictionary<string, object>> replied = new List<Dictionary<string, object>>();
            HashSet<string> live = new HashSet<string>();
            bool changed = false;

            foreach (object o in tickets)
            {
                Dictionary<string, object> tk = o as Dictionary<string, object>;
                if (tk == null) continue;
                // Ids are kept as strings because that is how the saved dictionary is keyed.
                string id = Convert.ToString(Json.Int(tk, "id"));
                live.Add(id);
                int last = Json.Int(tk, "lastReply");
                int before;
                // A ticket seen for the first time only records its newest reply. This keeps
                // existing replies from alerting.
                if (!seen.TryGetValue(id, out before)) { seen[id] = last; changed = true; continue; }
                // A newer reply is recorded either way, but only alerts when the ticket is marked
                // waiting.
                if (last > before) { if (Json.Bool(tk, "waiting", false)) replied.Add(tk); seen[id] = last; changed = true; }
            }

            List<string> gone = new List<string>();
            // Tickets no longer in the list are dropped, so the saved map only holds current
            // tickets.
            foreach (string k in seen.Keys) if (!live.Contains(k)) gone.Add(k);
            foreach (string k in gone) { seen.Remove(k); changed = true; }
            if (changed) settings.Save();

            if (replied.Count == 0 || !settings.TicketAlerts) return;
            StartFlashing();
            if (replied.Count == 1)
            {
                Dictionary<string, object> tk = replied[0];
                string url = Json.Str(tk, "url");
                string client = Json.Str(tk, "client");
                // This toast is tagged by ticket number, not id.
                Toast.Show("treply-" + Json.Str(tk, "number"), Brand.Orange, "A CUSTOMER HAS REPLIED",
                    Json.Str(tk, "number") + (client != "" ? "  ·  " + client : ""), Short(Json.Str(tk, "subject"), 90),
                    "Click to open the ticket", 20000, delegate { StopFlashing(); Api.Open(settings.Server, url); });
                return;
            }
            StringBuilder lines = new StringBuilder();
            for (int i = 0; i < replied.Count && i < 3; i++)
            {
                if (i > 0) lines.Append("\n");
                lines.Append(Json.Str(replied[i], "number") + "  " + Short(Json.Str(replied[i], "subject"), 44));
            }
            Toast.Show("treplies", Brand.Orange, "CUSTOMERS HAVE REPLIED",
                replied.Count + " tickets need you", lines.ToString(), "Click to see your tickets", 20000,
                delegate { StopFlashing(); Api.Open(settings.Server, Link("mine", "/admin/hgpsa?view=mine")); });
        }

        // ---------- preview ----------
        // Shows one example of each alert, for checking what they look like.
        void Preview()
        {
            icon.Text = Brand.Name + " · preview";
            Toast.Show("call-1", Brand.Green, "INCOMING CALL", "01632 960 000", "Jo Bloggs — Acme Ltd",
                "The call screen is opening in your browser", 60000, null);
            Toast.Show("ticket-1", Brand.Red, "NEW TICKET ASSIGNED TO YOU", "HG-10234  ·  P1 - Critical",
                "Nobody at head office can print or scan to email", "Acme Ltd", 60000, null);
            Toast.Show("chat-1", Brand.Orange, "SOMEBODY WANTS TO CHAT", "Jo Bloggs", "Acme Ltd",
                "Click to answer it", 60000, null);
            Toast.Show("treply-1", Brand.Orange, "A CUSTOMER HAS REPLIED", "HG-10234  ·  Acme Ltd",
                "Thanks, that has fixed it for most people but reception still can't print", "Click to open the ticket", 60000, null);
            StartFlashing();
            Timer done = new Timer();
            done.Interval = 15000;
            // Preview mode exits the app by itself after 15 seconds.
            done.Tick += delegate { done.Stop(); Exit(); };
            done.Start();
        }

        // --------------------------------------------------------------
        //  Windows admin tools, by command and display name.
        // --------------------------------------------------------------
        static readonly string[][] ElevTools = new string[][] {
            new string[] {"powershell", "Windows PowerShell"},
            new string[] {"cmd", "Command Prompt"},
            new string[] {"regedit", "Registry Editor"},
            new string[] {"control", "Control Panel"},
            new string[] {"services", "Services"},
            new string[] {"compmgmt", "Computer Management"},
            new string[] {"devmgmt", "Device Manager"},
            new string[] {"diskmgmt", "Disk Management"},
            new string[] {"eventvwr", "Event Viewer"},
            new string[] {"lusrmgr", "Local Users and Groups"},
            new string[] {"taskschd", "Task Scheduler"},
            new string[] {"wf", "Windows Defender Firewall"},
            new string[] {"secpol", "Local Security Policy"},
            new string[] {"gpedit", "Local Group Policy"},
        };
    }
}
