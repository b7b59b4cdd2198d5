using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // The app's self-update. The running image cannot be overwritten while it is loaded, so the old copy is
    // RENAMED aside (permitted on a loaded module) and the verified fresh file takes its path; the aside copy
    // (<exe>.old) is tidied on a later start. The promoted copy is started with --updated --wait <pid>.
    internal static class Updater
    {
        /// <summary>
        /// Set when an attempt starts, so a failed attempt also counts toward the hourly limit.
        /// </summary>
        private static DateTime lastTry = DateTime.MinValue;   // a machine that cannot write its images must not loop forever
        private static string runningSha;                      // this running image's own hash (memoised)
        public static volatile bool Busy;                      // an update is in progress

        // Is `sha` the hash of the running image?
        public static bool IsRunningBuild(string sha)
        {
            try
            {
                // Computed once per process. After a Swap the path holds the new file, but this
                // still describes the image that is running.
                if (runningSha == null)
                    using (var sha256 = SHA256.Create())
                    using (var fs = new FileStream(Application.ExecutablePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        runningSha = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                // The given hash is trimmed and compared without regard to case.
                return string.Equals(runningSha, (sha ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Due for an automatic attempt? (At most hourly.)
        public static bool DueForAuto() { return !Busy && (DateTime.UtcNow - lastTry).TotalMinutes >= 60; }

        // Download `version`'s image, verify it, promote it and start it. `interactive` = a user asked for it
        // (fall back to an elevated copy if the image folder is not writable); false = the silent automatic attempt.
        // Returns "" when an update is on its way, otherwise a short reason.
        public static string Run(string server, string version, string sha256, bool interactive)
        {
            if (Busy) return "An update is already running.";
            // lastTry is set before the attempt, so failures are throttled like successes.
            Busy = true; lastTry = DateTime.UtcNow;
            try { return Attempt(server, version, sha256, interactive); }
            catch (Exception ex) { return ex.Message; }
            finally { Busy = false; }
        }

        private static string Attempt(string server, string version, string sha256, bool interactive)
        {
            // 64 is the hex length of a SHA-256.
            if (string.IsNullOrEmpty(sha256) || sha256.Length != 64) return "HG PSA did not say what the new version should look like.";
            byte[] data = Download(server + "/hgpsa/app/telrezo?v=" + Uri.EscapeDataString(version));
            // Anything under 50,000 bytes is rejected. Download itself stops past 20,000,000
            // bytes.
            if (data == null || data.Length < 50000) return "The download failed.";
            // A Windows executable starts with the bytes "MZ".
            if (data[0] != 'M' || data[1] != 'Z') return "The download was not a Windows program.";
            if (HashOf(data) != sha256.ToLowerInvariant()) return "The download did not match what HG PSA said it should be. It will try again later.";

            string target = Application.ExecutablePath;                                     // whichever copy is doing the updating
            string fresh = Path.Combine(Path.GetTempPath(), "hgpsa-update-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            // The image must be on disk for WinVerifyTrust, so it is written to temp before the
            // signer check.
            File.WriteAllBytes(fresh, data);
            // Same signer as this computer's copy.
            if (!TrayTrust.SameSigner(fresh)) { try { File.Delete(fresh); } catch { } return "The download is not signed by " + Brand.Name + "'s publisher, so it was not installed."; }

            string promoted = null;
            try
            {
                // First try promoting in place, then through an elevated copy if a user asked,
                // then fall back to the profile folder.
                if (Swap(target, fresh)) promoted = target;                                 // promoted in place (the common case)
                else if (interactive && Elevate(target, fresh) && File.Exists(target) && HashOf(File.ReadAllBytes(target)) == sha256.ToLowerInvariant())
                    promoted = target;                                                      // an elevated copy did the job
                else
                {
                    // The copy's folder is not writable — carry on from the profile folder instead.
                    string home = Path.Combine(Installer.UserDir, Installer.ExeName);
                    // The profile fallback applies only when the running copy is not already the
                    // profile copy.
                    if (!string.Equals(home, target, StringComparison.OrdinalIgnoreCase) && File.Exists(fresh))
                    {
                        try
                        {
                            Directory.CreateDirectory(Installer.UserDir);
                            File.Copy(fresh, home, true);
                            // The per-user autostart now points at the profile copy, and the
                            // machine entry is left unchanged.
                            Installer.SetRunKey(home, false);
                            promoted = home;
                        }
                        catch { promoted = null; }
                    }
                }
            }
            finally { try { if (File.Exists(fresh)) File.Delete(fresh); } catch { } }

            if (promoted == null) return "The app's folder cannot be written to. Run the update from the menu to allow it as an administrator.";
            // The promoted copy gets this process's id so it can wait for it to exit.
            Installer.Launch(promoted, "--updated --wait " + Process.GetCurrentProcess().Id);      // the promoted copy waits for this process to exit
            return "";
        }

        // Rename the loaded copy aside and promote the fresh file into its path (rollback on failure). True on success.
        public static bool Swap(string target, string fresh)
        {
            // The loaded image cannot be deleted, so an "<exe>.old" left by an earlier update may
            // still be in use.
            string keep = target + ".old";
            try
            {
                if (File.Exists(keep))
                {
                    try { File.Delete(keep); }
                    catch { keep = target + "." + DateTime.UtcNow.Ticks + ".old"; }   // the leftover (still loaded) gets a unique aside name; Installer.CleanOld tidies it once released
                }
                File.Move(target, keep);
            }
            catch { return false; }                                                     // not renameable (read-only…)
            // After the rename the target path is free, so the move can succeed.
            try { File.Move(fresh, target); return true; }
            catch { try { File.Move(keep, target); } catch { } return false; }          // roll back so the machine is left where it was
        }

        private static bool Elevate(string target, string fresh)
        {
            try
            {
                // The elevated copy is this same exe, run with --update-to. Installer.Ensure
                // checks the path and the signer again before it calls Swap.
                var psi = new ProcessStartInfo(target) { UseShellExecute = true, Verb = "runas",
                    Arguments = "--update-to \"" + target + "\" \"" + fresh + "\"" };
                var p = Process.Start(psi);
                if (p == null) return false;
                // Waits 60 s. The caller then confirms success by hashing the target.
                p.WaitForExit(60000);
                return true;
            }
            catch { return false; }
        }

        private static string HashOf(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        private static byte[] Download(string url)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Redirects are off, and only a 200 is accepted, so a redirect ends the download
                // with null.
                req.Method = "GET"; req.UserAgent = "HG-PSA-Tray/" + Brand.Version; req.Timeout = 120000; req.ReadWriteTimeout = 120000; req.AllowAutoRedirect = false;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    using (var s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        byte[] buf = new byte[65536]; int n;
                        // Reading stops past 20,000,000 bytes, so an oversized response is never
                        // fully buffered.
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 20000000) return null; }
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }
    }
}
