// Stand-in for the drive engine behind TordaRio (001 HgdClient.cs, TordaRioSync.cs): libraries, files and
// chunks kept for real, under the rules in shared/SERVER.md "The drive engine". Base = the session's url (this
// stand-in), Bearer = the session token: any key KeyOk accepts (so the drive session call stores the tokens it
// hands out as State "key:<token>"). Data file key read here:
//   "driveFiles": {"<lib>": {"<path>": "text content"}}   a library's starting files, stored the first time the
//                 library is used (any other library id starts empty)
// State: "lib:<lib>" = the library (entries by path, each holding its last change and seq), "chunk:<sha256>" =
// chunk bytes, "upload:<id>" = an upload waiting for its chunks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed partial class StubServer
    {
        sealed class DriveLib
        {
            public long Seq;
            /// <summary>One entry per path: its newest state and the seq of its last change.</summary>
            public readonly Dictionary<string, Dictionary<string, object>> Entries = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, List<string>> Chunks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        static string Sha(byte[] b) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

        /// <summary>The library, made (with its starting files from the data file) on first use. Call under Sync.</summary>
        DriveLib Lib(string id)
        {
            object v;
            if (State.TryGetValue("lib:" + id, out v)) return (DriveLib)v;
            DriveLib lib = new DriveLib();
            State["lib:" + id] = lib;
            Dictionary<string, object> files = DObj("driveFiles").ContainsKey(id) ? DObj("driveFiles")[id] as Dictionary<string, object> : null;
            if (files != null)
                foreach (KeyValuePair<string, object> f in files)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(Convert.ToString(f.Value));
                    string h = Sha(bytes);
                    State["chunk:" + h] = bytes;
                    Change(lib, f.Key, Obj("kind", "f", "ver", 1L, "size", (long)bytes.Length, "mtime", UnixNow(), "hash", h));
                    lib.Chunks[f.Key] = new List<string> { h };
                }
            return lib;
        }

        /// <summary>Records a change of one path with the next seq (replacing that path's last one) and wakes long polls. Call under Sync.</summary>
        void Change(DriveLib lib, string path, Dictionary<string, object> entry)
        {
            entry["path"] = path;
            entry["seq"] = ++lib.Seq;
            if (!entry.ContainsKey("deleted")) entry["deleted"] = false;
            lib.Entries[path] = entry;
            Monitor.PulseAll(Sync);
        }

        Dictionary<string, object> Live(DriveLib lib, string path)
        {
            Dictionary<string, object> e;
            return lib.Entries.TryGetValue(path ?? "", out e) && !(bool)e["deleted"] ? e : null;
        }

        /// <summary>The file's bytes, joined from its chunks. Call under Sync.</summary>
        byte[] FileBytes(DriveLib lib, string path)
        {
            List<string> hs;
            if (!lib.Chunks.TryGetValue(path, out hs)) return new byte[0];
            return hs.SelectMany(h => (byte[])State["chunk:" + h]).ToArray();
        }

        partial void RoutesDrive()
        {
            Route("GET", "/v1/libs/{lib}/changes", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                long since = r.Query.ContainsKey("since") ? long.Parse(r.Query["since"]) : 0;
                int wait = r.Query.ContainsKey("wait") ? int.Parse(r.Query["wait"]) : 0;
                int limit = r.Query.ContainsKey("limit") ? int.Parse(r.Query["limit"]) : 500;
                DateTime end = DateTime.UtcNow.AddSeconds(Math.Min(wait, 60));
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    // Long poll: hold the reply until something newer than since arrives or the wait ends.
                    for (TimeSpan left = end - DateTime.UtcNow; lib.Seq <= since && left > TimeSpan.Zero; left = end - DateTime.UtcNow) Monitor.Wait(Sync, left);
                    Dictionary<string, object>[] items = lib.Entries.Values.Where(e => (long)e["seq"] > since).OrderBy(e => (long)e["seq"]).Take(limit)
                        .Select(e => new Dictionary<string, object>(e)).ToArray();
                    return Obj("ok", true, "items", items, "seq", lib.Seq);
                }
            });
            Route("GET", "/v1/libs/{lib}/file", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                byte[] all;
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    string path = r.Query.ContainsKey("path") ? r.Query["path"] : "";
                    Dictionary<string, object> e = Live(lib, path);
                    if (e == null || (string)e["kind"] != "f") return new Reply(404, Obj("ok", false, "error", "not found"));
                    all = FileBytes(lib, path);
                }
                string range = r.Http.Headers["Range"] ?? "";
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(range, @"^bytes=(\d+)-(\d*)$");
                if (!m.Success) return new Reply(200, all);
                long from = long.Parse(m.Groups[1].Value), to = m.Groups[2].Value == "" ? all.Length - 1 : Math.Min(all.Length - 1, long.Parse(m.Groups[2].Value));
                if (from >= all.Length || to < from) return new Reply(416, Obj("ok", false, "error", "range not satisfiable"));
                byte[] part = new byte[to - from + 1];
                Buffer.BlockCopy(all, (int)from, part, 0, part.Length);
                Reply rep = new Reply(206, part);
                rep.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + all.Length;
                return rep;
            });
            Route("GET", "/v1/libs/{lib}/chunks", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    string path = r.Query.ContainsKey("path") ? r.Query["path"] : "";
                    if (Live(lib, path) == null) return new Reply(404, Obj("ok", false, "error", "not found"));
                    List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                    long off = 0;
                    foreach (string h in lib.Chunks.ContainsKey(path) ? lib.Chunks[path] : new List<string>())
                    {
                        int n = ((byte[])State["chunk:" + h]).Length;
                        list.Add(Obj("h", h, "n", n, "o", off));
                        off += n;
                    }
                    return Obj("ok", true, "chunks", list);
                }
            });
            Route("POST", "/v1/libs/{lib}/upload", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                string path = r.Str("path");
                long bas = r.Body.ContainsKey("base") ? Convert.ToInt64(r.Body["base"]) : 0;
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    Dictionary<string, object> cur = Live(lib, path);
                    long ver = cur != null ? Convert.ToInt64(cur["ver"]) : 0;
                    // An upload must start from the version the server holds now.
                    if (bas != ver) return new Reply(409, Obj("ok", false, "error", "conflict", "ver", ver));
                    if (cur != null && (string)cur["hash"] == r.Str("hash")) return Obj("ok", true, "same", true, "ver", ver);
                    string id = Guid.NewGuid().ToString("N");
                    State["upload:" + id] = Obj("lib", r.Args["lib"], "body", r.Body);
                    string[] need = ToArr(r.Body.ContainsKey("chunks") ? r.Body["chunks"] : null).OfType<Dictionary<string, object>>()
                        .Select(c => Convert.ToString(c["h"])).Distinct().Where(h => !State.ContainsKey("chunk:" + h)).ToArray();
                    return Obj("ok", true, "same", false, "id", id, "need", need);
                }
            });
            Route("PUT", "/v1/uploads/{id}/{hash}", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                if (Sha(r.Raw) != r.Args["hash"].ToLowerInvariant()) return new Reply(400, Obj("ok", false, "error", "chunk does not match its hash"));
                lock (Sync)
                {
                    if (!State.ContainsKey("upload:" + r.Args["id"])) return new Reply(404, Obj("ok", false, "error", "no such upload"));
                    State["chunk:" + r.Args["hash"].ToLowerInvariant()] = r.Raw;
                }
                return Obj("ok", true);
            });
            Route("POST", "/v1/uploads/{id}/commit", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                lock (Sync)
                {
                    object v;
                    if (!State.TryGetValue("upload:" + r.Args["id"], out v)) return new Reply(404, Obj("ok", false, "error", "no such upload"));
                    Dictionary<string, object> up = (Dictionary<string, object>)v, body = (Dictionary<string, object>)up["body"];
                    DriveLib lib = Lib((string)up["lib"]);
                    string path = Convert.ToString(body["path"]);
                    List<string> hs = ToArr(body.ContainsKey("chunks") ? body["chunks"] : null).OfType<Dictionary<string, object>>().Select(c => Convert.ToString(c["h"])).ToList();
                    string missing = hs.FirstOrDefault(h => !State.ContainsKey("chunk:" + h));
                    if (missing != null) return new Reply(400, Obj("ok", false, "error", "chunk " + missing + " was not sent"));
                    byte[] all = hs.SelectMany(h => (byte[])State["chunk:" + h]).ToArray();
                    if (Sha(all) != Convert.ToString(body["hash"])) return new Reply(400, Obj("ok", false, "error", "the chunks do not make the file's hash"));
                    Dictionary<string, object> cur = Live(lib, path);
                    long ver = cur != null ? Convert.ToInt64(cur["ver"]) : 0;
                    // Another upload of the same path may have landed meanwhile.
                    if (Convert.ToInt64(body.ContainsKey("base") ? body["base"] : 0) != ver) return new Reply(409, Obj("ok", false, "error", "conflict", "ver", ver));
                    State.Remove("upload:" + r.Args["id"]);
                    lib.Chunks[path] = hs;
                    Dictionary<string, object> entry = Obj("kind", "f", "ver", ver + 1, "size", (long)all.Length, "mtime", Convert.ToInt64(body.ContainsKey("mtime") ? body["mtime"] : UnixNow()), "hash", Sha(all));
                    Change(lib, path, entry);
                    return Obj("ok", true, "entry", new Dictionary<string, object>(entry));
                }
            });
            Route("POST", "/v1/libs/{lib}/mkdir", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    Dictionary<string, object> cur = Live(lib, r.Str("path"));
                    if (cur != null && (string)cur["kind"] == "f") return new Reply(409, Obj("ok", false, "error", "a file has that name"));
                    if (cur == null) Change(lib, r.Str("path"), Obj("kind", "d", "ver", 1L, "mtime", UnixNow()));
                    return Obj("ok", true);
                }
            });
            // Deleting what is already gone is still ok.
            Route("POST", "/v1/libs/{lib}/delete", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                string path = r.Str("path");
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    foreach (string p in lib.Entries.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || k.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                        if (Live(lib, p) != null) { Change(lib, p, Obj("kind", lib.Entries[p]["kind"], "ver", lib.Entries[p]["ver"], "deleted", true)); lib.Chunks.Remove(p); }
                    return Obj("ok", true);
                }
            });
            Route("POST", "/v1/libs/{lib}/move", r =>
            {
                if (!KeyOk(r)) return new Reply(401, Obj("ok", false, "error", "unauthorised"));
                string from = r.Str("from"), to = r.Str("to");
                lock (Sync)
                {
                    DriveLib lib = Lib(r.Args["lib"]);
                    if (Live(lib, from) == null) return new Reply(404, Obj("ok", false, "error", "not found"));
                    if (Live(lib, to) != null) return new Reply(409, Obj("ok", false, "error", "the target exists"));
                    foreach (string p in lib.Entries.Keys.Where(k => k.Equals(from, StringComparison.OrdinalIgnoreCase) || k.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        Dictionary<string, object> e = Live(lib, p);
                        if (e == null) continue;
                        string np = to + p.Substring(from.Length);
                        Dictionary<string, object> moved = new Dictionary<string, object>(e);
                        moved.Remove("deleted");
                        if (lib.Chunks.ContainsKey(p)) { lib.Chunks[np] = lib.Chunks[p]; lib.Chunks.Remove(p); }
                        Change(lib, p, Obj("kind", e["kind"], "ver", e["ver"], "deleted", true));
                        Change(lib, np, moved);
                    }
                    return Obj("ok", true);
                }
            });
        }
    }
}
