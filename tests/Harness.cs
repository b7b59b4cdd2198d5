// Shared test helpers: the stand-in server in-process, and the tray started as Main starts it, on its own UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Stubs;
using WelreNix.PsaTray;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The stand-in server on a free loopback port, with its data file and request log in a fresh folder.</summary>
    public sealed class StubHost : IDisposable
    {
        public readonly string Dir = Temp.Dir("stub");
        public readonly StubServer Server;
        public string Url { get { return Server.Url; } }
        public const string Key = "test-key";

        public StubHost(object data = null)
        {
            Write(data ?? new Dictionary<string, object>());
            Server = new StubServer(Temp.FreePort(), Path.Combine(Dir, "data.json"), Path.Combine(Dir, "log.jsonl"));
        }

        /// <summary>Writes the data file; the key "keys" is added so the tray's test key is accepted.</summary>
        public void Write(object data)
        {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new JavaScriptSerializer().Serialize(data));
            if (!d.ContainsKey("keys")) d["keys"] = new[] { Key };
            string p = Path.Combine(Dir, "data.json");
            File.WriteAllText(p, new JavaScriptSerializer().Serialize(d));
            File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref stamp)));
        }
        static int stamp;

        /// <summary>The logged requests whose path starts with the given one, oldest first.</summary>
        public List<Dictionary<string, object>> Requests(string pathPrefix)
        {
            string p = Path.Combine(Dir, "log.jsonl");
            if (!File.Exists(p)) return new List<Dictionary<string, object>>();
            string[] lines; lock (p) { using (var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var r = new StreamReader(f)) lines = r.ReadToEnd().Split('\n'); }
            return lines.Where(l => l.Trim() != "").Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l))
                .Where(d => ((string)d["path"]).StartsWith(pathPrefix)).ToList();
        }

        /// <summary>The JSON bodies of the logged requests to that path.</summary>
        public List<Dictionary<string, object>> Bodies(string pathPrefix)
        {
            return Requests(pathPrefix).Select(d => { try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)d["body"]) ?? new Dictionary<string, object>(); } catch { return new Dictionary<string, object>(); } }).ToList();
        }

        public void Dispose() { Server.Dispose(); }
    }

    /// <summary>The tray (TrayApp) on its own STA thread with a message loop, settings in a test folder (HGPSA_TRAY_TEST_HOME).</summary>
    internal sealed class TrayHost : IDisposable
    {
        public readonly string Home = Temp.Dir("tray");
        public TrayApp App;
        readonly Thread thread;
        Control ui;

        public TrayHost(StubHost stub, bool signedIn = true, params string[] args)
        {
            Environment.SetEnvironmentVariable("HGPSA_TRAY_TEST_HOME", Home);
            var s = new Settings();
            if (stub != null) s.Server = stub.Url;
            if (signedIn) { s.Key = StubHost.Key; s.UserName = "Test User"; }
            s.Save();
            var ready = new ManualResetEvent(false);
            Exception failed = null;
            thread = new Thread(() =>
            {
                try { App = new TrayApp(args.Length == 0 ? new[] { "--no-update" } : args); ui = Get<Control>(App, "ui"); }
                catch (Exception e) { failed = e; }
                ready.Set();
                if (failed == null) Application.Run(App);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            if (failed != null) throw new Exception("TrayApp failed to start", failed);
        }

        public void Ui(Action a) { ui.Invoke((MethodInvoker)delegate { a(); }); }
        public T Ui<T>(Func<T> f) { T r = default(T); ui.Invoke((MethodInvoker)delegate { r = f(); }); return r; }

        public ContextMenuStrip Menu { get { return Get<ContextMenuStrip>(App, "menu"); } }
        public NotifyIcon Icon { get { return Get<NotifyIcon>(App, "icon"); } }
        /// <summary>The text of the balloon showing: Mono shows it as a BalloonWindow form titled with the text
        /// (the four-argument ShowBalloonTip sets no property); else the icon's BalloonTipText.</summary>
        public string LastBalloon
        {
            get
            {
                return Ui(() =>
                {
                    Form b = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow");
                    return b != null ? b.Text : Icon.BalloonTipText;
                });
            }
        }

        /// <summary>Rebuilds the menu as an open would, and finds the item by the starts of its texts along the path of
        /// submenus, in the menu or else in the "☰ Menu" overflow (AddOverflowItems); null when absent.</summary>
        public ToolStripItem Item(params string[] path)
        {
            return InMenu(path) ?? Ui(() =>
            {
                var overflow = new ContextMenuStrip();
                Call(App, "AddOverflowItems", overflow.Items);
                return Find(overflow.Items, path);
            });
        }

        /// <summary>The same, in the tray's own menu only.</summary>
        public ToolStripItem InMenu(params string[] path)
        {
            return Ui(() => { Call(App, "BuildMenu"); return Find(Menu.Items, path); });
        }

        static ToolStripItem Find(ToolStripItemCollection items, string[] path)
        {
            ToolStripItem found = null;
            foreach (string p in path)
            {
                found = items == null ? null : items.Cast<ToolStripItem>().FirstOrDefault(i => (i.Text ?? "").Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));
                if (found == null) return null;
                items = found is ToolStripDropDownItem dd ? dd.DropDownItems : null;
            }
            return found;
        }

        public void Click(params string[] path)
        {
            ToolStripItem i = Item(path);
            Assert.True(i != null, "no menu item " + string.Join(" > ", path));
            Ui(() => i.PerformClick());
        }

        /// <summary>The open forms of the given type (on the UI thread).</summary>
        public List<T> Forms<T>() where T : Form { return Ui(() => Application.OpenForms.OfType<T>().ToList()); }

        public Settings SavedSettings() { return Settings.Load(); }

        public static T Get<T>(object o, string field)
        {
            Type t = o as Type ?? o.GetType();
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(o is Type ? null : o);
            PropertyInfo p = t.GetProperty(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)p.GetValue(o is Type ? null : o);
        }
        public static void Set(object o, string field, object value)
        {
            Type t = o as Type ?? o.GetType();
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) f.SetValue(o is Type ? null : o, value);
            else t.GetProperty(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o is Type ? null : o, value);
        }
        /// <summary>Calls a (private) method by name; the first overload with that many parameters.</summary>
        public static object Call(object o, string method, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(o is Type ? null : o, args); } catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public void Dispose()
        {
            // Exit as the tray's own Quit does: it stops the poller and the RMM channel too. Not waited for: a tray that
            // ended by itself (--preview) has no loop left, and Mono's Invoke would then wait forever.
            try { ui.BeginInvoke((MethodInvoker)delegate { try { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); Call(App, "Exit"); QuitLoop(); } catch { } }); } catch { }
            thread.Join(5000);
        }

        /// <summary>Mono posts Exit's quit message to the window of the first UI thread it served, so from the
        /// second tray on the loop would not end (Join waited out its 5 s): post it to this tray's own window too.</summary>
        void QuitLoop()
        {
            Type x = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI"), msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
            MethodInfo post = x == null || msg == null ? null : x.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            if (post != null) post.Invoke(null, new object[] { ui.Handle, Enum.ToObject(msg, 0x12), IntPtr.Zero, IntPtr.Zero });
        }
    }

    public static class Temp
    {
        public static string Dir(string tag)
        {
            string d = Path.Combine(Path.GetTempPath(), "psa-tests", tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }
        /// <summary>Waits until the condition holds, at most ms milliseconds.</summary>
        public static bool WaitFor(Func<bool> cond, int ms = 25000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { try { if (cond()) return true; } catch { } Thread.Sleep(50); }
            try { return cond(); } catch { return false; }
        }
    }
}
