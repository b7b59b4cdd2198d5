using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // "Request admin rights" — asks HG PSA for a just-in-time elevation. The request is of no use on its own:
    // an engineer still has to approve it.
    internal static class AdminRequest
    {
        // A path asked for from the Explorer menu; the user gives a reason and the request is sent.
        public static void RequestFromShell(string path)
        {
            // Every failure is swallowed. This runs as a one-shot process from the Explorer verb,
            // so an exception simply ends it without a message.
            try
            {
                Settings s = Settings.Load();
                string server = s.Server, key = s.Key;
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(server))
                {
                    BrandBox.Show("This PC is not signed in to " + Brand.Name + ", so admin rights cannot be requested.", Brand.Name); return;
                }
                // The dialog shows only the file name. The full path is still sent as its own
                // field, as "" when there is none.
                string label = string.IsNullOrEmpty(path) ? "admin rights" : Path.GetFileName(path);
                string why = AskBox.Ask("Request admin rights to run " + label + " — briefly, why do you need it? An engineer approves it.", "Request admin rights");
                // A null answer ends here and nothing is sent.
                if (why == null) return;
                // Signer and hash are each "" when they cannot be read, and the request is sent
                // anyway.
                var r = Rmm.RequestElevationDirect(server, key, label, path ?? "", SignerOf(path), HashOf(path), why, "uac");
                // Any state other than approved, granted or active is reported to the user as
                // waiting for an engineer.
                if (r.Ok)
                    BrandBox.Show(r.State == "approved" || r.State == "granted" || r.State == "active"
                        ? "Approved — admin rights are being set up. Try running it again in a moment."
                        : "Sent to an engineer to approve. You'll be told when it's granted.", Brand.Name);
                else
                    BrandBox.Show(r.Error != "" ? r.Error : "The request could not be sent.", Brand.Name);
            }
            catch (Exception) { }
        }

        // The file's signer, or "" when it has none.
        private static string SignerOf(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                // Throws for an unsigned file, and the catch turns that into "".
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                return cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            }
            catch { return ""; }
        }

        // The file's SHA-256. Capped so a huge file doesn't stall the request; an absent hash is sent as "".
        private static string HashOf(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                var fi = new FileInfo(path);
                // The cap is 300 MiB, that is 314,572,800 bytes. A larger file is sent with no
                // hash rather than read.
                if (fi.Length > 300L * 1024 * 1024) return "";
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    byte[] h = sha.ComputeHash(fs);
                    var sb = new StringBuilder();
                    // Lower-case hex at two characters per byte, giving 64 characters for SHA-256.
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // ---- the right-click verb: <ext>\shell\HGRequestAdmin\command = app.exe --request-admin "%1" ----
        private static readonly string[] ExplorerExts = { "exefile", "Msi.Package", "lnkfile", "batfile", "cmdfile", "mscfile", "Microsoft.PowerShellScript.1" };
        public static void SetContextMenu(bool on)
        {
            try
            {
                if (Settings.TestFolder != "") return;                      // a preview run doesn't own the menu
                string exe = Application.ExecutablePath;
                // %1 is quoted so a path with spaces arrives as the single argument that
                // Installer.Ensure takes after --request-admin.
                string command = "\"" + exe + "\" --request-admin \"%1\"";
                foreach (string ext in ExplorerExts)
                {
                    // Per-user classes under HKCU need no administrator, and Windows merges them
                    // over the machine-wide class keys.
                    string key = @"Software\Classes\" + ext + @"\shell\HGRequestAdmin";
                    if (on)
                        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                        {
                            // A key that cannot be created skips this file type only; the others
                            // are still set.
                            if (k == null) continue;
                            k.SetValue("", "Request admin rights (HG)");
                            k.SetValue("Icon", "\"" + exe + "\",0");
                            using (RegistryKey c = k.CreateSubKey("command"))
                            { if (c != null) c.SetValue("", command); }
                        }
                    else
                        try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch { }
                }
            }
            catch { }
        }
    }
}
