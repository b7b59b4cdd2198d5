// The tray's RMM channel (Rmm) against the stand-in, through the tray's own menu and dialogs, and
// the SNMP trap decoder on trap bytes written out here in BER.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class RmmTests
    {
        // ----- helpers -----

        /// <summary>The Security Centre's overflow items (compliance and Zero Trust lines), built by the tray.</summary>
        static List<ToolStripItem> Overflow(TrayHost h)
        {
            return h.Ui(() => { var m = new ContextMenuStrip(); TrayHost.Call(h.App, "AddOverflowItems", m.Items); return m.Items.Cast<ToolStripItem>().ToList(); });
        }

        static ToolStripItem Find(IEnumerable<ToolStripItem> items, string start)
        {
            return items.FirstOrDefault(i => (i.Text ?? "").Trim().StartsWith(start));
        }

        /// <summary>Clicks without waiting, for items that open a modal box.</summary>
        static void ClickLater(TrayHost h, ToolStripItem i)
        {
            TrayHost.Get<Control>(h.App, "ui").BeginInvoke((MethodInvoker)delegate { i.PerformClick(); });
        }

        /// <summary>Types into the box with that title and presses OK.</summary>
        static void Answer(TrayHost h, string title, string text)
        {
            Assert.True(Temp.WaitFor(() => h.Forms<Form>().Any(f => f.Text == title && f.Visible)), "no box " + title);
            h.Ui(() =>
            {
                Form f = h.Forms<Form>().First(x => x.Text == title);
                f.Controls.OfType<TextBox>().First().Text = text;
                f.DialogResult = DialogResult.OK;
            });
        }

        /// <summary>Waits for the balloon: the icon keeps the text Balloon sets; Mono shows ShowBalloonTip's as a window.</summary>
        static void WaitBalloon(TrayHost h, string start)
        {
            Func<string> shown = () => h.Ui(() => string.Join("\n", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
            Assert.True(Temp.WaitFor(() => (h.LastBalloon ?? "").StartsWith(start) || shown().Split('\n').Any(t => t.StartsWith(start))), "shown: " + shown());
        }

        // ----- the check-in and the menu -----

        [Fact]
        public void CheckinFillsComplianceAndZeroTrustLines()
        {
            using (var stub = new StubHost(new { rmm = new {
                compliance = new { state = "warn", items = new[] { "BitLocker is off" } },
                zt = new { active = true, may_pause = true },
                lanzt = new { on = true, mode = "enforce", can_pause = false, pause_mode = "locked" } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Rmm.LanztMode == "enforce"));
                var texts = Overflow(h).Select(i => i.Text).ToList();
                Assert.Contains("▲ Cyber Essentials compliant, minor issues", texts);
                Assert.Contains("    • BitLocker is off", texts);
                Assert.Contains("🛡 Zero Trust is protecting this PC", texts);
                Assert.Contains("    Pause Zero Trust for 1 hour", texts);
                Assert.Contains("🧱 LAN Zero Trust is protecting this device", texts);
                Assert.Contains("    🔒 Managed by your IT provider", texts);
            }
        }

        [Fact]
        public void ZeroTrustPauseFromTheMenu()
        {
            using (var stub = new StubHost(new { rmm = new { zt = new { active = true, may_pause = true } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Rmm.ZtMayPause));
                h.Ui(() => Find(Overflow(h), "Pause Zero Trust").PerformClick());
                WaitBalloon(h, "Zero Trust is paused for one hour");
                Assert.Single(stub.Requests("/oblenia/agent/zt-pause"));
                // The next check-in carries the server's paused state.
                Assert.True(Temp.WaitFor(() => Overflow(h).Any(i => i.Text.StartsWith("⏸ Zero Trust is paused"))));
            }
        }

        [Fact]
        public void LanZeroTrustPauseWithWrongThenRightPassword()
        {
            using (var stub = new StubHost(new { rmm_lanzt_password = "s3cret", rmm = new {
                lanzt = new { on = true, mode = "enforce", can_pause = true, needs_password = true,
                              durations = new[] { new { seconds = 3600, label = "1 hour" } } } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Rmm.LanztCanPause));
                foreach (string pw in new[] { "guess", "s3cret" })
                {
                    var pause = (ToolStripMenuItem)Find(Overflow(h), "Pause LAN Zero Trust");
                    ClickLater(h, Find(pause.DropDownItems.Cast<ToolStripItem>(), "For 1 hour"));
                    Answer(h, "Pause LAN Zero Trust", pw);
                    WaitBalloon(h, pw == "guess" ? "Wrong password" : "LAN Zero Trust is paused until ");
                }
                Assert.Equal(new[] { "guess", "s3cret" }, stub.Bodies("/oblenia/agent/lanzt-pause").Select(b => (string)b["password"]));
                Assert.True(Rmm.LanztLocalPausedUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3500);
                Assert.True(Temp.WaitFor(() => Overflow(h).Any(i => i.Text.StartsWith("⏸ LAN Zero Trust is paused (resumes at "))));
            }
        }

        [Fact]
        public void WebFilterPauseAndResume()
        {
            using (var stub = new StubHost(new { rmm_webfilter_password = "pw", rmm = new { webfilter = new { enabled = true, may_pause = true } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Rmm.WfMayPause));
                ClickLater(h, h.Item("Pause web filter", "For 15 minutes"));
                Answer(h, "Pause web filter", "pw");
                WaitBalloon(h, "Web filtering paused — it will resume in 15 min");
                ClickLater(h, h.Item("Resume web filter now"));
                Answer(h, "Resume web filter", "pw");
                WaitBalloon(h, "Web filtering is being turned back on");
                Assert.Equal(new[] { 900, 0 }, stub.Bodies("/oblenia/agent/webfilter-pause").Select(b => (int)b["seconds"]));
                Assert.Equal(0, Rmm.WfLocalPauseUntil);
                Assert.True(Temp.WaitFor(() => h.Item("Pause web filter") != null));
            }
        }

        [Fact]
        public void AdminRightsRequestApprovedThenWaiting()
        {
            using (var stub = new StubHost(new { rmm_elevation = new { state = "approved", seconds = 2 }, rmm = new { elev = new { may_request = true } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Rmm.ElevMayRequest));
                ClickLater(h, h.Item("🔑 Request admin rights"));
                Answer(h, "Request admin rights", "install the printer");
                WaitBalloon(h, "Approved — admin rights are being set up");
                Assert.Equal("install the printer", stub.Bodies("/oblenia/agent/elevation")[0]["reason"]);
                // The two-second grant runs out, and the request is offered again.
                Assert.True(Temp.WaitFor(() => Rmm.ElevRemaining == 0 && h.Item("🔑 Request admin rights") != null, 6000));

                stub.Write(new { rmm_elevation = new { state = "pending", seconds = 900 }, rmm = new { elev = new { may_request = true } } });
                ClickLater(h, h.Item("🔑 Request admin rights"));
                Answer(h, "Request admin rights", "again");
                WaitBalloon(h, "Sent to an engineer to approve");
                Assert.True(Temp.WaitFor(() => h.Item("⏳ Waiting for approval") != null));
            }
        }

        [Fact]
        public void BroadcastNeedingAckIsAcknowledged()
        {
            using (var stub = new StubHost(new { rmm = new { messages = new[] { new { id = "b1", title = "Office closed", body = "Friday", ack = true, severity = "info" } } } }))
            using (var h = new TrayHost(stub))
            {
                Func<Control, IEnumerable<Control>> all = null;
                all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(x => all(x)));
                Control gotIt = null;
                Assert.True(Temp.WaitFor(() => (gotIt = h.Ui(() => Application.OpenForms.Cast<Form>().SelectMany(f => all(f)).FirstOrDefault(c => c.Text == "Got it"))) != null));
                h.Ui(() => { if (gotIt is Button b) b.PerformClick(); else TrayHost.Call(gotIt, "OnClick", EventArgs.Empty); });
                Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/message-ack").Any(b => (string)b["id"] == "b1")));
            }
        }

        [Fact]
        public void RemoteSupportAllowedAndRefused()
        {
            using (var stub = new StubHost(new { rmm = new { remote = new { sid = "s1", tech = "Ann", state = "ask" } } }))
            using (var h = new TrayHost(stub))
            {
                foreach (var step in new[] { new { sid = "s1", answer = DialogResult.Yes }, new { sid = "s2", answer = DialogResult.No } })
                {
                    if (step.sid == "s2") { stub.Write(new { rmm = new { remote = new { sid = "s2", tech = "Bob", state = "ask" } } }); Rmm.CheckinSoon(); }
                    Assert.True(Temp.WaitFor(() => h.Forms<ConsentPrompt>().Count == 1), "no consent prompt for " + step.sid);
                    h.Ui(() => h.Forms<ConsentPrompt>()[0].DialogResult = step.answer);
                    Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/remote-decide").Any(b => (string)b["sid"] == step.sid)));
                }
                var decided = stub.Bodies("/oblenia/agent/remote-decide");
                Assert.Equal(new object[] { true, false }, decided.Select(b => b["allowed"]));
            }
        }

        [Fact]
        public void CheckinConfiguresTheTrapCollector()
        {
            int port = Temp.FreePort();
            using (var stub = new StubHost(new { rmm = new { probes = new { snmptrap = true, snmptrap_port = port } } }))
            using (var h = new TrayHost(stub))
            {
                try
                {
                    Assert.True(Temp.WaitFor(() => TrayHost.Get<bool>(typeof(ProbeCollectors), "trapRun") && TrayHost.Get<int>(typeof(ProbeCollectors), "trapPortCur") == port));
                    using (var udp = new UdpClient()) udp.Send(V2cTrap, V2cTrap.Length, "127.0.0.1", port);
                    var buf = TrayHost.Get<List<Dictionary<string, object>>>(typeof(ProbeCollectors), "trapBuf");
                    Assert.True(Temp.WaitFor(() => { lock (TrayHost.Get<object>(typeof(ProbeCollectors), "gate")) return buf.Any(t => (string)t["trap_oid"] == "1.3.6.1.6.3.1.1.5.4"); }));
                }
                finally { ProbeCollectors.Configure(false, 0, false, 0, false, 0, "", ""); }
            }
        }

        // ----- SNMP traps in BER -----

        static byte[] T(byte tag, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            return new[] { tag, (byte)body.Length }.Concat(body).ToArray();
        }
        static byte[] B(params byte[] b) { return b; }

        // v1 Trap-PDU from 10.0.0.5: enterprise 1.3.6.1.4.1.2680, enterprise-specific trap 17, uptime 12345,
        // ifIndex.3 = 3 and a text binding.
        static readonly byte[] V1Trap = T(0x30,
            B(0x02, 0x01, 0x00),
            B(0x04, 0x06, (byte)'p', (byte)'u', (byte)'b', (byte)'l', (byte)'i', (byte)'c'),
            T(0xA4,
                B(0x06, 0x07, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x94, 0x78),
                B(0x40, 0x04, 10, 0, 0, 5),
                B(0x02, 0x01, 0x06),
                B(0x02, 0x01, 0x11),
                B(0x43, 0x02, 0x30, 0x39),
                T(0x30,
                    T(0x30, B(0x06, 0x0A, 0x2B, 0x06, 0x01, 0x02, 0x01, 0x02, 0x02, 0x01, 0x01, 0x03), B(0x02, 0x01, 0x03)),
                    T(0x30, B(0x06, 0x08, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x94, 0x78, 0x01), B(0x04, 0x04, (byte)'d', (byte)'o', (byte)'w', (byte)'n')))));

        // v2c SNMPv2-Trap-PDU: sysUpTime.0 = 123456, snmpTrapOID.0 = linkUp, ifIndex.2 = -1, a Counter32 at its top.
        static readonly byte[] V2cTrap = T(0x30,
            B(0x02, 0x01, 0x01),
            B(0x04, 0x04, (byte)'c', (byte)'o', (byte)'m', (byte)'m'),
            T(0xA7,
                B(0x02, 0x01, 0x2A), B(0x02, 0x01, 0x00), B(0x02, 0x01, 0x00),
                T(0x30,
                    T(0x30, B(0x06, 0x08, 0x2B, 0x06, 0x01, 0x02, 0x01, 0x01, 0x03, 0x00), B(0x43, 0x03, 0x01, 0xE2, 0x40)),
                    T(0x30, B(0x06, 0x0A, 0x2B, 0x06, 0x01, 0x06, 0x03, 0x01, 0x01, 0x04, 0x01, 0x00), B(0x06, 0x09, 0x2B, 0x06, 0x01, 0x06, 0x03, 0x01, 0x01, 0x05, 0x04)),
                    T(0x30, B(0x06, 0x0A, 0x2B, 0x06, 0x01, 0x02, 0x01, 0x02, 0x02, 0x01, 0x01, 0x02), B(0x02, 0x01, 0xFF)),
                    T(0x30, B(0x06, 0x0A, 0x2B, 0x06, 0x01, 0x02, 0x01, 0x02, 0x02, 0x01, 0x0A, 0x02), B(0x41, 0x05, 0x00, 0xFF, 0xFF, 0xFF, 0xFF)))));

        static Dictionary<string, object> Bind(Dictionary<string, object> t, int i) { return (Dictionary<string, object>)((object[])t["varbinds"])[i]; }

        [Fact]
        public void V1TrapDecoded()
        {
            var t = Snmp.ParseTrap(V1Trap, "192.0.2.9");
            Assert.Equal("v1", t["version"]);
            Assert.Equal("public", t["community"]);
            Assert.Equal("192.0.2.9", t["host"]);
            Assert.Equal("1.3.6.1.4.1.2680", t["enterprise"]);
            Assert.Equal("10.0.0.5", t["agent_addr"]);
            Assert.Equal(6L, t["generic"]);
            Assert.Equal(17L, t["specific"]);
            Assert.Equal(12345L, t["uptime"]);
            Assert.Equal("1.3.6.1.4.1.2680.0.17", t["trap_oid"]);
            Assert.Equal("1.3.6.1.2.1.2.2.1.1.3", Bind(t, 0)["oid"]);
            Assert.Equal(3L, Bind(t, 0)["value"]);
            Assert.Equal("octets", Bind(t, 1)["type"]);
            Assert.Equal("down", Bind(t, 1)["value"]);
        }

        [Fact]
        public void V2cTrapDecoded()
        {
            var t = Snmp.ParseTrap(V2cTrap, "192.0.2.10");
            Assert.Equal("v2c", t["version"]);
            Assert.Equal("comm", t["community"]);
            Assert.Equal(123456L, t["uptime"]);
            Assert.Equal("1.3.6.1.6.3.1.1.5.4", t["trap_oid"]);
            Assert.Equal(2, ((object[])t["varbinds"]).Length);
            Assert.Equal(-1L, Bind(t, 0)["value"]);
            Assert.Equal("counter32", Bind(t, 1)["type"]);
            Assert.Equal(4294967295L, Bind(t, 1)["value"]);
        }

        [Fact]
        public void V3AndNonTrapsAreNotDecoded()
        {
            // A v2c GetRequest (0xA0) and a cut-off trap are not traps.
            byte[] get = (byte[])V2cTrap.Clone(); get[11] = 0xA0;
            Assert.Null(Snmp.ParseTrap(get, "h"));
            Assert.Null(Snmp.ParseTrap(V2cTrap.Take(20).ToArray(), "h"));
            // v3 with msgFlags authPriv (3): counted, then taken once.
            SnmpV3.TakeDrops();
            byte[] v3 = T(0x30, B(0x02, 0x01, 0x03), T(0x30, B(0x02, 0x01, 0x01), B(0x02, 0x02, 0x05, 0xDC), B(0x04, 0x01, 0x03), B(0x02, 0x01, 0x03)), B(0x04, 0x00), B(0x04, 0x00));
            Assert.Null(Snmp.ParseTrap(v3, "h"));
            Assert.Null(Snmp.ParseTrap(v3, "h"));
            Assert.True(SnmpV3.HasDrops);
            Assert.Equal(2L, SnmpV3.TakeDrops()["auth_priv"]);
            Assert.Null(SnmpV3.TakeDrops());
        }
    }
}
