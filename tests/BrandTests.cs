// Brand (feature switches and custom brand from the RMM check-in), NoticeForm's one window per key, and
// TrayApp.Balloon from a worker thread.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class BrandTests
    {
        [Fact]
        public void AdminSwitchesAndCustomBrandFromTheCheckinReachTheMenu()
        {
            Brand.ApplyConfig(null);
            try
            {
                using (var stub = new StubHost(new { rmm = new { } }))
                using (var h = new TrayHost(stub))
                {
                    // Defaults: the keyboard menu is off until the admin turns it on, tickets are on.
                    Assert.Null(h.InMenu("Keyboard"));
                    Assert.NotNull(h.InMenu("Log Ticket"));
                    stub.Write(new { rmm = new { brand = new { name = "Acme IT", features = new { tickets = false, keyboard = true } } } });
                    Rmm.CheckinSoon();
                    Assert.True(Temp.WaitFor(() => Brand.Custom));
                    Assert.Null(h.InMenu("Log Ticket"));
                    Assert.NotNull(h.InMenu("Keyboard"));
                    Assert.NotNull(h.Item("About Acme IT PSA Tray"));
                }
            }
            finally { Brand.ApplyConfig(null); }
        }

        [Fact]
        public void FixIsIdentityWithoutACustomNameAndSafeToRunTwice()
        {
            Brand.ApplyConfig(null);
            int changed = 0;
            Action count = () => changed++;
            try
            {
                Assert.Equal("Kestrel IT · TordaRio", Brand.Fix("Kestrel IT · TordaRio"));
                var cfg = new Dictionary<string, object> { { "name", "Telrezo Plus" } };
                Brand.Changed += count;
                Brand.ApplyConfig(cfg);
                Brand.ApplyConfig(cfg);
                Assert.Equal(1, changed);
                string once = Brand.Fix("About Telrezo · TordaRio");
                Assert.Equal("About Telrezo Plus · Telrezo Plus Drive", once);
                // The tray re-applies the brand to open windows every 1.5 s.
                Assert.Equal(once, Brand.Fix(once));
            }
            finally { Brand.Changed -= count; Brand.ApplyConfig(null); }
        }

        [Fact]
        public void NoticesKeepOneWindowPerKeyAndCloseWhenAckedElsewhere()
        {
            var n1 = new { id = 1, key = "pol-1", title = "Patch tonight", body = "Save your work." };
            var n2 = new { id = 2, key = "pol-1", title = "Patch tonight", body = "Save your work, please." };
            using (var stub = new StubHost(new { status = new { every = 3, notices = new[] { n1, n2 } } }))
            using (var h = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => h.Forms<UserMessageWindow>().Count > 0));
                Assert.Single(h.Forms<UserMessageWindow>());
                stub.Write(new { status = new { every = 3, acked = new[] { "pol-1" } } });
                Assert.True(Temp.WaitFor(() => h.Forms<UserMessageWindow>().Count == 0));
            }
        }

        [Fact]
        public void BalloonFromAWorkerThreadReachesTheIcon()
        {
            using (var stub = new StubHost())
            using (var h = new TrayHost(stub))
            {
                // This test's thread is not the tray's UI thread.
                TrayHost.Call(h.App, "Balloon", "Drives reconnected.", ToolTipIcon.Info);
                Assert.True(Temp.WaitFor(() => h.LastBalloon == "Drives reconnected."), "balloon was: " + h.LastBalloon);
            }
        }
    }
}
