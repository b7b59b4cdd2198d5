// The OBLENIA service (002) through its own start and dispatch: install, the check-in, pipe requests.
// Its registry values live in HKLM (under Mono /etc/mono/registry); each test removes what it wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using IxveTor;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ServiceTests : IDisposable
    {
        static readonly string[] Values = { "Server", "Key", "Enrolled", "Version", "WfReleased", "WfReleaseUntil", "WfResolver" };
        const string Code = "0123456789abcdef0123456789abcdef";

        public ServiceTests()
        {
            Cleanup();
            Store.Dir = Temp.Dir("svc");
            Store.DataDir = Temp.Dir("svc-data");
            Store.Server = ""; Store.Key = "";
        }

        public void Dispose() { Cleanup(); }

        static void Cleanup()
        {
            try { using (var k = Registry.LocalMachine.OpenSubKey(Store.RegPath, true)) if (k != null) foreach (string v in Values) k.DeleteValue(v, false); } catch { }
        }

        static string Reg(string name) { return Store.Get(name); }

        static Dictionary<string, object> Dispatch(string json, uint pid = 1234)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)TrayHost.Call(typeof(VpnBroker), "DispatchGuarded", json, pid));
        }

        [Fact]
        public void InstallWithACodeEnrolsAndStoresTheKey()
        {
            using (var stub = new StubHost(new { service = new { enrol = new Dictionary<string, object> { { Code, "svc-key-1" } } } }))
            {
                string cwd = Environment.CurrentDirectory;
                Environment.CurrentDirectory = Temp.Dir("svc-install");   // ProgramFiles is "" here: the copy lands below the current folder
                int rc;
                try { rc = Service.Main(new[] { "install", "--server", stub.Url, "--code", Code }); }
                finally { Environment.CurrentDirectory = cwd; }
                Assert.Equal(1, rc);   // no sc.exe here, so the service is not registered or started
                Assert.Equal("svc-key-1", Reg("Key"));
                Assert.Equal("1", Reg("Enrolled"));
                Assert.Equal(stub.Url, Reg("Server"));
                Assert.Equal(Service.Version, Reg("Version"));
                Assert.Equal(Code, stub.Bodies("/oblenia/agent/service/enrol").Single()["code"]);
            }
        }

        [Fact]
        public void InstallRefusesARemotePlainHttpServerAndABadCode()
        {
            Assert.Equal(2, Service.Main(new[] { "install", "--server", "http://example.com" }));
            Assert.Equal(2, Service.Main(new[] { "install", "--server", "https://example.com", "--code", Code.ToUpperInvariant() }));
            Assert.Equal("", Reg("Server"));
        }

        [Fact]
        public void CheckInEnrolsFromTheTraysCodeAndHandsTheReplyOn()
        {
            long deadline = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 3600;
            var data = new
            {
                service = new
                {
                    enrol = new Dictionary<string, object> { { Code, "svc-key-2" } },
                    checkin = new
                    {
                        every = 120, smartapp_version = "7", restart_deadline = deadline,
                        drive_volume = new { cache = "D", size_gb = 8 },
                        rdp_protect = new { enabled = true, lan = false, allow = new[] { "10.1.0.0/16" } }
                    },
                    smartapp_policy = new { version = "7", mode = "evaluate", trusted_publishers = new[] { "Contoso Ltd" } }
                }
            };
            // RdpGuard runs powershell.exe from PATH: a stand-in records the script it was given.
            string bin = Temp.Dir("svc-bin"), path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\necho \"$@\" >> " + Path.Combine(bin, "ps.args") + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "powershell.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var stub = new StubHost(data))
                {
                    Store.Server = stub.Url;
                    File.WriteAllText(Path.Combine(Store.DataDir, "enrol.code"), Code);   // as the tray leaves it (001 ServiceSetup.DropCode)

                    Assert.Equal(120, CheckIn.Once());

                    Assert.Equal("svc-key-2", Store.Key);
                    Assert.Equal("1", Reg("Enrolled"));
                    Assert.False(File.Exists(Path.Combine(Store.DataDir, "enrol.code")));
                    Assert.Equal("protected", stub.Bodies("/oblenia/agent/rdp-protect-state").Single()["state"]);
                    string script = Encoding.Unicode.GetString(Convert.FromBase64String(File.ReadAllText(Path.Combine(bin, "ps.args")).Trim().Split(' ').Last()));
                    Assert.Contains("-RemoteAddress @('10.1.0.0/16')", script);
                    Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/service/drive-volume").Any()), "no drive volume report");
                    // The policy version changed, so AppControl fetched the policy and cached it.
                    var policy = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Store.Dir, "SmartApp", "policy.json")));
                    Assert.Equal("7", policy["version"]);
                    var restart = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Store.DataDir, "restart-request.json")));
                    Assert.Equal(deadline, Convert.ToInt64(restart["deadline"]));

                    // The same version again does not fetch the policy again.
                    CheckIn.Once();
                    Assert.Single(stub.Requests("/oblenia/agent/smartapp-policy"));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void WfReleaseLetsGoOfTheDnsPinAndPutsItBack()
        {
            Store.Set("WfResolver", "10.9.8.7");
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Equal(true, Dispatch("{\"action\":\"wf-release\",\"seconds\":\"1\"}")["ok"]);
            long until = long.Parse(Reg("WfReleaseUntil"));
            Assert.InRange(until, now + 1, now + 3);
            Assert.True(Temp.WaitFor(() => Reg("WfReleased") == "0", 5000), "the pin was not put back");
        }

        [Fact]
        public void TdpInfoFetchesThePowerToolOnlyWhenItsHashMatches()
        {
            string dir = Temp.Dir("svc-tool"), zip = Path.Combine(Temp.Dir("svc-zip"), "ryzenadj.zip");
            File.WriteAllText(Path.Combine(dir, "ryzenadj.exe"), "tool");
            ZipFile.CreateFromDirectory(dir, zip);
            string sha; using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
            string cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            Environment.SetEnvironmentVariable("PROCESSOR_IDENTIFIER", "AMD64 Family 25 Model 68 Stepping 1, AuthenticAMD");
            try
            {
                using (var stub = new StubHost(new { service = new { ryzenadj = new { url = new Uri(zip).AbsoluteUri, sha256 = new string('0', 64) } } }))
                {
                    Store.Server = stub.Url; Store.Key = StubHost.Key;
                    var r = Dispatch("{\"action\":\"tdp-info\"}");
                    Assert.Equal(false, r["ok"]);
                    Assert.Contains("did not match", (string)r["error"]);
                    Assert.False(File.Exists(Path.Combine(Store.Dir, "ryzenadj", "ryzenadj.exe")));

                    stub.Write(new { service = new { ryzenadj = new { url = new Uri(zip).AbsoluteUri, sha256 = sha } } });
                    Dispatch("{\"action\":\"tdp-info\"}");
                    Assert.True(File.Exists(Path.Combine(Store.Dir, "ryzenadj", "ryzenadj.exe")));
                }
            }
            finally { Environment.SetEnvironmentVariable("PROCESSOR_IDENTIFIER", cpu); }
        }

        [Fact]
        public void TrayApprovedIsPassedToTheTrayWatch()
        {
            Assert.Equal(true, Dispatch("{\"action\":\"tray-approved\"}", 4242)["ok"]);
            Assert.StartsWith("4242 ", File.ReadAllText(Path.Combine(Store.Dir, "tray-approved.txt")));
            Assert.True((bool)TrayHost.Call(typeof(TrayWatch), "Approved"));
        }

        [Fact]
        public void TrayWatchDoesNotRelaunchWithoutAConsoleSession()
        {
            // The tray was seen and is gone; with no one at the console (no WTS here) nothing is started.
            TrayHost.Set(typeof(TrayWatch), "seen", true);
            TrayHost.Set(typeof(TrayWatch), "trayPath", "/nowhere/LANSAVELTray.exe");
            TrayHost.Call(typeof(TrayWatch), "Watch");
            Assert.Empty(TrayHost.Get<List<long>>(typeof(TrayWatch), "relaunches"));
            Assert.False(File.Exists(Path.Combine(Store.DataDir, "tray-restart.flag")));
            Assert.True(TrayHost.Get<bool>(typeof(TrayWatch), "seen"));
        }
    }
}
