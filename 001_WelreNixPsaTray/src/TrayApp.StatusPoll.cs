using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Lives in the notification area. While there is a server and a key it polls
    /// /hgpsa/tray/status at the interval the server asks for and works out what is
    /// new: calls, tickets assigned to this tech, chats and notices from the service desk.
    /// </summary>
    internal sealed partial class TrayApp : ApplicationContext
    {
        /// <summary>Keeps asking the taskbar to show the icon every two seconds until
        /// it does, giving up after 30 tries.</summary>
        private void KeepOnTaskbar()
        {
            int tries = 0;
            System.Windows.Forms.Timer look = new System.Windows.Forms.Timer { Interval = 2000 };
            look.Tick += delegate
            {
                ++tries;
                // Stops on the first success or after 30 tries, about a minute at two seconds
                // each.
                if (TrayPin.Promote() || tries >= 30)
                {
                    look.Stop();
                    // The timer disposes itself from its own Tick. Nothing else holds it.
                    look.Dispose();
                }
            };
            look.Start();
        }

        private void AddOverflowItems(ToolStripItemCollection it)
        {
            // The appearance of the agent's own windows; open ones are rethemed when it changes.
            it.Add(TrayTheme.ThemeMenuItem(delegate { RethemeOpenWindows(); }));
            it.Add(new ToolStripSeparator());

            // Compliance and Zero Trust at the top - they are the reasons the agent is on
            // the machine.
            AddComplianceLine(it);
            AddZeroTrustLine(it);
            AddLanZeroTrustLine(it);

            if (it.Count > 0) it.Add(new ToolStripSeparator());
            ToolStripMenuItem desk = Item("Launch Service Desk", delegate { Api.Open(settings.Server, Link("desk", "/admin/hgpsa")); });
            desk.Font = new Font(menu.Font, FontStyle.Bold);
            it.Add(desk);
            // Shown whenever signed out, and shown when signed in only if the server sends a tools
            // link.
            if (!Signed || Json.Str(links, "tools") != "")
                it.Add(Item("Open IT Tools", delegate { Api.Open(settings.Server, Link("tools", "/admin/hgpsa/tools")); }));
            if (Json.Str(links, "rmm") != "")
            {
                it.Add(Item("HG RMM", delegate { Api.Open(settings.Server, Link("rmm", "/admin/hgpsa/rmm")); }));

                // Offered until the service is both installed and enrolled.
                if (Signed && (!ServiceSetup.Installed() || !ServiceSetup.Enrolled()))
                {
                    it.Add(Item(ServiceSetup.Installed()
                                    ? "Enrol the HG RMM service on this PC"
                                    : "Install the HG RMM service on this PC (admin)…",
                                delegate
                                {
                                    // The install runs on the thread pool so the menu stays
                                    // responsive. The result comes back to the UI thread for the
                                    // balloon.
                                    ThreadPool.QueueUserWorkItem(delegate
                                    {
                                        string message;
                                        bool ok = ServiceSetup.Install(settings.Server, settings.Key, out message);
                                        ui.BeginInvoke((MethodInvoker)delegate
                                        {
                                            icon.ShowBalloonTip(8000, Brand.NotifyName, message,
                                                                ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                                        });
                                    });
                                }));
                }
            }

            if (Signed)
            {
                ToolStripMenuItem mine = Item("My Tickets (" + tickets.Length + ")", null);
                int shown = 0;
                foreach (object o in tickets)
                {
                    Dictionary<string, object> t = o as Dictionary<string, object>;
                    if (t == null) continue;
                    // At most 15 tickets are listed. Entries that are not objects are skipped and
                    // do not count, but the title counts every entry.
                    if (++shown > 15) break;
                    string line = Json.Str(t, "number") + "  " + Json.Str(t, "priorityLabel") + "  " + Short(Json.Str(t, "subject"), 48);
                    string client = Json.Str(t, "client");
                    if (client != "") line += "  (" + Short(client, 24) + ")";
                    string url = Json.Str(t, "url");
                    // A single & would be taken as a menu mnemonic, so it is doubled to show
                    // literally.
                    mine.DropDownItems.Add(Item(line.Replace("&", "&&"),
                        delegate { Api.Open(settings.Server, url); }));
                }
                // shown stays 0 only when no entry was an object.
                if (shown == 0)
                {
                    ToolStripMenuItem none = Item("Nothing assigned to you", null);
                    none.Enabled = false;
                    mine.DropDownItems.Add(none);
                }
                mine.DropDownItems.Add(new ToolStripSeparator());
                mine.DropDownItems.Add(Item("Show all my tickets", delegate
                {
                    Api.Open(settings.Server, Link("mine", "/admin/hgpsa?view=mine"));
                }));
                it.Add(mine);

                if (Json.Str(links, "chats") != "")
                {
                    // No live chats is ordinary during a shift - so it reads as the place
                    // you would come to start one, not as a queue that happens to be empty.
                    string chatLabel = chats.Length == 0 ? "Chats" : "Chats waiting (" + chats.Length + ")";
                    ToolStripMenuItem chat = Item(chatLabel, delegate
                    {
                        StopFlashing();
                        Api.Open(settings.Server, Link("chats", null));
                    });
                    if (chats.Length > 0) chat.Font = new Font(menu.Font, FontStyle.Bold);
                    it.Add(chat);
                }
                if (Json.Str(links, "calls") != "")
                {
                    it.Add(Item("Call Log", delegate { Api.Open(settings.Server, Link("calls", null)); }));
                }
            }

            it.Add(new ToolStripSeparator());
            ToolStripMenuItem options = Item("Options", null);
            options.DropDownItems.Add(Check("Open the call screen when my phone rings", settings.OpenCalls, delegate(bool v) { settings.OpenCalls = v; }));
            options.DropDownItems.Add(Check("Pop up incoming calls", settings.PopupCalls, delegate(bool v) { settings.PopupCalls = v; }));
            options.DropDownItems.Add(Check("Pop up call reminders", settings.PopupCallReminders, delegate(bool v) { settings.PopupCallReminders = v; }));
            options.DropDownItems.Add(Check("Pop up tickets assigned to me", settings.TicketAlerts, delegate(bool v) { settings.TicketAlerts = v; }));
            options.DropDownItems.Add(Check("Start with Windows", settings.StartWithWindows, delegate(bool v) { settings.StartWithWindows = v; settings.ApplyStartWithWindows(); }));
            options.DropDownItems.Add(Check("Xbox mode at sign-in", XboxModeAtSignIn.Remembered(), delegate(bool v) { XboxModeAtSignIn.Apply(v); }));
            int pin = TrayPin.State();
            // A negative state means pinning cannot be read here, so the option is left out.
            if (pin >= 0)
                options.DropDownItems.Add(Check("Always show the icon on the taskbar", pin == 1, delegate(bool v) { TrayPin.Set(v); }));
            options.DropDownItems.Add(new ToolStripSeparator());
            // Shown for reference only and disabled, so it cannot be clicked.
            ToolStripMenuItem server = Item("Server: " + settings.Server.Replace("https://", ""), null);
            server.Enabled = false;
            options.DropDownItems.Add(server);
            it.Add(options);

            if (Signed)
            {
                it.Add(Item("Sign Out", delegate { SignOut(); }));
            }
            else
            {
                ToolStripMenuItem signin = Item("Sign In…", delegate { ShowSignIn(); });
                signin.Font = new Font(menu.Font, FontStyle.Bold);
                it.Add(signin);
            }

            it.Add(new ToolStripSeparator());
            it.Add(Item("Log Ticket", delegate { Api.Open(settings.Server, Link("new", "/admin/hgpsa/new")); }));
            AddFixMenu(it);
            it.Add(Item("About HG PSA Tray 1.35.96", delegate { ShowAbout(); }));
        }

        /// <summary>
        /// How much of what it is saying gets onto the screen: all notifications,
        /// critical only, or off for a while (an hour, four hours, until tomorrow
        /// morning or until the user turns them back on).
        /// </summary>
        private void AddNotifyMenu(ToolStripItemCollection it)
        {
            ToolStripMenuItem notify = Item("Notifications: " + NotifyGate.Describe(), null);
            if (NotifyGate.Mode != NotifyGate.All)
                notify.Font = new Font(menu.Font, FontStyle.Bold);

            ToolStripMenuItem all = Item("All notifications", delegate { NotifyGate.Set(NotifyGate.All, 0); RebuildSoon(); });
            all.Checked = NotifyGate.Mode == NotifyGate.All;
            ToolStripMenuItem crit = Item("Critical only", delegate { NotifyGate.Set(NotifyGate.Critical, 0); RebuildSoon(); });
            crit.Checked = NotifyGate.Mode == NotifyGate.Critical;

            notify.DropDownItems.Add(all);
            notify.DropDownItems.Add(crit);
            notify.DropDownItems.Add(new ToolStripSeparator());

            // These times are fixed when the menu is built, so "Off for 1 hour" counts from then,
            // not from the click. Tomorrow 8:00 is local time.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            DateTime tomorrowAt8 = DateTime.Today.AddDays(1).AddHours(8);
            long untilTomorrow = new DateTimeOffset(tomorrowAt8).ToUnixTimeSeconds();

            ToolStripMenuItem offHour = Item("Off for 1 hour", delegate { NotifyGate.Set(NotifyGate.Off, now + 3600); RebuildSoon(); });
            ToolStripMenuItem offFourHours = Item("Off for 4 hours", delegate { NotifyGate.Set(NotifyGate.Off, now + 14400); RebuildSoon(); });
            ToolStripMenuItem offTomorrow = Item("Off until tomorrow (8:00)", delegate { NotifyGate.Set(NotifyGate.Off, untilTomorrow); RebuildSoon(); });
            ToolStripMenuItem offUntilOn = Item("Off until I turn them back on", delegate { NotifyGate.Set(NotifyGate.Off, 0); RebuildSoon(); });
            // Only the open-ended silence gets a check. The timed ones show through the
            // Notifications label.
            offUntilOn.Checked = NotifyGate.Mode == NotifyGate.Off && NotifyGate.OffUntil == 0;

            notify.DropDownItems.Add(offHour);
            notify.DropDownItems.Add(offFourHours);
            notify.DropDownItems.Add(offTomorrow);
            notify.DropDownItems.Add(offUntilOn);

            it.Add(notify);
        }

        /// <summary>Rebuilds the context menu so the Notifications submenu reflects
        /// the current state (the label, the bold "you've silenced something" cue,
        /// the check next to the active option).</summary>
        private void RebuildSoon() { try { BuildMenu(); } catch { } }

        /// <summary>
        /// Keyboard disable - only when the admin has turned the feature on.
        /// The item bolds when the keyboard is currently disabled, so a user can
        /// never wonder why typing does nothing.
        /// </summary>
        private void AddKeyboardMenu(ToolStripItemCollection it)
        {
            if (!Brand.On("keyboard")) return;

            ToolStripMenuItem kb = Item(KeyboardLock.Off ? "Keyboard (disabled)" : "Keyboard", null);
            if (KeyboardLock.Off) kb.Font = new Font(menu.Font, FontStyle.Bold);

            ToolStripMenuItem disable = Item("Disable Keyboard", delegate { KeyboardLock.Set(true, true); });
            disable.Checked = KeyboardLock.Off;
            // Exactly one of Disable and Enable is clickable at a time, the one that changes the
            // current state.
            disable.Enabled = !KeyboardLock.Off;
            ToolStripMenuItem enable = Item("Enable Keyboard", delegate { KeyboardLock.Set(false, true); });
            enable.Checked = !KeyboardLock.Off;
            enable.Enabled = KeyboardLock.Off;

            kb.DropDownItems.Add(disable);
            kb.DropDownItems.Add(enable);
            kb.DropDownItems.Add(Item("Show on-screen keyboard", delegate { KeyboardLock.ShowTouchKeyboard(); }));
            kb.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem auto = Item("Disable automatically in portrait", delegate { KeyboardLock.SetAuto(!KeyboardLock.AutoPortrait); });
            auto.Checked = KeyboardLock.AutoPortrait;
            kb.DropDownItems.Add(auto);
            ToolStripMenuItem allowTouch = Item("Allow the on-screen keyboard while disabled", delegate { KeyboardLock.SetAllowTouch(!KeyboardLock.AllowTouch); });
            allowTouch.Checked = KeyboardLock.AllowTouch;
            kb.DropDownItems.Add(allowTouch);
            ToolStripMenuItem tablet = Item("Tablet mode while disabled (on-screen keyboard)", delegate { KeyboardLock.SetTabletMode(!KeyboardLock.TabletMode); });
            tablet.Checked = KeyboardLock.TabletMode;
            kb.DropDownItems.Add(tablet);

            TrayTheme.StyleMenu(kb.DropDown);
            it.Add(kb);
        }

        private ToolStripMenuItem Check(string text, bool on, System.Action<bool> set)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(Brand.Fix(text));
            item.Checked = on;
            // CheckOnClick is not set, so Checked still holds the old state here, and its negation
            // is the new value. Settings are saved on every click.
            item.Click += delegate { set(!item.Checked); settings.Save(); };
            return item;
        }

        private static string Short(string s, int max)
        {
            if (s.Length <= max) return s;
            // The result is at most max characters: max - 1 characters plus the ellipsis. max must
            // be at least 1.
            return s.Substring(0, max - 1) + "…";
        }

        private static bool Newer(string a, string b)
        {
            Version x, y;
            // Both strings must parse, or the answer is false. Version treats missing parts as
            // lower, so "1.36" is newer than "1.35.96" and "1.35.96" is not newer than itself.
            return Version.TryParse(a, out x) && Version.TryParse(b, out y) && x > y;
        }

        private void StartUpdate(bool interactive)
        {
            // An empty hash means there is nothing to verify the download against, so nothing is
            // started.
            if (Updater.Busy || !Newer(latestVersion, Brand.Version) || latestSha == "") return;
            string server = settings.Server;
            // Copied now so the thread installs exactly what was checked, even if a later poll
            // changes the fields.
            string version = latestVersion, sha = latestSha;
            new Thread(delegate()
            {
                string why = Updater.Run(server, version, sha, interactive);
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate()
                    {
                        // A failure is only worth telling somebody who asked for the update.
                        if (why == "") Exit();
                        else if (interactive) icon.ShowBalloonTip(10000, Brand.NotifyName, "The update did not go through: " + why, ToolTipIcon.Warning);
                    });
                }
                catch { }
            }) { IsBackground = true, Name = "HG PSA updater" }.Start();
        }

        private void UpdateTooltip()
        {
            string text;
            if (!Signed) text = Brand.Name + " · not signed in";
            else if (problem != "") text = Brand.Name + " · " + problem;
            else
            {
                text = Brand.Name + (settings.UserName != "" ? " · " + settings.UserName : "")
                     + " · " + tickets.Length + (tickets.Length == 1 ? " ticket" : " tickets");
                if (chats.Length > 0) text += " · " + chats.Length + " chat" + (chats.Length == 1 ? "" : "s");
            }
            // NotifyIcon.Text takes at most 63 characters. Longer text is cut to 62 characters
            // plus an ellipsis, which is 63.
            icon.Text = text.Length > 63 ? text.Substring(0, 62) + "…" : text;
        }

        private void StartFlashing()
        {
            if (flashing) return;
            flashing = true;
            flashTimer.Start();
        }

        private void StopFlashing()
        {
            if (!flashing) return;
            flashing = false;
            flashTimer.Stop();
            flashOn = false;
            icon.Icon = RestingIcon();
        }

        /// <summary>The icon shown when not flashing - with the unread chat count on it
        /// when there is one.</summary>
        private Icon RestingIcon()
        {
            if (chatUnread <= 0 || badgeIcon == null) return normalIcon;
            return badgeIcon;
        }

        private void UpdateChatBadge(int unread)
        {
            if (unread < 0) unread = 0;
            // An unchanged count keeps the current badge instead of drawing a new one.
            if (unread == chatUnread) return;
            chatUnread = unread;
            Icon old = badgeIcon;
            // The new badge is made before the old one is freed, so RestingIcon never hands out a
            // disposed icon.
            badgeIcon = unread > 0 ? MakeBadgeIcon(unread) : null;
            if (old != null)
            {
                // The native handle is destroyed before Dispose. A failure there does not stop the
                // Dispose.
                try { DestroyIcon(old.Handle); }
                catch { }
                old.Dispose();
            }
            // While flashing, the flash timer sets the icon, so it is left alone here.
            if (!flashing) icon.Icon = RestingIcon();
        }

        private void ShowSessionBanner(string sessionId, string tech)
        {
            try
            {
                if (sessionBanner != null && !sessionBanner.IsDisposed)
                {
                    // The same session keeps its banner. A different one replaces it.
                    if (sessionBanner.SessionId == sessionId) return;
                    sessionBanner.Close();
                }
                sessionBanner = new SessionBanner(sessionId, tech, delegate(string sid)
                {
                    Rmm.RemoteEnd(sid);
                    // Ending the session from the banner also closes it.
                    HideSessionBanner();
                });
                sessionBanner.Show();
            }
            catch { }
        }

        private void HideSessionBanner()
        {
            try
            {
                if (sessionBanner != null && !sessionBanner.IsDisposed) sessionBanner.Close();
                sessionBanner = null;
            }
            catch { }
        }

        private void ShowSignIn()
        {
            // Only one sign-in form at a time. A second request brings the open one forward.
            if (signIn != null && !signIn.IsDisposed)
            {
                signIn.Activate();
                return;
            }
            signIn = new SignInForm(settings.Server);
            signIn.FormClosed += delegate
            {
                // An empty key means the form closed without signing in, and nothing is changed.
                if (signIn.Key != "")
                {
                    settings.Server = signIn.Server;
                    settings.Key = signIn.Key;
                    settings.UserName = signIn.UserName;
                    // Known tickets are cleared so the new sign-in starts with no remembered
                    // tickets.
                    settings.KnownTickets = null;
                    settings.Save();
                    problem = "";
                    failures = 0;
                    UpdateTooltip();
                    icon.ShowBalloonTip(5000, Brand.NotifyName,
                        "Signed in" + (signIn.UserName != "" ? " as " + signIn.UserName : "") + ". Calls and your tickets will pop up here.",
                        ToolTipIcon.Info);
                    // Polls straight away instead of waiting out the 2-second idle wait.
                    wake.Set();
                }
                signIn = null;
            };
            signIn.Show();
            signIn.Activate();
        }

        private void SignOut()
        {
            string key = settings.Key;
            string server = settings.Server;
            if (TrayLock.Locked)
            {
                string password = PasswordForm.Ask(Brand.Name, "This computer is managed by WelreNix. Enter the password to sign out.\r\n\r\n" + TrayLock.Message);
                // A null password means the prompt was cancelled. That is reported as a refusal,
                // and the technician stays signed in.
                if (password == null)
                {
                    ThreadPool.QueueUserWorkItem(delegate { TrayLock.Report(server, key, "quit_refused", "sign-out cancelled"); });
                    return;
                }
                // The password is checked on the UI thread. The report goes to the thread pool
                // with the result.
                bool ok = TrayLock.Verify(server, key, password);
                ThreadPool.QueueUserWorkItem(delegate { TrayLock.Report(server, key, ok ? "quit_allowed" : "quit_refused", "sign-out"); });
                if (!ok)
                {
                    BrandBox.Show("That password was not correct. " + TrayLock.Message, Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }
            // The server and key were captured before SignedOut clears settings.Key, so the
            // sign-out call still carries the old key.
            ThreadPool.QueueUserWorkItem(delegate { Api.Post(server, "/hgpsa/tray/signout", null, key); });
            SignedOut("");
        }

        private void SignedOut(string why)
        {
            // With the key cleared, PollLoop idles and any reply already in flight is dropped by
            // Handle's key check.
            settings.Key = "";
            settings.KnownTickets = null;
            settings.Save();
            tickets = new object[0];
            links = new Dictionary<string, object>();
            problem = "";
            StopFlashing();
            Toast.CloseAll();
            UpdateTooltip();
            // An empty reason means the user chose to sign out, so no balloon is shown.
            if (why != "")
                icon.ShowBalloonTip(10000, Brand.NotifyName, why + " Click here to sign in again.", ToolTipIcon.Warning);
        }

        private void Exit()
        {
            // This runs first so the quit is marked approved before anything is torn down.
            try { TrayLock.MarkApprovedQuit(); }
            catch { }
            // running is cleared before wake is set, so the poll thread wakes, sees it, and leaves
            // its loop.
            running = false;
            wake.Set();
            Rmm.Stop();
            Toast.CloseAll();
            icon.Visible = false;
            icon.Dispose();
            ExitThread();
        }

        private void PollLoop()
        {
            int every = 5;
            while (running)
            {
                string key = settings.Key;
                if (key != "")
                {
                    ApiResult r = Api.Post(settings.Server, "/hgpsa/tray/status", null, key);
                    // The key is captured so Handle can tell whether this reply still belongs to
                    // the current sign-in.
                    string askedWith = key;
                    try
                    {
                        // BeginInvoke fails once the UI thread's window is gone, and then the loop
                        // ends.
                        ui.BeginInvoke((MethodInvoker)delegate { Handle(r, askedWith); });
                    }
                    catch { break; }
                    if (r.Ok)
                    {
                        // The server says how often to ask; nothing from it means 5 seconds.
                        every = Math.Max(3, Math.Min(60, Json.Int(r.Data, "every")));
                        // The server's value is clamped to 3..60 seconds. A missing value reads as
                        // 0, which clamps to 3 and is then turned into 5. A real 1 or 2 stays at
                        // 3.
                        if (every == 3 && Json.Int(r.Data, "every") == 0) every = 5;
                    }
                    // Each check has its own try, so one failing does not skip the ones after it.
                    try { WinVpn.Poll(settings.Server, key); } catch { }
                    try { TrayLock.Poll(settings.Server, key); } catch { }
                    try { TrayLock.ReportRestarts(settings.Server, key); } catch { }
                    try { CheckSmartApp(); } catch { }
                    try { PrivacyAlerts.Poll(settings.Server, key); } catch { }
                    try
                    {
                        Consent.Poll(settings.Server, key, delegate
                        {
                            try { ui.BeginInvoke((MethodInvoker)delegate { ShowConsent(); }); }
                            catch { }
                        });
                    }
                    catch { }
                    try { LowDiskCheck(); } catch { }
                    try
                    {
                        WebFilter.Poll();
                        if (WebFilter.Enrolled())
                        {
                            string state = WebFilter.State();
                            Dictionary<string, object> body = new Dictionary<string, object> { { "state", state } };
                            // ca_trusted is sent only when the filter reports "on".
                            if (state == "on") body["ca_trusted"] = WebFilter.CaTrusted() ? "yes" : "no";
                            Api.Post(settings.Server, "/oblenia/agent/webfilter-state", body, key);
                        }
                    }
                    catch { }
                }
                // Backs off while the server cannot be reached, never beyond a minute.
                int wait = key == "" ? 2000 : Math.Min(60000, every * 1000 * (1 + Math.Min(failures, 11)));
                wake.WaitOne(wait);
            }
        }

        private void HandleDeviceMessages(object[] list, string key)
        {
            foreach (object o in list)
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                int id = Json.Int(m, "id");
                // The gate is checked before the id is recorded as shown, so a notice held back by
                // the gate is not marked shown and can still appear once the gate lets it through.
                if (Json.Bool(m, "critical", false) ? !NotifyGate.ShowCritical : !NotifyGate.ShowInfo) continue;
                // Ids of 0 or less and ids already shown this session are skipped, so a notice
                // repeated on every poll pops up only once.
                if (id <= 0 || !shownMessages.Add(id)) continue;
                // A one-shot alert the device has already been asked about. The server
                // stops sending these once it was recorded, this is the same rule applied
                // before the dialog appears.
                string pid = Json.Str(m, "key");                         // The policy id, for the acknowledgement.
                // One-shot alerts already acknowledged on this PC are not shown again.
                if (pid != "" && settings.AckedPids.Contains(pid)) continue;
                try
                {
                    string openUrl = Json.Str(m, "url");
                    string urlLabel = Json.Str(m, "url_label");
                    Action open = null;
                    if (openUrl != "")
                    {
                        string server = settings.Server;
                        open = delegate { Api.Open(server, openUrl); };
                    }
                    if (Json.Bool(m, "critical", false))
                    {
                        NoticeForm.ShowCritical(Json.Str(m, "title"), Json.Str(m, "body"),
                            delegate
                            {
                                // Only a non-empty key is recorded. AckAlert also ignores an empty
                                // key.
                                if (pid != "") settings.AckedPids.Add(pid);
                                AckAlert(pid, key);
                            },
                            open, urlLabel, pid);
                    }
                    else if (pid != "")
                    {
                        NoticeForm.ShowNotice(Json.Str(m, "title"), Json.Str(m, "body"),
                            delegate { settings.AckedPids.Add(pid); AckAlert(pid, key); }, open, urlLabel, pid);
                    }
                    else
                    {
                        // A notice without a key is shown with no acknowledgement.
                        NoticeForm.ShowNotice(Json.Str(m, "title"), Json.Str(m, "body"), null, open, urlLabel);
                    }
                }
                catch { }
            }
        }

        /// <summary>Tells the server not to send this alert again for this device.
        /// Best effort - an unacked one-shot is simply delivered once on the next poll.</summary>
        private void AckAlert(string alertKey, string key)
        {
            // An empty key has nothing to acknowledge on the server.
            if (string.IsNullOrEmpty(alertKey)) return;
            // Saved now, so the acknowledgement outlives a restart of the agent.
            try { settings.AckedPids.Add(alertKey); settings.Save(); } catch { }
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["key"] = alertKey;
                Api.Post(settings.Server, "/hgpsa/tray/ack", body, key);
            }
            catch { }
        }

        /// <summary>Picks up a restart the service is counting down to and asks the
        /// user whether to restart now or later.</summary>
        private void CheckRestartRequest()
        {
            // While a prompt is open, or before the next permitted time, nothing is read.
            if (restartAsking || DateTime.Now < nextRestartAsk) return;
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "OBLENIA", "restart-request.json");
                if (!File.Exists(path)) return;
                Dictionary<string, object> req = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                if (req == null || !req.ContainsKey("created") || !req.ContainsKey("deadline")) return;

                // A request written before this boot is stale, and so is one past its deadline.
                long created = Convert.ToInt64(req["created"]);
                long deadline = Convert.ToInt64(req["deadline"]);
                DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                long now = (long)(DateTime.UtcNow - unixEpoch).TotalSeconds;
                // The boot time is now minus the uptime. A request created more than 60 seconds
                // before that boot belongs to an earlier boot. For example, at 1,000,500 with 500
                // s of uptime, boot was at 1,000,000, so a request created at 999,900 is dropped
                // because 1,000,000 > 999,960.
                if (now - (long)(GetTickCount64() / 1000UL) > created + 60) return;   // Refers to an earlier boot.
                // The restart is not offered once its deadline has passed.
                if (now >= deadline) return;

                DateTime due = unixEpoch.AddSeconds(deadline).ToLocalTime();
                restartAsking = true;
                RestartPrompt prompt = new RestartPrompt(due);
                prompt.FormClosed += delegate
                {
                    restartAsking = false;
                    if (prompt.Choice == 0)
                    {
                        // Restart now.
                        try { Process.Start(new ProcessStartInfo("shutdown.exe",
                            "/r /t 30 /c \"Restarting to finish updates.\"") { CreateNoWindow = true, UseShellExecute = false }); }
                        catch { }
                        // After asking for an immediate restart, it waits 10 minutes before asking
                        // again, in case the restart did not happen.
                        nextRestartAsk = DateTime.Now.AddMinutes(10);
                    }
                    else
                    {
                        // Later: ask again after the hours chosen.
                        nextRestartAsk = DateTime.Now.AddHours(prompt.Choice > 0 ? prompt.Choice : 1);
                    }
                };
                prompt.Show();
                prompt.Activate();
            }
            catch
            {
                restartAsking = false;
                // An unreadable or malformed request file is retried after 30 minutes rather than
                // on every poll.
                nextRestartAsk = DateTime.Now.AddMinutes(30);
            }
        }

        private void Handle(ApiResult r, string askedWith)
        {
            // The reply is dropped if the agent is stopping or the key changed since the request
            // was sent, so a reply for the old key is never applied after a sign-out or sign-in.
            if (!running || settings.Key != askedWith) return; // Signed out while it was in flight.
            CheckRestartRequest();
            // Only a 401 that says signedOut ends the session. Any other 401 counts as an ordinary
            // failure.
            if (r.Status == 401 && r.Data != null && Json.Bool(r.Data, "signedOut", false))
            {
                SignedOut(r.Error != "" ? r.Error : "This PC was signed out of HG PSA.");
                return;
            }
            if (!r.Ok)
            {
                failures++;
                problem = r.Status == 0 ? "Can't reach HG PSA" : "HG PSA problem (" + r.Status + ")";
                UpdateTooltip();
                return;
            }
            // A good reply resets the backoff in PollLoop.
            failures = 0;
            problem = "";

            Dictionary<string, object> data = r.Data;
            string userName = Json.Str(Json.Obj(data, "user"), "name");
            if (userName != "" && userName != settings.UserName)
            {
                settings.UserName = userName;
                settings.Save();
            }
            links = Json.Obj(data, "links") ?? new Dictionary<string, object>();

            // Alerts acknowledged elsewhere are recorded here and any popup of theirs
            // on screen is closed.
            object[] acked = Json.Arr(data, "acked");
            if (acked != null && acked.Length > 0)
            {
                bool changed = false;
                foreach (object o in acked)
                {
                    string k = Convert.ToString(o);
                    if (string.IsNullOrEmpty(k)) continue;
                    // Settings are saved only if a new key was added. Popups for a key are closed
                    // even if it was already known.
                    if (settings.AckedPids.Add(k)) changed = true;
                    NoticeForm.CloseByKey(k);
                }
                if (changed) settings.Save();
            }

            HandleDeviceMessages(Json.Arr(data, "notices") ?? new object[0], askedWith);

            Dictionary<string, object> assistant = Json.Obj(data, "assistant");
            assistantOn = assistant != null && Json.Bool(assistant, "enabled", false);
            // Without a name from the server, the assistant is called "HG AI".
            assistantName = assistant != null && Json.Str(assistant, "name") != "" ? Json.Str(assistant, "name") : "HG AI";

            // Auto-update: the server says what the fleet should be running. Acting on
            // it needs a SHA-pinned app in the portal - an unpinned one has nothing to
            // verify, so it is never replaced from a running agent.
            latestVersion = Json.Str(Json.Obj(data, "app"), "version");
            latestSha = Json.Str(Json.Obj(data, "app"), "sha256");
            // Updates only on its own when the server pins a hash, the version is newer than this
            // build, the hash is not the running build, and the updater says an automatic run is
            // due.
            if (mayUpdate && latestSha != "" && Newer(latestVersion, Brand.Version) && !Updater.IsRunningBuild(latestSha) && Updater.DueForAuto())
                StartUpdate(false);
            tickets = Json.Arr(data, "tickets") ?? new object[0];
            chats = Json.Arr(data, "chats") ?? new object[0];
            myChat = Json.Obj(data, "chat");
            HandleCalls(Json.Arr(data, "calls") ?? new object[0]);
            team = Json.Obj(data, "team");
            UpdateChatBadge(team != null ? Json.Int(team, "unread") : 0);
            HandleTeamChat();
            // A quiet reply skips ticket popups, SLA and replies, but the ticket list is still
            // refreshed.
            if (!Json.Bool(data, "quiet", false)) { HandleTickets(); HandleTicketSla(); HandleTicketReplies(); }
            HandleWaitingChats();
            HandleReminders(Json.Arr(data, "reminders") ?? new object[0]);
            HandleLunchAlert(Json.Str(data, "lunchAlert"));
            UpdateTooltip();
        }
    }
}
