using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// One-click Outlook tuning. A clean row of individual cards —
    /// each optimal or not from OutlookOpt: current value vs the recommendation.
    /// Optimise applies the recommended settings; Restore defaults removes them.
    /// </summary>
    internal sealed class OutlookOptimiseForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Button optimiseBtn;
        private readonly Button restoreBtn;
        private readonly Button rebuildBtn;
        private readonly Label statusLbl;
        /// <summary>
        /// Shared by the check, apply and rebuild actions so only one runs at a time; volatile
        /// because pool-thread callbacks also clear it.
        /// </summary>
        private volatile bool busy;

        public OutlookOptimiseForm()
        {
            Text = Brand.Name + " · Speed up Outlook";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true; MaximizeBox = true;
            ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(580), Brand.S(640));
            MinimumSize = new Size(Brand.S(480), Brand.S(440));
            BackColor = PageBg;
            DoubleBuffered = true;

            var header = new Panel
            {
                Size = new Size(Brand.S(420), Brand.S(30)),
                Location = new Point(Brand.S(20), Brand.S(14)),
                BackColor = PageBg
            };
            // The font and brush are created and disposed on every paint, so nothing is held
            // between repaints.
            header.Paint += (sender, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (var br = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                    g.DrawString("Speed up Outlook", f, br, 0f, Brand.S(2));
            };
            Controls.Add(header);

            statusLbl = new Label
            {
                AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9.5f),
                Location = new Point(Brand.S(22), Brand.S(46)), BackColor = Color.Transparent,
                Text = "Checking Outlook…"
            };
            Controls.Add(statusLbl);

            // The list starts at S(72) and its height is ClientSize minus S(132), so it ends S(60)
            // above the bottom edge. The buttons sit S(48) up and are S(32) tall, leaving S(16)
            // below them. It is anchored on all sides so it grows with the window while the
            // buttons stay pinned bottom-left.
            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                BackColor = PageBg, Location = new Point(Brand.S(16), Brand.S(72)),
                Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(list);

            // Optimise and Restore share Apply; the flag picks which way the registry values go.
            optimiseBtn = MakeButton("Optimise", true);
            optimiseBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            optimiseBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            optimiseBtn.Click += (sender, e) => { Apply(false); };
            Controls.Add(optimiseBtn);

            restoreBtn = MakeButton("Restore defaults", false);
            restoreBtn.Width = Brand.S(150);
            // Each button is placed from the previous one's Right, so widening one pushes the next
            // along.
            restoreBtn.Location = new Point(optimiseBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            restoreBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            restoreBtn.Click += (sender, e) => { Apply(true); };
            Controls.Add(restoreBtn);

            rebuildBtn = MakeButton("Rebuild data file", false);
            rebuildBtn.Width = Brand.S(160);
            rebuildBtn.Location = new Point(restoreBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            rebuildBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            rebuildBtn.Click += (sender, e) => { Rebuild(); };
            Controls.Add(rebuildBtn);

            // The first check runs on Shown, when the window handle exists. Results come back
            // through BeginInvoke, which needs a handle.
            Shown += (sender, e) => Reload();
        }

        private Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Text = text, AutoSize = false, Size = new Size(Brand.S(120), Brand.S(32)),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg,
                ForeColor = primary && !TrayTheme.IsCyber ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink),
                Cursor = Cursors.Hand, TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : CardLine), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        /// <summary>
        /// Re-reads every setting on a pool thread and rebuilds the cards. It returns at once while
        /// busy is set, so an action that ends by calling this must clear busy first.
        /// </summary>
        private void Reload()
        {
            if (busy) return;
            busy = true;
            optimiseBtn.Enabled = false; restoreBtn.Enabled = false; rebuildBtn.Enabled = false;
            statusLbl.Text = "Checking Outlook…";
            // Old cards are removed up front, so the list stays empty while the check runs.
            // Disposed, not only removed, so the old cards free their window handles.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();

            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                List<OutlookOpt.Item> items;
                try { items = OutlookOpt.Check(); }
                catch { items = new List<OutlookOpt.Item>(); }

                try
                {
                    // A form closed before the check finished has no handle, so busy is cleared
                    // here instead of in the UI callback. If the form closes between this test and
                    // BeginInvoke, the call throws and the catch clears busy.
                    if (IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            if (!OutlookOpt.Installed()) { statusLbl.Text = "Outlook isn't set up on this PC, so there's nothing to tune."; busy = false; return; }
                            foreach (OutlookOpt.Item it in items) AddCard(it);
                            int todo = 0;
                            foreach (OutlookOpt.Item it in items) if (!it.Optimal) todo++;
                            // Example: two non-optimal items give "2 settings could be improved.";
                            // one gives the singular form.
                            statusLbl.Text = todo == 0
                                ? "Outlook is already set up well."
                                : (todo == 1 ? todo.ToString() + " setting could be improved." : todo.ToString() + " settings could be improved.");
                            optimiseBtn.Enabled = true; restoreBtn.Enabled = true; rebuildBtn.Enabled = true;
                            busy = false;
                        }));
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        /// <summary>
        /// restore = true removes the tuned values; false writes the recommended ones. The
        /// confirmation comes before busy is set, so cancelling leaves the form untouched.
        /// </summary>
        private void Apply(bool restore)
        {
            if (busy) return;
            string what = restore ? "put Outlook's default settings back" : "apply the recommended Outlook settings";
            if (BrandBox.Show(this, "This will " + what + ". Outlook needs to restart for them to take effect — close and reopen it when asked.\r\n\r\nContinue?",
                Brand.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;

            busy = true;
            optimiseBtn.Enabled = false; restoreBtn.Enabled = false; rebuildBtn.Enabled = false;
            statusLbl.Text = restore ? "Restoring defaults…" : "Applying settings…";

            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                try { OutlookOpt.Apply(restore); } catch { }
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            // Cleared before Reload below, which returns early while busy is
                            // set; Reload then re-enables the buttons.
                            busy = false;
                            statusLbl.Text = restore ? "Defaults restored." : "Applied. Restart Outlook for it to take effect.";
                            // The restart is offered only when an Outlook process exists.
                            if (OutlookOpt.OutlookRunning() &&
                                BrandBox.Show(this, "Restart Outlook now so the change takes effect?", Brand.Name,
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                // RestartOutlook sleeps over three seconds in total, so it runs on
                                // a pool thread to keep the window responsive.
                                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object x) { OutlookOpt.RestartOutlook(); });
                            }
                            Reload();
                        }));
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        private void Rebuild()
        {
            if (busy) return;
            if (BrandBox.Show(this,
                "Rebuild Outlook's offline data file?\r\n\r\n" +
                "Outlook will close, its cached data file is set aside, and Outlook reopens and re-downloads a " +
                "fresh copy from the server. Nothing on the server is touched — but the first sync can take a " +
                "while on a big mailbox.\r\n\r\nContinue?",
                Brand.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;

            busy = true;
            optimiseBtn.Enabled = false; restoreBtn.Enabled = false; rebuildBtn.Enabled = false;
            statusLbl.Text = "Rebuilding Outlook's data file…";

            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                // Blocks this pool thread for several seconds while Outlook closes; RebuildOst
                // catches its own errors and returns a result string.
                string err = OutlookOpt.RebuildOst();
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            busy = false;
                            // Maps RebuildOst's results: success when at least one .ost was moved,
                            // "no-ost" when none was, otherwise the exception message.
                            statusLbl.Text = err == "" ? "Outlook is rebuilding its data file — the first sync may take a while."
                                           : err == "no-ost" ? "No cached data file was found to rebuild."
                                           : "Couldn't rebuild the data file: " + err;
                            // The buttons are re-enabled here because this path does not go
                            // through Reload.
                            optimiseBtn.Enabled = true; restoreBtn.Enabled = true; rebuildBtn.Enabled = true;
                        }));
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        // ---- Cards -----------------------------------------------------------

        private static Color PageBg { get { return TrayTheme.Bg; } }
        private static Color CardBg { get { return TrayTheme.Surface; } }
        private static Color CardLine { get { return TrayTheme.Line; } }
        private static Color Ink { get { return TrayTheme.Ink; } }
        private static Color Muted { get { return TrayTheme.Sub; } }

        /// <summary>
        /// Colour for the card's side bar and value text, chosen by whether the item is optimal.
        /// </summary>
        private Color Accent(bool optimal)
        {
            return optimal ? Color.FromArgb(46, 125, 50) : Color.FromArgb(199, 122, 0);
        }

        /// <summary>
        /// Builds one card: a coloured side bar, the title, the current value and an optional
        /// detail, stacked at fixed offsets.
        /// </summary>
        private void AddCard(OutlookOpt.Item it)
        {
            var card = new Panel
            {
                Width = list.ClientSize.Width - Brand.S(12), BackColor = CardBg,
                Margin = new Padding(0, 0, 0, Brand.S(8)), Padding = new Padding(Brand.S(10)),
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            Color accent = Accent(it.Optimal);
            var bar = new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = accent };
            card.Controls.Add(bar);

            // Text starts at S(14) to clear the S(4) side bar docked on the left.
            var title = new Label { Text = it.Title, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Ink, Location = new Point(Brand.S(14), Brand.S(8)), BackColor = Color.Transparent };
            card.Controls.Add(title);

            // Example: an optimal item reads "✓ off"; a non-optimal one reads "all mail  →  3
            // months".
            string valueText = it.Optimal ? ("✓ " + it.Current) : (it.Current + "  →  " + it.Recommended);
            // A zero height in MaximumSize leaves the height open, so the auto-sized label wraps
            // at the card width instead of running past the edge.
            var val = new Label { Text = valueText, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = accent, Location = new Point(Brand.S(14), Brand.S(28)), MaximumSize = new Size(card.Width - Brand.S(30), 0), BackColor = Color.Transparent };
            card.Controls.Add(val);

            // Items with no Detail get no third label, and the auto-sizing card ends after the
            // value line.
            if (!string.IsNullOrEmpty(it.Detail))
            {
                var detail = new Label { Text = it.Detail, AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Muted, Location = new Point(Brand.S(14), Brand.S(50)), MaximumSize = new Size(card.Width - Brand.S(30), 0), BackColor = Color.Transparent };
                card.Controls.Add(detail);
            }
            list.Controls.Add(card);
            // Width is set again after adding, because the new card can bring up the list's scroll
            // bar and narrow its client width.
            card.Width = list.ClientSize.Width - Brand.S(12);
        }
    }
}
