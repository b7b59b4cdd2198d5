using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // Site network tests — plain-English checks that the network at this site actually works.
    internal sealed class NetworkTestsForm : Form
    {
        static Color PageBg { get { return TrayTheme.Bg; } }
        static Color CardBg { get { return TrayTheme.Surface; } }
        static Color CardLine { get { return TrayTheme.Line; } }
        static Color Ink { get { return TrayTheme.Ink; } }
        static Color Muted { get { return TrayTheme.Sub; } }

        readonly FlowLayoutPanel list;
        readonly Button runBtn;
        readonly Label statusLbl;
        readonly List<SiteNet.Result> results = new List<SiteNet.Result>();
        volatile bool running;

        public NetworkTestsForm()
        {
            Text = Brand.Name + " · Site network tests";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true; MaximizeBox = true; ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(560), Brand.S(620));
            MinimumSize = new Size(Brand.S(460), Brand.S(420));
            BackColor = PageBg;
            DoubleBuffered = true;

            var title = new Panel { Size = new Size(Brand.S(360), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = PageBg };
            title.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Font f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                {
                    g.DrawString("Site network tests", f, b, 0, Brand.S(2));
                }
            };
            Controls.Add(title);

            statusLbl = new Label { AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9.5f), Location = new Point(Brand.S(22), Brand.S(46)), BackColor = Color.Transparent, Text = "Run the tests to check this site's network." };
            Controls.Add(statusLbl);

            // The list height leaves 132 px: 72 above it for the title and status, and 60 below it
            // for the button row. At the 620 px default height that gives 488 px, ending at 560,
            // just above the buttons at 572.
            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = PageBg,
                Location = new Point(Brand.S(16), Brand.S(72)), Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132))
            };
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(list);

            runBtn = MakeButton("Run tests", true);
            runBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            runBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            runBtn.Click += (a, b) => Start();
            Controls.Add(runBtn);

            var copy = MakeButton("Copy report", false);
            copy.Location = new Point(runBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            copy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            copy.Click += (a, b) => CopyReport();
            Controls.Add(copy);

            // The first run starts as soon as the window is shown.
            Shown += (s, e) => Start();
        }

        Button MakeButton(string text, bool primary)
        {
            return new Button { Text = text, AutoSize = false, Size = new Size(Brand.S(120), Brand.S(32)), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg,
                ForeColor = (primary && !TrayTheme.IsCyber) ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink),
                Cursor = Cursors.Hand, TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : CardLine), MouseOverBackColor = TrayTheme.MenuHover } };
        }

        // Run every check on a background thread, adding a card as each one finishes.
        void Start()
        {
            // Start is called both from Shown and from the Run button, so this flag stops a second
            // pass while one is still running.
            if (running) return;
            running = true; runBtn.Enabled = false; runBtn.Text = "Running…";
            results.Clear();
            list.Controls.Clear();
            // The list of check names is taken here on the UI thread, before the worker starts.
            string[] names = SiteNet.Names();
            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (string name in names)
                {
                    // The status is posted before each check, so the label shows which check is in
                    // progress while it runs.
                    try { SafeSetStatus("Checking: " + name + "…"); } catch { }
                    SiteNet.Result r;
                    try { r = SiteNet.Run(name); }
                    catch (Exception ex) { r = new SiteNet.Result { Title = name, Level = SiteNet.Level.Warn, Status = "Couldn't run", Detail = ex.Message }; }
                    // CopyReport reads the list on the UI thread while this runs, so both lock it.
                    lock (results) results.Add(r);
                    try
                    {
                        // Controls may only be touched on the UI thread. BeginInvoke queues the
                        // card, and the catch swallows the call failing if the form closes between
                        // the handle check and the call.
                        if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => AddCard(r)));
                    }
                    catch { }
                }
                try
                {
                    // This is queued after every AddCard, and BeginInvoke runs calls in order, so
                    // "Done" only shows after the last card has been added.
                    if (IsHandleCreated) BeginInvoke((MethodInvoker)(() =>
                    {
                        running = false; runBtn.Enabled = true; runBtn.Text = "Run again";
                        statusLbl.Text = "Done — " + results.Count + " checks. " + DateTime.Now.ToString("HH:mm:ss");
                    }));
                }
                catch { }
            });
        }

        void SafeSetStatus(string text)
        {
            try { if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => statusLbl.Text = text)); }
            catch { }
        }

        /// <summary>
        /// The stripe colour and status text colour come from the level. Any level other than Ok,
        /// Warn or Bad gets the neutral accent.
        /// </summary>
        Color Accent(SiteNet.Level lvl)
        {
            switch (lvl)
            {
                case SiteNet.Level.Ok: return Color.FromArgb(46, 125, 50);
                case SiteNet.Level.Warn: return Color.FromArgb(199, 122, 0);
                case SiteNet.Level.Bad: return Color.FromArgb(196, 50, 43);
                default: return TrayTheme.IsCyber ? TrayTheme.Cyan : Color.FromArgb(51, 102, 204);
            }
        }

        void AddCard(SiteNet.Result r)
        {
            // The width is kept 12 px under the list's client width so cards never force a
            // horizontal scroll bar. Height grows with the labels.
            var card = new Panel { Width = list.ClientSize.Width - Brand.S(12), BackColor = CardBg, Margin = new Padding(0, 0, 0, Brand.S(8)), Padding = new Padding(Brand.S(10)), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            Color accent = Accent(r.Level);
            var bar = new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = accent };
            card.Controls.Add(bar);
            var title = new Label { Text = r.Title, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Ink, Location = new Point(Brand.S(14), Brand.S(8)), BackColor = Color.Transparent };
            card.Controls.Add(title);
            // A MaximumSize height of 0 means no height limit, so the auto-sized label wraps at
            // the card width minus 30 px instead of widening the card.
            var status = new Label { Text = r.Status, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = accent, Location = new Point(Brand.S(14), Brand.S(28)), MaximumSize = new Size(card.Width - Brand.S(30), 0), BackColor = Color.Transparent };
            card.Controls.Add(status);
            int detailTop = Brand.S(50);
            if (!string.IsNullOrEmpty(r.Detail))
            {
                var detail = new Label { Text = r.Detail, AutoSize = true, Font = new Font("Consolas", 9f), ForeColor = Muted, Location = new Point(Brand.S(14), detailTop), MaximumSize = new Size(card.Width - Brand.S(30), 0), BackColor = Color.Transparent };
                card.Controls.Add(detail);
            }
            list.Controls.Add(card);
            // The width is set again once the card is in the list, because adding it can change
            // the list's client width, for example when a vertical scroll bar appears.
            card.Width = list.ClientSize.Width - Brand.S(12);
        }

        void CopyReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("WelreNix — site network tests");
            sb.AppendLine(Environment.MachineName + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine(new string('-', 40));
            SiteNet.Result[] done;
            lock (results) done = results.ToArray();
            foreach (SiteNet.Result r in done)
            {
                // Each result gives a line such as "[WARN] Title — Status", then its detail if
                // present, then a blank line.
                sb.AppendLine("[" + r.Level.ToString().ToUpperInvariant() + "] " + r.Title + " — " + r.Status);
                if (!string.IsNullOrEmpty(r.Detail)) sb.AppendLine(r.Detail);
                sb.AppendLine();
            }
            // Setting the clipboard can throw, for example while another program holds it. The
            // error is swallowed and the status is left unchanged.
            try { Clipboard.SetText(sb.ToString()); statusLbl.Text = "Report copied to the clipboard."; }
            catch { }
        }
    }
}
