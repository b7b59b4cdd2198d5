using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // A friendly view of recent application crashes / hangs. No technical detail —
    // just which apps let go and roughly when, with a shareable copy for support tickets.
    internal sealed class WinCrashForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Button refreshBtn;
        private readonly Label statusLbl;
        /// <summary>
        /// Re-entry guard. It is set and cleared on the UI thread, except when the worker finds no
        /// window handle and clears it itself; that worker-side write is why it is volatile.
        /// </summary>
        private volatile bool busy;
        /// <summary>
        /// Plain-text summary from the last completed refresh. It is empty until one finishes, so
        /// an early copy sends only the heading line.
        /// </summary>
        private string lastSummary = "";

        // Theme-aware colors — resolved at paint/construct time so the window themes
        // with the chosen skin instead of hardcoding Telrezo blue.
        private static Color PageBg { get { return TrayTheme.Bg; } }
        private static Color CardBg { get { return TrayTheme.Surface; } }
        private static Color CardLine { get { return TrayTheme.Line; } }
        private static Color Ink { get { return TrayTheme.Ink; } }
        private static Color Muted { get { return TrayTheme.Sub; } }

        public WinCrashForm()
        {
            Text = Brand.Name + " · What crashed?";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = true;
            // A failed icon load costs the window only its icon; the dialog still opens.
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(560), Brand.S(520));
            MinimumSize = new Size(Brand.S(460), Brand.S(380));
            BackColor = PageBg;
            DoubleBuffered = true;

            var header = new Panel { Size = new Size(Brand.S(420), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = PageBg };
            header.Paint += (sender, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (var f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (var br = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                {
                    g.DrawString("What crashed recently", f, br, 0, Brand.S(2));
                }
            };
            Controls.Add(header);

            statusLbl = new Label
            {
                AutoSize = true,
                ForeColor = Muted,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(Brand.S(22), Brand.S(46)),
                BackColor = Color.Transparent,
                Text = "Reading recent crash reports…"
            };
            Controls.Add(statusLbl);

            // Leaves Brand.S(72) above for the header and status line and Brand.S(60) below for
            // the button row. All-side anchoring lets the list grow with the window while the
            // buttons stay pinned to the bottom.
            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = PageBg,
                Location = new Point(Brand.S(16), Brand.S(72)),
                Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(list);

            refreshBtn = MakeButton("Refresh", true);
            // Brand.S(48) up from the bottom with a Brand.S(32) height leaves Brand.S(16) beneath
            // the button, matching the list's left inset.
            refreshBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            refreshBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            refreshBtn.Click += (s, e) => Reload();
            Controls.Add(refreshBtn);

            var copyBtn = MakeButton("Copy for support", false);
            copyBtn.Width = Brand.S(150);
            // Positioned from refreshBtn.Right, so refreshBtn's width must be final before this
            // line.
            copyBtn.Location = new Point(refreshBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            copyBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            copyBtn.Click += (s, e) =>
            {
                // The heading keeps the clipboard text non-empty even when lastSummary is empty. A
                // clipboard failure, such as another program holding it, is swallowed and the
                // status line stays unchanged.
                try { Clipboard.SetText("Recent crashes (" + Brand.Name + "):\r\n" + lastSummary); statusLbl.Text = "Copied — paste it into your ticket or message to us."; }
                catch { }
            };
            Controls.Add(copyBtn);

            // Loading starts on Shown rather than in the constructor, so the form already has the
            // window handle that the worker's BeginInvoke needs.
            Shown += (s, e) => Reload();
        }

        private Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                AutoSize = false,
                Size = new Size(Brand.S(120), Brand.S(32)),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg,
                ForeColor = primary && !TrayTheme.IsCyber ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink),
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : CardLine), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        private void Reload()
        {
            if (busy) return;
            busy = true;
            refreshBtn.Enabled = false;
            statusLbl.Text = "Reading recent crash reports…";
            // Old rows are cleared before the worker starts, so they never sit beside the
            // "Reading…" status.
            // Disposed, not only removed, so the old cards free their window handles.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                List<WinCrash.Entry> all;
                // A failure (null) shows as such, not as the "nothing crashed" message.
                try { all = WinCrash.Recent(); }
                catch { all = null; }
                bool unread = all == null;
                if (unread) all = new List<WinCrash.Entry>();

                // Groups entries by app name. order keeps the first-seen order from
                // WinCrash.Recent(), which is both the on-screen and the summary order. The
                // dictionaries hold each app's count, newest time and the kind of that newest
                // entry.
                var order = new List<string>();
                var count = new Dictionary<string, int>();
                var latest = new Dictionary<string, DateTime>();
                var kind = new Dictionary<string, string>();
                var hangs = new Dictionary<string, int>();
                foreach (var e in all)
                {
                    // Seeding latest with DateTime.MinValue makes the check below adopt the first
                    // entry's time, unless that time is itself MinValue.
                    if (!count.ContainsKey(e.App)) { order.Add(e.App); count[e.App] = 0; latest[e.App] = DateTime.MinValue; kind[e.App] = e.Kind; hangs[e.App] = 0; }
                    count[e.App]++;
                    if (e.Kind == "hang") hangs[e.App]++;
                    // The comparison is strict, so on equal times the earlier entry's kind wins.
                    // Example: a crash at 10:00 then a hang at 11:00 gives count 2, kind "hang",
                    // last 11:00.
                    if (latest[e.App] < e.When) { latest[e.App] = e.When; kind[e.App] = e.Kind; }
                }

                try
                {
                    // BeginInvoke needs a window handle. If the form has none, only the busy flag
                    // is reset. The catch covers the handle going away between this check and the
                    // call.
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)(() =>
                        {
                            var sb = new System.Text.StringBuilder();
                            if (order.Count == 0)
                            {
                                AddPlain(unread ? "The crash reports could not be read." : "Nothing has crashed in the last 30 days — all stable.");
                            }
                            else
                            {
                                foreach (var app in order)
                                {
                                    int n = count[app];
                                    // MinValue here means no entry carried a usable time, so the
                                    // "last" text is left empty.
                                    string when = latest[app] == DateTime.MinValue ? "" : latest[app].ToString("d MMM, HH:mm");
                                    AddRow(app, Tally(n, hangs[app]), when, kind[app]);
                                    // Crashes and hangs are counted apart: one of each gives
                                    // "1 crash, 1 hang".
                                    // AddRow shows the same text.
                                    sb.AppendLine(app + " — " + Tally(n, hangs[app]) + ", last " + when);
                                }
                            }
                            // TrimEnd drops the trailing line break left by AppendLine. With no
                            // apps the summary is empty.
                            lastSummary = sb.ToString().TrimEnd();
                            statusLbl.Text = unread ? "Couldn't read recent crash reports." : order.Count == 0
                                ? "No recent crashes."
                                : order.Count + (order.Count == 1 ? " app" : " apps") + " crashed or hung in the last 30 days.";
                            // The button and flag come back only after the list is rebuilt, so a
                            // new refresh cannot clear it mid-build.
                            refreshBtn.Enabled = true;
                            busy = false;
                        }));
                    else
                        busy = false;
                }
                catch { busy = false; }
            });
        }

        private void AddPlain(string text)
        {
            // A MaximumSize width with height 0 makes the auto-sized label wrap at the list width
            // instead of growing sideways.
            var l = new Label { Text = text, AutoSize = true, MaximumSize = new Size(list.ClientSize.Width - Brand.S(20), 0), Font = new Font("Segoe UI", 10f), ForeColor = Muted, BackColor = Color.Transparent, Margin = new Padding(Brand.S(2)) };
            list.Controls.Add(l);
        }

        /// <summary>Each kind counted apart: "2 crashes", "1 hang", "1 crash, 1 hang".</summary>
        internal static string Tally(int n, int hangs)
        {
            string c = (n - hangs) + (n - hangs == 1 ? " crash" : " crashes"), h = hangs + (hangs == 1 ? " hang" : " hangs");
            return hangs == 0 ? c : hangs == n ? h : c + ", " + h;
        }

        private void AddRow(string app, string tally, string when, string kind)
        {
            // Width is taken from the list's client width at creation time. The fixed Brand.S(46)
            // height holds the two labels placed at Brand.S(6) and Brand.S(25).
            var card = new Panel { Width = list.ClientSize.Width - Brand.S(12), BackColor = CardBg, Margin = new Padding(0, 0, 0, Brand.S(6)), Padding = new Padding(Brand.S(10)), Height = Brand.S(46) };
            string icon = kind == "hang" ? "⏳" : "⚠";
            var name = new Label { Text = icon + " " + app, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Ink, Location = new Point(Brand.S(12), Brand.S(6)), BackColor = Color.Transparent };
            card.Controls.Add(name);
            var sub = new Label { Text = tally + " · last " + when, AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Muted, Location = new Point(Brand.S(12), Brand.S(25)), BackColor = Color.Transparent };
            card.Controls.Add(sub);
            list.Controls.Add(card);
        }
    }
}
