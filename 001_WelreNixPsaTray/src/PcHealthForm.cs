using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // PC-health snapshot for the non-technical user. Everything is gathered with the
    // built-in CIM/WMI cmdlets (processor, memory, disk, battery, uptime) and shown
    // as plain cards, with a "heads-up" colouring when something's running hot or
    // getting full — and a "Copy for support" button that puts the same plain-English
    // summary on the clipboard so they can paste it to us. Sensors we can't see simply
    // come back blank and the card is skipped (so a desktop / VM shows exactly what's
    // there). No admin needed.
    internal static class PcHealth
    {
        // One pass over CIM, printed as plain key=value lines.
        private const string Script =
            "$ErrorActionPreference='SilentlyContinue';" +
            "$cpu=(Get-CimInstance Win32_Processor | Measure-Object -Property LoadPercentage -Average).Average; \"cpu=$cpu\";" +
            "$cores=(Get-CimInstance Win32_Processor | Measure-Object -Property NumberOfLogicalProcessors -Sum).Sum; \"cores=$cores\";" +
            "$os=Get-CimInstance Win32_OperatingSystem; \"mem_total=$($os.TotalVisibleMemorySize)\"; \"mem_free=$($os.FreePhysicalMemory)\";" +
            "$sys=$env:SystemDrive; $c=Get-CimInstance Win32_LogicalDisk -Filter \"DeviceID='$sys'\"; \"disk_free=$($c.FreeSpace)\"; \"disk_total=$($c.Size)\";" +
            "$up=(Get-Date)-$os.LastBootUpTime; \"uptime_sec=$([int]$up.TotalSeconds)\";" +
            "$b=Get-CimInstance Win32_Battery; if($b){ \"battery=$($b.EstimatedChargeRemaining)\"; \"battery_status=$($b.BatteryStatus)\" };" +
            "$t=Get-Process | Sort-Object CPU -Descending | Select-Object -First 3; \"cpu_top=\"+(($t | ForEach-Object { $_.ProcessName }) -join ', ');" +
            "$m=Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 3; \"mem_top=\"+(($m | ForEach-Object { $_.ProcessName + ' (' + [math]::Round($_.WorkingSet64/1GB,1) + ' GB)' }) -join ', ')";

        /// <summary>
        /// One card on screen and one line in the copied report. Warn drives both the card colour
        /// and the count in the status line.
        /// </summary>
        internal sealed class Row
        {
            public string Label = "";
            public string Value = "";
            public string Detail = "";   // optional plain-English gloss / why it matters
            public bool Warn;             // true → heads-up colouring
        }

        /// <summary>
        /// Every card is optional. A key missing from the output, or one that does not parse, skips
        /// that card, and a failed run yields an empty list. The script silences errors, so a class
        /// the machine lacks produces an empty value rather than an exception.
        /// </summary>
        public static List<Row> Collect()
        {
            var rows = new List<Row>();
            var m = new Dictionary<string, string>();
            try
            {
                // Stripping \r leaves clean values after splitting on \n. Each line splits at the
                // first '=', so a value containing '=' stays whole, and eq > 0 drops lines with no
                // key. A repeated key keeps its last value.
                string txt = RunPs(Script).Replace("\r", "");
                foreach (string line in txt.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) m[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch { /* leave m empty → cards blank */ }

            // Processor
            int cpu; if (int.TryParse(Get(m, "cpu"), out cpu))
            {
                // A missing or non-numeric cores value leaves 0, which only drops the "(over N
                // cores)" suffix.
                int cores; int.TryParse(Get(m, "cores"), out cores);
                // The wording turns at 85%, but the card is flagged only from 90%.
                rows.Add(new Row { Label = "Processor load", Value = cpu + "%" + (cores > 0 ? " (over " + cores + " cores)" : ""),
                    Detail = cpu >= 85 ? "The PC is working hard right now." : "Comfortable headroom.", Warn = cpu >= 90 });
            }
            // Memory
            double memTotal, memFree;
            // Win32_OperatingSystem reports both figures in kilobytes, hence the ×1024 before Gb.
            // For example, 16,000,000 KB total and 1,000,000 KB free give 15,000,000 KB used,
            // shown as "14.3 of 15.3 GB used (94%)", which is flagged. memTotal > 0 guards the
            // division.
            if (double.TryParse(Get(m, "mem_total"), out memTotal) && memTotal > 0 && double.TryParse(Get(m, "mem_free"), out memFree))
            {
                double used = memTotal - memFree;
                int pct = (int)Math.Round(used / memTotal * 100);
                rows.Add(new Row { Label = "Memory", Value = Gb(used * 1024) + " of " + Gb(memTotal * 1024) + " GB used (" + pct + "%)",
                    Detail = pct >= 90 ? "Running hot — closing some apps would help." : "Plenty free.", Warn = pct >= 90 });
            }
            // Disk (system drive)
            double diskFree, diskTotal;
            // Win32_LogicalDisk gives bytes, so no scaling is needed. The percentage is free
            // space: 40 GB free of 500 GB is 8%, under the 10% line, so it is flagged.
            if (double.TryParse(Get(m, "disk_free"), out diskFree) && double.TryParse(Get(m, "disk_total"), out diskTotal) && diskTotal > 0)
            {
                int pct = (int)Math.Round(diskFree / diskTotal * 100);   // free percentage
                rows.Add(new Row { Label = "System disk", Value = Gb(diskFree) + " GB free of " + Gb(diskTotal) + " GB (" + pct + "%)",
                    Detail = pct < 10 ? "Running low — a clear-up would help." : "Plenty of room.", Warn = pct < 10 });
            }
            // Uptime
            int up; if (int.TryParse(Get(m, "uptime_sec"), out up))
            {
                // The restart hint appears from 7 days, but the card is flagged only from 14.
                int days = up / 86400;
                rows.Add(new Row { Label = "Up since last restart", Value = UptimeLabel(up),
                    Detail = days >= 7 ? "A restart often clears up slowness." : "Recently restarted.", Warn = days >= 14 });
            }
            // Battery (only if present)
            int batt; if (m.ContainsKey("battery") && int.TryParse(Get(m, "battery"), out batt))
            {
                string status = Get(m, "battery_status"); // 1 = discharging
                // 2 reads as plugged in. Any other status code, including an empty one, is
                // labelled charging.
                string power = status == "1" ? "on battery" : status == "2" ? "plugged in" : "charging";
                // The hint starts at 20% and the flag at 15%, both only while discharging.
                rows.Add(new Row { Label = "Battery", Value = batt + "%, " + power,
                    Detail = (batt <= 20 && status == "1") ? "Getting low — plug in soon." : "", Warn = (batt <= 15 && status == "1") });
            }
            // What's using the CPU / memory (the early-warning hint)
            string cpuTop = Get(m, "cpu_top");
            // cpu_top ranks processes by Get-Process's CPU property, the processor time
            // accumulated since each process started. mem_top ranks by working set, shown in GB to
            // one decimal. Either line is empty when Get-Process returned nothing, and the card is
            // then skipped.
            if (cpuTop != "") rows.Add(new Row { Label = "Using the most CPU", Value = cpuTop, Detail = "The busiest apps right now.", Warn = false });
            string memTop = Get(m, "mem_top");
            if (memTop != "") rows.Add(new Row { Label = "Using the most memory", Value = memTop, Detail = "The heaviest apps right now.", Warn = false });

            return rows;
        }

        /// <summary>
        /// Missing keys read as "", so the TryParse calls above fail and the card is skipped.
        /// </summary>
        private static string Get(Dictionary<string, string> m, string k) { string v; return m.TryGetValue(k, out v) ? v : ""; }

        /// <summary>
        /// Binary gigabytes to one decimal place. ToString uses the current culture, so the
        /// separator may be a comma.
        /// </summary>
        private static string Gb(double bytes) { return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0"); }

        /// <summary>
        /// Days hide minutes and hours hide seconds. 90,061 s gives "1 day, 1 hr", 3,700 s gives "1
        /// hr 1 min", and anything under a minute gives "0 min".
        /// </summary>
        private static string UptimeLabel(int secs)
        {
            int days = secs / 86400, hrs = (secs % 86400) / 3600, mins = (secs % 3600) / 60;
            if (days > 0) return days + (days == 1 ? " day, " : " days, ") + hrs + " hr";
            if (hrs > 0) return hrs + " hr " + mins + " min";
            return mins + " min";
        }

        // Synchronous powershell runner (hidden, UTF-16 -EncodedCommand) for use on a worker thread.
        internal static string RunPs(string script)
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. This keeps the script's quotes and $ signs out of command-line quoting.
            string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + enc);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi))
            {
                // Empty output leaves every card blank, so none is shown.
                if (p == null) return "";
                string o = p.StandardOutput.ReadToEnd();
                // stderr is read and discarded. With both streams redirected, leaving it unread
                // could let the child block once that pipe fills.
                p.StandardError.ReadToEnd();
                // ReadToEnd has already waited for stdout to close, so this wait only bounds the
                // remaining exit, at 60 s.
                p.WaitForExit(60000);
                return o;
            }
        }
    }

    // ---------------- the form ----------------
    internal sealed class PcHealthForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Button refreshBtn;
        private readonly Label statusLbl;
        private volatile bool busy;
        /// <summary>
        /// Replaced only when a refresh completes. Until then, Copy for support copies just the
        /// heading line.
        /// </summary>
        private List<PcHealth.Row> lastRows = new List<PcHealth.Row>();

        // Theme-aware surface colours (read from TrayTheme on each use).
        private static Color PageBg { get { return TrayTheme.Bg; } }
        private static Color CardBg { get { return TrayTheme.Surface; } }
        private static Color CardLine { get { return TrayTheme.Line; } }
        private static Color Ink { get { return TrayTheme.Ink; } }
        private static Color Muted { get { return TrayTheme.Sub; } }

        public PcHealthForm()
        {
            Text = Brand.Name + " · PC health";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true; MaximizeBox = true; ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(560), Brand.S(560));
            MinimumSize = new Size(Brand.S(460), Brand.S(400));
            BackColor = PageBg;
            DoubleBuffered = true;

            var header = new Panel { Size = new Size(Brand.S(420), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = PageBg };
            header.Paint += delegate(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var tf = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (var tb = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                    g.DrawString("How your PC is doing", tf, tb, 0, Brand.S(2));
            };
            Controls.Add(header);

            statusLbl = new Label { AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9.5f), Location = new Point(Brand.S(22), Brand.S(46)), BackColor = Color.Transparent, Text = "Reading your PC…" };
            Controls.Add(statusLbl);

            // Sized from the initial client area. The four-side anchor then keeps the same margins
            // as the window resizes, and the 132 leaves room for the header, status line and
            // button row.
            list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = PageBg, Location = new Point(Brand.S(16), Brand.S(72)), Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132)) };
            list.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            Controls.Add(list);

            refreshBtn = MakeButton("Refresh", true);
            // Placed relative to the bottom and anchored there, so the buttons follow the window's
            // lower edge.
            refreshBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            refreshBtn.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            refreshBtn.Click += delegate { Reload(); };
            Controls.Add(refreshBtn);

            var copyBtn = MakeButton("Copy for support", false);
            copyBtn.Width = Brand.S(150);
            copyBtn.Location = new Point(refreshBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            copyBtn.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            copyBtn.Click += delegate { CopyReport(); };
            Controls.Add(copyBtn);

            Shown += delegate { Reload(); };
        }

        private Button MakeButton(string text, bool primary)
        {
            Button b = new Button { Text = text, AutoSize = false, Size = new Size(Brand.S(120), Brand.S(32)), FlatStyle = FlatStyle.Flat, BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg, ForeColor = (primary && !TrayTheme.IsCyber) ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink), Cursor = Cursors.Hand, TabStop = false };
            b.FlatAppearance.BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : CardLine);
            b.FlatAppearance.MouseOverBackColor = TrayTheme.MenuHover;
            return b;
        }

        /// <summary>
        /// Copies label and value only; Detail is left out. A clipboard failure, such as another
        /// process holding it, is swallowed and the status line is left unchanged.
        /// </summary>
        private void CopyReport()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("PC health (" + Brand.Name + "):");
                foreach (var r in lastRows) sb.AppendLine(r.Label + ": " + r.Value);
                Clipboard.SetText(sb.ToString());
                statusLbl.Text = "Copied — paste it into your ticket or message to us.";
            }
            catch { }
        }

        /// <summary>
        /// Old cards are cleared before the worker starts, so the list stays empty while reading.
        /// Copy stays enabled and copies the previous result until the new one lands.
        /// </summary>
        private void Reload()
        {
            if (busy) return;
            busy = true;
            refreshBtn.Enabled = false;
            statusLbl.Text = "Reading your PC…";
            // Disposed, not only removed, so the old cards free their window handles.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                List<PcHealth.Row> rows;
                try { rows = PcHealth.Collect(); }
                catch { rows = new List<PcHealth.Row>(); }
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            lastRows = rows;
                            int flagged = 0;
                            // Counting flagged rows picks the status text: none reads as healthy,
                            // one as singular, more as plural.
                            foreach (var r in rows) { AddCard(r); if (r.Warn) flagged++; }
                            statusLbl.Text = flagged == 0 ? "Everything looks healthy." :
                                (flagged + (flagged == 1 ? " thing worth a look." : " things worth a look."));
                            refreshBtn.Enabled = true; busy = false;
                        });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        /// <summary>
        /// The card's height follows its labels through GrowAndShrink. Its width is fixed from the
        /// list's width at the moment the card is added.
        /// </summary>
        private void AddCard(PcHealth.Row it)
        {
            var card = new Panel { Width = list.ClientSize.Width - Brand.S(12), BackColor = CardBg, Margin = new Padding(0, 0, 0, Brand.S(8)), Padding = new Padding(Brand.S(10)), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            // Fixed amber and green, independent of the theme. The amber also colours the value
            // text on flagged cards.
            Color accent = it.Warn ? Color.FromArgb(199, 122, 0) : Color.FromArgb(46, 125, 50);
            var bar = new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = accent };
            card.Controls.Add(bar);
            var lab = new Label { Text = (it.Warn ? "⚠ " : "") + it.Label, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Ink, Location = new Point(Brand.S(14), Brand.S(8)), BackColor = Color.Transparent };
            card.Controls.Add(lab);
            // A zero height in MaximumSize means no height limit, so long values wrap to the width
            // instead of being cut off.
            var val = new Label { Text = it.Value, AutoSize = true, MaximumSize = new Size(card.Width - Brand.S(30), 0), Font = new Font("Segoe UI", 9.5f), ForeColor = it.Warn ? accent : Ink, Location = new Point(Brand.S(14), Brand.S(28)), BackColor = Color.Transparent };
            card.Controls.Add(val);
            if (it.Detail != "")
            {
                var det = new Label { Text = it.Detail, AutoSize = true, MaximumSize = new Size(card.Width - Brand.S(30), 0), Font = new Font("Segoe UI", 8.5f), ForeColor = Muted, Location = new Point(Brand.S(14), val.Bottom + Brand.S(2)), BackColor = Color.Transparent };
                card.Controls.Add(det);
            }
            list.Controls.Add(card);
        }
    }
}
