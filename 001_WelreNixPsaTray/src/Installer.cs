using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // The app's self-installation: run it from wherever and it puts its own copy on this computer, points the
    // startup entry at that copy and starts it, so nothing is left behind in Downloads. Program Files with a
    // machine-wide autostart when that can be written, otherwise the user's profile folder and a per-user autostart.
    internal static class Installer
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";   // HKLM for machine-wide,
                                                                                          // HKCU for the user's own copy

        public static string ExeName { get { return Path.GetFileName(Application.ExecutablePath); } }
        /// <summary>
        /// MachineRoot is the parent of MachineDir. A copy anywhere under either one counts as
        /// already at home.
        /// </summary>
        public static string MachineDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelreNix", "Telrezo"); } }
        public static string MachineRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelreNix"); } }
        public static string UserDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WelreNix", "Telrezo"); } }

        // true if `exe` lives in `dir` (or below), case-insensitively.
        private static bool Under(string exe, string dir)
        { return !string.IsNullOrEmpty(dir) && exe.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); }

        // Where a copy of this app already lives: the machine copy wins over the per-user one.
        private static string InstalledExe()
        {
            string machine = Path.Combine(MachineDir, ExeName), user = Path.Combine(UserDir, ExeName);
            return File.Exists(machine) ? machine : (File.Exists(user) ? user : null);
        }

        // Installs if needed. Returns true when this process should go no further (it has installed,
        // handed off or finished a request); false to carry on and run normally.
        public static bool Ensure(string[] args)
        {
            // The Explorer verb and the service install are handled before the preview check, so
            // they work from any copy.
            int adminAt = Array.IndexOf(args, "--request-admin");
            if (adminAt >= 0)
            { AdminRequest.RequestFromShell(adminAt + 1 < args.Length ? args[adminAt + 1] : ""); return true; }

            int serviceAt = Array.IndexOf(args, "--install-service");
            if (serviceAt >= 0)
            {
                string server = serviceAt + 1 < args.Length ? args[serviceAt + 1] : "";
                // The code may be missing. InstallHere passes it on only when it is 32 lower-case
                // hex characters.
                string code = serviceAt + 2 < args.Length ? args[serviceAt + 2] : "";
                // The non-elevated ServiceSetup.Install waits for this process and reads this exit
                // code: 0 ok, 1 failed, 3 no embedded service, 4 timed out, 5 not elevated.
                Environment.ExitCode = ServiceSetup.InstallHere(server, code);
                return true;
            }

            // Preview and no-install runs never copy themselves, touch autostart or hand over;
            // they just run.
            if (Settings.TestFolder != "" || Array.IndexOf(args, "--preview") >= 0 || Array.IndexOf(args, "--no-install") >= 0) return false;
            string exe = Application.ExecutablePath;

            // 1. An administrator's handover (elevated): copy to the given folder, point autostart there and
            //    install the service.
            int to = Array.IndexOf(args, "--install-to");
            // A bare --install-to with no folder falls through to the normal path.
            if (to >= 0 && to + 1 < args.Length)
            {
                // The copy and the service install are in separate try blocks, so a failed copy
                // still lets the service be installed.
                try { Copy(args[to + 1], exe); SetRunKey(Path.Combine(args[to + 1], ExeName), true); } catch { }
                try { ServiceSetup.InstallHere(ServerArg(args), ""); } catch { }
                // This always exits. The non-elevated Elevate is waiting for this process to
                // finish.
                return true;
            }

            // 1b. An elevated upgrade (--update-to): promote the fresh copy, only onto this very exe and only when
            //     it has the same signer; failures are silent.
            int upd = Array.IndexOf(args, "--update-to");
            if (upd >= 0 && upd + 2 < args.Length)
            {
                // Both checks must pass before Swap: the first argument must resolve to this
                // running exe, and the second must have this copy's signer.
                try { if (string.Equals(Path.GetFullPath(args[upd + 1]), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase) && TrayTrust.SameSigner(args[upd + 2])) Updater.Swap(args[upd + 1], args[upd + 2]); } catch { }
                return true;
            }

            // This runs before any hand-off below, so leftovers are cleared even when this process
            // exits early.
            CleanOld(exe);   // tidy away an update's leftover

            // 2. Not the profile copy, but a newer copy from the same signer sits in the profile folder? Run that one instead.
            if (!Under(exe, UserDir))
            {
                string existing = Path.Combine(UserDir, ExeName);
                // The profile copy must be strictly newer. With equal versions this copy carries
                // on.
                if (File.Exists(existing) && Newer(existing, exe) && TrayTrust.SameSigner(existing)) { Launch(existing, ""); return true; }
            }

            // 2a. Already at home → keep autostart pointing here.
            if (Under(exe, MachineDir) || Under(exe, MachineRoot) || Under(exe, UserDir)) { SetRunKey(exe, !Under(exe, UserDir)); return false; }

            // 2b. An installed copy exists → hand over to it.
            string installed = InstalledExe();
            // Reached only from a copy outside every install folder, such as Downloads. The
            // existing install takes over and nothing is copied again.
            if (installed != null) { Launch(installed); return true; }

            // 3. Not interactive → install quietly where possible and leave.
            if (!Environment.UserInteractive)
            {
                // The machine folder comes first. The per-user folder is tried only when that copy
                // fails.
                if (TryCopy(MachineDir, exe)) SetRunKey(Path.Combine(MachineDir, ExeName), true);
                else if (TryCopy(UserDir, exe)) SetRunKey(Path.Combine(UserDir, ExeName), false);
                try { if (ServiceSetup.IsAdmin()) ServiceSetup.InstallHere(ServerArg(args), ""); } catch { }
                // A non-interactive run never reaches the tray; it always ends here.
                return true;
            }

            // 3a. An administrator also installs or refreshes the service.
            try { if (ServiceSetup.IsAdmin() && (!ServiceSetup.Installed() || ServiceSetup.Behind())) ServiceSetup.InstallHere(ServerArg(args), ""); } catch { }
            // 4. Program Files — directly if it can be written, else with an administrator's permission.
            if (TryCopy(MachineDir, exe)) { SetRunKey(Path.Combine(MachineDir, ExeName), true); Launch(Path.Combine(MachineDir, ExeName)); return true; }
            // Success is judged by the file being in place afterwards, not only by Windows
            // accepting the prompt.
            if (Elevate(exe) && File.Exists(Path.Combine(MachineDir, ExeName))) { Launch(Path.Combine(MachineDir, ExeName)); return true; }
            // 5. The user's own profile folder — no permission needed.
            if (TryCopy(UserDir, exe)) { SetRunKey(Path.Combine(UserDir, ExeName), false); Launch(Path.Combine(UserDir, ExeName)); return true; }
            // Autostart points at this copy, so the next start repeats the installation attempt.
            SetRunKey(exe, false);   // could not install this time — still run, and try again next time
            return false;
        }

        private static bool TryCopy(string dir, string exe)   // does a copy exist there afterwards
        {
            // True only if the file exists afterwards. A copy that threw gives false.
            try { Copy(dir, exe); return File.Exists(Path.Combine(dir, ExeName)); } catch { return false; }
        }
        /// <summary>
        /// Overwrite is on, so an older copy there is replaced.
        /// </summary>
        private static void Copy(string dir, string exe) { Directory.CreateDirectory(dir); File.Copy(exe, Path.Combine(dir, ExeName), true); }

        // Launch `path` with the given arguments; fire and forget.
        public static void Launch(string path, string arguments)
        { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, Arguments = arguments ?? "" }); } catch { } }
        private static void Launch(string path) { Launch(path, ""); }

        // Is file version `a` (x.y.z) newer than `b`? Unreadable versions count as not.
        public static bool Newer(string a, string b)
        {
            // A missing or non-numeric FileVersion on either side gives false. For example,
            // 1.35.96 against 1.35.95 is true, and equal versions are false.
            try { Version va, vb; return Version.TryParse(FileVersionInfo.GetVersionInfo(a).FileVersion ?? "", out va) && Version.TryParse(FileVersionInfo.GetVersionInfo(b).FileVersion ?? "", out vb) && va > vb; }
            catch { return false; }
        }

        // Remove leftover <exe>*.old files — renamed-aside copies from earlier updates (Updater.Swap). One may
        // still be locked until the previous process exits, hence: delete what we can.
        public static void CleanOld(string exe)
        {
            // The pattern covers both "<exe>.old" and the "<exe>.<ticks>.old" names from Swap.
            // Files that are still locked stay until a later start.
            try { foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe), Path.GetFileName(exe) + "*.old")) try { File.Delete(f); } catch { } } catch { }
        }

        // `--server` from the command line when it is a usable server, else the signed-in server from Settings.
        public static string ServerArg(string[] args)
        {
            int at = Array.IndexOf(args, "--server");
            // CleanServer returning null means the argument is unusable, so Settings is used
            // instead.
            string clean = at >= 0 && at + 1 < args.Length ? Api.CleanServer(args[at + 1]) : null;
            if (clean != null) return clean;
            try { return Settings.Load().Server; } catch { return "https://telrezo.com"; }
        }

        // Restart as an administrator, asking Windows for permission. Returns true if Windows said yes.
        private static bool Elevate(string exe)
        {
            try
            {
                // Quotes are stripped from the server so it cannot close the quoted argument
                // early.
                var psi = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas",
                    Arguments = "--install-to \"" + MachineDir + "\" --server \"" + (Settings.Load().Server ?? "https://telrezo.com").Replace("\"", "") + "\"" };
                var p = Process.Start(psi);
                if (p == null) return false;
                // Waits at most 60 s. True means the elevated process started, not that it
                // finished.
                p.WaitForExit(60000);           // the elevated copy installs, then exits
                return true;
            }
            catch { return false; }
        }

        // Point the startup entry at `exePath`. The machine-wide entry needs administrator rights; when it
        // cannot be written, the per-user entry is used instead.
        public static void SetRunKey(string exePath, bool machine)
        {
            string line = "\"" + exePath + "\" --startup";
            // This returns only after a successful HKLM write; every other case falls through to
            // the per-user entry.
            if (machine)
                try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RunKey, true)) { if (k != null) { k.SetValue(Brand.Name, line); return; } } } catch { }
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) { if (k != null) k.SetValue(Brand.Name, line); } } catch { }
        }
    }
}
