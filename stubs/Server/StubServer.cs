// Stand-in for the HG PSA service desk / OBLENIA RMM server, which commands other machines and is
// not rebuilt here. It listens on loopback, answers the calls in shared/SERVER.md from a JSON data
// file that a run or a test writes (re-read when it changes), keeps what calls store in memory,
// and logs every request as one JSON line. Start: mono StubServer.exe <port> <data.json> <log.jsonl>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class Req
    {
        public string Method, Path, Key;                 // Key: the Bearer token, null without one
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Args = new Dictionary<string, string>();   // {name} segments of the route
        public byte[] Raw = new byte[0];
        public Dictionary<string, object> Body = new Dictionary<string, object>();    // the JSON body, empty when none
        public HttpListenerRequest Http;
        public string Str(string k) { object v; return Body.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
    }

    /// <summary>A handler returns a Reply for a status, bytes or headers; any other object is sent as JSON with 200.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public object Json;
        public byte[] Bytes;
        public string ContentType = "application/octet-stream";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public Reply(int status, object json) { Status = status; Json = json; }
        public Reply(int status, byte[] bytes) { Status = status; Bytes = bytes; }
    }

    public sealed partial class StubServer : IDisposable
    {
        public readonly int Port;
        public readonly string DataPath, LogPath;
        public string Url { get { return "http://127.0.0.1:" + Port; } }
        /// <summary>What the calls store (chats, uploads, issued keys...), kept for the life of the server.</summary>
        public readonly Dictionary<string, object> State = new Dictionary<string, object>();
        public readonly object Sync = new object();

        readonly HttpListener listener = new HttpListener();
        readonly List<KeyValuePair<Regex, Func<Req, object>>> routes = new List<KeyValuePair<Regex, Func<Req, object>>>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        Dictionary<string, object> data = new Dictionary<string, object>();
        DateTime dataStamp;

        public static void Main(string[] args)
        {
            if (args.Length < 3) { Console.Error.WriteLine("usage: StubServer <port> <data.json> <log.jsonl>"); Environment.Exit(2); }
            using (StubServer s = new StubServer(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine("listening on " + s.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public StubServer(int port, string dataPath, string logPath)
        {
            Port = port; DataPath = dataPath; LogPath = logPath;
            RoutesSignIn(); RoutesTray(); RoutesTeamChat(); RoutesDrive(); RoutesRmm(); RoutesTrayParts();
            RoutesFix(); RoutesAssistant(); RoutesService(); RoutesTelrezo(); RoutesSupport(); RoutesDriveSession(); RoutesRemote();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "stub server" }.Start();
        }

        // Each part of the programs adds the calls it makes in its own file (Routes.*.cs).
        partial void RoutesSignIn();
        partial void RoutesTray();
        partial void RoutesTeamChat();
        partial void RoutesDrive();
        partial void RoutesRmm();
        partial void RoutesTrayParts();
        partial void RoutesFix();
        partial void RoutesAssistant();
        partial void RoutesService();
        partial void RoutesTelrezo();
        partial void RoutesSupport();
        partial void RoutesDriveSession();
        partial void RoutesRemote();

        /// <summary>Adds a route: "POST /lansavel/team-chat/{id}/do"; {name} matches one path segment. Method "*" matches any.</summary>
        public void Route(string method, string path, Func<Req, object> handler)
        {
            string p = "^" + Regex.Replace(Regex.Escape(path), @"\\\{(\w+)}", "(?<$1>[^/]+)") + "$";
            lock (routes) routes.Add(new KeyValuePair<Regex, Func<Req, object>>(new Regex("^" + (method == "*" ? "[A-Z]+" : method) + " " + p.Substring(1)), handler));
        }

        /// <summary>The data file, re-read when its time stamp changes; an unreadable file keeps the last copy.</summary>
        public Dictionary<string, object> Data
        {
            get
            {
                lock (Sync)
                {
                    try
                    {
                        DateTime t = File.GetLastWriteTimeUtc(DataPath);
                        if (File.Exists(DataPath) && t != dataStamp)
                        {
                            Dictionary<string, object> d = json.DeserializeObject(File.ReadAllText(DataPath)) as Dictionary<string, object>;
                            if (d != null) { data = d; dataStamp = t; }
                        }
                    }
                    catch { }
                    return data;
                }
            }
        }

        public object D(string k) { object v; return Data.TryGetValue(k, out v) ? v : null; }
        public Dictionary<string, object> DObj(string k) { return D(k) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public object[] DArr(string k) { return ToArr(D(k)); }
        public string DStr(string k) { object v = D(k); return v == null ? "" : Convert.ToString(v); }

        /// <summary>Keys handed out at sign-in, and any listed under "keys" in the data file, are accepted.</summary>
        public bool KeyOk(Req r)
        {
            if (string.IsNullOrEmpty(r.Key)) return false;
            foreach (object k in DArr("keys")) if (Convert.ToString(k) == r.Key) return true;
            lock (Sync) { object v; return State.TryGetValue("key:" + r.Key, out v); }
        }

        public static Dictionary<string, object> Obj(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static string ToJson(object o) { return json.Serialize(o); }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { try { Handle(ctx); } catch { } });
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest h = ctx.Request;
            Req r = new Req { Method = h.HttpMethod, Path = h.Url.AbsolutePath, Http = h };
            foreach (string k in h.QueryString.AllKeys) if (k != null) r.Query[k] = h.QueryString[k];
            string auth = h.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) r.Key = auth.Substring(7).Trim();
            using (MemoryStream ms = new MemoryStream()) { h.InputStream.CopyTo(ms); r.Raw = ms.ToArray(); }
            string ct = h.ContentType ?? "";
            string text = ct.StartsWith("multipart") || ct.StartsWith("application/octet-stream") ? "(" + ct.Split(';')[0] + " " + r.Raw.Length + " bytes)" : Encoding.UTF8.GetString(r.Raw);
            try { Dictionary<string, object> b = json.DeserializeObject(text) as Dictionary<string, object>; if (b != null) r.Body = b; } catch { }
            lock (LogPath)
                File.AppendAllText(LogPath, json.Serialize(Obj("time", DateTime.UtcNow.ToString("o"), "method", r.Method, "path", r.Path,
                    "query", h.Url.Query, "auth", r.Key != null, "body", text)) + "\n");

            object result = null; bool found = false;
            // "fail": {"/path": 503} in the data file makes that call answer the status, so a run can try error paths.
            object failWith; DObj("fail").TryGetValue(r.Path, out failWith);
            if (failWith != null) { result = new Reply(Convert.ToInt32(failWith), Obj("ok", false, "error", "The stand-in was told to fail " + r.Path + ".")); found = true; }
            KeyValuePair<Regex, Func<Req, object>>[] all; lock (routes) all = routes.ToArray();
            foreach (KeyValuePair<Regex, Func<Req, object>> rt in all)
            {
                if (found) break;
                Match m = rt.Key.Match(r.Method + " " + r.Path);
                if (!m.Success) continue;
                foreach (string g in rt.Key.GetGroupNames()) if (!char.IsDigit(g[0])) r.Args[g] = Uri.UnescapeDataString(m.Groups[g].Value);
                try { result = rt.Value(r); } catch (Exception e) { result = new Reply(500, Obj("ok", false, "error", e.Message)); }
                found = true; break;
            }
            Reply reply = result as Reply ?? (found ? new Reply(200, result ?? Obj("ok", true)) : new Reply(404, Obj("ok", false, "error", "no such call")));
            HttpListenerResponse resp = ctx.Response;
            resp.StatusCode = reply.Status;
            foreach (KeyValuePair<string, string> kv in reply.Headers) resp.Headers[kv.Key] = kv.Value;
            byte[] body = reply.Bytes;
            if (body == null) { body = Encoding.UTF8.GetBytes(json.Serialize(reply.Json)); resp.ContentType = "application/json"; }
            else resp.ContentType = reply.ContentType;
            resp.ContentLength64 = body.Length;
            try { resp.OutputStream.Write(body, 0, body.Length); } catch { }
            resp.Close();
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
