using System;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // Runs the tray UI: a notification-area icon with its menu. Repairs always ask for consent first.
    internal sealed partial class TrayApp : ApplicationContext
    {
        // Web filtering: state line, pause/resume (with the org's pause password) and the public
        // Wi-Fi sign-in item.
        private void AddWebFilterLine()
        {
            // Returns before adding anything, so when unsigned or with the feature off there is no
            // state line, no pause item, no Wi-Fi item and no background probe.
            if (!Signed || !Brand.On("web_filter")) return;
            string state = WebFilter.State();
            bool installed = WebFilter.Enrolled();
            // The later of the two pause deadlines wins, so a pause known only locally still shows
            // as paused.
            int pauseUntil = Math.Max(Rmm.WfPauseUntil, Rmm.WfLocalPauseUntil);
            // Seconds since the Unix epoch, in the same unit as the pause deadlines it is compared
            // with.
            int now = UnixNow();
            // A pause outranks the reported state: while paused, the "Active" and "Not active"
            // lines are never shown.
            bool paused = pauseUntil > now;
            if (paused)
            {
                int left = pauseUntil - now;
                // Adding 30 before dividing rounds to the nearest minute: 871 s left gives 901 /
                // 60 = 15 min, and 89 s gives 1 min. Anything under 60 s reads "under a minute".
                string when = left >= 60 ? (((left + 30) / 60).ToString() + " min") : "under a minute";
                var line = Item("⏸ Web filtering: Paused · " + when + " left", null); line.Enabled = false; line.ForeColor = Brand.Amber;
                menu.Items.Add(line);
            }
            else if (state == "on")
            {
                var line = Item("🛡 Web filtering: Active", null); line.Enabled = false; line.ForeColor = Brand.Green;
                menu.Items.Add(line);
            }
            else if (installed)
            {
                // Any state other than "on" or "off" (for example, not probed yet) shows as a grey
                // "checking…" line, but only when the filter is enrolled.
                string label = state == "off" ? "⚠ Web filtering: Not active" : "Web filtering: checking…";
                var line = Item(label, null); line.Enabled = false; line.ForeColor = state == "off" ? Brand.Amber : Brand.Grey;
                menu.Items.Add(line);
                // The ticket link is offered only for the confirmed "off" state, not while still
                // checking.
                if (state == "off")
                {
                    menu.Items.Add(Item("    Log a ticket about it", delegate { Api.Open(settings.Server, Link("new", "/support/new")); }));
                }
            }
            // The pause and resume items depend only on these two flags, not on the state line
            // above, so they can appear even when the state is unknown.
            if (Rmm.WfEnabled && Rmm.WfMayPause)
            {
                if (paused)
                {
                    menu.Items.Add(Item("    Resume web filter now…", delegate { ResumeWebFilter(); }));
                }
                else
                {
                    var pause = Item("    Pause web filter…", null);
                    // 0 stands for "until the next check-in"; PauseWebFilter turns it into a
                    // 90-second pause.
                    int[] secs = { 15 * 60, 60 * 60, 4 * 60 * 60, 0 };
                    string[] labels = { "For 15 minutes…", "For 1 hour…", "For 4 hours…", "Until the next check-in…" };
                    // Copying to s gives each lambda its own value. A lambda capturing the shared
                    // loop variable i would see i == 4 when clicked and index past the end of
                    // secs.
                    for (int i = 0; i < secs.Length; i++) { int s = secs[i]; pause.DropDownItems.Add(new ToolStripMenuItem(labels[i], null, (sa, sb) => PauseWebFilter(s))); }
                    menu.Items.Add(pause);
                }
            }
            // Sign in to public Wi-Fi without a password: only offered when web filtering or the VPN
            // is present on this PC.
            if (installed || WinVpn.Assigned || WinVpn.Installed())
            {
                // The sign-in item needs both the presence check above and its own brand flag.
                if (Brand.On("wifi_signin"))
                    menu.Items.Add(Item("🌐 Public Wi-Fi sign-in (no password needed)…", delegate { JoinPublicWifi(); }));
            }
            // Refresh the web-filtering state in the background.
            ThreadPool.QueueUserWorkItem(delegate { try { WebFilter.Probe(); } catch { } });
        }

        // Frees the connection for a Wi-Fi sign-in page: pauses the VPN and releases the
        // web-filtering DNS, then opens a plain-HTTP page.
        private void JoinPublicWifi()
        {
            // Everything blocking runs off the UI thread; the result is shown in one balloon.
            ThreadPool.QueueUserWorkItem(delegate {
                // Pause the VPN first; a failure here doesn't stop the DNS release.
                bool vpnDropped = false;
                // Any exception leaves vpnDropped false, so the DNS release still runs and the
                // balloon won't mention the VPN.
                try { vpnDropped = WinVpn.SnoozeForPublicWifi(settings.Server, settings.Key); } catch { }
                // Free the web-filtering DNS, retrying a few times while the network settles.
                bool ok = false;
                // Up to 8 tries with a 2 s gap, which adds at most 7 × 2 = 14 s of waiting on top
                // of the calls themselves.
                for (int attempt = 0; attempt < 8 && !ok; attempt++)
                {
                    if (attempt > 0)
                    {
                        // The sleep happens only between tries, so the first try runs at once.
                        try { System.Threading.Thread.Sleep(2000); } catch { }
                    }
                    // 180 s releases the DNS for three minutes, long enough for a portal sign-in.
                    ok = WinVpn.ReleaseWebFilterDns(180);
                }
                // The elevated path is tried only after all 8 tries fail, and only when
                // ServiceSetup.IsAdmin() reports true.
                if (!ok && ServiceSetup.IsAdmin()) ok = WinVpn.ReleaseWebFilterDnsElevated();
                try
                {
                    // The balloon is shown from the UI thread. If BeginInvoke throws, the
                    // exception is swallowed and no message appears.
                    ui.BeginInvoke((MethodInvoker)(() => {
                        // Either outcome is enough to go on. With the non-short-circuit | both are
                        // evaluated, and either one opens the page.
                        if (ok | vpnDropped)
                        {
                            string extra = vpnDropped ? " The VPN is paused while you sign in and comes back on its own." : "";
                            icon.ShowBalloonTip(9000, Brand.NotifyName, "Opening the Wi-Fi sign-in page." + extra + " Web filtering turns itself back on automatically once you're online.", ToolTipIcon.Info);
                            // The page is plain HTTP, so a captive portal can intercept the
                            // request and redirect it to its sign-in page.
                            try { System.Diagnostics.Process.Start("http://neverssl.com"); } catch { }
                        }
                        else icon.ShowBalloonTip(9000, Brand.NotifyName, "Couldn't free up the connection. The WelreNix helper may not be running yet — give it a moment and click this again (no password needed). If it keeps happening, a restart of the PC sorts it out.", ToolTipIcon.Warning);
                    }));
                }
                catch { }
            });
        }

        // "No internet" because of web filtering: no password needed. Releases only the
        // web-filtering DNS for 30 minutes and logs the attempt; it does not pause the VPN.
        private void ReleaseFilterForInternet()
        {
            // No password is asked, unlike pausing. The release is limited to DNS and a fixed
            // time.
            if (!Confirm("No internet because of web filtering?\r\n\r\nThis switches DNS back to normal for a while so you can get back online and reach WelreNix. Web filtering turns itself back on automatically once the connection is healthy. No password needed.")) return;
            ThreadPool.QueueUserWorkItem(delegate {
                bool ok = false;
                for (int attempt = 0; attempt < 8 && !ok; attempt++)
                {
                    if (attempt > 0)
                    {
                        try { System.Threading.Thread.Sleep(2000); } catch { }
                    }
                    // 30 × 60 = 1800 s, matching the "30 minutes" in the log note below, against
                    // 180 s for Wi-Fi sign-in.
                    ok = WinVpn.ReleaseWebFilterDns(30 * 60);
                }
                if (!ok && ServiceSetup.IsAdmin()) ok = WinVpn.ReleaseWebFilterDnsElevated();
                try
                {
                    ui.BeginInvoke((MethodInvoker)(() => {
                        if (ok) icon.ShowBalloonTip(9000, Brand.NotifyName, "Connection freed — you should be back online in a few seconds. Web filtering turns itself back on automatically once the connection is healthy.", ToolTipIcon.Info);
                        else icon.ShowBalloonTip(9000, Brand.NotifyName, "Couldn't free the connection. The WelreNix helper may not be running yet — give it a moment and try again (no password needed). If it keeps happening, restarting the PC sorts it out.", ToolTipIcon.Warning);
                    }));
                }
                catch { }
                // The attempt is logged whether it worked or not, on the worker thread, after the
                // balloon has been queued.
                LogSelfFix("release_filter_dns", "No internet (web filter) — released DNS", ok ? "Released web-filtering DNS to DHCP for 30 minutes; filtering re-pins automatically once DNS is healthy." : "Tried to release web-filtering DNS but the SYSTEM helper could not be reached.");
            });
        }

        // Pause web filtering: needs the org's pause password, which the server exchanges for a
        // token. 0 ("until the next check-in") pauses for 90 seconds.
        private void PauseWebFilter(int seconds)
        {
            // Integer division builds the label: 900 gives "15 minutes", 3600 gives "1 hour(s)"
            // and 14400 gives "4 hour(s)".
            string pw = AskBox.AskPassword((seconds > 0
                ? "Pause filtering for " + (seconds >= 3600 ? (seconds / 3600).ToString() + " hour(s)" : (seconds / 60).ToString() + " minutes")
                : "Pause filtering until the next check-in") + ".\r\nEnter the pause password from NW RMM to confirm.", "Pause web filter", "Pause");
            // null means the prompt was cancelled, so nothing is sent to the server.
            if (pw == null) return;
            // Off the UI thread: unlocking and pausing are blocking server round-trips.
            ThreadPool.QueueUserWorkItem(delegate {
                string token = Rmm.WebfilterUnlock(pw);
                // The unlock result has three outcomes: "" means the password was wrong, null
                // means the request failed, and any other string is the token for the pause call.
                if (token == "") { try { ui.BeginInvoke((MethodInvoker)(() => { icon.ShowBalloonTip(6000, Brand.NotifyName, "Wrong password — the web filter was not paused.", ToolTipIcon.Warning); })); } catch { } return; }
                if (token == null) { try { ui.BeginInvoke((MethodInvoker)(() => { icon.ShowBalloonTip(6000, Brand.NotifyName, "The web filter could not be paused. Please try again in a moment.", ToolTipIcon.Warning); })); } catch { } return; }
                // The "next check-in" choice (0) becomes a 90-second pause.
                int secs = seconds > 0 ? seconds : 90;
                // A positive result is taken as the Unix time when the pause ends. Zero or less
                // counts as failure.
                int until = Rmm.WebfilterPause(token, secs);
                try
                {
                    ui.BeginInvoke((MethodInvoker)(() => {
                        if (until > 0)
                        {
                            // The remaining time is worked out when the balloon runs on the UI
                            // thread, using the same rounding as the menu line.
                            int now = UnixNow();
                            int left = until - now;
                            string when = left >= 60 ? (((left + 30) / 60).ToString() + " min") : "under a minute";
                            icon.ShowBalloonTip(6000, Brand.NotifyName, "Web filtering paused — it will resume in " + when + ".", ToolTipIcon.Info);
                        }
                        else icon.ShowBalloonTip(6000, Brand.NotifyName, "The web filter could not be paused. Please try again in a moment.", ToolTipIcon.Warning);
                        // The menu is rebuilt on the UI thread so the pause state and the pause or
                        // resume item match the new state.
                        BuildMenu();
                    }));
                }
                catch { }
            });
        }

        // Resume web filtering early — the same pause password confirms, then a zero-length pause
        // turns filtering back on.
        private void ResumeWebFilter()
        {
            string pw = AskBox.AskPassword("Enter the pause password from NW RMM to turn filtering back on now.", "Resume web filter", "Resume");
            if (pw == null) return;
            ThreadPool.QueueUserWorkItem(delegate {
                string token = Rmm.WebfilterUnlock(pw);
                // Uses the same token rules as pausing. An empty string gets the wrong-password
                // message, and null gets the retry message.
                if (token == null || token == "") { try { ui.BeginInvoke((MethodInvoker)(() => { icon.ShowBalloonTip(6000, Brand.NotifyName, token == "" ? "Wrong password — the web filter was not resumed." : "The web filter could not be resumed. Please try again in a moment.", ToolTipIcon.Warning); })); } catch { } return; }
                // A zero-length pause ends the pause. Its result is not checked, so the balloon
                // below always shows.
                Rmm.WebfilterPause(token, 0);
                try { ui.BeginInvoke((MethodInvoker)(() => { icon.ShowBalloonTip(5000, Brand.NotifyName, "Web filtering is being turned back on.", ToolTipIcon.Info); BuildMenu(); })); } catch { }
            });
        }
        // Opens network diagnostics as a NON-modal window in THIS process — the WinForms process the
        // tray lives in — so both it and the tray stay usable while a long run is going. The form's
        // closed event clears the reference.
        private void OpenNetworkTests()
        {
            // Single-instance window: the live form is reused, and only a null or disposed one is
            // replaced.
            if (networkTestsForm != null && !networkTestsForm.IsDisposed)
            {
                // A minimized form is restored before Activate so it comes back as a usable
                // window.
                if (networkTestsForm.WindowState == FormWindowState.Minimized) networkTestsForm.WindowState = FormWindowState.Normal;
                networkTestsForm.Activate(); return;
            }
            networkTestsForm = new NetworkTestsForm();
            // Clearing the field on close lets the next click create a fresh form instead of
            // touching a disposed one.
            networkTestsForm.FormClosed += (a, b) => { networkTestsForm = null; };
            // Show rather than ShowDialog keeps the window non-modal, so the tray menu keeps
            // working during a long run.
            networkTestsForm.Show(); networkTestsForm.Activate();
        }
        private void OpenNetworkOptimise()
        {
            if (networkOptimiseForm != null && !networkOptimiseForm.IsDisposed)
            {
                if (networkOptimiseForm.WindowState == FormWindowState.Minimized) networkOptimiseForm.WindowState = FormWindowState.Normal;
                networkOptimiseForm.Activate(); return;
            }
            networkOptimiseForm = new NetworkOptimiseForm();
            networkOptimiseForm.FormClosed += (a, b) => { networkOptimiseForm = null; };
            networkOptimiseForm.Show(); networkOptimiseForm.Activate();
        }

        // Laptop battery saver window — its own single instance.
        private void OpenBatterySaver()
        {
            if (batterySaverForm != null && !batterySaverForm.IsDisposed)
            {
                if (batterySaverForm.WindowState == FormWindowState.Minimized) batterySaverForm.WindowState = FormWindowState.Normal;
                batterySaverForm.Activate(); return;
            }
            batterySaverForm = new BatterySaverForm();
            batterySaverForm.FormClosed += (a, b) => { batterySaverForm = null; };
            // A theming failure is swallowed so the window still opens. Theming runs before Show
            // so the first paint is themed.
            try { TrayTheme.Apply(batterySaverForm); } catch { }
            batterySaverForm.Show(); batterySaverForm.Activate();
            // Logging is wrapped here so a failing BatterySaver.Active() or log call cannot undo
            // the open.
            try { LogSelfFix("battery_saver", "Battery saver", BatterySaver.Active() ? "Opened (currently on)." : "Opened (currently off)."); } catch { }
        }

        // Tweaks panel — a real (if small) form, so it goes through TrayTheme like the other forms do.
        private void OpenTweaks()
        {
            if (tweaksForm != null && !tweaksForm.IsDisposed)
            {
                if (tweaksForm.WindowState == FormWindowState.Minimized) tweaksForm.WindowState = FormWindowState.Normal;
                tweaksForm.Activate(); return;
            }
            tweaksForm = new TweaksForm();
            tweaksForm.FormClosed += (a, b) => { tweaksForm = null; };
            try { TrayTheme.Apply(tweaksForm); } catch { }
            tweaksForm.Show(); tweaksForm.Activate();
        }

        // Outlook load optimisation window — its own single instance.
        private void OpenOutlookOptimise()
        {
            if (outlookOptimiseForm != null && !outlookOptimiseForm.IsDisposed)
            {
                if (outlookOptimiseForm.WindowState == FormWindowState.Minimized) outlookOptimiseForm.WindowState = FormWindowState.Normal;
                outlookOptimiseForm.Activate(); return;
            }
            outlookOptimiseForm = new OutlookOptimiseForm();
            outlookOptimiseForm.FormClosed += (a, b) => { outlookOptimiseForm = null; };
            outlookOptimiseForm.Show(); outlookOptimiseForm.Activate();
        }

        // Opens the software catalogue.
        private void OpenAppCatalog()
        {
            if (appCatalogForm != null && !appCatalogForm.IsDisposed) { if (appCatalogForm.WindowState == FormWindowState.Minimized) appCatalogForm.WindowState = FormWindowState.Normal; appCatalogForm.Activate(); return; }
            appCatalogForm = new WinAppCatalogForm(settings.Server, settings.Key);
            appCatalogForm.FormClosed += (a, b) => { appCatalogForm = null; };
            try { TrayTheme.Apply(appCatalogForm); } catch { }
            appCatalogForm.Show(); appCatalogForm.Activate();
            LogSelfFix("app_catalog", "Install software", "Opened the software catalogue.");
        }

        // Runs in THIS process (so the user sees it) — PC health snapshot.
        private void OpenPcHealth()
        {
            if (pcHealthForm != null && !pcHealthForm.IsDisposed) { if (pcHealthForm.WindowState == FormWindowState.Minimized) pcHealthForm.WindowState = FormWindowState.Normal; pcHealthForm.Activate(); return; }
            pcHealthForm = new PcHealthForm();
            pcHealthForm.FormClosed += (a, b) => { pcHealthForm = null; };
            try { TrayTheme.Apply(pcHealthForm); } catch { }
            pcHealthForm.Show(); pcHealthForm.Activate();
            LogSelfFix("pc_health", "PC health snapshot", "Opened the PC health summary.");
        }

        // Runs in THIS process (so the user sees it) — the Software-updates window.
        private void OpenAppUpdates()
        {
            if (appUpdatesForm != null && !appUpdatesForm.IsDisposed) { if (appUpdatesForm.WindowState == FormWindowState.Minimized) appUpdatesForm.WindowState = FormWindowState.Normal; appUpdatesForm.Activate(); return; }
            appUpdatesForm = new AppUpdatesForm();
            appUpdatesForm.FormClosed += (a, b) => { appUpdatesForm = null; };
            try { TrayTheme.Apply(appUpdatesForm); } catch { }
            appUpdatesForm.Show(); appUpdatesForm.Activate();
        }

        // Runs in THIS process so the user sees the window.
        private void OpenStartupItems()
        {
            if (startupForm != null && !startupForm.IsDisposed) { if (startupForm.WindowState == FormWindowState.Minimized) startupForm.WindowState = FormWindowState.Normal; startupForm.Activate(); return; }
            // The form reports each change through this callback, and each one is logged under
            // "startup_items".
            startupForm = new WinStartupForm(note => LogSelfFix("startup_items", "Startup items", note));
            startupForm.FormClosed += (a, b) => { startupForm = null; };
            try { TrayTheme.Apply(startupForm); } catch { }
            startupForm.Show(); startupForm.Activate();
        }

        // Runs in THIS process so the user sees the window.
        private void OpenFreeSpace()
        {
            if (freeSpaceForm != null && !freeSpaceForm.IsDisposed) { if (freeSpaceForm.WindowState == FormWindowState.Minimized) freeSpaceForm.WindowState = FormWindowState.Normal; freeSpaceForm.Activate(); return; }
            freeSpaceForm = new FreeSpaceForm(note => LogSelfFix("free_space", "Free up space", note));
            freeSpaceForm.FormClosed += (a, b) => { freeSpaceForm = null; };
            try { TrayTheme.Apply(freeSpaceForm); } catch { }
            freeSpaceForm.Show(); freeSpaceForm.Activate();
        }

        // Runs in THIS process so the user sees the window.
        private void OpenReachability()
        {
            if (reachForm != null && !reachForm.IsDisposed) { if (reachForm.WindowState == FormWindowState.Minimized) reachForm.WindowState = FormWindowState.Normal; reachForm.Activate(); return; }
            reachForm = new WinReachForm();
            reachForm.FormClosed += (a, b) => { reachForm = null; };
            try { TrayTheme.Apply(reachForm); } catch { }
            reachForm.Show(); reachForm.Activate();
            LogSelfFix("reachability", "Why can't I reach this?", "Opened the reachability checker.");
        }

        // Runs in THIS process so the user sees the window.
        private void OpenSecurityScan()
        {
            if (secScanForm != null && !secScanForm.IsDisposed) { if (secScanForm.WindowState == FormWindowState.Minimized) secScanForm.WindowState = FormWindowState.Normal; secScanForm.Activate(); return; }
            secScanForm = new WinSecScanForm();
            secScanForm.FormClosed += (a, b) => { secScanForm = null; };
            try { TrayTheme.Apply(secScanForm); } catch { }
            secScanForm.Show(); secScanForm.Activate();
            LogSelfFix("security_scan", "Quick security scan", "Opened the quick security scan.");
        }

        // Runs in THIS process so the user sees the window.
        private void OpenWhatCrashed()
        {
            if (crashForm != null && !crashForm.IsDisposed) { if (crashForm.WindowState == FormWindowState.Minimized) crashForm.WindowState = FormWindowState.Normal; crashForm.Activate(); return; }
            crashForm = new WinCrashForm();
            crashForm.FormClosed += (a, b) => { crashForm = null; };
            try { TrayTheme.Apply(crashForm); } catch { }
            crashForm.Show(); crashForm.Activate();
            LogSelfFix("what_crashed", "What crashed?", "Opened the recent-crashes summary.");
        }

        // Builds a diagnostics bundle in the user's own context (no admin needs), puts it on the
        // Desktop and opens a ticket so it can be attached.
        private void CreateSupportBundle()
        {
            if (!Confirm("Create a support bundle? This gathers this PC's system, network and health details (no passwords or personal files) into a zip on your Desktop and opens a new ticket so you can attach it. It can take a minute.")) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // SilentlyContinue lets the other steps run when one fails, for example a battery
                // report on a PC without a battery. The last line prints a "zip=" marker that the
                // C# side looks for.
                string ps =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    "$dir = Join-Path $env:TEMP ('NW-Diagnostics-' + $env:COMPUTERNAME + '-' + (Get-Date -Format 'yyyyMMdd-HHmm'));" +
                    "New-Item -ItemType Directory -Path $dir -Force | Out-Null;" +
                    "systeminfo | Out-File (Join-Path $dir 'system.txt');" +
                    "ipconfig /all | Out-File (Join-Path $dir 'network.txt');Get-DnsClientServerAddress | Out-File -Append (Join-Path $dir 'network.txt');" +
                    "Get-WinEvent -FilterHashtable @{LogName='Application';Id=1000,1002;StartTime=(Get-Date).AddDays(-30)} -MaxEvents 60 | Select-Object TimeCreated,Id,Message | Format-List | Out-File (Join-Path $dir 'crashes.txt');" +
                    "powercfg /batteryreport /output (Join-Path $dir 'battery.html') | Out-Null;" +
                    "$zip = Join-Path ([Environment]::GetFolderPath('Desktop')) ((Split-Path $dir -Leaf) + '.zip');" +
                    "if (Test-Path $zip) { Remove-Item $zip -Force };" +
                    "Compress-Archive -Path (Join-Path $dir '*') -DestinationPath $zip;Remove-Item $dir -Recurse -Force;" +
                    "Start-Process explorer.exe (\"/select,`\"\" + $zip + \"`\"\");" +
                    "\"zip=$zip\"";
                // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces. This avoids quoting the nested quotes on the command line.
                string b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
                string zipPath = "";
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                    // Redirecting output requires UseShellExecute = false, so this script runs
                    // without elevation, as the user.
                    psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    using (var p = System.Diagnostics.Process.Start(psi))
                    {
                        if (p != null)
                        {
                            // ReadToEnd returns only once the script closes its output, so the 180
                            // s limit on WaitForExit applies after that.
                            string output = p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                            p.WaitForExit(180000);
                            // Carriage returns are removed first so the path has no trailing \r.
                            // If several lines match, the last one wins.
                            foreach (var ln in output.Replace("\r", "").Split('\n')) if (ln.StartsWith("zip=")) zipPath = ln.Substring(4).Trim();
                        }
                    }
                }
                catch { }
                string note;
                // An empty zipPath covers both a failed start and a script that printed no marker.
                // Only a found path opens the new-ticket page.
                if (zipPath != "") { try { Api.Open(settings.Server, Link("new", "/admin/hgpsa/new")); } catch { } note = "Support bundle saved to your Desktop. A new ticket has opened — attach the zip to it."; }
                else note = "Couldn't create the support bundle. Please log a ticket and we'll collect what we need.";
                try { Balloon(note, ToolTipIcon.Info); } catch { }
                LogSelfFix("support_bundle", "Create a support bundle", note);
            });
        }

        // Rebuild the Windows Search index (fixes Start/Explorer search failing). Needs
        // admin (a UAC prompt), so it's a single PowerShell step the user approves.
        private void FixSearch()
        {
            if (!Confirm("Rebuild the Windows Search index? Use this if Start-menu or File Explorer search has stopped finding things. It re-indexes in the background and can take a while. You'll be asked to allow it (administrator).")) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Order matters: the service is stopped so the index files can be deleted, the
                // flag is reset, and only then is the service started again.
                string ps =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    "Stop-Service WSearch -Force;" +
                    "Remove-Item \"$env:ProgramData\\Microsoft\\Search\\Data\\Applications\\Windows\\*\" -Recurse -Force;" +
                    "Set-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows Search' 'SetupCompletedSuccessfully' 0 -Type DWord;" +
                    "Start-Service WSearch;";
                string b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
                string note;
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                    // Verb "runas" triggers the UAC prompt and only works with UseShellExecute =
                    // true, so no output can be captured.
                    psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    // The success note depends only on the process starting. Script errors are
                    // silenced and the exit code is not read.
                    using (var p = System.Diagnostics.Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
                    note = "Rebuilding the search index now. It re-indexes in the background — search will be fully back to normal in a few minutes.";
                }
                catch (System.ComponentModel.Win32Exception we) { note = we.NativeErrorCode == 1223 ? "Left as it was — permission wasn't given." : "Couldn't rebuild the search index: " + we.Message; }
                catch (Exception ex) { note = "Couldn't rebuild the search index: " + ex.Message; }
                try { Balloon(note, ToolTipIcon.Info); } catch { }
                LogSelfFix("fix_search", "Rebuild the search index", note);
            });
        }

        // Reset OneDrive (its own standard reset, then it starts again). No admin needed.
        private void ResetOneDrive()
        {
            if (!Confirm("Reset OneDrive? This runs OneDrive's built-in reset and starts it again — the usual fix for sync that's stuck. Your files in OneDrive are safe; it just re-checks them.")) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The per-user OneDrive is tried first, then the 64-bit and 32-bit Program Files
                // copies. The braces are needed because the variable name contains parentheses.
                // The 4 s sleep gives the reset time before relaunching.
                string ps =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    "$od = \"$env:LOCALAPPDATA\\Microsoft\\OneDrive\\onedrive.exe\";" +
                    "if (!(Test-Path $od)) { $od = \"$env:ProgramFiles\\Microsoft OneDrive\\onedrive.exe\" };" +
                    "if (!(Test-Path $od)) { $od = \"${env:ProgramFiles(x86)}\\Microsoft OneDrive\\onedrive.exe\" };" +
                    "if (Test-Path $od) { & $od /reset; Start-Sleep -Seconds 4; & $od }";
                string b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
                string note;
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                    // This runs as the user with no elevation, so OneDrive is reset and relaunched
                    // in the user's own session.
                    psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    using (var p = System.Diagnostics.Process.Start(psi)) { if (p != null) p.WaitForExit(30000); }
                    note = "OneDrive has been reset and reopened. Sign in if it asks, and give it a few minutes to re-check your files.";
                }
                catch (Exception ex) { note = "Couldn't reset OneDrive: " + ex.Message; }
                try { Balloon(note, ToolTipIcon.Info); } catch { }
                LogSelfFix("reset_onedrive", "Reset OneDrive", note);
            });
        }

        // Fix audio / mic / camera for calls (restart the audio + frame-server services).
        private void FixAudioCalls()
        {
            if (!Confirm("Restart the PC's audio and camera services? This fixes a mic, speaker or webcam that's stopped working in calls. Close your call app first. You'll be asked to allow it (administrator).")) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // FrameServer is restarted only when that service exists, so machines without it
                // still get the audio restarts.
                string ps =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    "Restart-Service Audiosrv -Force;Restart-Service AudioEndpointBuilder -Force;" +
                    "if (Get-Service FrameServer -ErrorAction SilentlyContinue) { Restart-Service FrameServer -Force };";
                string b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
                string note;
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                    psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    using (var p = System.Diagnostics.Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
                    note = "Restarted the audio and camera services. Reopen your call app and check your mic, speaker and camera.";
                }
                catch (System.ComponentModel.Win32Exception we) { note = we.NativeErrorCode == 1223 ? "Left as it was — permission wasn't given." : "Couldn't restart the services: " + we.Message; }
                catch (Exception ex) { note = "Couldn't restart the services: " + ex.Message; }
                try { Balloon(note, ToolTipIcon.Info); } catch { }
                LogSelfFix("fix_audio_calls", "Fix audio / mic / camera for calls", note);
            });
        }

        // Clear a stuck print job (restart the print spooler and clear its queue).
        private void FixPrinters()
        {
            if (!Confirm("Clear any stuck print jobs? This restarts the Windows print service so new documents can print — it won't remove your printers. You'll be asked to allow it (administrator).")) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The spooler is stopped before its queue files are deleted, and restarted
                // afterwards. Only the files in the PRINTERS folder are removed, and installed
                // printers are left as they are.
                string ps =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    "Stop-Service spooler -Force;" +
                    "Remove-Item \"$env:SystemRoot\\System32\\spool\\PRINTERS\\*\" -Force;" +
                    "Start-Service spooler;";
                string b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
                string note;
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                    psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    using (var p = System.Diagnostics.Process.Start(psi)) { if (p != null) p.WaitForExit(60000); }
                    note = "Cleared the print queue and restarted the print service. Try printing again.";
                }
                catch (System.ComponentModel.Win32Exception we) { note = we.NativeErrorCode == 1223 ? "Left as it was — permission wasn't given." : "Couldn't clear the print queue: " + we.Message; }
                catch (Exception ex) { note = "Couldn't clear the print queue: " + ex.Message; }
                try { Balloon(note, ToolTipIcon.Info); } catch { }
                LogSelfFix("fix_printers", "Clear stuck print jobs", note);
            });
        }
    }
}
