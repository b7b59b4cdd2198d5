// The tray lock, the monitoring notice, screen time, smart-app notices and the self-fix log, through the
// tray (TrayApp) and the stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class TrayPartsTests
    {
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>Runs a tray member that opens a modal box, without waiting for it.</summary>
        static void Later(TrayHost h, string member)
        {
            TrayHost.Get<Control>(h.App, "ui").BeginInvoke((MethodInvoker)delegate { TrayHost.Call(h.App, member); });
        }

        /// <summary>The visible box that matches, waited for.</summary>
        static Form Box(TrayHost h, Func<Form, bool> match)
        {
            Form f = null;
            Assert.True(Temp.WaitFor(() => (f = h.Forms<Form>().FirstOrDefault(x => x.Visible && h.Ui(() => match(x)))) != null), "no such box");
            return f;
        }

        static void Press(TrayHost h, Form f, string button)
        {
            h.Ui(() => All(f).OfType<Button>().First(b => b.Text == button).PerformClick());
        }

        static bool Toasted(TrayHost h, string tag) { return h.Ui(() => Toast.Tags().Contains(tag)); }

        [Fact]
        public void SignOutRefusedWithWrongLockPasswordAndAllowedWithRight()
        {
            using (var stub = new StubHost(new { traylock = new { locked = true, message = "Ask IT first.", password = "s3cret" } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => TrayLock.Locked));
                foreach (string pw in new[] { "guess", "s3cret" })
                {
                    Later(h, "SignOut");
                    Form ask = Box(h, f => All(f).OfType<TextBox>().Any(t => t.UseSystemPasswordChar));
                    h.Ui(() => { All(ask).OfType<TextBox>().First().Text = pw; ask.DialogResult = DialogResult.OK; });
                    if (pw == "guess")
                    {
                        Form no = Box(h, f => All(f).Any(c => (c.Text ?? "").Contains("That password was not correct")));
                        h.Ui(() => no.Close());
                        Assert.Equal(StubHost.Key, h.SavedSettings().Key);
                    }
                }
                Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/tray-lock/event").Count == 2));
                Assert.Equal(new[] { "quit_refused", "quit_allowed" }, stub.Bodies("/oblenia/agent/tray-lock/event").Select(b => (string)b["event"]));
                Assert.Equal("", h.SavedSettings().Key);
                // The policy was kept on disk, so the next start is locked before its first poll.
                TrayLock.LoadCache();
                Assert.True(TrayLock.Locked);
            }
        }

        [Fact]
        public void MonitoringNoticeShownWhenRequiredAndAcknowledged()
        {
            string version = Guid.NewGuid().ToString("N");
            using (var stub = new StubHost(new { consent = new { required = true, version, title = "Monitoring notice", text = "This PC is monitored by IT." } }))
            using (var h = new TrayHost(stub))
            {
                Form notice = Box(h, f => f.Text == "Monitoring notice");
                Assert.NotNull(h.Item("⚠"));
                Press(h, notice, "I understand");
                Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/consent/ack").Any(b => (string)b["version"] == version)));
                Assert.True(Temp.WaitFor(() => !Consent.Required && h.InMenu("⚠") == null));
            }
        }

        [Fact]
        public void HeartbeatTurnsStateToOutsideHoursWithAToast()
        {
            TrayHost.Set(typeof(ScreenTime), "state", "");
            using (var stub = new StubHost(new { screentime = new { state = "outside_hours", message = "It is past your allowed hours.", limited = true, apps = new[] { "psa-no-such-app" } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => Toasted(h, "st-state")));
                bool outside, limited; string[] apps, sites;
                ScreenTime.Snapshot(out outside, out limited, out apps, out sites);
                Assert.True(outside && limited);
                Assert.Equal(new[] { "psa-no-such-app" }, apps);
                Assert.Equal(60, (int)stub.Bodies("/oblenia/agent/screen-time")[0]["seconds"]);
            }
        }

        [Fact]
        public void ApprovedRequestForMoreTime()
        {
            using (var stub = new StubHost(new { screentime = new { state = "ok", decision = "approved" } }))
            using (var h = new TrayHost(stub))
            {
                Later(h, "AskMoreTime");
                Press(h, Box(h, f => All(f).Any(c => c.Text == "30 minutes")), "30 minutes");
                Form why = Box(h, f => All(f).OfType<TextBox>().Any());
                h.Ui(() => { All(why).OfType<TextBox>().First().Text = "homework"; why.DialogResult = DialogResult.OK; });
                Assert.True(Temp.WaitFor(() => (h.LastBalloon ?? "").StartsWith("Your request for 30 more minutes was sent")), h.LastBalloon);
                Assert.Equal("homework", (string)stub.Bodies("/oblenia/agent/screen-time/more").Single()["reason"]);
                // The loop beats once a minute; the next beat is made here with the tray's own handlers.
                ScreenTime.Beat(stub.Url, StubHost.Key, 60, (s, m) => TrayHost.Call(h.App, "OnScreenState", s, m), (s, m) => TrayHost.Call(h.App, "OnMoreTimeResult", s, m));
                Assert.True(Temp.WaitFor(() => Toasted(h, "st-res")));
            }
        }

        [Fact]
        public void NewSmartAppBlockShownOnceAndRestartsReportedOnce()
        {
            string blocks = Path.Combine(ServiceSetup.DataDir, "smartapp-blocks.jsonl"), flag = Path.Combine(ServiceSetup.DataDir, "tray-restart.flag");
            Directory.CreateDirectory(ServiceSetup.DataDir);
            File.Delete(blocks);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            File.WriteAllText(flag, (now - 100) + "\n" + (now - 50) + "\n");
            try
            {
                using (var stub = new StubHost(new { status = new { every = 3 } }))
                using (var h = new TrayHost(stub))
                {
                    File.AppendAllText(blocks, new JavaScriptSerializer().Serialize(new { at = now + 1, name = "evil.exe", reason = "Not on the allow list" }) + "\n");
                    Assert.True(Temp.WaitFor(() => Toasted(h, "smartapp-evil.exe")));
                    h.Ui(() => Toast.Close("smartapp-evil.exe"));
                    // Two more polls read the file again (its time stamp changed) and the toast stays closed.
                    File.SetLastWriteTimeUtc(blocks, DateTime.UtcNow.AddSeconds(5));
                    int polls = stub.Requests("/oblenia/agent/consent").Count;
                    Assert.True(Temp.WaitFor(() => stub.Requests("/oblenia/agent/consent").Count >= polls + 2));
                    Assert.False(Toasted(h, "smartapp-evil.exe"));
                    Assert.Equal(new[] { now - 100, now - 50 }, ((System.Collections.IEnumerable)stub.Bodies("/oblenia/agent/tray-restarts").Single()["restarts"]).Cast<object>().Select(Convert.ToInt64));
                }
            }
            finally { File.Delete(blocks); File.Delete(flag); }
        }

        [Fact]
        public void SelfFixReachesTheServer()
        {
            using (var stub = new StubHost())
            using (var h = new TrayHost(stub))
            {
                h.Click("Fix a problem", "Why can't I reach this?");
                Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/self-fix").Any(b => (string)b["fix"] == "reachability" && (string)b["title"] == "Why can't I reach this?")));
            }
        }
    }
}
