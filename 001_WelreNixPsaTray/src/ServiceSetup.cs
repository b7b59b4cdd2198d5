using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // The HG RMM Agent is a Windows service the tray app can install (needs admin once, via UAC) from the
    // service program embedded in this build. It enrols with HG PSA using a one-time code fetched with this
    // app's own sign-in.
    internal static class ServiceSetup
    {
        public const string ServiceName = "OBLENIA";
        public const string InstallMarker = "OBLENIA:INSTALL-SERVICE";
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", ServiceName); } }

        public static bool IsAdmin()
        {
            // Under UAC a non-elevated administrator token reports false here, so in practice this
            // means the process is running elevated.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        // Installed := the service's registry key exists (no service controller needed to check).
        public static bool Installed()
        {
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, false)) { return k != null; } }
            catch { return false; }
        }

        // The service's version from the registry ("" when not installed, "?" when unreadable).
        public static string Version()
        {
            if (!Installed()) return "";
            // Gives "?" when the OBLENIA key is absent or the read throws. An empty Version value
            // gives "".
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false)) return k != null ? Convert.ToString(k.GetValue("Version", "")) ?? "?" : "?"; }
            catch { return "?"; }
        }

        // Behind := installed and older than the version this build ships with.
        public static bool Behind()
        {
            if (!Installed()) return false;
            // Versions compare part by part, so an installed 1.35.9 is behind 1.35.96 because 9 <
            // 96. "" or "?" throws, so it counts as not behind.
            try { Version mine = new Version(Version()), shipped = new Version(Brand.Version); return mine < shipped; }
            catch { return false; }
        }

        // Upgrades the installed service from an administrator process.
        public static int Upgrade(string server)
        { if (!IsAdmin() || !Installed()) return 5; return InstallHere(server, ""); }

        public static bool Enrolled()
        {
            // Either Enrolled = "1" or a non-empty Key counts as enrolled.
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA", false)) return k != null && (Convert.ToString(k.GetValue("Enrolled", "")) == "1" || Convert.ToString(k.GetValue("Key", "")) != ""); }
            catch { return false; }
        }

        // Run the embedded service installer in place, with the given server and code.
        public static int InstallHere(string server, string code)
        {
            // Returns 5, which Install reports as needing an administrator.
            if (!IsAdmin()) return 5;
            server = Api.CleanServer(server) ?? "https://telrezo.com";
            // A random 8-hex suffix keeps parallel installs from sharing a temp file. The finally
            // block deletes it.
            string tmp = Path.Combine(Path.GetTempPath(), "IxveTor-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            try
            {
                // The resource name must match the embedded file exactly; a miss returns 3.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("HGPSATray.IxveTor.exe"))
                {
                    if (s == null) return 3;
                    using (FileStream f = File.Create(tmp)) s.CopyTo(f);
                }
                // An invalid code is dropped, and the service then installs without one. The code
                // needs no quoting because it is hex only.
                string sargs = "install --server \"" + server + "\"" + (code != "" && IsCode(code) ? " --code " + code : "");
                var psi = new ProcessStartInfo(tmp, sargs) { UseShellExecute = false, CreateNoWindow = true };
                // Waits 2 minutes. An installer that is still running gives 4 and is not stopped,
                // and its temp file then stays.
                using (Process p = Process.Start(psi)) { p.WaitForExit(120000); return p.HasExited ? p.ExitCode : 4; }
            }
            catch { return 1; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Exactly 32 characters of 0-9 and a-f. Upper-case hex is rejected.
        /// </summary>
        private static bool IsCode(string code) { if (code == null || code.Length != 32) return false; foreach (char c in code) if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false; return true; }

        // A one-time enrolment code for the service from HG PSA; "" when none was given.
        public static string Code(string server, string key)
        {
            try
            {
                ApiResult r = Api.Post(server, "/oblenia/agent/service/code", new System.Collections.Generic.Dictionary<string, object>(), key);
                string c = r.Ok ? Json.Str(r.Data, "code") : "";
                return IsCode(c) ? c : "";
            }
            catch { return ""; }
        }

        public static bool Install(string server, string key, out string message)
        {
            string code = Code(server, key);
            if (code == "") { message = "HG PSA did not give an enrolment code (is this PC signed in, and HG RMM installed?)."; return false; }
            int rc;
            if (IsAdmin()) rc = InstallHere(server, code);
            else
            {
                try
                {
                    // This starts Installer.Ensure's --install-service branch, whose exit code is
                    // read below.
                    var psi = new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas", Arguments = "--install-service \"" + (server ?? "").Replace("\"", "") + "\" " + code };
                    // The 3-minute wait outlasts the elevated side's own 2-minute wait for the
                    // installer.
                    using (Process p = Process.Start(psi)) { if (p == null) { message = "Windows did not start the installer."; return false; } p.WaitForExit(180000); rc = p.HasExited ? p.ExitCode : 4; }
                }
                catch (Exception ex) { message = "Not approved or no administrator available: " + ex.Message; return false; }
            }
            if (rc == 0) { message = "HG RMM Agent installed and started; it enrols with HG PSA within a minute."; return true; }
            if (rc == 3) { message = "The service program is missing from this build of the tray app."; return false; }
            if (rc == 5) { message = "Installing the service needs an administrator."; return false; }
            message = "The service installer returned " + rc + "."; return false;
        }

        // Leave a fresh enrolment code in the service's data folder (enrol.code), so an installed service that is
        // not yet enrolled can enrol itself — at most every ten minutes.
        public static void DropCode(string server, string key)
        {
            // The ten minutes count from the last attempt, so a fetch that returned no code also
            // waits ten minutes.
            if (!Installed() || Enrolled() || (DateTime.UtcNow - lastCodeDrop).TotalMinutes < 10) return;
            lastCodeDrop = DateTime.UtcNow;
            string code = Code(server, key);
            if (code == "") return;
            try
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(Path.Combine(DataDir, "enrol.code"), code, Encoding.ASCII);
            }
            catch { }
        }

        /// <summary>
        /// Static state, so a restarted process may drop a code again at once.
        /// </summary>
        private static DateTime lastCodeDrop = DateTime.MinValue;
    }
}
