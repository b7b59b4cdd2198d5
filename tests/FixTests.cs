// "Fix a problem": each tool reached through the tray's own menu, with stand-ins for the Windows
// programs the tools run (first on PATH, in this test's own folder), plus the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class FixTests : IDisposable
    {
        readonly string dir = Temp.Dir("fix"), path = Environment.GetEnvironmentVariable("PATH");
        readonly int dead = Temp.FreePort();
        string Log { get { string f = Path.Combine(dir, "log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        public FixTests()
        {
            // What the tools parse: WinReach's key=value lines, WinCrash's name|time|kind lines,
            // SetKeyboard's marker and the support bundle's zip line.
            StandIn("powershell.exe", "printf 'KBDONE\\nzip=/tmp/bundle.zip\\nip=93.184.216.34\\npingms=12\\nport=True\\nhttp=200\\nTeams.exe|2024-05-01 10:00|crash\\nTeams.exe|2024-05-02 11:00|hang\\n'");
            StandIn("netsh", "echo 'Proxy Server(s) :  127.0.0.1:" + dead + "'; echo 'Receive Window Auto-Tuning Level    : disabled'");
            StandIn("cmd.exe", "echo 10:00");
            StandIn("powercfg", "case \"$1\" in /setdcvalueindex) echo \"$5\" > '" + dir + "/esb';; /query) printf 'Current DC Power Setting Index: 0x%08x\\n' \"$(cat '" + dir + "/esb' 2>/dev/null || echo 20)\";; esac");
            StandIn("ipconfig", ""); StandIn("wsreset.exe", "");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            // The internet checks connect here, not to the public addresses the code names.
            Environment.SetEnvironmentVariable("HGPSA_NET_PROBE", "127.0.0.1:" + dead);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("PATH", path); Environment.SetEnvironmentVariable("HGPSA_NET_PROBE", null); }

        void StandIn(string name, string body)
        {
            string f = Path.Combine(dir, name);
            File.WriteAllText(f, "#!/bin/sh\necho \"" + name + " $*\" >> '" + dir + "/log'\n" + body + "\n");
            Process.Start("chmod", "+x '" + f + "'").WaitForExit();
        }

        static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }
        /// <summary>Every title and control text of the open windows.</summary>
        static string Shown(TrayHost t) { return t.Ui(() => string.Join("\n", Application.OpenForms.Cast<Form>().ToList().SelectMany(All).Select(c => c.Text))); }
        static T Find<T>(TrayHost t, Func<T, bool> which) where T : Control { return t.Ui(() => Application.OpenForms.Cast<Form>().ToList().SelectMany(All).OfType<T>().FirstOrDefault(which)); }

        /// <summary>Clicks without waiting (the tool may ask first), says yes to every question, until the text shows in a balloon or a window.</summary>
        static void Run(TrayHost t, string expect, params string[] path)
        {
            ToolStripItem i = t.Item(new[] { "Fix a problem" }.Concat(path).ToArray());
            Assert.True(i != null, string.Join(" > ", path));
            t.Ui(() => TrayHost.Get<Control>(t.App, "ui").BeginInvoke((MethodInvoker)delegate { i.PerformClick(); }));
            Assert.True(Temp.WaitFor(() =>
            {
                if (t.LastBalloon.StartsWith(expect) || Shown(t).Contains(expect)) return true;
                t.Ui(() => { Button yes = Application.OpenForms.Cast<Form>().Where(f => f.Modal).SelectMany(All).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.DialogResult == DialogResult.OK); if (yes != null) yes.PerformClick(); });
                return false;
            }, 40000), "expected: " + expect + "\nshown: " + Shown(t) + "\nballoon: " + t.LastBalloon);
        }

        /// <summary>Each tool, by its menu label, and what shows once it has run (in a balloon or a window).</summary>
        static readonly string[][] Tools =
        {
            new[] { "Test my connection", "Testing your connection" },
            new[] { "Full network repair", "Could not run the full repair" },
            new[] { "Reconnect network drives", "Reconnected network drives." },
            new[] { "Fix Teams", "Reopened Teams" },
            new[] { "Clear Microsoft Store cache", "Reset the Microsoft Store cache." },
            new[] { "Rebuild the search index", "Rebuilding the search index" },
            new[] { "Reset OneDrive", "OneDrive has been reset" },
            new[] { "Fix audio", "Restarted the audio" },
            new[] { "Clear stuck print jobs", "Cleared the print queue" },
            new[] { "Create a support bundle", "Support bundle saved" },
            new[] { "Fix the clock", "Clock re-synced to the internet time service" },
            new[] { "Keyboard layout|UK", "Keyboard set to UK." },
            new[] { "PC health snapshot", "PC health" },
            new[] { "Quick security scan", "Quick security scan" },
            new[] { "Free up space", "Free up space" },
            new[] { "Startup items", "Startup items" },
            new[] { "Site network tests", "Site network tests" },
            new[] { "Tweaks", "Couldn’t reach the Larkspur agent" },
            new[] { "Speed up Outlook", "Outlook isn't set up on this PC" },
            new[] { "Speed up my network", "disabled  →  normal" },
            new[] { "What crashed?", "1 crash, 1 hang" },
            // Last: the report form is modal and stays open until it is sent.
            new[] { "Report a suspicious email", "Who it's from" },
        };

        [Fact]
        public void EveryToolRunsFromTheMenu()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                foreach (string[] t in Tools) Run(tray, t[1], t[0].Split('|'));
                TextBox from = Find<TextBox>(tray, x => x.FindForm() is PhishReportForm);
                Button send = Find<Button>(tray, b => b.Text == "Send report");
                tray.Ui(() => { from.Text = "bad@example.com"; send.PerformClick(); });
                Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/report-phish").Any(b => (string)b["from"] == "bad@example.com")));
            }
        }

        [Fact]
        public void ToolsRunTheirWindowsPrograms()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                Run(tray, "Reset the WinHTTP proxy.", "Check && fix DNS / proxy");
                Assert.Contains("ipconfig /flushdns", Log);
                Assert.Contains("netsh winhttp show proxy", Log);
                Run(tray, "Battery saver only works", "Battery saver");
                Button on = Find<Button>(tray, b => b.Text == "Turn on");
                tray.Ui(() => on.PerformClick());
                Assert.True(Temp.WaitFor(() => Shown(tray).Contains("Battery saver now runs whenever the PC is on battery.")), Shown(tray));
                Assert.Contains("powercfg /setdcvalueindex SCHEME_CURRENT SUB_ENERGYSAVER ESBATTTHRESHOLD 100", Log);
            }
        }

        [Fact]
        public void ReachabilityWalksEachStep()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                Run(tray, "Type a website", "Why can't I reach this?");
                TextBox box = Find<TextBox>(tray, b => true);
                Button check = Find<Button>(tray, b => b.Text == "Check");
                tray.Ui(() => { box.Text = "https://example.com/x"; check.PerformClick(); });
                Assert.True(Temp.WaitFor(() => Shown(tray).Contains("Reachable — every step worked.")), Shown(tray));
                Assert.Contains("example.com → 93.184.216.34", Shown(tray));
            }
        }

        [Fact]
        public void CatalogueInstallAndUpdatesReachTheServer()
        {
            var app = new Dictionary<string, object> { { "id", "7zip" }, { "name", "7-Zip" }, { "publisher", "Igor Pavlov" } };
            var upd = new Dictionary<string, object> { { "id", "firefox" }, { "name", "Firefox" }, { "current", "120.0" }, { "available", "121.0" } };
            using (var stub = new StubHost(new Dictionary<string, object> { { "software_catalog", new[] { app } }, { "software_updates", new[] { upd } } }))
            using (var tray = new TrayHost(stub))
            {
                Run(tray, "7-Zip", "Install software");
                Button install = Find<Button>(tray, b => b.Text == "Install");
                tray.Ui(() => install.PerformClick());
                Assert.True(Temp.WaitFor(() => Shown(tray).Contains("7-Zip is on its way")), Shown(tray));
                Assert.Equal("7zip", stub.Bodies("/oblenia/agent/software/install").Single()["id"]);
                Run(tray, "120.0  →  121.0", "Software updates");
                Assert.Single(stub.Requests("/oblenia/agent/software/updates"));
            }
        }

        [Fact]
        public void WebFilterItemOnlyWhereFilteringIsSetUp()
        {
            const string oblenia = @"SOFTWARE\WelreNix\OBLENIA";
            bool had = Registry.LocalMachine.OpenSubKey(oblenia) != null;
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(oblenia))
            {
                object was = k.GetValue("WebFilter");
                try
                {
                    k.SetValue("WebFilter", 0, RegistryValueKind.DWord);
                    Assert.Null(tray.Item("Fix a problem", "No internet (web filter)"));
                    k.SetValue("WebFilter", 1, RegistryValueKind.DWord);
                    Assert.NotNull(tray.Item("Fix a problem", "No internet (web filter)"));
                }
                finally { if (was == null) k.DeleteValue("WebFilter", false); else k.SetValue("WebFilter", was); }
            }
            if (!had) Registry.LocalMachine.DeleteSubKey(oblenia, false);
        }

        [Fact]
        public void NetCheckFlagsOnlyAProxyThatDoesNotAnswer()
        {
            const string inet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            using (var stub = new StubHost())
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(inet))
            {
                object on = k.GetValue("ProxyEnable"), server = k.GetValue("ProxyServer");
                try
                {
                    k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                    k.SetValue("ProxyServer", "http=127.0.0.1:" + dead + ";https=127.0.0.1:" + dead);
                    NetFix.Finding f = NetFix.Check().Single(x => x.Kind == "proxy");
                    Assert.Contains("127.0.0.1:" + dead, f.Detail);
                    Assert.Contains(NetFix.Check(), x => x.Kind == "winhttp" && x.Where == "WinHTTP proxy");
                    k.SetValue("ProxyServer", new Uri(stub.Url).Authority);
                    Assert.DoesNotContain(NetFix.Check(), x => x.Kind == "proxy");
                }
                finally
                {
                    if (on == null) k.DeleteValue("ProxyEnable", false); else k.SetValue("ProxyEnable", on);
                    if (server == null) k.DeleteValue("ProxyServer", false); else k.SetValue("ProxyServer", server);
                }
            }
        }

        [Fact]
        public void StartupToggleUsesExplorersSwitchAndKeepsTheEntry()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run", approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            string name = "FixTest" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run))
            {
                k.SetValue(name, "\"C:\\Apps\\x.exe\" /min");
                try
                {
                    WinStartup.Item it = WinStartup.List().Single(x => x.Name == name);
                    Assert.True(it.Enabled && it.Toggleable);
                    Assert.True(WinStartup.Disable(it));
                    Assert.True(it.Enabled);   // the Item is left as it was
                    Assert.False(WinStartup.List().Single(x => x.Name == name).Enabled);
                    using (RegistryKey a = Registry.CurrentUser.OpenSubKey(approved)) Assert.Equal(3, ((byte[])a.GetValue(name))[0]);
                    Assert.True(WinStartup.Enable(it));
                    Assert.True(WinStartup.List().Single(x => x.Name == name).Enabled);
                    Assert.Equal("\"C:\\Apps\\x.exe\" /min", k.GetValue(name));
                }
                finally
                {
                    k.DeleteValue(name, false);
                    using (RegistryKey a = Registry.CurrentUser.OpenSubKey(approved, true)) if (a != null) a.DeleteValue(name, false);
                }
            }
        }

        [Fact]
        public void SiteNetLevels()
        {
            using (var stub = new StubHost())
            {
                Environment.SetEnvironmentVariable("HGPSA_TRAY_TEST_HOME", Temp.Dir("sitenet"));
                new Settings { Server = stub.Url }.Save();
                Assert.Equal(SiteNet.Level.Ok, SiteNet.Run("Support server").Level);
                new Settings { Server = "http://127.0.0.1:" + dead }.Save();
                SiteNet.Result bad = SiteNet.Run("Support server");
                Assert.Equal(SiteNet.Level.Bad, bad.Level);
                Assert.Equal("Can't reach 127.0.0.1", bad.Status);
                Assert.Equal(SiteNet.Level.Info, SiteNet.Run("No such check").Level);
                Assert.Equal(SiteNet.Names().Length, SiteNet.Names().Distinct().Count());
            }
        }
    }
}
