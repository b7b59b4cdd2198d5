using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // A friendly "Quick security scan" view: shows how protected the computer is
    // (Defender on, definitions fresh, firewall on, BitLocker, pending restart)
    // and can run a quick Defender scan on demand. Read-only checks, so it's safe.
    // Styling mirrors WinCrashForm so the dialogs match.
    internal sealed class WinSecScanForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Button scanBtn;
        private readonly Button refreshBtn;
        private readonly Label statusLbl;
        /// <summary>
        /// Shared by Re-check and the quick scan, so only one PowerShell job runs at a time. It is
        /// volatile because the worker clears it when there is no window handle.
        /// </summary>
        private volatile bool busy;

        // Theme-aware colors — resolved at paint/construct time so the window themes
        // with the chosen skin instead of hardcoding Telrezo blue.
        private static Color PageBg { get { return TrayTheme.Bg; } }
        private static Color CardBg { get { return TrayTheme.Surface; } }
        private static Color CardLine { get { return TrayTheme.Line; } }
        private static Color Ink { get { return TrayTheme.Ink; } }
        private static Color Muted { get { return TrayTheme.Sub; } }

        public WinSecScanForm()
        {
            Text = Brand.Name + " · Quick security scan";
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
                    g.DrawString("Quick security scan", f, br, 0, Brand.S(2));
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
                Text = "Checking your protection…"
            };
            Controls.Add(statusLbl);

            // Leaves Brand.S(72) above for the header and status and Brand.S(60) below for the
            // buttons. All-side anchoring lets it grow with the window.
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

            scanBtn = MakeButton("Run quick scan", true);
            scanBtn.Width = Brand.S(150);
            // Brand.S(48) up from the bottom with a Brand.S(32) height leaves Brand.S(16) under
            // the button row.
            scanBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            scanBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            scanBtn.Click += (s, e) => RunScan();
            Controls.Add(scanBtn);

            refreshBtn = MakeButton("Re-check", false);
            // Placed from scanBtn.Right, so scanBtn's widened Brand.S(150) must be set before this
            // line.
            refreshBtn.Location = new Point(scanBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            refreshBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            refreshBtn.Click += (s, e) => Reload();
            Controls.Add(refreshBtn);

            // Checks start on Shown, once the form has the handle that the worker's BeginInvoke
            // requires.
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
            // Either action already running makes this call do nothing.
            if (busy) return;
            busy = true;
            // Both buttons are disabled because busy blocks both actions until the worker posts
            // back.
            scanBtn.Enabled = false;
            refreshBtn.Enabled = false;
            statusLbl.Text = "Checking your protection…";
            // Disposed, not only removed, so the old cards free their window handles.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();

            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<WinSecScan.Check> checks;
                // Posture catches its own errors; an exception that still escapes leaves the card
                // list empty.
                try { checks = WinSecScan.Posture(); }
                catch { checks = new List<WinSecScan.Check>(); }

                try
                {
                    // With no window handle, for example after the form was closed, only busy is
                    // reset. The catch covers the handle vanishing between the check and
                    // BeginInvoke.
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)(() =>
                        {
                            // Every check that is not Good adds one. For example, firewall off
                            // plus a pending restart gives "2 things to look at."
                            int bad = 0;
                            foreach (var c in checks)
                            {
                                AddCard(c);
                                if (!c.Good) bad++;
                            }
                            statusLbl.Text = bad == 0 ? "Your core protections are on." : bad + (bad == 1 ? " thing to look at." : " things to look at.");
                            scanBtn.Enabled = true;
                            refreshBtn.Enabled = true;
                            // The buttons and the flag are restored only after every card is
                            // added.
                            busy = false;
                        }));
                    else
                        busy = false;
                }
                catch { busy = false; }
            });
        }

        private void RunScan()
        {
            if (busy) return;
            busy = true;
            scanBtn.Enabled = false;
            refreshBtn.Enabled = false;
            statusLbl.Text = "Running a Defender quick scan… this can take a few minutes.";

            // QuickScan waits for the whole scan, so it must stay off the UI thread. It turns its
            // own failures into text, so no try surrounds this call.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string result = WinSecScan.QuickScan();
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)(() =>
                        {
                            busy = false;
                            // Only the status line changes; the posture cards stay as they were
                            // until the next Re-check.
                            statusLbl.Text = result;
                            scanBtn.Enabled = true;
                            refreshBtn.Enabled = true;
                        }));
                    else
                        busy = false;
                }
                catch { busy = false; }
            });
        }

        private void AddCard(WinSecScan.Check c)
        {
            // Fixed Brand.S(44) height for one line of text at Brand.S(11). Width comes from the
            // list's client width when the card is built.
            var card = new Panel { Width = list.ClientSize.Width - Brand.S(12), BackColor = CardBg, Margin = new Padding(0, 0, 0, Brand.S(8)), Padding = new Padding(Brand.S(10)), Height = Brand.S(44) };
            Color good = Color.FromArgb(46, 125, 50), warn = Color.FromArgb(199, 122, 0);
            // Docked left, the Brand.S(4) bar runs the full card height as a coloured edge; the
            // labels start at Brand.S(12), clear of it.
            var bar = new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = c.Good ? good : warn };
            card.Controls.Add(bar);
            var name = new Label { Text = (c.Good ? "✅ " : "⚠ ") + c.Name, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Ink, Location = new Point(Brand.S(12), Brand.S(11)), BackColor = Color.Transparent };
            card.Controls.Add(name);
            // Starts Brand.S(150) in from the card's right edge and is anchored right, so it keeps
            // that offset if the card is resized.
            var val = new Label { Text = c.Value, AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = c.Good ? good : warn, Location = new Point(card.Width - Brand.S(150), Brand.S(11)), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.Transparent, TextAlign = System.Drawing.ContentAlignment.TopRight };
            card.Controls.Add(val);
            list.Controls.Add(card);
        }
    }
}
