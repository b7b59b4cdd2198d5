// The assistant window and the Security Centre, opened from the tray's menu against the stand-in; the
// OBLENIA service's end of the pipe is played here, answering as VpnBroker's dispatch does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class SecurityWindowsTests
    {
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        static T Open<T>(TrayHost h) where T : Form
        {
            Assert.True(Temp.WaitFor(() => h.Forms<T>().Count == 1));
            return h.Forms<T>()[0];
        }

        static bool Shows(TrayHost h, Form f, string text) { return h.Ui(() => All(f).Any(c => c.Text == text)); }

        static void Press(TrayHost h, Form f, string button) { h.Ui(() => All(f).OfType<Button>().First(b => b.Text == button).PerformClick()); }

        [Fact]
        public void AssistantAnswersAQuestionAboutThisPc()
        {
            using (var stub = new StubHost(new { status = new { assistant = new { enabled = true, name = "Ava" } }, assistant = new { answer = "Restart the print spooler." } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => h.Item("✨ Ask Ava about this PC") != null));
                h.Click("✨ Ask Ava about this PC");
                AssistantForm f = Open<AssistantForm>(h);
                h.Ui(() => All(f).OfType<TextBox>().First().Text = "Why can't I print?");
                Press(h, f, "Ask");
                Assert.True(Temp.WaitFor(() => Shows(h, f, "Restart the print spooler.")));
                var asked = stub.Bodies("/hgpsa/tray/assistant").Single();
                Assert.Equal("Why can't I print?", (string)asked["question"]);
                Assert.StartsWith(Environment.MachineName, (string)asked["pc"]);
            }
        }

        [Fact]
        public void SecurityCentreShowsComplianceAndItsMenuButtonShowsSignOut()
        {
            using (var stub = new StubHost(new { rmm = new { compliance = new { state = "fail", items = new[] { "Firewall is off" } } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Rmm.Compliance == "fail"));
                h.Click("Security Centre…");
                SecurityDetailsForm f = Open<SecurityDetailsForm>(h);
                Assert.True(Temp.WaitFor(() => Shows(h, f, "Cyber Essentials") && Shows(h, f, "    • Firewall is off")));
                Press(h, f, "☰ Menu");
                // ShowHamburger keeps no reference to its menu; Mono's ToolStripManager lists every strip.
                var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(Temp.WaitFor(() => h.Ui(() => strips.ToList().Select(w => w.Target).OfType<ContextMenuStrip>()
                    .Any(m => m.Visible && m.Items.Cast<ToolStripItem>().Any(i => i.Text == "Sign Out")))));
            }
        }

        [Fact]
        public void BitLockerActionEscrowsTheKeyThenEnablesWithItsId()
        {
            const string keyId = "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";
            var asked = new List<Dictionary<string, object>>();
            bool stop = false;
            var service = new Thread(() =>
            {
                // The next instance is offered before the answered one closes: on Mono a client queued meanwhile
                // is dropped when the last instance closes.
                var pipe = new NamedPipeServerStream("OBLENIA-VPN", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                while (!stop)
                {
                    try
                    {
                        pipe.WaitForConnection();
                        using (var answered = pipe)
                        {
                            pipe = new NamedPipeServerStream("OBLENIA-VPN", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                            var req = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new StreamReader(answered, Encoding.UTF8).ReadLine() ?? "{}") ?? new Dictionary<string, object>();
                            lock (asked) asked.Add(req);
                            string action = req.ContainsKey("action") ? (string)req["action"] : "";
                            object reply =
                                action == "sec-check" ? new { ok = true, lines = new[] { "firewall: on", "defender: on", "bitlocker: off", "memory-integrity: off" } } :
                                action == "mi-info" ? new { ok = true, enabled = false } :
                                action == "bl-key" ? new { ok = true, escrowed = true, key_id = keyId } :
                                action == "bl-enable" && (string)req["key_id"] == keyId ? new { ok = true, message = "BitLocker is encrypting the system drive; the PC can be used meanwhile." } :
                                (object)new { ok = false, error = "the recovery key has not been stored with Quasavel Group yet." };
                            new StreamWriter(answered, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(new JavaScriptSerializer().Serialize(reply));
                        }
                    }
                    catch { Thread.Sleep(100); }
                }
                pipe.Dispose();
            }) { IsBackground = true };
            service.Start();
            try
            {
                using (var stub = new StubHost())
                using (var h = new TrayHost(stub))
                {
                    h.Click("Security Centre…");
                    SecurityDetailsForm f = Open<SecurityDetailsForm>(h);
                    Assert.True(Temp.WaitFor(() => h.Ui(() => All(f).OfType<Button>().First(b => b.Text == "Turn on BitLocker").Enabled), 20000));
                    Press(h, f, "Turn on BitLocker");
                    Assert.True(Temp.WaitFor(() => Shows(h, f, "BitLocker is encrypting the system drive; the PC can be used meanwhile."), 20000));
                    string[] actions; lock (asked) actions = asked.Select(r => (string)r["action"]).ToArray();
                    Assert.Equal(new[] { "bl-key", "bl-enable" }, actions.Where(a => a.StartsWith("bl-")));
                    lock (asked) Assert.Equal(keyId, (string)asked.First(r => (string)r["action"] == "bl-enable")["key_id"]);
                }
            }
            finally
            {
                stop = true;
                // Lets the service thread out of WaitForConnection.
                try { using (var c = new NamedPipeClientStream(".", "OBLENIA-VPN", PipeDirection.InOut)) c.Connect(1000); } catch { }
            }
        }
    }
}
