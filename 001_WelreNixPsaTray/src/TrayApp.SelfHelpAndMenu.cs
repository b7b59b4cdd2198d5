using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
	internal sealed partial class TrayApp : ApplicationContext
	{
		// Test the internet connection: download speed, latency and DNS lookup speed.
		void TestConnection()
		{
			// The balloon shows at once, but the test itself runs on a pool thread so the tray
			// stays responsive while it runs.
			Balloon("Testing your connection… this takes a few seconds.", ToolTipIcon.Info);
			ThreadPool.QueueUserWorkItem(delegate
			{
				ConnectionTest.Result r = ConnectionTest.Run();
				LogSelfFix("net_test", "Test my connection", r.Mbps.ToString("0.0") + " Mbps down, " + r.LatencyMs + " ms latency, " + r.DnsMs + " ms DNS");
				try
				{
					// BeginInvoke can throw once the UI control is gone; that case is swallowed
					// because the result has already been logged above.
					ui.BeginInvoke((MethodInvoker)delegate
					{
						// A Mbps of zero or less, or a negative latency or DNS time, means that
						// part could not be measured.
						string msg = r.Verdict + "\r\n\r\nDownload speed:   " + (r.Mbps > 0 ? r.Mbps.ToString("0.0") + " Mbps" : "couldn't measure") + "\r\nResponse time:    " + (r.LatencyMs >= 0 ? r.LatencyMs + " ms" : "couldn't measure") + "\r\nDNS lookup:       " + (r.DnsMs >= 0 ? r.DnsMs + " ms" : "couldn't measure");
						// The ticket button is offered only when the test judged the line slow and
						// the tickets feature is switched on.
						string[] btns = r.Slow && Brand.On("tickets") ? new[] { "Log a ticket", "Close" } : new[] { "Close" };
						if(ChoiceForm.Ask("Connection test", msg, btns) == "Log a ticket") Api.Open(settings.Server, Link("new", "/admin/hgpsa/new"));
					});
				}
				catch { }
			});
		}

		// ----- Report a suspicious email (phishing) to the support team -----
		void ReportPhish()
		{
			string[] answers = PhishReportForm.Ask();
			// Null means the form was cancelled.
			if(answers == null) return;
			string from = answers[0], subject = answers[1], note = answers[2];
			// If all three fields are empty there is nothing to report, so nothing is sent.
			if(from == "" && subject == "" && note == "") return;
			// Settings are read here, before the worker starts, so the post uses the values in
			// force when the user clicked.
			string key = settings.Key, server = settings.Server;
			ThreadPool.QueueUserWorkItem(delegate
			{
				string msg;
				try
				{
					ApiResult res = Api.Post(server, "/oblenia/agent/report-phish", new Dictionary<string, object>
					{
						{ "from", from }, { "subject", subject }, { "note", note }, { "user", Environment.UserName }
					}, key);
					msg = (res != null && res.Ok) ? "Thanks — we've received your report. Our team will take a look." : "Your report could not be sent. Please try again or log a ticket.";
				}
				catch { msg = "Your report could not be sent. Please try again or log a ticket."; }
				try { ui.BeginInvoke((MethodInvoker)delegate { Balloon(msg, ToolTipIcon.Info); }); } catch { }
			});
		}

		// ----- Warn about low disk space (C:) -----
		void LowDiskCheck()
		{
			try
			{
				// Checks the drive that holds Windows, falling back to C:\ when no root can be
				// taken from that path.
				DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\");
				if(!drive.IsReady) return;
				long free = drive.TotalFreeSpace, total = drive.TotalSize;
				// Integer division rounds down, so 7.9 GiB free is reported as 7 GB.
				diskFreeGb = (int)(free / (1024L * 1024 * 1024));
				// Low means under 8 GiB free, or under 8% of the drive free. For example, 30 GB
				// free on a 500 GB drive is 6%, so it counts as low.
				bool low = free < 8L * 1024 * 1024 * 1024 || (total > 0 && (double)free / total < 0.08);
				// diskLow is updated on every check, even on days when no toast is shown.
				diskLow = low;
				if(!low) return;
				// The warning is shown at most once per local calendar day. The day is recorded
				// before the toast appears, so a failed toast is not retried that day.
				string today = DateTime.Now.ToString("yyyy-MM-dd");
				if(lastDiskWarnDay == today) return;
				lastDiskWarnDay = today;
				ui.BeginInvoke((MethodInvoker)delegate
				{
					Toast.Show("lowdisk", Brand.Amber, "LOW DISK SPACE", "Your " + drive.Name.TrimEnd('\\') + " drive is nearly full", "Only " + diskFreeGb + " GB free. Click to clear temporary files and free up space.", "", 20000,
						delegate { if(Confirm("Clear temporary files? This is safe and can free up disk space.")) ClearTemp(); });
				});
			}
			catch { }
		}

		// ----- Screen time: poll state, warn nearly-out, block outside-hours apps, ask for more time -----
		void ScreenTimeLoop()
		{
			// Zero means no heartbeat has been sent yet.
			long lastBeat = 0;
			while(running)
			{
				try
				{
					string key = settings.Key, server = settings.Server;
					// Nothing is sent or enforced until there is a key.
					if(key != "")
					{
						long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
						// The loop wakes about every 10 s, so a 55 s threshold makes heartbeats
						// land roughly every 60 s instead of every 70 s.
						if(now - lastBeat >= 55)   // heartbeat ~every minute
						{
							// The first beat reports 60 s. Later beats report the real gap, e.g.
							// 61 if a pass ran long.
							int secs = lastBeat == 0 ? 60 : (int)(now - lastBeat);
							lastBeat = now;
							ScreenTime.Beat(server, key, secs, OnScreenState, OnMoreTimeResult);
						}
						bool outside, limited;
						string[] apps, sites;
						ScreenTime.Snapshot(out outside, out limited, out apps, out sites);
						if(outside)
							AppBlock.Sweep(delegate(string appName)
							{
								try
								{
									ui.BeginInvoke((MethodInvoker)delegate
									{
										Toast.Show("st-" + appName, Brand.Orange, "OUTSIDE YOUR ALLOWED TIME", appName, "This app is blocked right now.",
											"Click to ask for more time", 30000, delegate { AskMoreTime(); });
									});
								}
								catch { }
							});
					}
				}
				catch { }
				// Sleeping in 1 s steps lets the loop exit within about a second after running
				// turns false.
				for(int i = 0; i < 10 && running; i++) Thread.Sleep(1000);
			}
		}

		void OnScreenState(string state, string message)
		{
			try
			{
				ui.BeginInvoke((MethodInvoker)delegate
				{
					// Only "over", "outside_hours" and "warn" produce a toast; any other state is
					// ignored.
					if(state == "over" || state == "outside_hours")
						Toast.Show("st-state", Brand.Orange, "SCREEN TIME", message != "" ? message : "Screen time is up.", "You can ask for more time.",
							"Click to ask for more time", 60000, delegate { AskMoreTime(); });
					else if(state == "warn")
						Toast.Show("st-state", Brand.Amber, "SCREEN TIME", message != "" ? message : "Screen time is running low.", "", "", 20000, null);
				});
			}
			catch { }
		}

		void OnMoreTimeResult(string status, int minutes)
		{
			try
			{
				ui.BeginInvoke((MethodInvoker)delegate
				{
					// Statuses other than "approved" and "denied" show nothing. A minutes value of
					// zero or less gives the generic wording.
					if(status == "approved")
						Toast.Show("st-res", Brand.Green, "MORE TIME APPROVED", minutes > 0 ? "You have " + minutes + " more minutes." : "You have more time.", "", "", 30000, null);
					else if(status == "denied")
						Toast.Show("st-res", Brand.Orange, "MORE TIME NOT APPROVED", "Your request for more time wasn't approved.", "", "", 30000, null);
				});
			}
			catch { }
		}

		void AskMoreTime()
		{
			string pick = ChoiceForm.Ask("Ask for more time", "How much more screen time would you like to ask for? Kestrel IT (or your family/manager) will decide.",
				new[] { "15 minutes", "30 minutes", "60 minutes", "Cancel" });
			// Cancel, or closing the dialog, maps to 0 and stops here.
			int mins = pick == "15 minutes" ? 15 : pick == "30 minutes" ? 30 : pick == "60 minutes" ? 60 : 0;
			if(mins == 0) return;
			string reason = InputForm.Ask("Ask for more time", "Why do you need more time? (optional)");
			// Null means cancelled. An empty reason is still sent because the reason is optional.
			if(reason == null) return;
			string key = settings.Key, server = settings.Server;
			ThreadPool.QueueUserWorkItem(delegate
			{
				string msg = ScreenTime.AskMore(server, key, mins, reason);
				try { ui.BeginInvoke((MethodInvoker)delegate { Balloon(msg, ToolTipIcon.Info); }); } catch { }
			});
		}

		// ----- Check & fix DNS / proxy: find what's stopping websites loading, and repair it -----
		void NetCheck()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				// Flush the DNS cache before measuring.
				RunHidden("ipconfig", "/flushdns");
				List<NetFix.Finding> found;
				try { found = NetFix.Check(); }
				catch { found = new List<NetFix.Finding>(); }
				ui.BeginInvoke((MethodInvoker)delegate { ShowNetCheck(found); });
			});
		}

		// Last resort — everything "Check & fix DNS / proxy" does, plus the heavyweight resets, asking first.
		void NetRepairFull()
		{
			if(!Confirm("Run a FULL network repair?\r\n\r\nUse this only when “Check & fix DNS / proxy” did not help. It flushes DNS, resets the WinHTTP proxy, Winsock and the TCP/IP stack, sets adapters back to automatic DNS, and removes any stray hosts-file entry for kestrel-it.example. It is safe, but this PC must RESTART afterwards to finish."))
				return;
			ThreadPool.QueueUserWorkItem(delegate
			{
				string body;
				bool reboot = false;
				try
				{
					// Allows up to 120 s for the agent to finish the reset.
					Dictionary<string, object> r = NetFix.Pipe(new Dictionary<string, object> { { "action", "net-repair" } }, 120000);
					if(r != null && Json.Bool(r, "ok"))
					{
						reboot = Json.Bool(r, "reboot");
						bool hostsRemoved = Json.Bool(r, "hosts_removed");
						string hosts = Json.Str(r, "hosts");
						string after = Json.Str(r, "after");
						StringBuilder sb = new StringBuilder();
						sb.Append("Full network repair done:\r\n\r\n");
						if(hostsRemoved && hosts != "")
						{
							sb.Append("• Removed a stray hosts-file entry that was redirecting kestrel-it.example:\r\n");
							foreach(string ln in hosts.Replace("\r", "").Split('\n'))
								if(ln.Trim() != "") sb.Append("      " + ln.Trim() + "\r\n");
						}
						sb.Append("• DNS cache flushed and re-registered\r\n");
						sb.Append("• WinHTTP proxy reset\r\n");
						sb.Append("• Network adapters set back to automatic DNS\r\n");
						sb.Append("• Winsock and TCP/IP stack reset\r\n");
						if(after.Trim() != "") sb.Append("\r\nkestrel-it.example now looks up as:\r\n" + after.Trim() + "\r\n");
						sb.Append("\r\n⚠ Please RESTART this PC now to finish the repair, then try the site again.");
						body = sb.ToString();
					}
					else body = "Could not run the full repair — the Kestrel agent did not respond (it may be an older version, or not running). Try again in a minute; if it still fails, restart the PC and retry.";
				}
				catch(Exception ex) { body = "The repair could not run: " + ex.Message; }
				try
				{
					// The worker can finish after the tray has closed; the result is still logged
					// below.
					if(ui != null && !ui.IsDisposed)
						ui.BeginInvoke((MethodInvoker)delegate
						{
							NoticeForm.ShowNotice("Full network repair", body);
							if(reboot && Confirm("Restart this PC now to finish the network repair?"))
							{
								try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"Kestrel network repair\"") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
							}
						});
				}
				catch { }
				LogSelfFix("net_repair", "Full network repair", reboot ? "Ran; reboot required." : "Ran.");
			});
		}

		void ShowNetCheck(List<NetFix.Finding> found)
		{
			// Repairable findings only — "windoh" findings are shown but never changed here.
			List<NetFix.Finding> fixable = found.FindAll(delegate(NetFix.Finding f) { return f.Kind != "windoh"; });
			string txt;
			// When nothing was found, answering Yes restarts the browsers rather than resetting
			// anything.
			if(found.Count == 0)
			{
				txt = "No problems found.\n\nThe DNS and proxy settings look normal, and the DNS cache has been flushed. If a website still won't load, restart your browser (Chrome keeps its own cache).\n\nRestart Chrome now?";
			}
			else
			{
				StringBuilder sb = new StringBuilder("Found " + found.Count + " setting" + (found.Count == 1 ? "" : "s") + " that can stop websites loading:\n\n");
				foreach(NetFix.Finding f in found) sb.Append("• " + f.Where + ": " + f.Detail + "\n");
				// Every finding is "windoh", so there is nothing to reset and no Yes/No question
				// is asked.
				if(fixable.Count == 0)
				{
					// Nothing here can be repaired automatically — show it and stop.
					sb.Append("\nThis one is not changed automatically — please log a ticket if websites still won't load.");
					BrandBox.Show(sb.ToString(), Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
					LogSelfFix("net_check", "Check & fix DNS / proxy", Summary(found) + "Nothing changed (flagged only).");
					return;
				}
				// If there is a filtering proxy but the agent is NOT running, repairing the DNS entry can't bring filtering back —
				// say so plainly, and the fix will fall back to automatic DNS instead.
				if(found.Exists(delegate(NetFix.Finding f) { return f.Kind == "wfhalf"; }))
					sb.Append(NetFix.ServiceRunning()
						? "\nWeb filtering will be repaired (its secure connection re-registered)."
						: "\nThe Kestrel RMM agent is not running, so web filtering can't be repaired here: the DNS will be set back to automatic (filtering stays off until the agent is reinstalled — please log a ticket).");
				sb.Append("\nReset them? Network settings need an administrator; Windows may ask for permission.");
				txt = sb.ToString();
			}
			if(BrandBox.Show(txt, Brand.Name, MessageBoxButtons.YesNo, found.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning) != DialogResult.Yes)
			{
				if(found.Count > 0) LogSelfFix("net_check", "Check & fix DNS / proxy", Summary(found) + "Left as they were (cancelled).");
				else LogSelfFix("net_check", "Check & fix DNS / proxy", "No problems found. DNS cache flushed.");
				return;
			}

			ThreadPool.QueueUserWorkItem(delegate
			{
				// Fix only the repairable items, or restart the browsers when nothing was found.
				string note = found.Count == 0 ? NetFix.RestartBrowsers(false, false) : NetFix.Reset(fixable);
				// An empty result from either call is reported as "Nothing changed."
				if(note == "") note = "Nothing changed.";
				ui.BeginInvoke((MethodInvoker)delegate { Balloon(note, ToolTipIcon.Info); });
				LogSelfFix("net_check", "Check & fix DNS / proxy", (found.Count == 0 ? "No problems found. " : Summary(found)) + note);
			});
		}

		static string Summary(List<NetFix.Finding> found)
		{
			List<string> parts = new List<string>();
			foreach(NetFix.Finding f in found) parts.Add(f.Where + ": " + f.Detail);
			// Ends with ". " so callers can append the outcome directly, e.g. "Proxy: on; DNS:
			// custom. Nothing changed (flagged only)."
			return string.Join("; ", parts.ToArray()) + ". ";
		}

		// ----- Keyboard layout: UK <-> US, for when keys show the wrong symbol -----
		void SetKeyboard(string klid, string name)
		{
			if(!Confirm("Set your keyboard to the " + name + " layout?\n\nUse this when keys type a different symbol to the one printed on them. You can switch back from this menu at any time."))
				return;
			// The other of the two layouts. Any klid other than 00000809 treats 00000809 as the
			// other one.
			string other = klid == "00000809" ? "00000409" : "00000809";
			ThreadPool.QueueUserWorkItem(delegate
			{
				// Both layouts are removed from every language first, then the chosen one is
				// inserted first in the primary language, so it becomes the default without
				// duplicates.
				string ps =
					"$ErrorActionPreference='SilentlyContinue';$l=Get-WinUserLanguageList;if(-not $l -or $l.Count -eq 0){$l=New-WinUserLanguageList en-GB};" +
					"$lang=($l[0].InputMethodTips|Select-Object -First 1);if($lang){$lang=$lang.Split(':')[0]}else{$lang='0809'};" +
					"foreach($x in $l){foreach($t in @($x.InputMethodTips)){if($t -like '*:" + other + "' -or $t -like '*:" + klid + "'){[void]$x.InputMethodTips.Remove($t)}}};" +
					"$tip=$lang+':" + klid + "';$l[0].InputMethodTips.Insert(0,$tip);" +
					"Set-WinUserLanguageList -LanguageList $l -Force;Set-WinDefaultInputMethodOverride -InputTip $tip;" +
					"$p='HKCU:\\Keyboard Layout\\Preload';$v=Get-ItemProperty $p;foreach($n in $v.PSObject.Properties.Name){if($v.$n -eq '" + other + "'){Remove-ItemProperty $p -Name $n}};" +
					"Set-ItemProperty $p -Name '1' -Value '" + klid + "';$s='HKCU:\\Keyboard Layout\\Substitutes';Remove-ItemProperty $s -Name '" + klid + "','" + other + "';" +
					"Write-Output KBDONE";
				string output = RunHidden("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + ps + "\"");
				// Errors are silenced in the script, so the marker means the script ran to the
				// end, not that every step succeeded.
				bool ok = output.IndexOf("KBDONE", StringComparison.Ordinal) >= 0;
				try
				{
					// Best effort to apply the layout in the current session too. The balloon and
					// log depend only on the script result.
					IntPtr layout = LoadKeyboardLayout(klid, 0x00000001);
					if(layout != IntPtr.Zero) PostMessage(new IntPtr(0xFFFF), 0x0050, IntPtr.Zero, layout);
				}
				catch { }
				string msg = ok ? "Your keyboard is now set to the " + name + " layout. If an app still types the wrong symbols, close and reopen it, or sign out and back in." : "Could not change the keyboard layout: " + output.Trim();
				ui.BeginInvoke((MethodInvoker)delegate { Balloon(ok ? "Keyboard set to " + name + "." : "Could not change the keyboard layout.", ok ? ToolTipIcon.Info : ToolTipIcon.Warning); });
				LogSelfFix("keyboard_layout", "Keyboard set to " + name, msg);
			});
		}

		// ----- Reconnect network drives -----
		void ReconnectDrives()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				// Only mappings whose status is not OK are mapped again. The final net use makes
				// later mappings persistent.
				string ps = "$ErrorActionPreference='SilentlyContinue';$n=0;" +
					"Get-SmbMapping | Where-Object { $_.Status -ne 'OK' } | ForEach-Object { net use $_.LocalPath $_.RemotePath /persistent:yes | Out-Null; $n++ };" +
					"net use /persistent:yes | Out-Null; Write-Output $n";
				RunHidden("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + ps + "\"");
				string note = "Reconnected your network drives. If one is still missing, signing out and back in will restore it.";
				ui.BeginInvoke((MethodInvoker)delegate { Balloon("Reconnected network drives.", ToolTipIcon.Info); });
				LogSelfFix("reconnect_drives", "Reconnect network drives", note);
			});
		}

		// ----- Fix Teams: clear its cache and reopen it -----
		void ClearTeamsCache()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				string note;
				int cleared = 0;
				try
				{
					// Closes both the "ms-teams" and "Teams" processes so their cache files are
					// not held open.
					foreach(string name in new[] { "ms-teams", "Teams" })
						foreach(Process p in Process.GetProcessesByName(name))
							try { p.Kill(); } catch { }
					// Gives the closed processes time to release their files before the folders
					// are deleted.
					Thread.Sleep(1500);
					string classic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Teams");
					foreach(string sub in new[] { "Cache", "Code Cache", "GPUCache", "blob_storage", "databases", "IndexedDB", "Local Storage", "Service Worker", "tmp" })
					{
						// Each folder is deleted on its own, so a locked one is skipped without
						// stopping the rest. cleared counts the folders actually removed.
						try { string d = Path.Combine(classic, sub); if(Directory.Exists(d)) { Directory.Delete(d, true); cleared++; } } catch { }
					}
					try
					{
						string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "MSTeams_8wekyb3d8bbwe", "LocalCache");
						if(Directory.Exists(store)) { Directory.Delete(store, true); cleared++; }
					}
					catch { }
					// Teams is reopened even when nothing was cleared.
					try { Process.Start(new ProcessStartInfo("msteams:") { UseShellExecute = true }); } catch { }
					note = cleared > 0 ? "Cleared the Teams cache and reopened Teams." : "Reopened Teams (there was no cache to clear).";
					ui.BeginInvoke((MethodInvoker)delegate { Balloon(note, ToolTipIcon.Info); });
				}
				catch { note = "Could not clear the Teams cache."; ui.BeginInvoke((MethodInvoker)delegate { Balloon(note, ToolTipIcon.Warning); }); }
				LogSelfFix("clear_teams_cache", "Fix Teams (clear cache)", note);
			});
		}

		// ----- Clear the Microsoft Store cache (wsreset) -----
		void ClearStoreCache()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				bool failed = false;
				try
				{
					ProcessStartInfo psi = new ProcessStartInfo("wsreset.exe");   // wsreset.exe clears the Store cache, then relaunches the Store
					psi.UseShellExecute = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
					// The balloon waits until wsreset exits or 60 s pass, whichever comes first.
					using(Process p = Process.Start(psi)) { if(p != null) p.WaitForExit(60000); }
				}
				catch { failed = true; }
				string note = failed ? "Could not reset the Microsoft Store cache." : "Reset the Microsoft Store cache.";
				ui.BeginInvoke((MethodInvoker)delegate { Balloon(note, failed ? ToolTipIcon.Warning : ToolTipIcon.Info); });
				LogSelfFix("clear_store_cache", "Clear Microsoft Store cache", note);
			});
		}

		// ----- Help -> About: what this is, who publishes it, and the running build/server/files -----
		void ShowAbout()
		{
			string exe = Application.ExecutablePath;
			string version = "";
			try { version = FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { }
			string publisher = "Not digitally signed";
			try
			{
				// This throws for an unsigned file, which leaves publisher as "Not digitally
				// signed".
				X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(exe));
				string simple = cert.GetNameInfo(X509NameType.SimpleName, false);
				publisher = string.IsNullOrEmpty(simple) ? cert.Subject : simple;
			}
			catch { }
			string agent = "not installed";
			// A version of "" or "?" is shown as just "installed".
			try { if(ServiceSetup.Installed()) { string agentVersion = ServiceSetup.Version(); agent = (agentVersion != "" && agentVersion != "?" ? agentVersion : "installed") + (ServiceSetup.Enrolled() ? ", enrolled" : ", not enrolled"); } }
			catch { }
			BrandBox.Show(
				Brand.Name + " Tray\r\nVersion " + Brand.Version + (version != "" ? "  (build " + version + ")" : "") + "\r\nSystem agent (Kestrel RMM): " + agent + "\r\n\r\n" +
				"Kestrel IT Ltd\r\nhttps://www.kestrel-it.example\r\n\r\n" +
				"Publisher: " + publisher + "\r\n" +
				"Server: " + settings.Server + "\r\n" +
				"Signed in as: " + (Signed && settings.UserName != "" ? settings.UserName : "not signed in") + "\r\n" +
				"Installed: " + exe + "\r\n\r\n" +
				"© " + DateTime.Now.Year.ToString() + " Kestrel IT Ltd. All rights reserved.\r\n" +
				Brand.Name + " helps Kestrel IT look after this computer: support tickets, calls, chat and remote monitoring.",
				"About " + Brand.Name + " Tray", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		// ---- Menu building ----
		void BuildMenu()
		{
			// The menu is rebuilt from scratch on every call, so items and their handlers never
			// accumulate.
			menu.Items.Clear();
			string who = Signed ? (settings.UserName != "" ? "Signed in as " + settings.UserName : "Signed in") : "Not signed in";
			ToolStripMenuItem header = Item(Brand.Name + "  ·  " + who, null); header.Enabled = false; menu.Items.Add(header);
			if(problem != "" && Signed) { ToolStripMenuItem problemLine = Item("⚠ " + problem, null); problemLine.Enabled = false; menu.Items.Add(problemLine); }
			AddSgnWarning();
			if(Newer(latestVersion, Brand.Version))
			{
				// A direct install is offered only when the build's hash is known and no update is
				// already running. Otherwise the item links to the web page and is disabled while
				// an update runs.
				if(latestSha != "" && !Updater.Busy)
				{
					// We know the exact build to install — let them update straight away rather than going via the web page.
					ToolStripMenuItem up = Item("⬆ Update to version " + latestVersion + " now", delegate { StartUpdate(true); });
					up.Font = new Font(menu.Font, FontStyle.Bold);
					menu.Items.Add(up);
				}
				else
				{
					ToolStripMenuItem up = Item(Updater.Busy ? "Updating to version " + latestVersion + "…" : "Update available (" + latestVersion + ")…",
						delegate { Api.Open(settings.Server, Link("tray", "/admin/hgpsa/tray")); });
					up.Enabled = !Updater.Busy;
					menu.Items.Add(up);
				}
			}
			if(Consent.Required)
			{
				ToolStripMenuItem review = Item("⚠\uFE0F Review the monitoring notice…", delegate { ShowConsent(); });
				review.Font = new Font(menu.Font, FontStyle.Bold);
				menu.Items.Add(review);
				menu.Items.Add(new ToolStripSeparator());
			}
			if(Signed)
			{
				AddVpnLine();
				AddWebFilterLine();

				// Ask-AI-about-this-PC goes up with the day-to-day items (only if the server has AI configured and the tech allows it)
				if(assistantOn && Brand.On("assistant"))
					menu.Items.Add(Item("✨ Ask " + assistantName + " about this PC", delegate { OpenAssistant(); }));

				int teamUnread = team != null ? Json.Int(team, "unread") : 0;
				ToolStripMenuItem teamChat = Item(teamUnread > 0 ? "Chat to Colleagues (" + teamUnread + ")" : "Chat to Colleagues",
					delegate { StopFlashing(); OpenTeamChat(0); });
				if(teamUnread > 0) teamChat.Font = new Font(menu.Font, FontStyle.Bold);
				// The item is built even when team chat is off; it is simply not added.
				if(Brand.On("team_chat")) menu.Items.Add(teamChat);

				AddElevationLine(menu.Items);
				AddSecurityDetailsLine();   // last of the everyday items

				menu.Items.Add(new ToolStripSeparator());
				if(Brand.On("tickets")) menu.Items.Add(Item("Log Ticket", delegate { Api.Open(settings.Server, Link("new", "/admin/hgpsa/new")); }));
				AddFixMenu(menu.Items);
				AddKeyboardMenu(menu.Items);
				AddNotifyMenu(menu.Items);
				menu.Items.Add(Item("About Kestrel PSA Tray " + Brand.Version, delegate { ShowAbout(); }));
			}
			else
			{
				// Signed-out users get only Sign In and the keyboard menu.
				ToolStripMenuItem signInItem = Item("Sign In…", delegate { ShowSignIn(); }); signInItem.Font = new Font(menu.Font, FontStyle.Bold); menu.Items.Add(signInItem);
				menu.Items.Add(new ToolStripSeparator());
				AddKeyboardMenu(menu.Items);
			}
		}
	}
}
