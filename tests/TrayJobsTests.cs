// The tray's jobs that the first commit holds whole (issue 14) and the first start tests (issue 2), each through
// TrayApp as Main starts it: the menu built by BuildMenu, items clicked, the poller against the stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Stubs;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    /// <summary>Stand-ins first on PATH: sc.exe answers as the file sc.txt says; a link Mono is asked to open is run
    /// as a program of that name, so Browser(url) puts one there that records it.</summary>
    static class Jobs
    {
        public static readonly string Bin = Temp.Dir("bin");

        static Jobs()
        {
            Script("sc.exe", "echo \"$@\" >> \"" + Path.Combine(Bin, "sc-calls.txt") + "\"\ncat \"" + Path.Combine(Bin, "sc.txt") + "\" 2>/dev/null");
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        static void Script(string name, string body)
        {
            string p = Bin + "/" + name;
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + p + "\"").WaitForExit();
        }

        /// <summary>Records the link when the tray opens it.</summary>
        public static void Browser(params string[] urls)
        {
            foreach (string u in urls) Script(u, "echo \"" + u + "\" >> \"" + Path.Combine(Bin, "opened.txt") + "\"");
        }

        public static Dictionary<string, object> D(params object[] kv) { return StubServer.Obj(kv); }

        /// <summary>The links opened since the last call, once at least n are in (the stand-ins run on their own).</summary>
        public static List<string> Opened(int n)
        {
            string p = Path.Combine(Bin, "opened.txt");
            Temp.WaitFor(() => File.Exists(p) && File.ReadAllLines(p).Length >= n, 5000);
            Thread.Sleep(200);
            List<string> l = File.Exists(p) ? File.ReadAllLines(p).ToList() : new List<string>();
            File.Delete(p);
            return l;
        }

        /// <summary>Lets the poller ask for the status twice more, so the first reply after now has been handled.</summary>
        public static void Poll(StubHost stub, TrayHost tray)
        {
            int n = stub.Requests("/hgpsa/tray/status").Count;
            var wake = TrayHost.Get<AutoResetEvent>(tray.App, "wake");
            Assert.True(Temp.WaitFor(() => { wake.Set(); return stub.Requests("/hgpsa/tray/status").Count >= n + 2; }, 20000), "the tray did not poll");
            tray.Ui(() => { });
        }

        public static List<string> Toasts(TrayHost tray) { return tray.Ui(() => Toast.Tags().ToList()); }

        /// <summary>All the text on the toast with that tag.</summary>
        public static string ToastText(TrayHost tray, string tag)
        {
            return tray.Ui(() =>
            {
                Toast t = Application.OpenForms.OfType<Toast>().First(x => TrayHost.Get<string>(x, "tag") == tag);
                return string.Join(" | ", All(t).Select(c => c.Text));
            });
        }

        public static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }

        public static void CloseToasts(TrayHost tray) { tray.Ui(() => Toast.CloseAll()); }

        /// <summary>Clicks without waiting, for items that open a modal box.</summary>
        public static void ClickLater(TrayHost tray, Action click)
        {
            TrayHost.Get<Control>(tray.App, "ui").BeginInvoke((MethodInvoker)delegate { click(); });
        }

        public static T WaitForm<T>(TrayHost tray, Func<T, bool> which = null) where T : Form
        {
            T f = null;
            Assert.True(Temp.WaitFor(() => (f = tray.Forms<T>().FirstOrDefault(x => x.Visible && (which == null || which(x)))) != null), "no " + typeof(T).Name);
            return f;
        }

        public static string MenuText(TrayHost tray)
        {
            return tray.Ui(() => { TrayHost.Call(tray.App, "BuildMenu"); return string.Join("\n", tray.Menu.Items.Cast<ToolStripItem>().Select(i => i.Text)); });
        }

        /// <summary>The items the tray puts under "More" or the windows' ☰ menu (AddOverflowItems).</summary>
        public static List<ToolStripItem> Overflow(TrayHost tray)
        {
            return tray.Ui(() => { var m = new ContextMenuStrip(); TrayHost.Call(tray.App, "AddOverflowItems", m.Items); return m.Items.Cast<ToolStripItem>().ToList(); });
        }

        public static object Ticket(int id, string number, params object[] kv)
        {
            var t = D("id", id, "number", number, "priorityLabel", "P2 - High", "priority", "p2", "subject", "Printer down " + id, "client", "Acme Ltd",
                "url", "/t/" + id);
            for (int i = 0; i + 1 < kv.Length; i += 2) t[(string)kv[i]] = kv[i + 1];
            return t;
        }

        public static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    }

    /// <summary>The start (issue 2, item 7) and the rule every server reply rests on.</summary>
    public class StartTests
    {
        [Fact]
        public void NormalStartWithoutAKeyOffersSignIn()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub, signedIn: false))
            {
                Assert.NotNull(tray.Item("Sign In"));
                Assert.Null(tray.Item("Sign Out"));
                Assert.Contains("Not signed in", Jobs.MenuText(tray));
                // The start opens the sign-in window and polls nothing without a key.
                Jobs.WaitForm<SignInForm>(tray);
                Assert.Empty(stub.Requests("/hgpsa/tray/status"));
            }
        }

        [Fact]
        public void OkMustBeARealTrue()
        {
            using (var stub = new StubHost(new { status = new { ok = "true", user = new { name = "Not Me" } } }))
            using (var tray = new TrayHost(stub))
            {
                Jobs.Poll(stub, tray);
                // A 200 whose "ok" is the string "true" is not Ok: the menu shows the problem and nothing is taken from it.
                Assert.Contains("⚠ HG PSA problem (200)", Jobs.MenuText(tray));
                Assert.Equal("Test User", tray.SavedSettings().UserName);
                stub.Write(new { status = new { user = new { name = "Jo Tech" } } });
                Jobs.Poll(stub, tray);
                Assert.DoesNotContain("HG PSA problem", Jobs.MenuText(tray));
                Assert.Equal("Jo Tech", tray.SavedSettings().UserName);
            }
        }
    }

    /// <summary>What the status poll raises: tickets, calls, chats, reminders, notices, sign-out and errors.</summary>
    public class StatusAlertTests
    {
        [Fact]
        public void NewTicketToastsOnceAndIsRemembered()
        {
            using (var stub = new StubHost(new { status = new { tickets = new[] { Jobs.Ticket(1, "HG-1") } } }))
            using (var tray = new TrayHost(stub))
            {
                Jobs.Poll(stub, tray);
                // The first list is only recorded, so open tickets are not announced at sign-in.
                Assert.Equal(new[] { 1 }, tray.SavedSettings().KnownTickets);
                Assert.Empty(Jobs.Toasts(tray));

                stub.Write(new { status = new { tickets = new[] { Jobs.Ticket(1, "HG-1"), Jobs.Ticket(2, "HG-2"), Jobs.Ticket(3, "HG-3", "assignedBySelf", true) } } });
                Jobs.Poll(stub, tray);
                Assert.Equal(new[] { "ticket-2" }, Jobs.Toasts(tray));
                Assert.Contains("HG-2  ·  P2 - High", Jobs.ToastText(tray, "ticket-2"));
                Assert.Equal(new[] { 1, 2, 3 }, tray.SavedSettings().KnownTickets);
                Jobs.CloseToasts(tray);
                Jobs.Poll(stub, tray);
                Assert.Empty(Jobs.Toasts(tray));

                // A quiet reply announces nothing, and the ticket stays new for when it is not quiet.
                stub.Write(new { status = new { quiet = true, tickets = new[] { Jobs.Ticket(1, "HG-1"), Jobs.Ticket(4, "HG-4") } } });
                Jobs.Poll(stub, tray);
                Assert.Empty(Jobs.Toasts(tray));
                stub.Write(new { status = new { tickets = new[] { Jobs.Ticket(1, "HG-1"), Jobs.Ticket(4, "HG-4") } } });
                Jobs.Poll(stub, tray);
                Assert.Equal(new[] { "ticket-4" }, Jobs.Toasts(tray));
            }
        }

        [Fact]
        public void ResponseDeadlineSlaAndCustomerReplyAlerts()
        {
            int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Func<int, object> tickets = reply => new[]
            {
                Jobs.Ticket(5, "HG-5", "needsResponse", true, "responseMins", 10, "responseDeadline", now - 60),
                Jobs.Ticket(6, "HG-6", "slaDue", now + 120, "slaKind", "resolve"),
                Jobs.Ticket(7, "HG-7", "lastReply", reply, "waiting", true),
            };
            using (var stub = new StubHost(new { status = new { tickets = tickets(1) } }))
            using (var tray = new TrayHost(stub))
            {
                Jobs.Poll(stub, tray);
                Assert.Contains("10 min first-response passed", Jobs.ToastText(tray, "respq-5"));
                Assert.Contains("resolution SLA due", Jobs.ToastText(tray, "sla-6"));
                Assert.DoesNotContain(Jobs.Toasts(tray), t => t.StartsWith("treply"));
                Jobs.CloseToasts(tray);
                // Each alert fires once; a newer reply on a waiting ticket is announced.
                stub.Write(new { status = new { tickets = tickets(2) } });
                Jobs.Poll(stub, tray);
                Assert.Equal(new[] { "treply-HG-7" }, Jobs.Toasts(tray));
                Assert.Equal(2, tray.SavedSettings().SeenTicketReply["7"]);
            }
        }

        [Fact]
        public void RingingCallToastClosesWhenItStopsRinging()
        {
            using (var stub = new StubHost())
            {
                object call = Jobs.D("id", 31, "state", "ringing", "url", stub.Url + "/call/31", "name", "Jo Bloggs", "client", "Acme Ltd", "line", "Sales", "number", "01632 960000");
                stub.Write(new { status = new { calls = new[] { call } } });
                using (var tray = new TrayHost(stub))
                {
                    Jobs.Browser(stub.Url + "/call/31");
                    Jobs.Poll(stub, tray);
                    Assert.Contains("INCOMING — SALES", Jobs.ToastText(tray, "call-31"));
                    Assert.Contains("Jo Bloggs — Acme Ltd   ·   rang Sales", Jobs.ToastText(tray, "call-31"));
                    // "Open the call screen when my phone rings" is on by default.
                    Assert.Equal(new[] { stub.Url + "/call/31" }, Jobs.Opened(1));
                    Assert.Contains(31, tray.SavedSettings().SeenCalls);
                    stub.Write(new { status = new { calls = new object[0] } });
                    Jobs.Poll(stub, tray);
                    Assert.Empty(Jobs.Toasts(tray));
                }
            }
        }

        [Fact]
        public void WaitingChatReminderAndLunchAlertShowOnce()
        {
            var status = new
            {
                chats = new[] { Jobs.D("id", 4, "name", "Jo Bloggs", "client", "", "url", "/chat/4") },
                reminders = new[] { Jobs.D("id", 9, "name", "Sam", "phone", "0123", "ref", "HG-9", "url", "/t/9") },
                lunchAlert = "Clock out for lunch",
            };
            using (var stub = new StubHost(new { status }))
            using (var tray = new TrayHost(stub))
            {
                Jobs.Poll(stub, tray);
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                Assert.Equal(new[] { "callremind-9", "chat-4", "lunch-" + today }, Jobs.Toasts(tray).OrderBy(t => t));
                Assert.Contains("Not a client we know", Jobs.ToastText(tray, "chat-4"));
                Assert.Contains("Sam  ·  0123", Jobs.ToastText(tray, "callremind-9"));
                Settings s = tray.SavedSettings();
                Assert.Equal(today, s.LunchAlertDay);
                Assert.Contains(4, s.SeenChats);
                Assert.Contains(9, s.SeenReminders);
                Jobs.CloseToasts(tray);
                Jobs.Poll(stub, tray);
                Assert.Empty(Jobs.Toasts(tray));
            }
        }

        [Fact]
        public void UnknownKeySignsTheTrayOut()
        {
            using (var stub = new StubHost(new { keys = new string[0] }))
            using (var tray = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => tray.SavedSettings().Key == ""), "still signed in");
                Assert.True(Temp.WaitFor(() => tray.LastBalloon == "This PC was signed out of HG PSA. Click here to sign in again."), tray.LastBalloon);
                Assert.NotNull(tray.Item("Sign In"));
            }
        }

        [Fact]
        public void ServerErrorShowsTheProblemAndPollsBackOff()
        {
            using (var stub = new StubHost(new { status = new { every = 3 } }))
            using (var tray = new TrayHost(stub))
            {
                Assert.True(Temp.WaitFor(() => stub.Requests("/hgpsa/tray/status").Count >= 2, 10000));
                stub.Write(new { status = new { every = 3 }, fail = new Dictionary<string, int> { { "/hgpsa/tray/status", 503 } } });
                int n = stub.Requests("/hgpsa/tray/status").Count;
                Assert.True(Temp.WaitFor(() => stub.Requests("/hgpsa/tray/status").Count >= n + 3, 30000));
                Assert.Contains("⚠ HG PSA problem (503)", Jobs.MenuText(tray));
                List<DateTime> at = stub.Requests("/hgpsa/tray/status").Select(r => DateTime.Parse((string)r["time"])).ToList();
                // Every 3 s while the server answers ("every"), then 3 s × (1 + failures) once it does not.
                Assert.InRange((at[1] - at[0]).TotalSeconds, 2.5, 4.5);
                Assert.InRange((at[n + 2] - at[n + 1]).TotalSeconds, 5.5, 10);
            }
        }
    }

    /// <summary>The menu's own jobs: ticket, chat and call links, notifications, theme, About, keyboard.</summary>
    public class MenuTests
    {
        [Fact]
        public void MyTicketsChatsAndCallLogOpenOnlyServerLinks()
        {
            using (var stub = new StubHost())
            {
                string u = stub.Url;
                stub.Write(new
                {
                    status = new
                    {
                        links = new { chats = u + "/chats", calls = u + "/calls", mine = u + "/mine" },
                        tickets = new[] { Jobs.Ticket(1, "HG-1", "url", u + "/t/1", "subject", "Fish & chips"), Jobs.Ticket(2, "HG-2", "url", "https://elsewhere.example/t/2") },
                        chats = new[] { Jobs.D("id", 8, "name", "Jo", "url", u + "/chat/8") },
                    }
                });
                using (var tray = new TrayHost(stub))
                {
                    Jobs.Poll(stub, tray);
                    Jobs.CloseToasts(tray);
                    List<ToolStripItem> items = Jobs.Overflow(tray);
                    var mine = (ToolStripMenuItem)items.First(i => i.Text == "My Tickets (2)");
                    List<ToolStripItem> sub = mine.DropDownItems.Cast<ToolStripItem>().ToList();
                    Assert.StartsWith("HG-1  P2 - High  Fish && chips  (Acme Ltd)", sub[0].Text);
                    Jobs.Browser(u + "/t/1", "https://elsewhere.example/t/2", u + "/mine", u + "/chats", u + "/calls");
                    tray.Ui(() => { sub[0].PerformClick(); sub[1].PerformClick(); sub.Last().PerformClick(); });
                    tray.Ui(() => { items.First(i => i.Text == "Chats waiting (1)").PerformClick(); items.First(i => i.Text == "Call Log").PerformClick(); });
                    // The link to another host is not opened (Api.Open keeps to the server).
                    Assert.Equal(new[] { u + "/t/1", u + "/mine", u + "/chats", u + "/calls" }.OrderBy(x => x), Jobs.Opened(4).OrderBy(x => x));
                }
            }
        }

        [Fact]
        public void NotificationsGateNoticesAndAcknowledgementsReachTheServer()
        {
            var notices = new[]
            {
                Jobs.D("id", 1, "key", "pol-1", "title", "Patch tonight", "body", "Leave the PC on."),
                Jobs.D("id", 2, "critical", true, "key", "crit-2", "title", "Disk failing", "body", "Back up now."),
            };
            Func<TrayHost, List<string>> shown = t => t.Forms<UserMessageWindow>().Select(w => t.Ui(() => string.Join(" | ", Jobs.All(w).Select(c => c.Text)))).ToList();
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                try
                {
                    tray.Click("Notifications: All", "Critical only");
                    Assert.Equal(NotifyGate.Critical, NotifyGate.Mode);
                    stub.Write(new { status = new { notices } });
                    Jobs.Poll(stub, tray);
                    // Critical only: the critical notice shows, the other is held back.
                    Assert.Single(shown(tray));
                    Assert.Contains("Disk failing", shown(tray)[0]);
                    UserMessageWindow crit = tray.Forms<UserMessageWindow>().Single();
                    tray.Ui(() => crit.Controls.OfType<Button>().Single(b => b.Text == "Acknowledge").PerformClick());
                    Assert.True(Temp.WaitFor(() => stub.Bodies("/hgpsa/tray/ack").Any(b => (string)b["key"] == "crit-2")), "no ack");
                    Assert.Contains("crit-2", TrayHost.Get<Settings>(tray.App, "settings").AckedPids);

                    tray.Click("Notifications: Critical only", "Off for 1 hour");
                    Assert.NotNull(tray.Item("Notifications: Off until " + DateTimeOffset.UtcNow.AddHours(1).LocalDateTime.ToString("ddd HH:")));
                    Assert.False(NotifyGate.ShowCritical);

                    // All again: the held notice shows now; acknowledged elsewhere, it closes.
                    tray.Click("Notifications: Off", "All notifications");
                    Jobs.Poll(stub, tray);
                    Assert.Contains("Patch tonight", shown(tray).Single());
                    stub.Write(new { status = new { acked = new[] { "pol-1" } } });
                    Jobs.Poll(stub, tray);
                    Assert.Empty(shown(tray));
                }
                finally { NotifyGate.Set(NotifyGate.All, 0); }
            }
        }

        [Fact]
        public void ThemeChoiceIsKeptAndAboutNamesTheSignIn()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                TrayTheme.Mode was = TrayTheme.Current;
                try
                {
                    var theme = (ToolStripMenuItem)Jobs.Overflow(tray).First(i => i.Text == "Theme");
                    tray.Ui(() => theme.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Dark").PerformClick());
                    Assert.Equal(TrayTheme.Mode.Dark, TrayTheme.Current);
                    Assert.True(((ToolStripMenuItem)((ToolStripMenuItem)Jobs.Overflow(tray).First(i => i.Text == "Theme")).DropDownItems[1]).Checked);
                }
                finally { TrayTheme.Current = was; }

                // About names the server and the account this PC is signed in with.
                ToolStripItem aboutItem = tray.Item("About ");
                Jobs.ClickLater(tray, () => aboutItem.PerformClick());
                Form about = Jobs.WaitForm<Form>(tray, f => f.Text.StartsWith("About "));
                string text = tray.Ui(() => string.Join("\n", Jobs.All(about).Select(c => c.Text)));
                Assert.Contains("Server: " + stub.Url, text);
                Assert.Contains("Signed in as: Test User", text);
                tray.Ui(() => about.Close());
            }
        }
    }

    /// <summary>Chat to colleagues against the stand-in's team chat.</summary>
    public class TeamChatTests
    {
        [Fact]
        public void ChatToColleaguesAgainstTheStandIn()
        {
            var data = new
            {
                user = new { name = "Test User" },
                status = new { tickets = new[] { Jobs.Ticket(12, "HG-12") } },
                articles = new[] { Jobs.D("id", 21, "title", "Reset a password", "summary", "Self-service steps") },
                teamChat = new
                {
                    colleagues = new[] { Jobs.D("uid", 5, "name", "Sam Lee") },
                    chats = new[] { Jobs.D("id", 3, "name", "Ops", "messages", new[] { Jobs.D("who", "Sam Lee", "html", "<p>Morning <b>all</b></p>") }) },
                },
            };
            using (var stub = new StubHost(data))
            using (var tray = new TrayHost(stub))
            {
                tray.Click("Chat to Colleagues");
                TeamChatForm chat = Jobs.WaitForm<TeamChatForm>(tray);
                Func<string, Control> part = name => TrayHost.Get<Control>(chat, name);
                Func<string> said = () => tray.Ui(() => part("said").Text);
                // The list from the stand-in; the first chat opens with its thread.
                Assert.True(Temp.WaitFor(() => said().Contains("Morning all")), said());
                Assert.Equal("Ops  (1)", tray.Ui(() => ((ListBox)part("chats")).Items[0]));

                tray.Ui(() => { part("write").Text = "Hello team"; ((Button)part("send")).PerformClick(); });
                Assert.True(Temp.WaitFor(() => said().Contains("Test User · ") && said().Contains("Hello team")), said());
                Assert.Equal("<p>Hello team</p>", stub.Bodies("/lansavel/team-chat/3/do").Last()["message"]);

                // Link a ticket: the prompt takes the digits of the number.
                Jobs.ClickLater(tray, () => ((Button)part("linkTicket")).PerformClick());
                Form ask = Jobs.WaitForm<Form>(tray, f => f.Text == "Link a ticket");
                tray.Ui(() => { ask.Controls.OfType<TextBox>().Single().Text = "HG-12"; ask.AcceptButton.PerformClick(); });
                Assert.True(Temp.WaitFor(() => tray.Ui(() => part("heading").Text).EndsWith("HG-12 Printer down 12")), tray.Ui(() => part("heading").Text));
                Assert.True(Temp.WaitFor(() => said().Contains("Linked ticket HG-12.")));

                // Share an article picked from the knowledge base.
                Jobs.ClickLater(tray, () => ((Button)part("shareArticle")).PerformClick());
                ArticlePicker pick = Jobs.WaitForm<ArticlePicker>(tray);
                Assert.True(Temp.WaitFor(() => tray.Ui(() => pick.Controls.OfType<ListBox>().Single().Items.Count) == 1));
                tray.Ui(() => { pick.Controls.OfType<ListBox>().Single().SelectedIndex = 0; pick.AcceptButton.PerformClick(); });
                Assert.True(Temp.WaitFor(() => said().Contains("Shared an article: Reset a password")), said());

                // Attach a file: it is uploaded and shows in the thread with its name and size.
                string doc = Path.Combine(stub.Dir, "notes.txt");
                File.WriteAllText(doc, "twelve bytes");
                Jobs.ClickLater(tray, () => ((Button)part("attach")).PerformClick());
                Form dlg = Jobs.WaitForm<Form>(tray, f => f.Text == "Upload supporting documentation/image");
                tray.Ui(() =>
                {
                    object fd = TrayHost.Get<object>(dlg, "owner");
                    Func<string, object> field = n => typeof(FileDialog).GetField(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(fd);
                    ((ComboBox)field("fileNameComboBox")).Text = doc;
                    ((Button)field("openSaveButton")).PerformClick();
                });
                Assert.True(Temp.WaitFor(() => said().Contains("📎 notes.txt (12 B)")), said());

                // Start a chat with a colleague: it opens beside the others.
                Jobs.ClickLater(tray, () => ((Button)part("startChat")).PerformClick());
                PersonPicker person = Jobs.WaitForm<PersonPicker>(tray);
                tray.Ui(() => { person.Controls.OfType<ListBox>().Single().SelectedIndex = 0; person.AcceptButton.PerformClick(); });
                Assert.True(Temp.WaitFor(() => tray.Ui(() => ((ListBox)part("chats")).Items.Count) == 2));
                Assert.Equal("Sam Lee", tray.Ui(() => ((ListBox)part("chats")).SelectedItem));
                Assert.Equal(new object[] { 5 }, ((System.Collections.ArrayList)stub.Bodies("/lansavel/team-chat/start").Single()["uids"]).ToArray());
            }
        }
    }

    /// <summary>VPN, web filtering and privacy alerts as the poller runs them.</summary>
    public class ProtectionTests
    {
        [Fact]
        public void AssignedVpnLineSnoozeAndReportedState()
        {
            File.WriteAllText(Path.Combine(Jobs.Bin, "sc.txt"), "SERVICE_NAME: WireGuardTunnel$hgvpn\n        STATE              : 4  RUNNING\n");
            WinVpn.PollSoon();
            // An earlier test's sc answer (cached for 5 s) and last report are not this one's.
            TrayHost.Set(typeof(WinVpn), "runningAt", DateTime.MinValue);
            TrayHost.Set(typeof(WinVpn), "lastReported", "");
            using (var stub = new StubHost(new { vpn = new { assigned = true, name = "Office", type = "wireguard", id = 3, config = "[Interface]" } }))
            using (var tray = new TrayHost(stub))
            {
                try
                {
                    Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/vpn-state").Count > 0, 15000), "no VPN state report");
                    Assert.Equal("on", stub.Bodies("/oblenia/agent/vpn-state")[0]["state"]);
                    Assert.StartsWith("🔒 VPN: Office — Connected", tray.Item("🔒 VPN").Text);
                    File.WriteAllText(Path.Combine(Jobs.Bin, "sc.txt"), "        STATE              : 1  STOPPED\n");
                    tray.Click("Disconnect the VPN for", "1 hour");
                    Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/vpn-state").Count > 1), "no snooze report");
                    Dictionary<string, object> snoozed = stub.Bodies("/oblenia/agent/vpn-state").Last();
                    Assert.Equal("snoozed", snoozed["state"]);
                    Assert.InRange(Convert.ToInt64(snoozed["until"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3500, 3600);
                    Assert.Contains("stop WireGuardTunnel$hgvpn", File.ReadAllText(Path.Combine(Jobs.Bin, "sc-calls.txt")));
                    Assert.True(Temp.WaitFor(() => tray.LastBalloon == "VPN off for 1 hour; it reconnects on its own."));
                    Assert.StartsWith("🔓 VPN: Office — Off (until " + DateTime.Now.AddHours(1).ToString("HH:"), tray.Item("🔓 VPN").Text);
                }
                finally
                {
                    TrayHost.Call(typeof(WinVpn), "CancelSnooze");
                    File.Delete(Path.Combine(Jobs.Bin, "sc.txt"));
                }
            }
        }
    }

    public class PrivacyAndWebFilterTests
    {
        [Fact]
        public void WebFilterLineFollowsTheProbeAndIsReported()
        {
            const string Oblenia = @"SOFTWARE\WelreNix\OBLENIA", Nrpt = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig\hg-test";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Oblenia)) { k.SetValue("WebFilter", 1); k.SetValue("WfResolver", "10.9.8.7"); }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Nrpt)) { k.SetValue("Comment", "HG web filtering"); k.SetValue("GenericDNSServers", "10.9.8.7"); }
            try
            {
                using (var stub = new StubHost())
                using (var tray = new TrayHost(stub))
                {
                    // The probe finds no sentinel answer, but this PC is pinned to the filter's resolver by the NRPT rule.
                    TrayHost.Set(typeof(WebFilter), "lastPoll", DateTime.MinValue);
                    Assert.True(Temp.WaitFor(() => stub.Bodies("/oblenia/agent/webfilter-state").Any(b => (string)b["state"] == "on"), 15000), "no state on");
                    Assert.Equal("no", stub.Bodies("/oblenia/agent/webfilter-state").First(b => (string)b["state"] == "on")["ca_trusted"]);
                    Assert.Contains("🛡 Web filtering: Active", Jobs.MenuText(tray));
                    // Released: the resolver no longer counts, the filter is off and a ticket is offered.
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Oblenia)) k.SetValue("WfReleased", 1);
                    TrayHost.Set(typeof(WebFilter), "lastPoll", DateTime.MinValue);
                    Assert.True(Temp.WaitFor(() => { TrayHost.Get<AutoResetEvent>(tray.App, "wake").Set(); return stub.Bodies("/oblenia/agent/webfilter-state").Last()["state"] as string == "off"; }, 15000), "no state off");
                    Assert.False(stub.Bodies("/oblenia/agent/webfilter-state").Last().ContainsKey("ca_trusted"));
                    Assert.Contains("⚠ Web filtering: Not active\n    Log a ticket about it", Jobs.MenuText(tray));
                }
            }
            finally
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Oblenia)) foreach (string v in new[] { "WebFilter", "WfResolver", "WfReleased" }) k.DeleteValue(v, false);
                Registry.LocalMachine.DeleteSubKeyTree(Nrpt, false);
            }
        }

        [Fact]
        public void PrivacyPolicyIsFetchedAndANewStartupEntryReported()
        {
            string baseline = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "OBLENIA", "privacy-baseline.json");
            const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            File.Delete(baseline);
            TrayHost.Set(typeof(PrivacyAlerts), "policyAt", DateTime.MinValue);
            TrayHost.Set(typeof(PrivacyAlerts), "scanAt", DateTime.MinValue);
            try
            {
                using (var stub = new StubHost(new { privacy = new { enabled = true, watch = new[] { "Startup" }, ignore_publishers = new string[0] } }))
                using (var tray = new TrayHost(stub))
                {
                    // The first scan only records what is there.
                    Assert.True(Temp.WaitFor(() => File.Exists(baseline), 15000), "no baseline");
                    Assert.Single(stub.Requests("/oblenia/agent/privacy-policy"));
                    string menu = Path.Combine(Temp.Dir("privacy"), "Start Menu"), link = Path.Combine(menu, "agent.lnk");
                    Directory.CreateDirectory(menu); File.WriteAllText(link, "");
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) { k.SetValue("HgTestAgent", "\"/opt/odd/agent.exe\" --quiet"); k.SetValue("HgTestLink", link); }
                    TrayHost.Set(typeof(PrivacyAlerts), "scanAt", DateTime.MinValue);
                    Assert.True(Temp.WaitFor(() => { TrayHost.Get<AutoResetEvent>(tray.App, "wake").Set(); return stub.Bodies("/oblenia/agent/privacy-events").Count > 0; }, 15000), "no event");
                    var all = ((System.Collections.ArrayList)stub.Bodies("/oblenia/agent/privacy-events")[0]["events"]).Cast<Dictionary<string, object>>().ToList();
                    var e = all.Single(x => (string)x["name"] == "agent.exe");
                    Assert.Equal("startup", e["kind"]);
                    Assert.Equal("agent.exe", e["name"]);
                    Assert.Equal("/opt/odd/agent.exe", e["path"]);
                    Assert.Equal("\"/opt/odd/agent.exe\" --quiet", e["detail"]);
                    // An unquoted path with a space, as every startup-folder item has, names the whole file.
                    Assert.Equal(link, all.Single(x => (string)x["name"] == "agent.lnk")["path"]);
                }
            }
            finally
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) { k.DeleteValue("HgTestAgent", false); k.DeleteValue("HgTestLink", false); }
                File.Delete(baseline);
            }
        }
    }

    /// <summary>The one-shot modes Main runs before any tray (Installer.Ensure) and the preview.</summary>
    public class OneShotModeTests
    {
        [Fact]
        public void PreviewShowsItsSampleToastsAndEnds()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub, true, "--preview"))
            {
                Assert.Equal(new[] { "call-1", "chat-1", "ticket-1", "treply-1" }, Jobs.Toasts(tray).OrderBy(t => t));
                Assert.True(Temp.WaitFor(() => !TrayHost.Get<bool>(tray.App, "running"), 20000), "the preview did not end");
                Assert.Empty(stub.Requests("/hgpsa/tray/status"));
            }
        }

        [Fact]
        public void InstallServiceRunsTheEmbeddedServiceAndGivesItsExitCode()
        {
            // The embedded service installs through sc.exe in %SystemRoot%\System32: here the stand-in answers.
            string root = Temp.Dir("sysroot"), work = Temp.Dir("install");
            Directory.CreateDirectory(Path.Combine(root, "System32"));
            File.Copy(Path.Combine(Jobs.Bin, "sc.exe"), Path.Combine(root, "System32", "sc.exe"));
            Process.Start("chmod", "+x " + Path.Combine(root, "System32", "sc.exe")).WaitForExit();
            File.WriteAllText(Path.Combine(Jobs.Bin, "sc.txt"), "[SC] StartService: START_PENDING\n");
            File.Delete(Path.Combine(Jobs.Bin, "sc-calls.txt"));
            string before;
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WelreNix\OBLENIA")) before = Convert.ToString(k.GetValue("Server", ""));
            try
            {
                using (var stub = new StubHost())
                {
                    var psi = new ProcessStartInfo("mono", "\"" + typeof(TrayApp).Assembly.Location + "\" --install-service " + stub.Url) { UseShellExecute = false, WorkingDirectory = work };
                    psi.EnvironmentVariables["SystemRoot"] = root;
                    using (Process p = Process.Start(psi))
                    {
                        Assert.True(p.WaitForExit(60000), "the install did not end");
                        Assert.Equal(0, p.ExitCode);
                    }
                    string calls = File.ReadAllText(Path.Combine(Jobs.Bin, "sc-calls.txt"));
                    Assert.Contains("create OBLENIA binPath=", calls);
                    Assert.Contains("start OBLENIA", calls);
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreNix\OBLENIA")) Assert.Equal(stub.Url, k.GetValue("Server"));
                }
            }
            finally
            {
                File.Delete(Path.Combine(Jobs.Bin, "sc.txt"));
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WelreNix\OBLENIA")) k.SetValue("Server", before);
            }
        }

        [Fact]
        public void RequestAdminSendsTheFileThroughTheRmm()
        {
            using (var stub = new StubHost(new { rmm_elevation = new { state = "pending" } }))
            {
                Environment.SetEnvironmentVariable("HGPSA_TRAY_TEST_HOME", Temp.Dir("admin"));
                var s = new Settings { Server = stub.Url };
                s.Key = StubHost.Key;
                s.Save();
                string file = Path.Combine(stub.Dir, "setup.exe");
                File.WriteAllText(file, "MZ installer");
                Exception failed = null;
                var run = new Thread(() => { try { Installer.Ensure(new[] { "--request-admin", file }); } catch (Exception e) { failed = e; } });
                run.SetApartmentState(ApartmentState.STA);
                run.Start();
                // The reason box, then the answer, on the one-shot's own thread.
                Form ask = null;
                Assert.True(Temp.WaitFor(() => (ask = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Text == "Request admin rights")) != null), "no reason box");
                ask.Invoke((MethodInvoker)delegate { Jobs.All(ask).OfType<TextBox>().First().Text = "Install the printer driver"; ask.DialogResult = DialogResult.OK; });
                Form box = null;
                Assert.True(Temp.WaitFor(() => (box = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Text == Brand.Name)) != null), "no answer box");
                string said = (string)box.Invoke((Func<string>)(() => string.Join("\n", Jobs.All(box).Select(c => c.Text))));
                box.Invoke((MethodInvoker)delegate { box.Close(); });
                Assert.True(run.Join(10000) && failed == null, "" + failed);
                Assert.Contains("Sent to an engineer to approve.", said);
                Dictionary<string, object> sent = stub.Bodies("/oblenia/agent/elevation").Single();
                Assert.Equal("setup.exe", sent["label"]);
                Assert.Equal(file, sent["path"]);
                Assert.Equal(Jobs.Sha(File.ReadAllBytes(file)), sent["sha256"]);
                Assert.Equal("Install the printer driver", sent["reason"]);
            }
        }
    }

    /// <summary>Self-update from the status reply's app version.</summary>
    public class UpdateTests
    {
        static byte[] Exe(int size, bool mz = true)
        {
            byte[] b = new byte[size];
            new Random(1).NextBytes(b);
            if (mz) { b[0] = (byte)'M'; b[1] = (byte)'Z'; }
            return b;
        }

        [Fact]
        public void NewerVersionOffersTheUpdateAndAnUnsignedBuildIsRefused()
        {
            using (var stub = new StubHost())
            {
                byte[] exe = Exe(60000);
                string file = Path.Combine(stub.Dir, "new.exe");
                File.WriteAllBytes(file, exe);
                stub.Write(new { appFile = file, status = new { app = new { version = "9.9.9", sha256 = Jobs.Sha(exe) } } });
                using (var tray = new TrayHost(stub))
                {
                    Jobs.Poll(stub, tray);
                    tray.Click("⬆ Update to version 9.9.9 now");
                    // The download passes size, "MZ" and SHA-256, then is refused for not carrying the publisher's signature.
                    Assert.True(Temp.WaitFor(() => (tray.LastBalloon ?? "").StartsWith("The update did not go through: The download is not signed by"), 15000), tray.LastBalloon);
                    Assert.Equal("?v=9.9.9", stub.Requests("/hgpsa/app/telrezo").Single()["query"]);
                }
            }
        }

        [Fact]
        public void DownloadIsCheckedForSizeMzAndHash()
        {
            using (var stub = new StubHost())
            {
                string file = Path.Combine(stub.Dir, "new.exe");
                byte[] good = Exe(60000);
                stub.Write(new { appFile = file });
                Func<byte[], string, string> run = (bytes, sha) => { File.WriteAllBytes(file, bytes); return Updater.Run(stub.Url, "9.9.9", sha, true); };
                Assert.Equal("HG PSA did not say what the new version should look like.", run(good, ""));
                Assert.Equal("The download failed.", run(Exe(40000), Jobs.Sha(Exe(40000))));
                Assert.Equal("The download was not a Windows program.", run(Exe(60000, false), Jobs.Sha(Exe(60000, false))));
                Assert.StartsWith("The download did not match", run(good, Jobs.Sha(Exe(60001))));
            }
        }
    }

    /// <summary>Settings kept in settings.json.</summary>
    public class SettingsTests
    {
        [Fact]
        public void SaveAndLoadKeepEveryFieldAndProtectTheKey()
        {
            string home = Temp.Dir("settings");
            Environment.SetEnvironmentVariable("HGPSA_TRAY_TEST_HOME", home);
            var s = new Settings
            {
                Server = "https://psa.example", UserName = "Jo", OpenCalls = false, PopupCalls = false, PopupCallReminders = false, TicketAlerts = false,
                LunchAlertDay = "2024-01-02", StartWithWindows = false, KnownTickets = new List<int> { 1, 2 }, SeenCalls = new List<int> { 3 },
                SeenReminders = new List<int> { 4 }, SeenChats = new List<int> { 5 }, SeenReplies = new Dictionary<string, int> { { "6", 1 } },
                SeenTicketReply = new Dictionary<string, int> { { "7", 2 } }, AckedPids = new HashSet<string> { "p8" }, SeenChatMessage = 9, SeenTeamMessage = 10,
            };
            s.Key = "secret-key";
            s.Save();
            string json = File.ReadAllText(Path.Combine(home, "settings.json"));
            Assert.DoesNotContain("secret-key", json);
            Settings l = Settings.Load();
            Assert.Equal(new JsonLike(s), new JsonLike(l));
            Assert.Equal("secret-key", l.Key);

            // A server that is not https (nor loopback http) keeps the built-in default.
            File.WriteAllText(Path.Combine(home, "settings.json"), json.Replace("https://psa.example", "http://psa.example"));
            Assert.Equal(new Settings().Server, Settings.Load().Server);
        }

        /// <summary>Every public field of the settings, as text, for comparing two of them.</summary>
        sealed class JsonLike
        {
            readonly string text;
            public JsonLike(Settings s)
            {
                text = string.Join("\n", typeof(Settings).GetFields().Where(f => !f.IsStatic).Select(f => f.Name + "=" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(f.GetValue(s))));
            }
            public override bool Equals(object o) { return o is JsonLike j && j.text == text; }
            public override int GetHashCode() { return text.GetHashCode(); }
            public override string ToString() { return text; }
        }
    }
}
