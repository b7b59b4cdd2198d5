using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // The Security Centre for this PC: what the tray knows (compliance, Zero Trust, VPN, web
    // filtering) and the protections Windows reports, with the OBLENIA service's pipe actions to
    // switch on what is missing. Cards paint themselves from TrayTheme, so a re-theme followed by
    // Invalidate(true) and Refresh shows at once. Styling mirrors WinSecScanForm.
    internal sealed class SecurityDetailsForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Label statusLbl;
        private readonly Button recheckBtn, fixBtn, bitLockerBtn, memoryIntegrityBtn;
        private readonly System.Windows.Forms.Timer tick;
        private volatile bool busy;
        // From the last check: the posture rows, the service's "name: state" lines (null: the
        // service did not answer) and memory integrity.
        private List<WinSecScan.Check> posture = new List<WinSecScan.Check>();
        private List<string> secLines;
        private bool memoryIntegrityOn;
        private string shown = "";

        private static readonly Color Good = Color.FromArgb(46, 125, 50), Warn = Color.FromArgb(199, 122, 0);

        /// <summary>One line of the window: a name, a value and a tone, painted with the current theme.</summary>
        private sealed class Card : Panel
        {
            public string Value = "";
            public Color Tone = Good;
            public Card() { DoubleBuffered = true; }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(TrayTheme.Surface);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush bar = new SolidBrush(Tone)) g.FillRectangle(bar, 0, 0, Brand.S(4), Height);
                using (Font f = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (SolidBrush ink = new SolidBrush(TrayTheme.Ink))
                    g.DrawString(Text, f, ink, Brand.S(12), Brand.S(9));
                using (Font f = new Font("Segoe UI", 10f))
                using (SolidBrush tone = new SolidBrush(Tone))
                using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far })
                    g.DrawString(Value, f, tone, new RectangleF(0, Brand.S(9), Width - Brand.S(12), Height), right);
            }
        }

        public SecurityDetailsForm(string machineName, Action<Control> showMenu)
        {
            Text = Brand.Name + " · Security Centre";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(660), Brand.S(580));
            MinimumSize = new Size(Brand.S(560), Brand.S(400));
            BackColor = TrayTheme.Bg;
            DoubleBuffered = true;

            Panel header = new Panel { Size = new Size(Brand.S(460), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = TrayTheme.Bg };
            header.Paint += (sender, e) =>
            {
                e.Graphics.Clear(TrayTheme.Bg);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Font f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush br = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Ink))
                    e.Graphics.DrawString("Security Centre · " + machineName, f, br, 0, Brand.S(2));
            };
            Controls.Add(header);

            Button menuBtn = MakeButton("☰ Menu", false);
            menuBtn.Location = new Point(ClientSize.Width - Brand.S(136), Brand.S(14));
            menuBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            menuBtn.Click += delegate { if (showMenu != null) showMenu(menuBtn); };
            Controls.Add(menuBtn);

            statusLbl = new Label { AutoSize = true, ForeColor = TrayTheme.Sub, Font = new Font("Segoe UI", 9.5f), Location = new Point(Brand.S(22), Brand.S(50)), BackColor = Color.Transparent, Text = "Checking your protection…" };
            Controls.Add(statusLbl);

            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = TrayTheme.Bg,
                Location = new Point(Brand.S(16), Brand.S(76)),
                Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(136)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(list);

            recheckBtn = MakeButton("Re-check", false);
            fixBtn = MakeButton("Turn on what's missing", true);
            bitLockerBtn = MakeButton("Turn on BitLocker", false);
            memoryIntegrityBtn = MakeButton("Turn on memory integrity", false);
            int x = Brand.S(16);
            foreach (Button b in new[] { recheckBtn, fixBtn, bitLockerBtn, memoryIntegrityBtn })
            {
                b.Width = b == recheckBtn ? Brand.S(100) : Brand.S(170);
                b.Location = new Point(x, ClientSize.Height - Brand.S(48));
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                b.Enabled = false;
                x += b.Width + Brand.S(8);
                Controls.Add(b);
            }
            recheckBtn.Click += delegate { Check(null); };
            fixBtn.Click += delegate { TurnOnMissing(); };
            bitLockerBtn.Click += delegate { TurnOnBitLocker(); };
            memoryIntegrityBtn.Click += delegate { Act("Turning on memory integrity…", new Dictionary<string, object> { { "action", "mi-guard" }, { "on", "1" } }, 60000,
                r => Json.Bool(r, "reboot") ? "Memory integrity will be on after the next restart." : "Memory integrity is on."); };

            Render();
            // What the tray knows changes with each check-in and VPN poll; the cards follow it.
            tick = new System.Windows.Forms.Timer { Interval = 3000 };
            tick.Tick += delegate { Render(); };
            tick.Start();
            FormClosed += delegate { tick.Stop(); tick.Dispose(); };
            // The check starts once the handle exists, which the worker's BeginInvoke needs.
            Shown += delegate { Check(null); };
        }

        private Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Text = text, AutoSize = false, Size = new Size(Brand.S(120), Brand.S(32)), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : TrayTheme.Surface,
                ForeColor = primary && !TrayTheme.IsCyber ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Ink),
                Cursor = Cursors.Hand, TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : TrayTheme.Line), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        // The rows, as name / value / tone; rebuilt only when their text changed, so the timer does not flicker.
        private void Render()
        {
            List<Tuple<string, string, Color>> rows = new List<Tuple<string, string, Color>>();
            string state = Rmm.Compliance;
            if (Brand.On("compliance") && (state == "ok" || state == "warn" || state == "fail"))
            {
                rows.Add(Tuple.Create("Cyber Essentials", state == "ok" ? "Compliant" : state == "warn" ? "Minor issues" : "Not compliant", state == "ok" ? Good : state == "warn" ? Warn : Brand.Red));
                if (state != "ok" && Rmm.ComplianceItems != null)
                    foreach (string item in Rmm.ComplianceItems) rows.Add(Tuple.Create("    • " + item, "", Warn));
            }
            if (Rmm.ZtActive && Brand.On("zero_trust"))
                rows.Add(Tuple.Create("Zero Trust", Rmm.ZtPaused ? "Paused" : "Protecting this PC", Rmm.ZtPaused ? Warn : Good));
            if (Rmm.LanztOn)
            {
                int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                bool paused = Rmm.LanztPaused || Math.Max(Rmm.LanztPausedUntil, Rmm.LanztLocalPausedUntil) > now;
                rows.Add(Tuple.Create("LAN Zero Trust", paused ? "Paused" : Rmm.LanztMode == "enforce" ? "Protecting this device" : Rmm.LanztMode == "audit" ? "Audit mode" : "Off",
                    !paused && Rmm.LanztMode == "enforce" ? Good : Warn));
            }
            if (WinVpn.Assigned && Brand.On("vpn"))
            {
                string vpn = WinVpn.StateCached();
                rows.Add(Tuple.Create("VPN · " + WinVpn.Name, vpn == "on" ? "Connected" : vpn == "snoozed" ? "Off for now" : "Disconnected", vpn == "on" ? Good : Warn));
            }
            if (Brand.On("web_filter") && WebFilter.Enrolled())
            {
                bool paused = Math.Max(Rmm.WfPauseUntil, Rmm.WfLocalPauseUntil) > (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string wf = WebFilter.State();
                rows.Add(Tuple.Create("Web filtering", paused ? "Paused" : wf == "on" ? "Active" : wf == "off" ? "Not active" : "Checking…", !paused && wf == "on" ? Good : Warn));
            }
            foreach (WinSecScan.Check c in posture) rows.Add(Tuple.Create(c.Name, c.Value, c.Good ? Good : Warn));
            if (secLines != null) rows.Add(Tuple.Create("Memory integrity", memoryIntegrityOn ? "On" : "Off", memoryIntegrityOn ? Good : Warn));

            string sig = "";
            foreach (Tuple<string, string, Color> r in rows) sig += r.Item1 + "|" + r.Item2 + "|" + r.Item3.ToArgb() + "\n";
            if (sig == shown) return;
            shown = sig;
            list.SuspendLayout();
            list.Controls.Clear();
            foreach (Tuple<string, string, Color> r in rows)
                list.Controls.Add(new Card { Text = r.Item1, Value = r.Item2, Tone = r.Item3, Width = list.ClientSize.Width - Brand.S(24), Height = Brand.S(38), Margin = new Padding(0, 0, 0, Brand.S(6)) });
            list.ResumeLayout();
        }

        // The service's names whose state is off and that sec-fix turns on (BitLocker and memory
        // integrity have their own steps).
        private List<string> Missing()
        {
            List<string> off = new List<string>();
            if (secLines != null)
                foreach (string line in secLines)
                {
                    int p = line.IndexOf(':');
                    string name = p > 0 ? line.Substring(0, p).Trim() : "";
                    if (p > 0 && line.Substring(p + 1).Trim() == "off" && name != "bitlocker" && name != "memory-integrity") off.Add(name);
                }
            return off;
        }

        private bool Off(string name) { return secLines != null && secLines.Contains(name + ": off"); }

        // said: what the action before it did, kept on the status line in place of the summary.
        private void Check(string said)
        {
            if (busy) return;
            Busy(said ?? "Checking your protection…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> lines = null;
                bool memoryIntegrity = false;
                Dictionary<string, object> r = NetFix.Pipe(new Dictionary<string, object> { { "action", "sec-check" } }, 120000);
                if (r != null && Json.Bool(r, "ok"))
                {
                    lines = new List<string>();
                    foreach (object o in Json.Arr(r, "lines") ?? new object[0]) lines.Add(Convert.ToString(o));
                    memoryIntegrity = Json.Bool(NetFix.Pipe(new Dictionary<string, object> { { "action", "mi-info" } }, 30000), "enabled");
                }
                List<WinSecScan.Check> checks;
                try { checks = WinSecScan.Posture(); }
                catch { checks = new List<WinSecScan.Check>(); }
                Post(delegate
                {
                    posture = checks; secLines = lines; memoryIntegrityOn = memoryIntegrity;
                    int bad = 0;
                    foreach (WinSecScan.Check c in checks) if (!c.Good) bad++;
                    Done(said ?? (bad == 0 ? "Your core protections are on." : bad + (bad == 1 ? " thing to look at." : " things to look at."))
                        + (lines == null ? " The OBLENIA service did not answer, so nothing can be switched on from here." : ""));
                });
            });
        }

        private void TurnOnMissing()
        {
            string controls = string.Join(",", Missing().ToArray());
            Act("Turning on " + controls + "…", new Dictionary<string, object> { { "action", "sec-fix" }, { "controls", controls } }, 180000, r =>
            {
                List<string> done = new List<string>();
                foreach (object o in Json.Arr(r, "done") ?? new object[0]) done.Add(Convert.ToString(o));
                return done.Count == 0 ? "Nothing was changed." : "Now " + string.Join(", ", done.ToArray()) + ".";
            });
        }

        // The recovery key is escrowed with the server first (bl-key); BitLocker is switched on
        // only with the key id that escrow confirmed (bl-enable).
        private void TurnOnBitLocker()
        {
            if (busy) return;
            Busy("Storing a BitLocker recovery key with your IT team…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                Dictionary<string, object> k = NetFix.Pipe(new Dictionary<string, object> { { "action", "bl-key" } }, 180000);
                if (k == null || !Json.Bool(k, "ok")) msg = "BitLocker was not turned on: " + Why(k);
                else
                {
                    Post(delegate { statusLbl.Text = "Turning BitLocker on…"; });
                    Dictionary<string, object> e = NetFix.Pipe(new Dictionary<string, object> { { "action", "bl-enable" }, { "key_id", Json.Str(k, "key_id") } }, 330000);
                    msg = e != null && Json.Bool(e, "ok") ? Json.Str(e, "message") : "BitLocker was not turned on: " + Why(e);
                }
                Post(delegate { busy = false; Check(msg); });
            });
        }

        // One pipe request off the UI thread; the reply's text goes to the status line, then the window re-checks.
        private void Act(string doing, Dictionary<string, object> request, int timeoutMs, Func<Dictionary<string, object>, string> said)
        {
            if (busy) return;
            Busy(doing);
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> r = NetFix.Pipe(request, timeoutMs);
                string msg = r != null && Json.Bool(r, "ok") ? said(r) : "That did not work: " + Why(r);
                Post(delegate { busy = false; Check(msg); });
            });
        }

        private static string Why(Dictionary<string, object> r)
        {
            return r == null ? "the OBLENIA service did not answer." : Json.Str(r, "error") != "" ? Json.Str(r, "error") : "no reason was given.";
        }

        private void Busy(string text)
        {
            busy = true;
            statusLbl.Text = text;
            foreach (Button b in new[] { recheckBtn, fixBtn, bitLockerBtn, memoryIntegrityBtn }) b.Enabled = false;
        }

        private void Done(string text)
        {
            busy = false;
            statusLbl.Text = text;
            recheckBtn.Enabled = true;
            fixBtn.Enabled = Missing().Count > 0;
            bitLockerBtn.Enabled = Off("bitlocker");
            memoryIntegrityBtn.Enabled = secLines != null && !memoryIntegrityOn;
            Render();
        }

        // Marshals to the UI thread; a closed window just drops the result.
        private void Post(MethodInvoker a)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); else busy = false; }
            catch { busy = false; }
        }
    }
}
