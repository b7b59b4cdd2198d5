using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace IxveTor
{
    // Provisions (and attaches) an expandable virtual disk for the CALRIVAN Drive cache, per the
    // server's drive_volume policy.
    internal static class DriveVolume
    {
        private static string lastSig;
        private static int busy;

        public static string MountDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "TordaRio", "Volume"); } }
        private static string Marker { get { return Path.Combine(MountDir, ".tordario-volume"); } }
        private static string StateFile { get { return Path.Combine(Store.DataDir, "drive-volume.txt"); } }   // cache disk path | provisioned size (GB)

        public static bool Mounted()
        {
            try { return File.Exists(Marker); } catch { return false; }
        }

        public static void Apply(string server, Dictionary<string, object> data)
        {
            Dictionary<string, object> p = Json.Obj(data, "drive_volume");
            if (p == null) return;

            string cache = (Json.Str(p, "cache") ?? "").Trim().ToUpperInvariant();
            if (cache != "" && !Regex.IsMatch(cache, "^[C-Z]$")) return;
            int sizeGb = Math.Max(0, Math.Min(64 * 1024, Json.Int(p, "size_gb")));

            string sig = cache + "|" + sizeGb;
            if (sig == lastSig && (cache == "" || Mounted())) return;
            if (Interlocked.Exchange(ref busy, 1) == 1) return;   // prepare takes a while; one at a time

            new Thread(delegate()
            {
                try { Work(server, cache, sizeGb); lastSig = sig; }
                catch (Exception ex) { Report(server, "Could not set up the CALRIVAN Drive disk: " + ex.Message); Store.Log("CALRIVAN Drive disk: " + ex); }
                finally { Interlocked.Exchange(ref busy, 0); }
            }) { IsBackground = true, Name = "CALRIVAN Drive disk" }.Start();
        }

        private static void Work(string server, string cache, int sizeGb)
        {
            string cur = ""; int curSize = 0;
            try
            {
                if (File.Exists(StateFile))
                {
                    string[] prev = File.ReadAllText(StateFile).Split('|');
                    cur = prev[0];
                    if (prev.Length > 1) int.TryParse(prev[1], out curSize);
                }
            }
            catch { }

            if (cache == "")
            {
                // Drive no longer uses this disk — detach it and keep the disk file.
                if (cur != "" && Mounted())
                {
                    DiskPart("select vdisk file=\"" + cur + "\"\r\ndetach vdisk\r\n");
                    Store.Log("CALRIVAN Drive disk detached (" + cur + ")");
                }
                try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { }
                if (cur != "") Report(server, "Not in use: CALRIVAN Drive keeps its files in the profile folder. The disk file stays at " + cur + ".");
                return;
            }
            if (sizeGb <= 0) return;   // use, but size not decided yet

            // ---- pick the disk ----
            string root = cache + @":\";
            DriveInfo d = new DriveInfo(root);
            if (!d.IsReady || d.DriveType != DriveType.Fixed) { Report(server, "Drive " + cache + ": is not a fixed drive on this PC."); return; }
            string file = Path.Combine(root, "CALRIVAN Drive", "CALRIVAN Drive.vhdx");

            // If the policy now names a different disk than the one on this PC, move (detach the old).
            if (cur != "" && !string.Equals(cur, file, StringComparison.OrdinalIgnoreCase) && Mounted())
            {
                DiskPart("select vdisk file=\"" + cur + "\"\r\ndetach vdisk\r\n");
                Store.Log("CALRIVAN Drive disk detached (" + cur + ") to move to " + file);
            }

            Directory.CreateDirectory(MountDir);
            long maxMb = (long)sizeGb * 1024;

            if (!File.Exists(file))
            {
                // ---- first provision ----
                if (d.AvailableFreeSpace < (2L << 30)) { Report(server, "Drive " + cache + ": has less than 2 GB free."); return; }
                if (Directory.EnumerateFileSystemEntries(MountDir).Any())
                {
                    Report(server, "The mount folder " + MountDir + " is not empty; the CALRIVAN Drive disk was not made.");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                Report(server, "Building a " + sizeGb + " GB disk on " + cache + ":");
                string script = "create vdisk file=\"" + file + "\" maximum=" + maxMb + " type=expandable\r\n"
                              + "select vdisk file=\"" + file + "\"\r\nattach vdisk\r\nconvert gpt\r\n"
                              + "create partition primary\r\nformat fs=ntfs label=\"CALRIVAN Drive\" quick\r\n"
                              + "assign mount=\"" + MountDir + "\"\r\n";
                string outp = DiskPart(script);
                if (!WaitMounted()) { Report(server, "The disk could not be made: " + Tail(outp)); return; }
                Prepare(sizeGb);
                Save(file, sizeGb);
                Store.Log("CALRIVAN Drive disk made: " + file + " (" + sizeGb + " GB)");
                Report(server, "Ready: " + sizeGb + " GB disk on " + cache + ":");
            }
            else if (!Mounted())
            {
                // ---- reconnect after a restart (or a move from another PC) ----
                bool grow = curSize > 0 && sizeGb > curSize;
                string script = "select vdisk file=\"" + file + "\"\r\n" + (grow ? "expand vdisk maximum=" + maxMb + "\r\n" : "") + "attach vdisk\r\n";
                if (grow) script += "select volume=\"" + MountDir + "\"\r\nextend\r\n";
                string outp = DiskPart(script);
                if (!WaitMounted()) DiskPart("select vdisk file=\"" + file + "\"\r\nselect partition 1\r\nassign mount=\"" + MountDir + "\"\r\n");
                if (!WaitMounted()) { Report(server, "The disk could not be attached: " + Tail(outp)); return; }
                Prepare(grow ? sizeGb : Math.Max(curSize, 1));
                Save(file, grow ? sizeGb : (curSize > 0 ? curSize : sizeGb));
                Report(server, "Ready: " + (grow ? sizeGb : (curSize > 0 ? curSize : sizeGb)) + " GB disk on " + cache + ":" + (grow ? " (grown)" : ""));
            }
            else
            {
                // ---- Mounted ----
                // A grow cannot be done while the volume is mounted — it happens on the next restart.
                if (curSize > 0 && sizeGb > curSize) Report(server, "Ready: " + curSize + " GB disk on " + cache + ": (grows to " + sizeGb + " GB at the next restart)");
                else Report(server, "Ready: " + (curSize > 0 ? curSize : sizeGb) + " GB disk on " + cache + ":");
                if (cur == "") Save(file, sizeGb);   // a disk already there
            }
        }

        // Lets Authenticated Users in and keeps SYSTEM/Administrators in; writes the marker file.
        private static void Prepare(int sizeGb)
        {
            try
            {
                Run(SysExe.Of("icacls.exe"), "\"" + MountDir + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-3-0:(OI)(CI)(IO)F *S-1-5-11:(RX,AD)", 60000);
            }
            catch { }
            try { File.WriteAllText(Marker, sizeGb.ToString()); File.SetAttributes(Marker, FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly); } catch { }
        }

        // The volume appears a moment after diskpart finishes; wait for it.
        private static bool WaitMounted()
        {
            for (int i = 0; i < 20; i++)
            {
                if (Mounted() || VolumeHere()) return true;
                Thread.Sleep(1000);
            }
            return false;
        }

        private static bool VolumeHere()
        {
            try { return (File.GetAttributes(MountDir) & FileAttributes.ReparsePoint) != 0 && new DriveInfo(MountDir).IsReady; }
            catch { return false; }
        }

        private static void Save(string file, int sizeGb)
        {
            try { File.WriteAllText(StateFile, file + "|" + sizeGb); } catch { }
        }

        private static string DiskPart(string script)
        {
            ProcessStartInfo psi = new ProcessStartInfo(SysExe.Of("diskpart.exe"));
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(script.Replace("\r\n", "\n").Replace("\n", "\r\n") + "exit\r\n");
                p.StandardInput.Close();
                string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(10 * 60 * 1000);
                return outp;
            }
        }

        private static string Run(string exe, string args, int ms)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args); psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) { return ProcOut.Read(p, ms); }
        }

        private static string Tail(string s)
        {
            s = (s ?? "").Trim();
            string[] lines = s.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
            string t = string.Join(" ", lines.Skip(Math.Max(0, lines.Length - 3)).ToArray());
            return t.Length > 200 ? t.Substring(t.Length - 200) : t;
        }

        // Sends the disk state back to the server.
        private static void Report(string server, string state)
        {
            try { Api.Post(server, "/oblenia/agent/service/drive-volume", new Dictionary<string, object> { { "state", state } }, Store.Key); } catch { }
        }
    }
}
