using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// The frame the "Fix a problem" windows share with OutlookOptimiseForm and WinSecScanForm: a
    /// heading, a status line, a scrolling list of cards with a coloured side bar, and a row of
    /// buttons along the bottom. Work runs on a pool thread and comes back through BeginInvoke.
    /// </summary>
    internal abstract class CardForm : Form
    {
        protected static readonly Color Good = Color.FromArgb(46, 125, 50), Amber = Color.FromArgb(199, 122, 0), Bad = Color.FromArgb(196, 50, 43);
        protected static Color Neutral { get { return TrayTheme.IsCyber ? TrayTheme.Cyan : Color.FromArgb(51, 102, 204); } }

        protected readonly FlowLayoutPanel list;
        protected readonly Label statusLbl;
        /// <summary>One job at a time; volatile because the worker clears it when the window is gone.</summary>
        protected volatile bool busy;
        private int nextX;

        protected CardForm(string heading, string status)
        {
            Text = Brand.Name + " · " + heading;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true; MaximizeBox = true; ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(580), Brand.S(600));
            MinimumSize = new Size(Brand.S(480), Brand.S(420));
            BackColor = TrayTheme.Bg;
            DoubleBuffered = true;

            Panel header = new Panel { Size = new Size(Brand.S(440), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = TrayTheme.Bg };
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Font f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Ink))
                    e.Graphics.DrawString(heading, f, b, 0, Brand.S(2));
            };
            Controls.Add(header);

            statusLbl = new Label { AutoSize = true, ForeColor = TrayTheme.Sub, Font = new Font("Segoe UI", 9.5f), Location = new Point(Brand.S(22), Brand.S(46)), BackColor = Color.Transparent, Text = status };
            Controls.Add(statusLbl);

            // S(72) above for the heading and status, S(60) below for the button row.
            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = TrayTheme.Bg,
                Location = new Point(Brand.S(16), Brand.S(72)), Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(list);
            nextX = Brand.S(16);
        }

        /// <summary>Adds a button to the bottom row, left to right.</summary>
        protected Button AddButton(string text, bool primary, int width, EventHandler click)
        {
            Button b = MakeButton(text, primary, width);
            b.Location = new Point(nextX, ClientSize.Height - Brand.S(48));
            b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            b.Click += click;
            Controls.Add(b);
            nextX = b.Right + Brand.S(8);
            return b;
        }

        /// <summary>Adds any control (an address box) to the bottom row.</summary>
        protected void AddToRow(Control c, int width)
        {
            c.Size = new Size(Brand.S(width), c.Height);
            c.Location = new Point(nextX, ClientSize.Height - Brand.S(48) + (Brand.S(32) - c.Height) / 2);
            c.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(c);
            nextX = c.Right + Brand.S(8);
        }

        private static Button MakeButton(string text, bool primary, int width)
        {
            return new Button
            {
                Text = text, AutoSize = false, Size = new Size(Brand.S(width), Brand.S(32)), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : TrayTheme.Surface,
                ForeColor = primary && !TrayTheme.IsCyber ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Ink),
                Cursor = Cursors.Hand, TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : TrayTheme.Line), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        /// <summary>
        /// One card: side bar and value in the accent colour, the title, an optional detail, and
        /// an optional button on the right (returned, so its handler can disable it).
        /// </summary>
        protected Button AddCard(string title, string value, Color accent, string detail, string button, Action<Button> click)
        {
            Panel card = new Panel { Width = list.ClientSize.Width - Brand.S(12), BackColor = TrayTheme.Surface, Margin = new Padding(0, 0, 0, Brand.S(8)), Padding = new Padding(Brand.S(10)), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            card.Controls.Add(new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = accent });
            int textW = card.Width - Brand.S(button == null ? 30 : 130);
            card.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = TrayTheme.Ink, Location = new Point(Brand.S(14), Brand.S(8)), MaximumSize = new Size(textW, 0), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = value, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = accent, Location = new Point(Brand.S(14), Brand.S(28)), MaximumSize = new Size(textW, 0), BackColor = Color.Transparent });
            if (!string.IsNullOrEmpty(detail))
                card.Controls.Add(new Label { Text = detail, AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = TrayTheme.Sub, Location = new Point(Brand.S(14), Brand.S(50)), MaximumSize = new Size(textW, 0), BackColor = Color.Transparent });
            Button b = null;
            if (button != null)
            {
                b = MakeButton(button, false, 100);
                b.Size = new Size(Brand.S(100), Brand.S(28));
                b.Location = new Point(card.Width - Brand.S(112), Brand.S(10));
                Button captured = b;
                b.Click += delegate { click(captured); };
                card.Controls.Add(b);
            }
            list.Controls.Add(card);
            // Set again once added: the new card can bring up the scroll bar and narrow the list.
            card.Width = list.ClientSize.Width - Brand.S(12);
            return b;
        }

        /// <summary>
        /// Runs work on a pool thread and hands its result to done on the UI thread; a window closed
        /// meanwhile only has busy cleared.
        /// </summary>
        protected void Work<T>(Func<T> work, Action<T> done)
        {
            busy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                T r = default(T);
                try { r = work(); } catch { }
                try
                {
                    if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { busy = false; done(r); });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }
    }

    /// <summary>The Windows network settings window over NetOpt: OutlookOptimiseForm's window for the network.</summary>
    internal sealed class NetworkOptimiseForm : CardForm
    {
        private readonly Button optimiseBtn, restoreBtn;

        public NetworkOptimiseForm() : base("Speed up my network", "Checking the network settings…")
        {
            optimiseBtn = AddButton("Optimise", true, 120, delegate { Apply(false); });
            restoreBtn = AddButton("Restore defaults", false, 150, delegate { Apply(true); });
            Shown += delegate { Reload(""); };
        }

        /// <summary>Re-reads every setting; note (the last action's outcome) leads the status line.</summary>
        private void Reload(string note)
        {
            if (busy) return;
            optimiseBtn.Enabled = restoreBtn.Enabled = false;
            statusLbl.Text = "Checking the network settings…";
            list.Controls.Clear();
            Work(delegate { return NetOpt.Check(); }, delegate(List<NetOpt.Item> items)
            {
                items = items ?? new List<NetOpt.Item>();
                int todo = 0;
                foreach (NetOpt.Item it in items)
                {
                    if (!it.Optimal) todo++;
                    AddCard(it.Title, it.Optimal ? "✓ " + it.Current : it.Current + "  →  " + it.Recommended, it.Optimal ? Good : Amber, it.Detail, null, null);
                }
                statusLbl.Text = note + (todo == 0 ? "The network settings are already tuned." : todo + (todo == 1 ? " setting could be improved." : " settings could be improved."));
                optimiseBtn.Enabled = restoreBtn.Enabled = true;
            });
        }

        private void Apply(bool restore)
        {
            if (busy) return;
            if (BrandBox.Show(this, "This will " + (restore ? "put Windows' default network settings back" : "apply the recommended network settings") + ". Windows will ask for permission (administrator).\r\n\r\nContinue?",
                Brand.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            optimiseBtn.Enabled = restoreBtn.Enabled = false;
            statusLbl.Text = restore ? "Restoring defaults…" : "Applying settings…";
            Work(delegate { return NetOpt.Apply(restore); }, delegate(string err)
            {
                Reload(err == "" ? (restore ? "Defaults restored. " : "Applied; some changes take effect after a restart. ")
                    : err == "cancelled" ? "Left as it was — permission wasn't given. " : "Couldn't change the settings: " + err + " ");
            });
        }
    }

    /// <summary>Battery saver: on or off now, the level at which it turns itself on, and two ways to set that.</summary>
    internal sealed class BatterySaverForm : CardForm
    {
        public BatterySaverForm() : base("Battery saver", "Reading the battery settings…")
        {
            ClientSize = new Size(Brand.S(520), Brand.S(420));
            // 100% keeps it on whenever the PC is unplugged; 20% is Windows' own default.
            AddButton("Turn on", true, 120, delegate { Set(100); });
            AddButton("Back to normal", false, 140, delegate { Set(20); });
            Shown += delegate { Reload("Battery saver only works while the PC runs on battery."); };
        }

        /// <summary>Reads the state again; note becomes the status line.</summary>
        private void Reload(string note)
        {
            if (busy) return;
            list.Controls.Clear();
            Work(delegate { return new[] { BatterySaver.Active() ? 1 : 0, BatterySaver.Percent(), BatterySaver.Threshold() }; }, delegate(int[] v)
            {
                if (v == null) return;
                AddCard("Battery saver", v[0] == 1 ? "On" : "Off", v[0] == 1 ? Good : Neutral, "It dims the screen and holds back background apps and syncing, so the battery lasts longer.", null, null);
                AddCard("Battery", v[1] < 0 ? "No battery found" : v[1] + "%", Neutral, "", null, null);
                AddCard("Turns on by itself at", v[2] < 0 ? "unknown" : v[2] >= 100 ? "always, on battery" : v[2] + "% battery", Neutral, "", null, null);
                statusLbl.Text = note;
            });
        }

        private void Set(int percent)
        {
            if (busy) return;
            statusLbl.Text = "Changing the battery settings…";
            Work(delegate { return BatterySaver.SetThreshold(percent); }, delegate(bool ok)
            {
                Reload(!ok ? "Couldn't change the battery settings." : percent >= 100 ? "Battery saver now runs whenever the PC is on battery." : "Battery saver turns on by itself at " + percent + "% again.");
            });
        }
    }

    /// <summary>"Why can't I reach this?": an address, Check, and a card for each step WinReach took.</summary>
    internal sealed class WinReachForm : CardForm
    {
        private readonly TextBox address;
        private readonly Button checkBtn;

        public WinReachForm() : base("Why can't I reach this?", "Type a website or service address and press Check.")
        {
            address = new TextBox { Font = new Font("Segoe UI", 10f) };
            AddToRow(address, 300);
            checkBtn = AddButton("Check", true, 120, delegate { Check(); });
            AcceptButton = checkBtn;
        }

        private void Check()
        {
            if (busy) return;
            string typed = address.Text;
            checkBtn.Enabled = false;
            list.Controls.Clear();
            statusLbl.Text = "Checking " + WinReach.Host(typed) + "…";
            Work(delegate { return WinReach.Test(typed); }, delegate(List<WinReach.Step> steps)
            {
                steps = steps ?? new List<WinReach.Step>();
                WinReach.Step failed = steps.Find(delegate(WinReach.Step s) { return !s.Ok; });
                foreach (WinReach.Step s in steps) AddCard(s.Name, s.Ok ? "✓ OK" : "✗ Failed here", s.Ok ? Good : Bad, s.Detail, null, null);
                statusLbl.Text = failed == null && steps.Count > 0 ? "Reachable — every step worked." : "Stopped at: " + (failed != null ? failed.Name : "the start") + ".";
                checkBtn.Enabled = true;
            });
        }
    }

    /// <summary>
    /// The software catalogue the organisation offers (from the server); Install asks the server,
    /// and the RMM side installs it in the background with the rights it needs.
    /// </summary>
    internal sealed class WinAppCatalogForm : CardForm
    {
        private readonly string server, key;

        public WinAppCatalogForm(string server, string key) : base("Install software", "Loading the software catalogue…")
        {
            this.server = server; this.key = key;
            AddButton("Refresh", true, 120, delegate { Reload(); });
            Shown += delegate { Reload(); };
        }

        private void Reload()
        {
            if (busy) return;
            list.Controls.Clear();
            statusLbl.Text = "Loading the software catalogue…";
            Work(delegate { return Api.Post(server, "/oblenia/agent/software/catalog", new Dictionary<string, object>(), key); }, delegate(ApiResult r)
            {
                if (r == null || !r.Ok) { statusLbl.Text = "Couldn't load the catalogue. Check your connection and press Refresh."; return; }
                object[] apps = Json.Arr(r.Data, "apps") ?? new object[0];
                foreach (object o in apps)
                {
                    Dictionary<string, object> a = o as Dictionary<string, object>;
                    if (a == null) continue;
                    bool installed = Json.Bool(a, "installed");
                    AddCard(Json.Str(a, "name"), installed ? "✓ Installed" : Json.Str(a, "publisher"), installed ? Good : Neutral, Json.Str(a, "detail"),
                        installed ? null : "Install", delegate(Button b) { SoftwareRequest.Install(this, server, key, Json.Str(a, "id"), Json.Str(a, "name"), b, statusLbl); });
                }
                statusLbl.Text = apps.Length == 0 ? "Nothing is offered in the catalogue yet." : apps.Length + (apps.Length == 1 ? " app" : " apps") + " you can install without an administrator.";
            });
        }
    }

    /// <summary>The software-updates window: the updates the server knows this PC is missing, each installable.</summary>
    internal sealed class AppUpdatesForm : CardForm
    {
        private readonly string server, key;

        public AppUpdatesForm() : base("Software updates", "Looking for updates…")
        {
            Settings s = Settings.Load();
            server = s.Server; key = s.Key;
            AddButton("Refresh", true, 120, delegate { Reload(); });
            Shown += delegate { Reload(); };
        }

        private void Reload()
        {
            if (busy) return;
            list.Controls.Clear();
            statusLbl.Text = "Looking for updates…";
            Work(delegate { return Api.Post(server, "/oblenia/agent/software/updates", new Dictionary<string, object>(), key); }, delegate(ApiResult r)
            {
                if (r == null || !r.Ok) { statusLbl.Text = "Couldn't check for updates. Check your connection and press Refresh."; return; }
                object[] updates = Json.Arr(r.Data, "updates") ?? new object[0];
                foreach (object o in updates)
                {
                    Dictionary<string, object> u = o as Dictionary<string, object>;
                    if (u == null) continue;
                    AddCard(Json.Str(u, "name"), Json.Str(u, "current") + "  →  " + Json.Str(u, "available"), Amber, "", "Update",
                        delegate(Button b) { SoftwareRequest.Install(this, server, key, Json.Str(u, "id"), Json.Str(u, "name"), b, statusLbl); });
                }
                statusLbl.Text = updates.Length == 0 ? "Everything is up to date." : updates.Length + (updates.Length == 1 ? " update is" : " updates are") + " waiting.";
            });
        }
    }

    /// <summary>The install (or update) request both software windows send.</summary>
    internal static class SoftwareRequest
    {
        public static void Install(Control owner, string server, string key, string id, string name, Button button, Label status)
        {
            button.Enabled = false;
            status.Text = "Asking for " + name + "…";
            ThreadPool.QueueUserWorkItem(delegate
            {
                ApiResult r = null;
                try { r = Api.Post(server, "/oblenia/agent/software/install", new Dictionary<string, object> { { "id", id } }, key); } catch { }
                try
                {
                    owner.BeginInvoke((MethodInvoker)delegate
                    {
                        bool ok = r != null && r.Ok;
                        status.Text = ok ? name + " is on its way — it installs in the background within a few minutes."
                            : "Couldn't ask for " + name + (r != null && Json.Str(r.Data, "error") != "" ? ": " + Json.Str(r.Data, "error") : ". Please try again.");
                        button.Text = ok ? "Requested" : button.Text;
                        button.Enabled = !ok;
                    });
                }
                catch { }
            });
        }
    }
}
