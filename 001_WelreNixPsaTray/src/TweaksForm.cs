using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // Simple "Tweaks" panel: the processor's sustained power limit (TDP), in watts.
    // The agent service applies and keeps it; this form just asks the service over the pipe.
    internal sealed class TweaksForm : Form
    {
        private readonly Label statusLbl;
        private readonly Label valueLbl;
        private readonly TrackBar slider;
        private readonly Button applyBtn;
        private readonly Button resetBtn;
        /// <summary>
        /// One flag guards all three actions, so only one agent request is outstanding at a time.
        /// Worker threads can clear it when the form has no handle, which is why it is volatile.
        /// </summary>
        private volatile bool busy;
        // Theme-aware surface colours (read from TrayTheme on each use).
        private static Color PageBg { get { return TrayTheme.Bg; } }
        private static Color CardBg { get { return TrayTheme.Surface; } }
        private static Color Ink { get { return TrayTheme.Ink; } }
        private static Color Muted { get { return TrayTheme.Sub; } }

        // Upper bound of the slider, learned from the hardware (defaults are replaced once we know it).
        private int maxW = 28;

        public TweaksForm()
        {
            Text = Brand.Name + " · Tweaks";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(470), Brand.S(346));
            BackColor = PageBg;
            DoubleBuffered = true;

            // ---- header ----
            var header = new Panel { Size = new Size(Brand.S(300), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = PageBg };
            // The title is painted rather than placed in a Label. The font and brush are created
            // and disposed on every paint.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var tf = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (var tb = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                    g.DrawString("Tweaks", tf, tb, 0, Brand.S(2));
            };
            Controls.Add(header);

            var secLbl = new Label { Text = "Processor power (TDP)", AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Ink, Location = new Point(Brand.S(22), Brand.S(54)), BackColor = Color.Transparent };
            Controls.Add(secLbl);

            statusLbl = new Label { AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9.5f), Location = new Point(Brand.S(22), Brand.S(80)), BackColor = Color.Transparent, Text = "Reading the processor…" };
            Controls.Add(statusLbl);

            valueLbl = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                ForeColor = TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Accent,
                Location = new Point(Brand.S(22), Brand.S(104)),
                BackColor = Color.Transparent,
                Text = "— W"
            };
            Controls.Add(valueLbl);

            // The slider stays disabled until the first successful read, so no value can be
            // applied before the device's real limit is known.
            slider = new TrackBar
            {
                Minimum = 5,
                Maximum = 28,
                TickFrequency = 5,
                SmallChange = 1,
                LargeChange = 3,
                Location = new Point(Brand.S(18), Brand.S(148)),
                Size = new Size(Brand.S(432), Brand.S(45)),
                Enabled = false,
                BackColor = PageBg
            };
            // Setting Value to the number it already holds raises no ValueChanged, so LoadInfo
            // also writes valueLbl itself.
            slider.ValueChanged += delegate { valueLbl.Text = slider.Value + " W"; };
            Controls.Add(slider);

            var scaleLbl = new Label { Text = "5 W · cooler, longer battery", AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 8.5f), Location = new Point(Brand.S(22), Brand.S(196)), BackColor = Color.Transparent };
            Controls.Add(scaleLbl);

            applyBtn = MakeButton("Apply", true);
            applyBtn.Location = new Point(Brand.S(22), Brand.S(236));
            applyBtn.Enabled = false;
            applyBtn.Click += delegate { Apply(slider.Value); };
            Controls.Add(applyBtn);

            resetBtn = MakeButton("Reset to stock", false);
            resetBtn.Width = Brand.S(150);
            resetBtn.Location = new Point(applyBtn.Right + Brand.S(8), Brand.S(236));
            resetBtn.Enabled = false;
            resetBtn.Click += delegate { Reset(); };
            Controls.Add(resetBtn);

            var help = new Label
            {
                Text = "Sets the processor’s sustained power limit (watts). Higher is faster but hotter and uses more battery; lower runs cooler and quieter. Capped at what this device supports. Your choice is kept and re-applied automatically after a restart or sleep — press Reset to stock to return to the default.",
                AutoSize = false,
                ForeColor = Muted,
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(Brand.S(22), Brand.S(278)),
                Size = new Size(Brand.S(428), Brand.S(52)),
                BackColor = Color.Transparent
            };
            Controls.Add(help);

            // Reading on Shown means the window handle exists by the time the worker calls
            // BeginInvoke.
            Shown += delegate { LoadInfo(); };
        }

        private Button MakeButton(string text, bool primary)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = false,
                Size = new Size(Brand.S(120), Brand.S(32)),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg,
                ForeColor = (primary && !TrayTheme.IsCyber) ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            b.FlatAppearance.BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : TrayTheme.Line);
            b.FlatAppearance.MouseOverBackColor = TrayTheme.MenuHover;
            return b;
        }

        /// <summary>
        /// Asks the agent for the family, the current limit and the maximum limit, then resizes the
        /// slider to fit. Apply and Reset are enabled only when a reply comes back with ok true.
        /// </summary>
        private void LoadInfo()
        {
            if (busy) return;
            busy = true;
            applyBtn.Enabled = false;
            resetBtn.Enabled = false;
            statusLbl.Text = "Reading the processor… (first time may fetch the tool)";
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                // The first call may take a while, so allow a long timeout.
                Dictionary<string, object> resp = NetFix.Pipe(new Dictionary<string, object> { { "action", "tdp-info" } }, 120000);
                try
                {
                    // BeginInvoke throws once the handle is gone. The check skips the UI update
                    // when the form was closed meanwhile, and the catch covers a close that lands
                    // between the check and the call. On every path busy is cleared.
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            busy = false;
                            // A null reply is treated as the agent being unreachable, and the
                            // controls stay disabled.
                            if (resp == null) { statusLbl.Text = "Couldn’t reach the Larkspur agent on this PC (is it installed?)."; return; }
                            if (!resp.ContainsKey("ok") || !Convert.ToBoolean(resp["ok"]))
                            {
                                statusLbl.Text = Json.Str(resp, "error") != "" ? Json.Str(resp, "error") : "This processor’s power can’t be controlled here.";
                                return;
                            }
                            int max = resp.ContainsKey("max") ? Convert.ToInt32(resp["max"]) : 28;
                            int current = resp.ContainsKey("current") ? Convert.ToInt32(resp["current"]) : max;
                            string family = Json.Str(resp, "family");
                            // At least 5, so Maximum never drops below the fixed Minimum of 5.
                            maxW = Math.Max(5, max);
                            slider.Maximum = maxW;
                            slider.Minimum = 5;
                            // TrackBar.Value throws outside Minimum..Maximum, so the reading is
                            // clamped. With max 15 and current 3 the slider shows 5 W, while the
                            // status line still reports the raw 3 W.
                            int show = Math.Max(5, Math.Min(maxW, current));
                            slider.Value = show;
                            valueLbl.Text = show + " W";
                            statusLbl.Text = (family != "" ? family + " · " : "") + "now " + current + " W · this device supports up to " + maxW + " W";
                            // The button names the reported maximum as the stock value.
                            resetBtn.Text = "Reset to stock (" + maxW + " W)";
                            applyBtn.Enabled = true;
                            resetBtn.Enabled = true;
                            slider.Enabled = true;
                        });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        /// <summary>
        /// Sends the chosen watts as a string and waits up to 60 s for the reply.
        /// </summary>
        private void Apply(int watts)
        {
            if (busy) return;
            busy = true;
            applyBtn.Enabled = false;
            resetBtn.Enabled = false;
            statusLbl.Text = "Applying " + watts + " W…";
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                Dictionary<string, object> resp = NetFix.Pipe(new Dictionary<string, object> { { "action", "tdp-set" }, { "watts", watts.ToString() } }, 60000);
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            // busy is cleared before LoadInfo runs, because its guard would
                            // otherwise return at once and leave the buttons disabled.
                            busy = false;
                            // No re-read follows a null reply, so the buttons are re-enabled here
                            // directly.
                            if (resp == null) { statusLbl.Text = "Couldn’t reach the Larkspur agent."; applyBtn.Enabled = true; resetBtn.Enabled = true; return; }
                            if (!resp.ContainsKey("ok") || !Convert.ToBoolean(resp["ok"]))
                            { statusLbl.Text = Json.Str(resp, "error") != "" ? Json.Str(resp, "error") : "That couldn’t be applied."; applyBtn.Enabled = true; resetBtn.Enabled = true; return; }
                            LoadInfo(); // refresh the readout once applied
                        });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        /// <summary>
        /// The reply is not inspected. The re-read that follows shows whatever limit is now in
        /// force.
        /// </summary>
        private void Reset()
        {
            if (busy) return;
            busy = true;
            applyBtn.Enabled = false;
            resetBtn.Enabled = false;
            statusLbl.Text = "Resetting to stock…";
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                NetFix.Pipe(new Dictionary<string, object> { { "action", "tdp-reset" } }, 60000);
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate { busy = false; LoadInfo(); });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }
    }
}
