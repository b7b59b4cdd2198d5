// Telrezo through its own service loop and tray, pointed at the stand-in by the "Server" value under
// HKLM\SOFTWARE\Telrezo. The Administrators group is read and changed through net.exe and each UAC prompt
// is a consent process, so the tests put a scripted net.exe on PATH and run a program named "consent".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class TelrezoTests
    {
        const string Code = "SETUP-CODE-1";

        static object Data(object more)
        {
            var t = new Dictionary<string, object> { { "tokens", new[] { Code } } };
            if (more != null) foreach (var kv in (Dictionary<string, object>)more) t[kv.Key] = kv.Value;
            return new Dictionary<string, object> { { "telrezo", t } };
        }

        /// <summary>Points Telrezo at the stand-in, runs the body, and puts the token, state and setting back.</summary>
        static void With(StubHost stub, Action body)
        {
            using (var k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Telrezo")) k.SetValue("Server", stub.Url);
            try { body(); }
            finally
            {
                Telrezo.SetToken("");
                try { File.Delete(Path.Combine(Telrezo.DataDir, "state.json")); } catch { }
                using (var k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Telrezo")) k.DeleteValue("Server", false);
            }
        }

        /// <summary>The service's loop on its own thread until the body ends.</summary>
        static void Loop(Action body)
        {
            var t = new Thread(Telrezo.ServiceLoop) { IsBackground = true };
            t.Start();
            try { body(); }
            finally { Telrezo.StopService(); t.Join(8000); Thread.Sleep(700); }   // the consent watcher sees Stopping too
        }

        /// <summary>A scripted net.exe first on PATH: lists four Administrators members and logs every call.</summary>
        static string FakeNet()
        {
            string dir = Temp.Dir("net"), log = Path.Combine(dir, "calls.txt");
            File.WriteAllText(Path.Combine(dir, "net.exe"), "#!/bin/sh\nprintf '%s\\n' \"$*\" >> '" + log + "'\ncase \"$*\" in *\"/delete\"*) exit 0;; esac\n" +
                "printf 'Alias name     Administrators\\n\\nMembers\\n\\n-------------------------------\\nAdministrator\\nCORP\\\\alice\\nbob\\ncarol\\nThe command completed successfully.\\n\\n'\n");
            Process.Start("chmod", "+x '" + Path.Combine(dir, "net.exe") + "'").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return log;
        }

        [Fact]
        public void SetUpStoresTheCodeAndTheNextCheckInCarriesIt()
        {
            using (var stub = new StubHost(Data(null)))
                With(stub, () =>
                {
                    Telrezo.SetToken("");
                    TelrezoTrayApp app = null; Control ui = null;
                    var ready = new ManualResetEvent(false);
                    var t = new Thread(() => { ui = new Control(); ui.CreateControl(); app = new TelrezoTrayApp(new string[0]); ready.Set(); Application.Run(app); }) { IsBackground = true };
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    ready.WaitOne(10000);
                    Func<string> status = () => (string)ui.Invoke((Func<string>)(() => { TrayHost.Call(app, "Rebuild"); return TrayHost.Get<ContextMenuStrip>(app, "menu").Items[1].Text; }));
                    try
                    {
                        Assert.StartsWith("Not set up", status());
                        // Not enrolled: the tray opens its set-up prompt by itself.
                        Form prompt = null;
                        Assert.True(Temp.WaitFor(() => (prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Set up Telrezo" && f.Visible)) != null), "no set-up prompt");
                        prompt.Invoke((MethodInvoker)delegate { prompt.Controls.OfType<TextBox>().First().Text = Code; prompt.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick(); });
                        Assert.True(Temp.WaitFor(() => Telrezo.Token() == Code), "the code was not stored");
                        // The service cannot be installed here, so the tray reports that and asks to finish set-up.
                        Form box = null;
                        Assert.True(Temp.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Telrezo" && f.Visible)) != null, 40000), "no set-up message");
                        box.Invoke((MethodInvoker)delegate { box.Close(); });
                        Assert.StartsWith("Almost there", status());

                        Loop(() => Assert.True(Temp.WaitFor(() => stub.Bodies("/telrezo/agent/checkin").Any(b => (string)b["token"] == Code)), "no check-in with the code"));
                    }
                    finally { try { ui.Invoke((MethodInvoker)delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); app.ExitThread(); }); } catch { } t.Join(5000); }
                });
        }

        [Fact]
        public void LiveModeStripsTheStandingAdminsButTheKeptAndBuiltInOnes()
        {
            string calls = FakeNet();
            var strip = new Dictionary<string, object> { { "mode", "live" }, { "enforce", true }, { "strip_admin", new Dictionary<string, object> { { "enabled", true }, { "keep", new[] { "bob" } } } } };
            using (var stub = new StubHost(Data(strip)))
                With(stub, () =>
                {
                    Telrezo.SetToken(Code);
                    Loop(() => Assert.True(Temp.WaitFor(() => stub.Bodies("/telrezo/agent/result").Any(b => b.ContainsKey("admins_removed"))), "no admins_removed report"));
                    Assert.Equal(3, Convert.ToInt32(stub.Bodies("/telrezo/agent/checkin")[0]["standing_admins"]));
                    Assert.Equal(2, Convert.ToInt32(stub.Bodies("/telrezo/agent/result").First(b => b.ContainsKey("admins_removed"))["admins_removed"]));
                    string[] deleted = File.ReadAllLines(calls).Where(l => l.Contains("/delete")).ToArray();
                    Assert.Equal(2, deleted.Length);
                    Assert.Contains(deleted, l => l.Contains("CORP\\alice"));
                    Assert.Contains(deleted, l => l.Contains("carol"));
                });
        }

        [Fact]
        public void AnElevationPromptIsReportedHeldToTheDecisionAndItsResultSent()
        {
            string dir = Temp.Dir("consent"), consent = Path.Combine(dir, "consent");
            File.Copy("/bin/sleep", consent);
            Process.Start("chmod", "+x '" + consent + "'").WaitForExit();
            using (var stub = new StubHost(Data(new Dictionary<string, object> { { "mode", "live" }, { "decision", "denied" } })))
                With(stub, () =>
                {
                    Telrezo.SetToken(Code);
                    Loop(() =>
                    {
                        Assert.True(Temp.WaitFor(() => stub.Requests("/telrezo/agent/checkin").Count > 0), "no check-in");
                        Thread.Sleep(500);
                        using (Process prompt = Process.Start(consent, "60"))
                        {
                            Assert.True(Temp.WaitFor(() => stub.Bodies("/telrezo/agent/result").Any(b => b.ContainsKey("elevation_id")), 15000), "no result");
                            Assert.True(prompt.WaitForExit(5000), "a denied prompt stays open");
                        }
                    });
                    Assert.Equal("uac", stub.Bodies("/telrezo/agent/event")[0]["source"]);
                    int id = Convert.ToInt32(stub.Bodies("/telrezo/agent/decision")[0]["elevation_id"]);
                    var result = stub.Bodies("/telrezo/agent/result").First(b => b.ContainsKey("elevation_id"));
                    Assert.Equal(id, Convert.ToInt32(result["elevation_id"]));
                    Assert.Equal(false, result["ok"]);
                    Assert.Equal("denied", result["result"]);
                });
        }
    }
}
