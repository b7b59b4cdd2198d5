// The tray's signer check (001 TrayTrust.cs, linked into this project) is this service's too.
global using Authenticode = WelreNix.PsaTray.TrayTrust;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace IxveTor
{
    // The OBLENIA service. `install --server "<url>" [--code <32 hex>]` (run by the tray, 001
    // ServiceSetup.InstallHere, elevated) puts it in place and enrols it; without arguments it runs
    // as the service.
    internal sealed class Service : ServiceBase
    {
        public const string Name = "OBLENIA";
        public static string Version { get { return typeof(Service).Assembly.GetName().Version.ToString(3); } }

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "install") return Install(Arg(args, "--server"), Arg(args, "--code"));
            ServiceBase.Run(new Service());
            return 0;
        }

        public Service() { ServiceName = Name; CanStop = true; }

        protected override void OnStart(string[] args)
        {
            Store.Load();
            try { Directory.CreateDirectory(Store.WorkDir); Directory.CreateDirectory(Store.DataDir); } catch { }
            Store.Log("OBLENIA " + Version + " starting.");
            WebFilterLocal.Resume();
            VpnBroker.Start();
            TrayWatch.Start();
            AppControl.Start();
            SysStreamer.Start();
            CheckIn.Start();
        }

        protected override void OnStop()
        {
            CheckIn.Stop();
            AppControl.Stop();
            TrayWatch.Stop();
            VpnBroker.Stop();
            Store.Log("OBLENIA stopped.");
        }

        private static string Arg(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1].Trim() : "";
        }

        // Exit codes the tray reads: 0 installed and started, 2 bad arguments, 1 anything else.
        // The server and the enrolment are stored even when Windows would not register the
        // service, so a later install or start picks them up.
        public static int Install(string server, string code)
        {
            Uri u;
            server = server.TrimEnd('/');
            if (!Uri.TryCreate(server, UriKind.Absolute, out u) || (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback))) return 2;
            if (code != "" && !CheckIn.IsCode(code)) return 2;

            // A running copy holds the exe: stop it before the new one goes in.
            if (VpnBroker.Sc("query " + Name).IndexOf("STATE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                VpnBroker.Sc("stop " + Name);
                for (int i = 0; i < 30 && VpnBroker.Sc("query " + Name).IndexOf("STOPPED", StringComparison.OrdinalIgnoreCase) < 0; i++) Thread.Sleep(1000);
            }
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelreNix", Name, "IxveTor.exe");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(typeof(Service).Assembly.Location, exe, true);
                Store.Dir = Path.GetDirectoryName(exe);
            }
            catch (Exception ex) { Store.Log("Install: could not copy the service to " + exe + ": " + ex.Message); }

            Store.Set("Server", server);
            Store.Set("Version", Version);
            Store.Load();
            if (code != "" && !CheckIn.Enrol(code))
            {
                // Kept for the service's own check-in to try again.
                try { File.WriteAllText(Path.Combine(Store.DataDir, "enrol.code"), code, Encoding.ASCII); } catch { }
            }

            string bin = "binPath= \"\\\"" + exe + "\\\"\" start= auto";
            string made = VpnBroker.Sc("create " + Name + " " + bin + " DisplayName= \"" + Name + "\"");
            if (made.IndexOf("1073", StringComparison.Ordinal) >= 0) made = VpnBroker.Sc("config " + Name + " " + bin);   // 1073: it exists already
            VpnBroker.Sc("failure " + Name + " reset= 86400 actions= restart/60000/restart/60000/restart/60000");
            string started = VpnBroker.Sc("start " + Name);
            bool ok = started.IndexOf("START_PENDING", StringComparison.OrdinalIgnoreCase) >= 0 || started.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0;
            Store.Log("Install " + Version + " for " + server + (ok ? ": started." : ": the service did not start (" + (made + " " + started).Trim() + ")."));
            return ok ? 0 : 1;
        }

    }

    // The service's own check-in: enrols from the tray's enrol.code until it has a key, then hands
    // the server's answer to the parts that act on it.
    internal static class CheckIn
    {
        private const string CheckInPath = "/oblenia/agent/service/checkin";
        private static readonly ManualResetEvent stop = new ManualResetEvent(false);
        private static string policyVersion;
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
        private static string CodeFile { get { return Path.Combine(Store.DataDir, "enrol.code"); } }

        public static void Start()
        {
            stop.Reset();
            new Thread(delegate()
            {
                int wait = 10;
                while (!stop.WaitOne(wait * 1000)) { try { wait = Once(); } catch { wait = 300; } }
            }) { IsBackground = true, Name = "OBLENIA check-in" }.Start();
        }

        public static void Stop() { stop.Set(); }

        public static bool IsCode(string c) { return Regex.IsMatch(c ?? "", "^[0-9a-f]{32}$"); }

        // One check-in; returns the seconds until the next.
        public static int Once()
        {
            if (Store.Server == "") return 300;
            if (Store.Key == "")
            {
                string code = "";
                try { if (File.Exists(CodeFile)) code = File.ReadAllText(CodeFile).Trim(); } catch { }
                if (!IsCode(code) || !Enrol(code)) return 60;
                try { File.Delete(CodeFile); } catch { }
            }
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "name", Environment.MachineName }, { "version", Service.Version }, { "os", Environment.OSVersion.ToString() }
            };
            ApiResult r = Api.Post(Store.Server, CheckInPath, body, Store.Key);
            if (!r.Ok) { Store.Log("Check-in: " + r.Error); return 300; }

            DriveVolume.Apply(Store.Server, r.Data);
            RdpGuard.Apply(Store.Server, r.Data);
            string v = Json.Str(r.Data, "smartapp_version");
            if (v != "" && v != policyVersion) { policyVersion = v; AppControl.RefreshNow(); }
            Restart(Json.Int(r.Data, "restart_deadline"));
            return Math.Max(60, Json.Int(r.Data, "every") > 0 ? Json.Int(r.Data, "every") : 300);
        }

        // A one-time code gives this PC its own key; the tray sees Enrolled/Key (001 ServiceSetup.Enrolled).
        public static bool Enrol(string code)
        {
            ApiResult r = Api.Post(Store.Server, "/oblenia/agent/service/enrol", new Dictionary<string, object>
            {
                { "code", code }, { "name", Environment.MachineName }, { "version", Service.Version }
            }, null);
            string key = Json.Str(r.Data, "key");
            if (!r.Ok || key == "") { Store.Log("Enrolment refused: " + r.Error); if (r.Status != 0) try { File.Delete(CodeFile); } catch { } return false; }
            Store.Set("Key", key);
            Store.Set("Enrolled", "1");
            Store.Key = key;
            Store.Log("Enrolled with " + Store.Server + ".");
            return true;
        }

        // The server wants a restart by a deadline: the tray asks the user (001 TrayApp.CheckRestartRequest).
        private static void Restart(long deadline)
        {
            if (deadline <= Now) return;
            string p = Path.Combine(Store.DataDir, "restart-request.json");
            try
            {
                Dictionary<string, object> cur = File.Exists(p) ? new JavaScriptSerializer().DeserializeObject(File.ReadAllText(p)) as Dictionary<string, object> : null;
                if (cur != null && Json.Int(cur, "deadline") == deadline) return;
                Directory.CreateDirectory(Store.DataDir);
                File.WriteAllText(p, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "created", Now }, { "deadline", deadline } }), new UTF8Encoding(false));
                Store.Log("The server asked for a restart by " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(deadline).ToLocalTime() + ".");
            }
            catch { }
        }
    }
}
