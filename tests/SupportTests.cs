// The support helper (--support-sys-helper) through Program.Main's own branch: it serves the session the
// stand-in reports (a "files" request answered through the shared RemoteFiles) and ends when it is ended.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class SupportTests
    {
        [Fact]
        public void TheHelperServesTheReportedSessionUntilTheServerEndsIt()
        {
            var live = new Dictionary<string, object> { { "support", new Dictionary<string, object> { { "id", "S1" }, { "control", false }, { "files", new[] { "{\"op\":\"hello\"}" } } } } };
            using (var stub = new StubHost(live))
            {
                Environment.SetEnvironmentVariable("HGPSA_TRAY_TEST_HOME", Temp.Dir("support"));
                var s = new Settings { Server = stub.Url }; s.Key = StubHost.Key; s.Save();
                var t = new Thread(() => TrayHost.Call(typeof(Program), "Main", (object)new[] { "--support-sys-helper", "S1" })) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                Func<IEnumerable<string>> sent = () => stub.Bodies("/oblenia/agent/support/desktop").Where(b => b.ContainsKey("files")).SelectMany(b => ((System.Collections.IEnumerable)b["files"]).Cast<object>().Select(Convert.ToString));
                Assert.True(Temp.WaitFor(() => sent().Any(f => f.Contains("\"op\":\"hello\"") && f.Contains("\"system\":false")), 20000), "the hello request was not answered");
                Assert.True(t.IsAlive, "the helper left while its session was live");
                Assert.All(stub.Bodies("/oblenia/agent/support/desktop"), b => Assert.Equal("S1", b["session"]));

                stub.Write(new Dictionary<string, object>());   // the session ends
                Assert.True(t.Join(10000), "the helper outlived its session");
            }
        }
    }
}
