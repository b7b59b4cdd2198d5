using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace IxveTor
{
    // "Protect this PC": reads and switches on the basic protections. BitLocker and memory integrity
    // have their own steps (the key is escrowed first; HVCI needs a restart).
    internal static class SecFix
    {
        // name, PowerShell that prints 1 when the control is on, PowerShell that turns it on (null: its own step).
        private static readonly string[][] Controls =
        {
            new[] { "firewall", "if(@(Get-NetFirewallProfile|?{-not $_.Enabled}).Count -eq 0){1}else{0}", "Set-NetFirewallProfile -All -Enabled True" },
            new[] { "defender", "if((Get-MpPreference).DisableRealtimeMonitoring){0}else{1}", "Set-MpPreference -DisableRealtimeMonitoring $false" },
            new[] { "bitlocker", "if((Get-BitLockerVolume -MountPoint $env:SystemDrive).ProtectionStatus -eq 'On'){1}else{0}", null },
        };

        public static List<string> Check()
        {
            List<string> lines = new List<string>();
            foreach (string[] c in Controls) lines.Add(c[0] + ": " + State(c[1]));
            lines.Add("memory-integrity: " + (MemIntegrity.Enabled() ? "on" : "off"));
            return lines;
        }

        // controls: a comma-separated list of names from Check; unknown names are skipped.
        public static List<string> TurnOn(string controls)
        {
            List<string> done = new List<string>();
            foreach (string raw in (controls ?? "").Split(','))
            {
                foreach (string[] c in Controls)
                {
                    if (c[2] == null || !c[0].Equals(raw.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    try { SysExe.Ps("$ErrorActionPreference='SilentlyContinue';" + c[2], 60000); } catch { }
                    string s = State(c[1]);
                    done.Add(c[0] + ": " + s);
                    Store.Log("Protect this PC: turned on " + c[0] + " from the tray (now " + s + ").");
                }
            }
            return done;
        }

        // Adds (or reuses) a recovery password on the system drive and hands it back for escrow.
        public static bool BitLockerKey(out string keyId, out string key, out string msg)
        {
            keyId = ""; key = ""; msg = "";
            string o;
            try
            {
                o = SysExe.Ps("$ErrorActionPreference='Stop';$m=$env:SystemDrive;" +
                    "$p=(Get-BitLockerVolume -MountPoint $m).KeyProtector|?{$_.KeyProtectorType -eq 'RecoveryPassword'}|select -First 1;" +
                    "if(-not $p){$p=(Add-BitLockerKeyProtector -MountPoint $m -RecoveryPasswordProtector -WarningAction SilentlyContinue).KeyProtector|?{$_.KeyProtectorType -eq 'RecoveryPassword'}|select -First 1};" +
                    "$p.KeyProtectorId+'|'+$p.RecoveryPassword", 120000);
            }
            catch (Exception ex) { msg = "BitLocker could not be read: " + ex.Message; return false; }
            Match m = Regex.Match(o, @"(\{[0-9A-Fa-f-]{36}\})\|([0-9]{6}(-[0-9]{6}){7})");
            if (!m.Success) { msg = "BitLocker did not give a recovery key on this PC."; return false; }
            keyId = m.Groups[1].Value; key = m.Groups[2].Value;
            return true;
        }

        // Switches BitLocker on with the TPM, only once the escrowed recovery key is on the drive.
        public static bool BitLockerEnable(string keyId, out string msg)
        {
            msg = "";
            if (!Regex.IsMatch(keyId ?? "", @"^\{[0-9A-Fa-f-]{36}\}$")) { msg = "the recovery key id is not valid."; return false; }
            string o;
            try
            {
                o = SysExe.Ps("$ErrorActionPreference='SilentlyContinue';$m=$env:SystemDrive;" +
                    "if(-not ((Get-BitLockerVolume -MountPoint $m).KeyProtector|?{$_.KeyProtectorId -eq '" + keyId + "'})){'NOKEY';exit};" +
                    "Enable-BitLocker -MountPoint $m -TpmProtector -UsedSpaceOnly -SkipHardwareTest -WarningAction SilentlyContinue|Out-Null;" +
                    "(Get-BitLockerVolume -MountPoint $m).VolumeStatus", 300000);
            }
            catch (Exception ex) { msg = "BitLocker could not be switched on: " + ex.Message; return false; }
            if (o.Contains("NOKEY")) { msg = "the stored recovery key is no longer on this drive."; return false; }
            if (o.IndexOf("EncryptionInProgress", StringComparison.OrdinalIgnoreCase) < 0 && o.IndexOf("FullyEncrypted", StringComparison.OrdinalIgnoreCase) < 0)
            { msg = "BitLocker did not start (" + o.Trim() + ")."; return false; }
            Store.Log("Protect this PC: BitLocker switched on from the tray (key " + keyId + " escrowed).");
            msg = "BitLocker is encrypting the system drive; the PC can be used meanwhile.";
            return true;
        }

        private static string State(string probe)
        {
            try { string o = SysExe.Ps("$ErrorActionPreference='SilentlyContinue';" + probe, 60000).Trim(); return o == "1" ? "on" : o == "0" ? "off" : "unknown"; }
            catch { return "unknown"; }
        }
    }

    // The laptop power limit (TDP) on AMD Ryzen, through the RyzenAdj tool. The tool is fetched once
    // from the server (URL and SHA-256 from it) into the service's own folder.
    internal static class RyzenAdj
    {
        private static readonly object gate = new object();
        private static string ToolDir { get { return Path.Combine(Store.Dir, "ryzenadj"); } }
        private static string StockFile { get { return Path.Combine(ToolDir, "stock.txt"); } }

        public static string Info()
        {
            lock (gate)
            {
                string err, fam; int cur, stock;
                if (!Read(out fam, out cur, out stock, out err)) return Reply(false, err);
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ok", true }, { "family", fam }, { "current", cur }, { "max", stock } });
            }
        }

        public static string Set(int watts)
        {
            lock (gate)
            {
                string err, fam; int cur, stock;
                if (!Read(out fam, out cur, out stock, out err)) return Reply(false, err);
                int w = Math.Max(5, Math.Min(stock, watts)) * 1000;
                string o = Run("--stapm-limit=" + w + " --fast-limit=" + w + " --slow-limit=" + w);
                if (o.IndexOf("Err", StringComparison.OrdinalIgnoreCase) >= 0) return Reply(false, "The processor did not take the new limit.");
                Store.Log("Laptop power: limit set to " + w / 1000 + " W from the tray.");
                return Reply(true, "");
            }
        }

        public static string Reset()
        {
            int stock;
            lock (gate) { try { stock = int.Parse(File.ReadAllText(StockFile).Trim()); } catch { return Reply(false, "The stock limit is not known yet."); } }
            return Set(stock);
        }

        // The stock limit is the first one read on this PC, before anything changed it.
        private static bool Read(out string fam, out int cur, out int stock, out string err)
        {
            fam = ""; cur = 0; stock = 0;
            if ((Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "").IndexOf("AuthenticAMD", StringComparison.OrdinalIgnoreCase) < 0)
            { err = "This processor’s power can’t be controlled here (AMD Ryzen only)."; return false; }
            if (!Ensure(out err)) return false;
            string o = Run("--info");
            fam = Regex.Match(o, @"CPU Family:\s*(\S+)").Groups[1].Value;
            Match m = Regex.Match(o, @"\|\s*STAPM LIMIT\s*\|\s*([0-9.]+)");
            double w;
            if (!m.Success || !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out w) || w <= 0)
            { err = "This processor’s power limit could not be read."; return false; }
            cur = (int)Math.Round(w);
            try { stock = int.Parse(File.ReadAllText(StockFile).Trim()); }
            catch { stock = cur; try { File.WriteAllText(StockFile, cur.ToString()); } catch { } }
            return true;
        }

        private static string Exe()
        {
            try { string[] f = Directory.GetFiles(ToolDir, "ryzenadj.exe", SearchOption.AllDirectories); return f.Length > 0 ? f[0] : ""; }
            catch { return ""; }
        }

        private static bool Ensure(out string err)
        {
            err = "";
            if (Exe() != "") return true;
            ApiResult r = Api.Post(Store.Server, "/oblenia/agent/service/ryzenadj", new Dictionary<string, object>(), Store.Key);
            string url = Json.Str(r.Data, "url"), sha = Json.Str(r.Data, "sha256");
            if (!r.Ok || url == "" || sha == "") { err = "The power tool is not available right now."; return false; }
            string zip = Path.Combine(Store.WorkDir, "ryzenadj-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                Directory.CreateDirectory(Store.WorkDir);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient()) wc.DownloadFile(url, zip);
                string got;
                using (FileStream fs = File.OpenRead(zip)) using (var h = System.Security.Cryptography.SHA256.Create()) got = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
                // Never unpacked, let alone run, unless it is exactly the file the server named.
                if (!got.Equals(sha, StringComparison.OrdinalIgnoreCase)) { err = "The power tool download did not match; it was not used."; Store.Log("Laptop power: RyzenAdj download hash mismatch."); return false; }
                if (Directory.Exists(ToolDir)) Directory.Delete(ToolDir, true);
                ZipFile.ExtractToDirectory(zip, ToolDir);
                Store.Log("Laptop power: RyzenAdj fetched.");
            }
            catch (Exception ex) { err = "The power tool could not be fetched: " + ex.Message; return false; }
            finally { try { File.Delete(zip); } catch { } }
            if (Exe() == "") { err = "The power tool download holds no ryzenadj.exe."; return false; }
            return true;
        }

        private static string Run(string args)
        {
            try
            {
                string exe = Exe();
                ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
                using (Process p = Process.Start(psi)) return ProcOut.Read(p, 30000);
            }
            catch (Exception ex) { return "Err: " + ex.Message; }
        }

        private static string Reply(bool ok, string error)
        {
            Dictionary<string, object> d = new Dictionary<string, object> { { "ok", ok } };
            if (!ok) d["error"] = error;
            return new JavaScriptSerializer().Serialize(d);
        }
    }

    // Memory integrity (HVCI): read and switched through its Device Guard scenario key; a change
    // takes effect at the next restart.
    internal static class MemIntegrity
    {
        private const string ScenarioKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";

        public static bool Enabled()
        {
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ScenarioKey, false)) return k != null && Convert.ToInt32(k.GetValue("Enabled", 0)) == 1; }
            catch { return false; }
        }

        public static string Info()
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ok", true }, { "enabled", Enabled() } });
        }

        public static string SetGuard(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ScenarioKey)) k.SetValue("Enabled", on ? 1 : 0, RegistryValueKind.DWord);
                Store.Log("Memory integrity switched " + (on ? "on" : "off") + " from the tray (takes effect at restart).");
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ok", true }, { "enabled", on }, { "reboot", true } });
            }
            catch (Exception ex) { return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }); }
        }
    }
}
