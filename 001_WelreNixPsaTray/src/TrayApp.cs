using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace WelreNix.PsaTray
{
    /// <summary>Tray context. The poller runs on a background thread; tooltip + menu construction
    /// happens on the UI thread (NotifyIcon requirement).</summary>
    internal sealed partial class TrayApp : ApplicationContext
    {
        private readonly Settings settings;
        private readonly NotifyIcon icon;
        private readonly ContextMenuStrip menu;
        private readonly Control ui;
        private SessionBanner sessionBanner;
        private Icon normalIcon;
        private readonly System.Windows.Forms.Timer brandTimer;
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private volatile bool running = true;

        /// <summary>Link key to URL.</summary>
        private Dictionary<string, object> links = new Dictionary<string, object>();
        private string assistantName = "HG AI";
        private Icon alertIcon;
        private readonly System.Windows.Forms.Timer flashTimer;
        private System.Windows.Forms.Timer countdownTimer;
        private bool flashOn;
        private bool flashing;
        private object[] tickets = new object[0];
        private object[] chats = new object[0];
        private int chatUnread;
        private Icon badgeIcon;
        private string latestVersion = "";
        private string latestSha = "";
        private bool mayUpdate = true;
        private string problem = "";
        private int failures;
        private SignInForm signIn;
        private bool assistantOn;
        private AssistantForm assistantWindow;
        private Dictionary<string, object> myChat;
        private Dictionary<string, object> team;
        private TeamChatForm chatWindow;
        private volatile bool sgnBalloon;
        private readonly HashSet<string> shownMsgIds = new HashSet<string>();
        private volatile int diskFreeGb = -1;
        private string lastDiskWarnDay = "";
        private volatile bool diskLow;

        /// <summary>The visible admin-rights or approval countdown entry in the elevation section.</summary>
        private ToolStripMenuItem elevCountItem;
        private bool elevCountActive;

        private NetworkTestsForm networkTestsForm;
        private NetworkOptimiseForm networkOptimiseForm;
        private BatterySaverForm batterySaverForm;
        private TweaksForm tweaksForm;
        private OutlookOptimiseForm outlookOptimiseForm;
        private WinAppCatalogForm appCatalogForm;
        private PcHealthForm pcHealthForm;
        private AppUpdatesForm appUpdatesForm;
        private WinStartupForm startupForm;
        private FreeSpaceForm freeSpaceForm;
        private WinReachForm reachForm;
        private WinSecScanForm secScanForm;
        private WinCrashForm crashForm;
        private SecurityDetailsForm securityDetailsForm;
        private bool consentOpen;
        private bool restartAsking;
        private readonly HashSet<int> shownMessages = new HashSet<int>();
        private DateTime nextRestartAsk = DateTime.MinValue;
        private readonly HashSet<string> ticketSlaAlerted = new HashSet<string>();

        [DllImport("user32.dll", EntryPoint = "LoadKeyboardLayout", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadKeyboardLayout(string klid, uint flags);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")]
        private static extern ulong GetTickCount64();

        public TrayApp(string[] args)
        {
            settings = Settings.Load();
            // Repoints a stale Run value at this exe, or removes it when the user turned it off.
            try { settings.ApplyStartWithWindows(); } catch { }
            TrayLock.LoadCache();
            // A hidden control whose handle is created here, on the UI thread, so background
            // threads and RMM callbacks can BeginInvoke onto it. BeginInvoke needs a created
            // handle.
            ui = new Control();
            ui.CreateControl();
            normalIcon = Brand.AppIcon(SystemInformation.SmallIconSize);
            alertIcon = MakeAlertIcon();

            menu = new ContextMenuStrip();
            menu.Font = new Font("Segoe UI", 9f);
            menu.ShowImageMargin = false;
            TrayTheme.StyleMenu(menu);
            // Placeholder item. A ContextMenuStrip with no items starts Opening with Cancel set to
            // true and would never show. BuildMenu replaces this item on every open.
            menu.Items.Add("…");
            // The menu is rebuilt on every open so it shows current state, and the countdown runs
            // only while it is visible.
            menu.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                TrayTheme.StyleMenu(menu);
                BuildMenu();
                StartCountdown();
                // Forces the menu to open even if the placeholder was cleared and nothing was
                // added.
                e.Cancel = false;
            };
            menu.Closed += delegate(object a, ToolStripDropDownClosedEventArgs b) { StopCountdown(); };

            icon = new NotifyIcon();
            icon.Icon = normalIcon;
            // NotifyIcon.Text throws for 64 characters or more, so the brand name is cut to 63.
            icon.Text = Brand.Name.Length > 63 ? Brand.Name.Substring(0, 63) : Brand.Name;
            Brand.Changed += delegate
            {
                try
                {
                    // Brand.Changed may fire off the UI thread. BeginInvoke throws once the handle
                    // is gone, which is why it is wrapped.
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            normalIcon = Brand.AppIcon(SystemInformation.SmallIconSize);
                            alertIcon = MakeAlertIcon();
                            // While flashing, the flash timer swaps the icon and picks up the new
                            // icons on its next tick.
                            if (!flashing) icon.Icon = RestingIcon();
                            icon.Text = Brand.Name.Length > 63 ? Brand.Name.Substring(0, 63) : Brand.Name;
                            // The toasts follow the branding.
                            Program.RegisterToastIdentity();
                        }
                        catch { }
                    });
                }
                catch { }
            };
            brandTimer = new System.Windows.Forms.Timer();
            brandTimer.Interval = 1500;
            brandTimer.Tick += delegate
            {
                // Default branding needs no reapplying. Custom branding is pushed to every open
                // form every 1.5 s, and to the menu only while it is shown.
                if (!Brand.Custom) return;
                try
                {
                    foreach (object f in Application.OpenForms) Brand.Apply((Form)f);
                    if (menu.Visible) Brand.ApplyItems(menu.Items);
                }
                catch { }
            };
            brandTimer.Start();
            icon.ContextMenuStrip = menu;
            icon.Visible = true;
            try
            {
                // A failure here only loses keyboard-lock balloons. The tray still starts.
                KeyboardLock.Init(ui, delegate(string title, string text)
                {
                    icon.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
                });
            }
            catch { }

            icon.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                // Any click on the icon acknowledges the alert and stops the flash.
                StopFlashing();
                if (e.Button == MouseButtons.Left)
                {
                    // Left click opens the assistant only when signed in and it is both enabled
                    // and branded on. Otherwise it shows the same menu as right click.
                    if (Signed && assistantOn && Brand.On("assistant")) OpenAssistant();
                    else
                    {
                        // NotifyIcon opens its menu only on right click, so the non-public
                        // ShowContextMenu is called by reflection. If it is not found, left click
                        // does nothing.
                        MethodInfo show = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        if (show != null) show.Invoke(icon, null);
                    }
                }
            };
            icon.BalloonTipClicked += delegate(object a, EventArgs b)
            {
                // Balloon clicks are routed in this order: sign-in first, then the Secure Connect
                // balloon, then a pending admin-rights offer.
                if (!Signed) { ShowSignIn(); return; }
                if (sgnBalloon) { sgnBalloon = false; OpenSgnHelp(); return; }
                if (Rmm.OfferPending)
                {
                    Rmm.OfferPending = false;
                    PromptAndRequest();
                }
            };
            // Closing a balloon clears both flags, so a later unrelated balloon click cannot act
            // on a stale one.
            icon.BalloonTipClosed += delegate(object a, EventArgs b) { sgnBalloon = false; Rmm.OfferPending = false; };
            // Alternates between the alert icon and the resting icon every 600 ms.
            flashTimer = new System.Windows.Forms.Timer();
            flashTimer.Interval = 600;
            flashTimer.Tick += delegate
            {
                flashOn = !flashOn;
                icon.Icon = flashOn ? alertIcon : RestingIcon();
            };

            // Preview mode stops here. No poller, no RMM channel, no update check and no sign-in
            // prompt.
            if (Array.IndexOf(args, "--preview") >= 0)
            {
                Preview();
                return;
            }

            UpdateTooltip();
            KeepOnTaskbar();
            // Self-update is allowed only outside a test folder and without --no-update.
            mayUpdate = Settings.TestFolder == "" && Array.IndexOf(args, "--no-update") < 0;

            if (Array.IndexOf(args, "--updated") >= 0)
            {
                icon.ShowBalloonTip(6000, Brand.NotifyName,
                    "Updated to version 1.35.96.", ToolTipIcon.Info);
            }

            // Both loops are background threads, so they never keep the process alive after the
            // message loop ends.
            new Thread(PollLoop) { IsBackground = true, Name = "HG PSA poller" }.Start();
            new Thread(ScreenTimeLoop) { IsBackground = true, Name = "HG screen time" }.Start();

            // Everything the RMM channel raises is marshalled to the UI thread.
            Rmm.Start(delegate
            {
                // The key and server are read on every call, so a later sign-in or server change
                // reaches the RMM channel without a restart.
                return settings.Key;
            }, delegate
            {
                return settings.Server;
            }, delegate(string message)
            {
                ui.BeginInvoke((MethodInvoker)delegate
                {
                    if (!NotifyGate.ShowInfo) return;
                    // Set before the balloon shows, so clicking it opens the new-ticket page.
                    sgnBalloon = true;
                    icon.ShowBalloonTip(15000, Brand.NotifyName, message, ToolTipIcon.Warning);
                });
            }, delegate(string message)
            {
                ui.BeginInvoke((MethodInvoker)delegate
                {
                    if (!NotifyGate.ShowInfo) return;
                    icon.ShowBalloonTip(8000, Brand.NotifyName, message, ToolTipIcon.Info);
                });
            }, delegate(string id, string title, string body, bool critical, string severity,
                bool ack, string alertKey)
            {
                ui.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        // Reads as (critical || severity == "critical") ? critical gate : info
                        // gate, because ?: binds looser than ||.
                        if (critical || severity == "critical" ? !NotifyGate.ShowCritical : !NotifyGate.ShowInfo) return;
                        // Critical is red, warning is amber and anything else is pink.
                        Color col = severity == "critical" || critical ? Brand.Red : severity == "warning" ? Brand.Amber : Brand.Pink;
                        if (ack)
                        {
                            // Broadcasts that need acknowledging are shown once per id for the
                            // life of the process. An empty id is never shown, and a repeat id is
                            // dropped.
                            if (id == "" || !shownMsgIds.Add(id)) return;
                            NoticeForm.ShowBroadcast(title, body, col, "Got it", delegate { PostMessageAck(id); });
                        }
                        else if (critical)
                        {
                            // settings.Key is read when the user acknowledges, not when the alert
                            // arrives.
                            NoticeForm.ShowCritical(title, body, delegate { AckAlert(alertKey, settings.Key); });
                        }
                        else
                        {
                            NoticeForm.ShowBroadcast(title, body, col, "OK", null);
                        }
                    }
                    catch { }
                });
            });
            WireDrive();

            Rmm.WireRemote(delegate(string sid, string tech, string mode)
            {
                ui.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        // Only an explicit Yes allows the session. Any other dialog result is sent
                        // as a refusal. The banner appears only after allowing.
                        using (ConsentPrompt prompt = new ConsentPrompt(tech))
                        {
                            bool allowed = prompt.ShowDialog() == DialogResult.Yes;
                            Rmm.RemoteDecide(sid, allowed);
                            if (allowed) ShowSessionBanner(sid, tech);
                        }
                    }
                    catch { }
                });
            }, delegate(string sid, string tech, bool isNotify)
            {
                ui.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        // Connect events show the banner every time. The toast is added only when
                        // the RMM asks for a notification.
                        ShowSessionBanner(sid, tech);
                        if (Settings.TestFolder == "") Installer.Launch(Application.ExecutablePath, "--support-sys-helper " + sid);   // the session's desktop side (SupportDesktop)
                        if (isNotify)
                            Toast.Show("hg-remote", Brand.Orange, "Remote support",
                                tech + " has connected to your PC",
                                "Someone from " + Brand.Name + " is remotely supporting this PC. You can end it from the banner.",
                                "", 9000, null);
                    }
                    catch { }
                });
            }, delegate
            {
                ui.BeginInvoke((MethodInvoker)delegate { HideSessionBanner(); });
            });

            bool openChat = Array.IndexOf(args, "--chat") >= 0;
            // Queued, so the chat opens once the message loop is running. It is ignored when not
            // signed in.
            if (openChat && Signed) ui.BeginInvoke((MethodInvoker)delegate { OpenTeamChat(0); });

            if (!Signed)
            {
                // At logon only nudge with a balloon; otherwise open the sign-in window.
                if (Array.IndexOf(args, "--startup") >= 0)
                {
                    icon.ShowBalloonTip(8000, Brand.NotifyName,
                        "Not signed in. Click here or right-click the HG icon to sign in.",
                        ToolTipIcon.Info);
                }
                else
                {
                    // Queued, so the sign-in window opens after the constructor returns and the
                    // message loop starts.
                    ui.BeginInvoke((MethodInvoker)ShowSignIn);
                }
            }
        }

        /// <summary>True when this device holds an RMM sign-in key.</summary>
        private bool Signed { get { return settings.Key != ""; } }

        /// <summary>Opens the new-ticket page, used when Secure Connect is missing.</summary>
        private void OpenSgnHelp()
        {
            Api.Open(settings.Server, Link("new", "/admin/hgpsa/new"));
        }

        /// <summary>Adds the red warning when the RMM reports Secure Connect is missing, so the
        /// user can log a ticket about it.</summary>
        private void AddSgnWarning()
        {
            if (!Rmm.SgnMissing || !Signed) return;
            ToolStripMenuItem warning = Item("⚠ HG Secure Connect is missing on this PC", null);
            warning.Enabled = false;
            warning.ForeColor = Brand.Red;
            menu.Items.Add(warning);
            if (Brand.On("tickets"))
            {
                menu.Items.Add(Item("    Log a ticket about it", delegate { OpenSgnHelp(); }));
            }
        }

        /// <summary>The device's overall Cyber Essentials state and its open items.</summary>
        private void AddComplianceLine(ToolStripItemCollection it)
        {
            if (!Signed || !Brand.On("compliance")) return;
            string state = Rmm.Compliance;
            // Any other compliance value, including empty, adds nothing to the menu.
            if (state != "ok" && state != "warn" && state != "fail") return;
            string text = state == "ok" ? "✔ Your device is Cyber Essentials compliant"
                        : state == "warn" ? "▲ Cyber Essentials compliant, minor issues"
                        : "✖ Your device is not Cyber Essentials compliant";
            ToolStripMenuItem header = Item(text, null);
            header.Enabled = false;
            header.ForeColor = state == "ok" ? Brand.Green : state == "warn" ? Brand.Amber : Brand.Red;
            it.Add(header);
            if (state != "ok")
            {
                List<string> items = Rmm.ComplianceItems;
                if (items != null)
                {
                    int shown = 0;
                    foreach (string p in items)
                    {
                        // At most six open items are listed. For example, 9 items show 6 bullets
                        // and then "…and 3 more".
                        if (shown >= 6) break;
                        ToolStripMenuItem bullet = Item("    • " + p, null);
                        bullet.Enabled = false;
                        bullet.ForeColor = Brand.Amber;
                        it.Add(bullet);
                        shown++;
                    }
                    // True only when the list was cut short.
                    if (items.Count > shown)
                    {
                        ToolStripMenuItem more = Item("    …and " + (items.Count - shown) + " more — we are on it", null);
                        more.Enabled = false;
                        more.ForeColor = Color.FromArgb(138, 138, 138);
                        it.Add(more);
                    }
                }
            }
        }

        /// <summary>This device's own Zero Trust state in the menu.</summary>
        private void AddZeroTrustLine(ToolStripItemCollection it)
        {
            if (!Signed || !Rmm.ZtActive || !Brand.On("zero_trust")) return;
            if (Rmm.ZtPaused)
            {
                ToolStripMenuItem paused = Item("⏸ Zero Trust is paused (resumes within the hour)", null);
                paused.Enabled = false;
                paused.ForeColor = Brand.Amber;
                it.Add(paused);
                return;
            }
            ToolStripMenuItem header = Item("🛡 Zero Trust is protecting this PC", null);
            header.Enabled = false;
            header.ForeColor = Brand.Green;
            it.Add(header);
            if (Rmm.ZtMayPause)
            {
                it.Add(Item("    Pause Zero Trust for 1 hour", delegate { PauseZeroTrust(); }));
            }
        }

        /// <summary>Pauses Zero Trust for one hour so files can be moved between machines. It
        /// switches back on by itself.</summary>
        private void PauseZeroTrust()
        {
            // The RMM call runs on the pool so the menu click returns at once. The result is
            // marshalled back.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = Rmm.PauseZeroTrust();
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        icon.ShowBalloonTip(8000, Brand.NotifyName, ok
                            ? "Zero Trust is paused for one hour, so you can move files between machines. It switches back on by itself."
                            : "Zero Trust could not be paused right now. Please try again, or contact WelreNix.",
                            ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                        // Rebuilt so the menu reflects the new paused state.
                        BuildMenu();
                    });
                }
                catch { }
            });
        }

        /// <summary>The LAN Zero Trust line in the tray menu: its current state, when a pause
        /// ends, and the resume and pause entries where pausing is allowed.</summary>
        private void AddLanZeroTrustLine(ToolStripItemCollection it)
        {
            if (!Signed || !Rmm.LanztOn) return;
            // Current time in Unix seconds, the same scale as the pause-until values.
            int now = UnixNow();
            // The later of the server and local pause ends wins. For example, 1000 and 1600 give
            // 1600.
            int pausedUntil = Math.Max(Rmm.LanztPausedUntil, Rmm.LanztLocalPausedUntil);
            // The server's paused flag alone also counts as paused. With no future end time, the
            // resume time is left out.
            bool paused = Rmm.LanztPaused || pausedUntil > now;
            if (paused)
            {
                string when = pausedUntil > now
                    ? " (resumes at " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(pausedUntil).ToLocalTime().ToString("HH:mm") + ")"
                    : "";
                ToolStripMenuItem header = Item("⏸ LAN Zero Trust is paused" + when, null);
                header.Enabled = false;
                header.ForeColor = Brand.Amber;
                it.Add(header);
            }
            else if (Rmm.LanztMode == "enforce")
            {
                ToolStripMenuItem header = Item("🧱 LAN Zero Trust is protecting this device", null);
                header.Enabled = false;
                header.ForeColor = Brand.Green;
                it.Add(header);
            }
            else if (Rmm.LanztMode == "audit")
            {
                ToolStripMenuItem header = Item("🧱 LAN Zero Trust: audit mode", null);
                header.Enabled = false;
                header.ForeColor = Brand.Amber;
                it.Add(header);
            }
            else
            {
                ToolStripMenuItem header = Item("🧱 LAN Zero Trust: off", null);
                header.Enabled = false;
                header.ForeColor = Brand.Grey;
                it.Add(header);
            }
            // Without pause rights, neither resume nor pause is offered. The "managed" note
            // appears only in locked mode.
            if (!Rmm.LanztCanPause)
            {
                if (Rmm.LanztPauseMode == "locked")
                {
                    ToolStripMenuItem managed = Item("    🔒 Managed by your IT provider", null);
                    managed.Enabled = false;
                    managed.ForeColor = Brand.Grey;
                    it.Add(managed);
                }
                return;
            }
            if (paused)
            {
                it.Add(Item("    Resume LAN Zero Trust now", delegate { MenuLanztResume(); }));
            }
            ToolStripMenuItem pause = Item(paused ? "    Pause LAN Zero Trust again…" : "    Pause LAN Zero Trust…", null);
            KeyValuePair<int, string>[] opts = Rmm.LanztDurationList();
            // Fallback choices when the RMM sends no durations: 30 minutes, 1 hour and 4 hours, in
            // seconds.
            if (opts == null || opts.Length == 0)
                opts = new KeyValuePair<int, string>[] { new KeyValuePair<int, string>(1800, "30 minutes"), new KeyValuePair<int, string>(3600, "1 hour"), new KeyValuePair<int, string>(14400, "4 hours") };
            foreach (KeyValuePair<int, string> opt in opts)
            {
                // Copied into locals so each submenu handler keeps its own duration and label.
                int secs = opt.Key;
                string lbl = opt.Value;
                pause.DropDownItems.Add(new ToolStripMenuItem("For " + lbl + "…", null, delegate { MenuLanztPause(secs, lbl); }));
            }
            it.Add(pause);
        }

        /// <summary>Pause LAN Zero Trust from the menu. If the pause password is set, it is asked
        /// for here.</summary>
        private void MenuLanztPause(int seconds, string label)
        {
            // The password is asked for on the UI thread before any work is queued.
            string pw = null;
            if (Rmm.LanztNeedsPassword)
            {
                pw = AskBox.AskPassword("Pause LAN Zero Trust for " + label + " on this device.\r\nEnter the pause password from HG RMM to confirm.",
                    "Pause LAN Zero Trust", "Pause");
                // Null means the dialog was cancelled, and nothing is sent.
                if (pw == null) return;
            }
            // The pause request goes over the network, so it runs off the UI thread.
            ThreadPool.QueueUserWorkItem(delegate { MenuLanztDoPause(seconds, pw); });
        }

        /// <summary>Resume LAN Zero Trust early from the menu.</summary>
        private void MenuLanztResume()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = Rmm.LanztResume();
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        icon.ShowBalloonTip(6000, Brand.NotifyName, ok
                            ? "LAN Zero Trust is being turned back on."
                            : "LAN Zero Trust could not be resumed right now. Please try again in a moment.",
                            ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                        BuildMenu();
                    });
                }
                catch { }
            });
        }

        /// <summary>Adds the elevation section to the menu: install a program (trusted members
        /// only), the admin-rights or approval countdown, or the entries to request admin rights
        /// and elevated tools.</summary>
        private void AddElevationLine(ToolStripItemCollection it)
        {
            if (!Signed || !Brand.On("elevation")) return;
            if (Rmm.TrustedMay)
            {
                it.Add(Item("📦 Install a program (trusted)…", delegate { PickAndInstall(); }));
            }
            // Active rights take precedence over a pending request. Either one replaces the
            // request entries.
            int remaining = Rmm.ElevRemaining;
            if (remaining > 0)
            {
                // elevCountItem points at the visible countdown entry so it can be updated in
                // place. elevCountActive tells which kind it is.
                elevCountActive = true;
                elevCountItem = Item("🔑 Admin rights active — " + FormatLeft(remaining) + " left", null);
                elevCountItem.Enabled = false;
                elevCountItem.ForeColor = Brand.Green;
                it.Add(elevCountItem);
                return;
            }
            int pending = Rmm.ElevPending;
            if (pending > 0)
            {
                elevCountActive = false;
                elevCountItem = Item("⏳ Waiting for approval — " + FormatLeft(pending) + " left", null);
                elevCountItem.Enabled = false;
                elevCountItem.ForeColor = Brand.Amber;
                it.Add(elevCountItem);
                return;
            }
            // Cleared so no countdown updates an entry that is no longer shown.
            elevCountItem = null;
            // Request entries appear only when the RMM allows it and nothing is active or pending.
            if (!Rmm.ElevMayRequest) return;
            it.Add(Item("🔑 Request admin rights…", delegate { PromptAndRequest(); }));
            ToolStripMenuItem tools = Item("🔧 Request an elevated tool…", null);
            foreach (string[] tool in ElevTools)
            {
                string toolKey = tool[0];
                string toolLabel = tool[1];
                tools.DropDownItems.Add(Item(toolLabel, delegate { PromptAndRequestTool(toolKey, toolLabel); }));
            }
            it.Add(tools);
        }

        /// <summary>Request an elevated tool. The request runs on a background thread, so the
        /// tray never stalls waiting on the network.</summary>
        private void PromptAndRequestTool(string toolKey, string label)
        {
            // Null means the user cancelled. An empty reason is still sent.
            string reason = AskBox.Ask(
                "Briefly, what change do you need to make? An engineer approves it, then " + label + " opens as administrator.",
                "Request " + label);
            if (reason == null) return;
            // Cleared so a later click on the admin-rights offer balloon does not start a second
            // request.
            Rmm.OfferPending = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Rmm.ElevResult res = Rmm.RequestTool(toolKey, reason);
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        if (res.Ok)
                        {
                            // These states mean the tool opens straight away. Any other successful
                            // state is treated as waiting for approval.
                            if (res.State == "approved" || res.State == "granted" || res.State == "active")
                                icon.ShowBalloonTip(6000, Brand.NotifyName, "Approved — " + label + " is opening as administrator.", ToolTipIcon.Info);
                            else
                                icon.ShowBalloonTip(6000, Brand.NotifyName, "Sent to an engineer to approve. " + label + " opens here once it's granted.", ToolTipIcon.Info);
                        }
                        else
                            icon.ShowBalloonTip(6000, Brand.NotifyName, res.Error != "" ? res.Error : "The request could not be sent. Please contact WelreNix.", ToolTipIcon.Warning);
                    });
                }
                catch { }
            });
        }

        /// <summary>Formats the remaining seconds as <c>Xm YYs</c>, or <c>Xs</c> under a minute.</summary>
        private static string FormatLeft(int secs)
        {
            // For example, 125 gives "2m 05s", 60 gives "1m 00s" and 59 gives "59s".
            if (secs >= 60) return (secs / 60) + "m " + (secs % 60).ToString("00") + "s";
            return secs + "s";
        }

        private void AddVpnLine()
        {
            // Adds directly to the menu rather than to a passed collection. Shown only for a
            // signed-in device with an assigned VPN and the feature branded on.
            if (!Signed || !WinVpn.Assigned || !Brand.On("vpn")) return;
            string name = WinVpn.Name;
            string state = WinVpn.State();
            if (state == "on")
            {
                string up = WinVpn.UptimeLabel();
                ToolStripMenuItem header = Item("🔒 VPN: " + name + " — Connected" + (up != "" ? " · " + up : ""), null);
                header.Enabled = false;
                header.ForeColor = Brand.Green;
                menu.Items.Add(header);
                ToolStripMenuItem sub = Item("Disconnect the VPN for…", null);
                sub.DropDownItems.Add(Item("15 minutes", delegate { VpnSnooze(15); }));
                sub.DropDownItems.Add(Item("30 minutes", delegate { VpnSnooze(30); }));
                sub.DropDownItems.Add(Item("1 hour", delegate { VpnSnooze(60); }));
                sub.DropDownItems.Add(Item("2 hours", delegate { VpnSnooze(120); }));
                sub.DropDownItems.Add(Item("4 hours", delegate { VpnSnooze(240); }));
                // -1 asks for the snooze to last until the next reboot.
                sub.DropDownItems.Add(Item("Until next reboot", delegate { VpnSnooze(-1); }));
                menu.Items.Add(sub);
                menu.Items.Add(Item("     Turn the VPN off", delegate { VpnDisconnect(); }));
                return;
            }
            if (state == "snoozed")
            {
                // A snooze end of DateTime.MaxValue is also shown as lasting until the next
                // reboot.
                string until = WinVpn.SnoozeUntilReboot || WinVpn.SnoozeEndsAt == DateTime.MaxValue
                    ? "until next reboot" : "until " + WinVpn.SnoozeEndsAt.ToString("HH:mm");
                ToolStripMenuItem header = Item("🔓 VPN: " + name + " — Off (" + until + ")", null);
                header.Enabled = false;
                header.ForeColor = Brand.Amber;
                menu.Items.Add(header);
                menu.Items.Add(Item("     Reconnect now", delegate { VpnConnect(); }));
                return;
            }
            // Any state other than "on" or "snoozed" is shown as disconnected.
            ToolStripMenuItem off = Item("🔓 VPN: " + name + " — Disconnected", null);
            off.Enabled = false;
            off.ForeColor = Brand.Amber;
            menu.Items.Add(off);
            menu.Items.Add(Item("     Connect", delegate { VpnConnect(); }));
        }

    }
}
