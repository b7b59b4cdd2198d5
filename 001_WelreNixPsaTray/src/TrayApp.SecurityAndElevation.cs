using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.Drawing;

using System.Drawing.Drawing2D;

using System.IO;

using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;

using System.Text;

using System.Windows.Forms;



namespace WelreNix.PsaTray

{

    // The tray icon's brain: the menu and the balloons.

    internal sealed partial class TrayApp : ApplicationContext

    {

        /// <summary>"Fix the clock": re-sync the clock to the internet time service via Windows Time.
        /// Explains itself first, then asks to run once as administrator.</summary>
        private void FixClock()
        {
            if (!Confirm("Re-sync this PC's clock to the internet time service? You'll be asked to allow the change (administrator)."))
                return;

            // This runs off the UI thread because the elevated script may be waited on for up to a
            // minute.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // "time /t" prints hours and minutes only, so a fix of under a minute shows the
                // same before and after.
                string before = RunHidden("cmd.exe", "/c time /t").Trim();
                string script =
                    "$ErrorActionPreference='SilentlyContinue';Set-Service w32time -StartupType Automatic;" +
                    "Start-Service w32time;w32tm /config /update;w32tm /resync /force;";
                // PowerShell's -EncodedCommand takes Base64 of UTF-16LE text, which is what
                // Encoding.Unicode produces. Encoding the script avoids quoting the semicolons and
                // quotes through the command line.
                string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                string msg;
                try
                {
                    // The "runas" verb only works with UseShellExecute = true, so no output can be
                    // captured; the before and after times are read separately instead.
                    var psi = new ProcessStartInfo("powershell.exe",
                        "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + enc)
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                    // This waits at most 60 s. If the script is still running by then, the "now"
                    // time is read anyway. Process.Start can return null, so that case is checked.
                    using (var p = Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
                    string after = RunHidden("cmd.exe", "/c time /t").Trim();
                    msg = "Clock re-synced to the internet time service (was " + before + ", now " + after + "). Automatic time is on.";
                }
                catch (System.ComponentModel.Win32Exception wx)
                {
                    // Native error 1223 is the Win32 "operation cancelled" code that comes back
                    // when the UAC prompt is declined. It is reported as a choice, not as a
                    // failure.
                    msg = wx.NativeErrorCode == 1223 ? "Left as it was — permission wasn't given." : "Couldn't sync the clock: " + wx.Message;
                }
                catch (Exception ex) { msg = "Couldn't sync the clock: " + ex.Message; }
                try { Balloon(msg, ToolTipIcon.Info); } catch { }
                LogSelfFix("fix_clock", "Fix the clock (sync the time)", msg);
            });
        }



        /// <summary>Adds the "Security Centre…" line to the menu, with the TordaRio submenu when the drive sync runs.</summary>
        private void AddSecurityDetailsLine()
        {
            // With the switch off, "More" is added only if AddOverflowItems put something in it.
            if (!Brand.On("security_centre"))
            {
                // With the Security Centre switched off, the overflow items go under "More" instead.
                var more = Item("More", null);
                AddOverflowItems(more.DropDownItems);
                if (more.DropDownItems.Count > 0) menu.Items.Add(more);
                return;
            }
            // When Signed is false, nothing is added, not even the Security Centre line.
            if (!Signed) return;
            if (TordaRioSync.Running)
            {
                var drive = Item("TordaRio", null);
                drive.DropDownItems.Add(Item("Open TordaRio", delegate
                {
                    try { Process.Start("explorer.exe", "\"" + TordaRioSync.Root + "\""); } catch { }
                }));
                if (TordaRioSync.LockedFolders().Count > 0)
                    drive.DropDownItems.Add(Item("Unlock a protected folder…", delegate { UnlockDriveFolder(); }));
                // 1073741824 is 1024³, so the byte counts show in GiB. For example, Used =
                // 5368709120 and Quota = 16106127360 give "5.0 of 15 GB used". The usage part is
                // left out when Quota is 0 or less.
                var usage = Item(Brand.Fix(TordaRioSync.StatusText + (TordaRioSync.Quota > 0
                    ? " · " + (TordaRioSync.Used / 1073741824.0).ToString("0.0") + " of " + (TordaRioSync.Quota / 1073741824.0).ToString("0") + " GB used"
                    : "")), null);
                usage.Enabled = false;
                drive.DropDownItems.Add(usage);
                menu.Items.Add(drive);
            }
            menu.Items.Add(Item("Security Centre…", delegate { OpenSecurityDetails(); }));
        }

        private void UnlockDriveFolder()
        {
            var folders = TordaRioSync.LockedFolders();
            if (folders.Count == 0) return;
            using (var f = new Form())
            {
                f.Text = "TordaRio — unlock a folder";
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = f.MaximizeBox = false; f.ClientSize = new Size(420, 170);
                var folderLabel = new Label { Text = "Folder", Left = 16, Top = 18, Width = 80 };
                var pick = new ComboBox { Left = 100, Top = 14, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
                // Items go in the same order as folders, so SelectedIndex indexes folders
                // directly. DropDownList stops free text, so the index is always a real entry.
                foreach (var kv in folders) pick.Items.Add(kv.Value);
                // Index 0 exists because an empty list returned early above.
                pick.SelectedIndex = 0;
                var passwordLabel = new Label { Text = "Password", Left = 16, Top = 58, Width = 80 };
                var pw = new TextBox { Left = 100, Top = 54, Width = 300, UseSystemPasswordChar = true };
                var msg = new Label { Left = 16, Top = 90, Width = 390, Height = 34, ForeColor = Color.Firebrick };
                // Unlike Cancel, Unlock has no DialogResult, so pressing it or Enter only closes
                // the dialog once the unlock succeeds.
                var ok = new Button { Text = "Unlock", Left = 220, Top = 128, Width = 85 };
                var cancel = new Button { Text = "Cancel", Left = 315, Top = 128, Width = 85, DialogResult = DialogResult.Cancel };
                ok.Click += delegate
                {
                    string err = TordaRioSync.Unlock(folders[pick.SelectedIndex].Key, pw.Text);
                    // An empty string from Unlock means success. Any other text is shown and the
                    // dialog stays open, with the password selected so it can be retyped.
                    if (err == "") { f.DialogResult = DialogResult.OK; f.Close(); }
                    else { msg.Text = err; pw.SelectAll(); }
                };
                f.Controls.AddRange(new Control[] { folderLabel, pick, passwordLabel, pw, msg, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog() == DialogResult.OK) { try { Process.Start("explorer.exe", "\"" + TordaRioSync.Root + "\""); } catch { } }
            }
        }







        private void OpenSecurityDetails()
        {
            // The switch is checked here too, so every way of opening the window respects it.
            if (!Brand.On("security_centre")) return;
            // Ask for fresh figures before the window is shown.
            try { Rmm.CheckinSoon(); } catch { }
            try { wake.Set(); } catch { }
            try { WinVpn.PollSoon(); } catch { }
            try
            {
                // Only one details window exists at a time. A second request restores and focuses
                // it.
                if (securityDetailsForm != null && !securityDetailsForm.IsDisposed)
                {
                    securityDetailsForm.WindowState = FormWindowState.Normal;
                    securityDetailsForm.Activate();
                    return;
                }
                securityDetailsForm = new SecurityDetailsForm(Environment.MachineName, c => ShowHamburger(c));
                // Clearing the field on close lets the next call build a fresh window.
                securityDetailsForm.FormClosed += delegate { securityDetailsForm = null; };
                try { TrayTheme.Apply(securityDetailsForm); } catch { }
                securityDetailsForm.Show();
            }
            catch { }
        }

        /// <summary>Run after a theme change: re-paint the details window if it is open, so the change shows now.</summary>
        private void RethemeOpenWindows()
        {
            try
            {
                if (securityDetailsForm != null && !securityDetailsForm.IsDisposed)
                {
                    TrayTheme.Apply(securityDetailsForm);
                    // Invalidate(true) includes child controls, and Refresh paints them now, not
                    // on the next idle.
                    securityDetailsForm.Invalidate(true);
                    securityDetailsForm.Refresh();
                }
            }
            catch { }
        }

        // The last window menu, disposed when the next one is built; it has long closed by then.
        private ContextMenuStrip hamburger;

        /// <summary>Pops the tray's menu open right under a window's "☰ Menu" button — the same links the
        /// tray right-click shows.</summary>
        public void ShowHamburger(Control anchor)
        {
            try
            {
                var m = new ContextMenuStrip();
                if (hamburger != null) hamburger.Dispose();
                hamburger = m;
                m.Font = menu.Font;
                TrayTheme.StyleMenu(m);
                AddOverflowItems(m.Items);
                // The menu opens under the anchor's bottom-left corner. If the anchor is gone, it
                // opens at the mouse.
                if (anchor != null && !anchor.IsDisposed) m.Show(anchor, new Point(0, anchor.Height), ToolStripDropDownDirection.BelowRight);
                else m.Show(Cursor.Position);
            }
            catch { }
        }

        /// <summary>Connect the VPN on a background thread, then report the outcome and rebuild the
        /// context menu (which only the UI thread may touch).</summary>
        private void VpnConnect()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                bool ok = WinVpn.Connect(settings.Server, settings.Key, out msg);
                try
                {
                    // Menus and the tray icon may only be touched on the UI thread. If marshalling
                    // throws, the balloon and rebuild are dropped.
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        if (msg != "") icon.ShowBalloonTip(6000, Brand.NotifyName, msg, ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                        BuildMenu();
                    });
                }
                catch { }
            });
        }

        // Pause the VPN for the given number of minutes.
        private void VpnSnooze(int minutes)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                // Snooze's result is not used, so its message always shows as Info.
                WinVpn.Snooze(minutes, settings.Server, settings.Key, out msg);
                try { ui.BeginInvoke((MethodInvoker)delegate { if (msg != "") icon.ShowBalloonTip(6000, Brand.NotifyName, msg, ToolTipIcon.Info); BuildMenu(); }); } catch { }
            });
        }

        private void VpnDisconnect()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                WinVpn.Disconnect(settings.Server, settings.Key, out msg);
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        if (msg != "") icon.ShowBalloonTip(6000, Brand.NotifyName, msg, ToolTipIcon.Info);
                        BuildMenu();
                    });
                }
                catch { }
            });
        }

        // ----- Countdowns ---------------------------------------------

        // Keeps the elevation line live, once a second: time left on admin rights while they are held,
        // or time left while a request waits for approval.

        private void StartCountdown()
        {
            if (elevCountItem == null) return;
            // The timer and its Tick handler are created once. Later calls only restart it, so
            // handlers never stack.
            if (countdownTimer == null)
            {
                // This is the Windows Forms timer, which ticks on the UI thread, so the menu item
                // can be changed directly.
                countdownTimer = new Timer();
                countdownTimer.Interval = 1000;
                countdownTimer.Tick += delegate
                {
                    if (elevCountItem == null) { StopCountdown(); return; }
                    int secs = elevCountActive ? Rmm.ElevRemaining : Rmm.ElevPending;
                    // Once the remaining time reaches zero, the final wording stays and ticking
                    // stops until StartCountdown runs again.
                    if (secs <= 0)
                    {
                        elevCountItem.Text = elevCountActive ? "🔑 Admin rights window has ended" : "⏳ Request lapsed — please try again";
                        StopCountdown();
                        return;
                    }
                    elevCountItem.Text = (elevCountActive ? "🔑 Admin rights active — " : "⏳ Waiting for approval — ")
                                         + FormatLeft(secs) + " left";
                };
            }
            countdownTimer.Start();
        }

        private void StopCountdown()
        {
            if (countdownTimer != null) countdownTimer.Stop();
        }

        // ----- Install a program --------------------------------------

        private void PickAndInstall()
        {
            string picked = null;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Choose the program installer";
                dlg.Filter = "Installers (*.exe;*.msi)|*.exe;*.msi";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                try { dlg.InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } catch { }
                if (dlg.ShowDialog() != DialogResult.OK) return;
                picked = dlg.FileName;
            }
            // Network (UNC) sources are refused: the installer has to be saved on this PC.
            if (string.IsNullOrEmpty(picked) || picked.StartsWith(@"\\"))
            {
                BrandBox.Show("Please choose an installer saved on this PC (copy it from the network share first).", Brand.Name);
                return;
            }
            string name = Path.GetFileName(picked);
            string reason = "";
            // On this path reason stays "" and is sent as such.
            if (Rmm.TrustedAuto)
            {
                // No engineer step on this PC — the program runs once it's scanned clean. Nothing to type.
                var go = BrandBox.Show("Install " + name + "?\n\nDefender scans it first and stops if it finds anything. It is then let past the unknown-program block for this install only; afterwards only the installed program's own folder stays allowed. This is logged.",
                                   Brand.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (go != DialogResult.OK) return;
            }
            else
            {
                reason = AskBox.Ask("What is " + name + " and why do you need it? An engineer checks it and allows or denies the install — you'll be told here.", "Install a program");
                if (reason == null) return;   // cancelled
            }

            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Hashing a large installer can be slow, so it runs on the worker thread. An empty
                // hash means the file could not be read; an empty signer just means it is
                // unsigned.
                string hash = InstallerHash(picked);
                string signer = InstallerSigner(picked);
                Rmm.ElevResult res;
                if (hash == "")
                {
                    res = new Rmm.ElevResult();
                    res.Error = "That file could not be read. Make sure it has finished downloading.";
                }
                else
                {
                    res = Rmm.RequestInstall(name, picked, signer, hash, reason);
                }
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        if (res.Ok)
                        {
                            // "approved", "granted" and "active" all count as go-ahead. Any other
                            // state counts as still waiting.
                            if (res.State == "approved" || res.State == "granted" || res.State == "active")
                                icon.ShowBalloonTip(7000, Brand.NotifyName, "Checking " + name + " — Defender scans it, then the installer opens in a moment.", ToolTipIcon.Info);
                            else
                                icon.ShowBalloonTip(7000, Brand.NotifyName, "Sent to WelreNix to check. You'll be told here when " + name + " is allowed.", ToolTipIcon.Info);
                        }
                        else
                        {
                            icon.ShowBalloonTip(7000, Brand.NotifyName, res.Error != "" ? res.Error : "The request could not be sent. Please contact WelreNix.", ToolTipIcon.Warning);
                        }
                    });
                }
                catch { }
            });
        }

        // SHA-256 of the installer as lowercase hex; empty when the file can't be read.
        private static string InstallerHash(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] digest = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    // "x2" gives two lowercase hex digits per byte, so SHA-256 yields 64
                    // characters.
                    foreach (byte bt in digest) sb.Append(bt.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // The name on the installer's code-signing certificate; empty when it isn't signed.
        private static string InstallerSigner(string path)
        {
            try
            {
                // CreateFromSignedFile throws for an unsigned file, and that is caught as "".
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                return cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            }
            catch { return ""; }
        }

        // ----- Request admin rights -----------------------------------

        private void PromptAndRequest()
        {
            string reason = AskBox.Ask("Briefly, what do you need admin rights for? An engineer approves it, then you'll be told.", "Request admin rights");
            if (reason == null) return;   // cancelled
            // This is cleared before the request is sent, whatever the outcome.
            Rmm.OfferPending = false;

            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Rmm.ElevResult res = Rmm.RequestElevation("admin rights", "", "", "", reason, "user");
                try
                {
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        if (res.Ok)
                        {
                            if (res.State == "approved" || res.State == "granted" || res.State == "active")
                                icon.ShowBalloonTip(6000, Brand.NotifyName, "Approved — admin rights are being set up on this PC. Try again in a moment.", ToolTipIcon.Info);
                            else
                                icon.ShowBalloonTip(6000, Brand.NotifyName, "Sent to an engineer to approve. You'll be told here when it's granted.", ToolTipIcon.Info);
                        }
                        else
                        {
                            icon.ShowBalloonTip(6000, Brand.NotifyName, res.Error != "" ? res.Error : "The request could not be sent. Please contact WelreNix.", ToolTipIcon.Warning);
                        }
                    });
                }
                catch { }
            });
        }



        // Red dot badge in the top-right corner of the tray icon.

        private static Icon MakeAlertIcon()

        {

            Size sz = SystemInformation.SmallIconSize;                  // 16x16 @100% DPI

            // The source is drawn at twice the target size and scaled down with bicubic filtering.
            // At 16×16 it is fetched at 32×32.
            using (Icon src = Brand.AppIcon(new Size(sz.Width * 2, sz.Height * 2)))

            using (Bitmap bmp = new Bitmap(sz.Width, sz.Height))

            using (Graphics g = Graphics.FromImage(bmp))

            {

                g.SmoothingMode = SmoothingMode.AntiAlias;

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                g.DrawIcon(src, new Rectangle(0, 0, sz.Width, sz.Height));

                // At 16 px, d = 8, so the badge sits at x = 8, y = 0. It is d − 1 = 7 px wide so
                // the ring's right and bottom edges stay inside the bitmap.
                int d = (int)Math.Round(sz.Width * 0.50);

                Rectangle badge = new Rectangle(sz.Width - d, 0, d - 1, d - 1);

                using (Brush fill = new SolidBrush(Color.FromArgb(230, 20, 40)))

                    g.FillEllipse(fill, badge);

                using (Pen ring = new Pen(Color.White, Math.Max(1f, sz.Width / 16f)))

                    g.DrawEllipse(ring, badge);

                return Icon.FromHandle(bmp.GetHicon());

            }

        }



        // Red badge with a count (9+ above nine) in the bottom-right corner of the tray icon.

        private static Icon MakeBadgeIcon(int count)

        {

            Size sz = SystemInformation.SmallIconSize;

            // Up to nine the digit is shown; above that, "9+". Zero or negative counts print as
            // given.
            string label = count > 9 ? "9+" : count.ToString();

            using (Icon src = Brand.AppIcon(new Size(sz.Width * 2, sz.Height * 2)))

            using (Bitmap bmp = new Bitmap(sz.Width, sz.Height))

            using (Graphics g = Graphics.FromImage(bmp))

            {

                g.SmoothingMode = SmoothingMode.AntiAlias;

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                g.DrawIcon(src, new Rectangle(0, 0, sz.Width, sz.Height));

                // At 16 px, d = round(12.48) = 12, so the badge covers (4,4) with size 11×11.
                int d = (int)Math.Round(sz.Width * 0.78);

                Rectangle badge = new Rectangle(sz.Width - d, sz.Height - d, d - 1, d - 1);

                using (Brush fill = new SolidBrush(Color.FromArgb(230, 20, 40)))

                    g.FillEllipse(fill, badge);

                using (Pen ring = new Pen(Color.White, Math.Max(1f, sz.Width / 14f)))

                    g.DrawEllipse(ring, badge);

                // At 16 px, one character is 8.96 px and "9+" is 6.4 px, so two characters still
                // fit the badge.
                float fontPx = sz.Width * (label.Length > 1 ? 0.40f : 0.56f);

                using (Font f = new Font("Segoe UI", fontPx, FontStyle.Bold, GraphicsUnit.Pixel))

                using (Brush txt = new SolidBrush(Color.White))

                {

                    StringFormat sf = new StringFormat();

                    sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;

                    // The text box is raised by 2% of the icon width (0.32 px at 16) to centre the
                    // digits optically in the circle.
                    g.DrawString(label, f, txt, new RectangleF(badge.X, badge.Y - sz.Width * 0.02f, badge.Width, badge.Height), sf);

                }

                return Icon.FromHandle(bmp.GetHicon());

            }

        }



        // ----- Menu helpers -------------------------------------------



        /// <summary>The URL for a group-level link: the server-provided one wins; otherwise the fallback path on
        /// the server, or empty when there is none.</summary>
        string Link(string name, string fallbackPath)
        {
            string u = Json.Str(links, name);
            if (u != "") return u;
            // A null fallback gives "". Otherwise the path is appended to settings.Server as is,
            // so "/help" becomes Server + "/help".
            return fallbackPath != null ? settings.Server + fallbackPath : "";
        }

        private ToolStripMenuItem Item(string text, EventHandler click)
        {
            // Every menu label passes through Brand.Fix, including ones built by callers.
            var item = new ToolStripMenuItem(Brand.Fix(text));
            if (click != null) item.Click += click;
            return item;
        }
    }
}
