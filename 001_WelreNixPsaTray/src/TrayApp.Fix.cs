using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    internal sealed partial class TrayApp : ApplicationContext
    {
        /// <summary>
        /// The "Fix a problem" submenu: every self-help tool, grouped network first, then this PC,
        /// then the one-click fixes, with the last resort of each group at its end.
        /// </summary>
        private void AddFixMenu(ToolStripItemCollection it)
        {
            ToolStripMenuItem fix = Item("Fix a problem", null);
            ToolStripItemCollection f = fix.DropDownItems;

            f.Add(Item("Test my connection", delegate { TestConnection(); }));
            f.Add(Item("Check && fix DNS / proxy…", delegate { NetCheck(); }));
            // Releasing the filter's DNS only means something where web filtering is set up.
            if (WebFilter.Enrolled()) f.Add(Item("No internet (web filter)…", delegate { ReleaseFilterForInternet(); }));
            f.Add(Item("Why can't I reach this?…", delegate { OpenReachability(); }));
            f.Add(Item("Site network tests…", delegate { OpenNetworkTests(); }));
            f.Add(Item("Speed up my network…", delegate { OpenNetworkOptimise(); }));
            f.Add(Item("Full network repair (last resort)…", delegate { NetRepairFull(); }));
            f.Add(new ToolStripSeparator());

            f.Add(Item("PC health snapshot…", delegate { OpenPcHealth(); }));
            f.Add(Item("What crashed?…", delegate { OpenWhatCrashed(); }));
            f.Add(Item("Quick security scan…", delegate { OpenSecurityScan(); }));
            f.Add(Item("Free up space…", delegate { OpenFreeSpace(); }));
            f.Add(Item("Startup items…", delegate { OpenStartupItems(); }));
            f.Add(Item("Battery saver…", delegate { OpenBatterySaver(); }));
            f.Add(Item("Tweaks…", delegate { OpenTweaks(); }));
            f.Add(Item("Install software…", delegate { OpenAppCatalog(); }));
            f.Add(Item("Software updates…", delegate { OpenAppUpdates(); }));
            f.Add(new ToolStripSeparator());

            f.Add(Item("Speed up Outlook…", delegate { OpenOutlookOptimise(); }));
            f.Add(Item("Fix Teams (clear cache)", delegate { ClearTeamsCache(); }));
            f.Add(Item("Fix audio / mic / camera for calls…", delegate { FixAudioCalls(); }));
            f.Add(Item("Clear stuck print jobs…", delegate { FixPrinters(); }));
            f.Add(Item("Reset OneDrive…", delegate { ResetOneDrive(); }));
            f.Add(Item("Reconnect network drives", delegate { ReconnectDrives(); }));
            f.Add(Item("Rebuild the search index…", delegate { FixSearch(); }));
            f.Add(Item("Fix the clock (sync the time)…", delegate { FixClock(); }));
            f.Add(Item("Clear Microsoft Store cache", delegate { ClearStoreCache(); }));
            ToolStripMenuItem kb = Item("Keyboard layout: UK <-> US", null);
            kb.DropDownItems.Add(Item("UK…", delegate { SetKeyboard("00000809", "UK"); }));
            kb.DropDownItems.Add(Item("US…", delegate { SetKeyboard("00000409", "US"); }));
            TrayTheme.StyleMenu(kb.DropDown);
            f.Add(kb);
            f.Add(new ToolStripSeparator());

            f.Add(Item("Report a suspicious email…", delegate { ReportPhish(); }));
            f.Add(Item("Create a support bundle…", delegate { CreateSupportBundle(); }));

            TrayTheme.StyleMenu(fix.DropDown);
            it.Add(fix);
        }

        /// <summary>
        /// Runs a program with no window and returns what it printed (standard output, then
        /// errors); "" when it cannot start. It waits at most a minute and then ends the program,
        /// so call it from worker threads only.
        /// </summary>
        internal static string RunHidden(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return "";
                    // Both streams are read at once, so a full error pipe cannot stall the program.
                    Task<string> stdout = p.StandardOutput.ReadToEndAsync(), stderr = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } }
                    // A child the program left running can hold the pipes open; what came so far counts.
                    return (stdout.Wait(3000) ? stdout.Result : "") + (stderr.Wait(1000) ? stderr.Result : "");
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// The low-disk toast's answer: clears the same safe categories as "Free up space" (the
        /// Windows Update cache, which needs an administrator, is left to that window).
        /// </summary>
        private void ClearTemp()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string note;
                try
                {
                    bool adminPending;
                    long freed = FreeSpace.Clear(out adminPending);
                    note = freed > 0 ? "Cleared temporary files and freed about " + FreeSpace.Gb(freed) + "." : "There were no temporary files to clear.";
                    if (adminPending) note += " The Windows Update cache needs an administrator: use Free up space in the menu.";
                }
                catch (Exception ex) { note = "Couldn't clear the temporary files: " + ex.Message; }
                try { ui.BeginInvoke((MethodInvoker)delegate { Balloon(note, ToolTipIcon.Info); }); } catch { }
                LogSelfFix("free_space", "Free up space", note);
            });
        }
    }
}
