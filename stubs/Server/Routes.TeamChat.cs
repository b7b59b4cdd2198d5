// Stand-in for HG PSA's team chat (chat to colleagues, 001 TeamChatForm.cs), with real state: chats and their
// messages live in State and grow as the tray talks. Data file keys read here:
//   "teamChat": {"colleagues": [{"uid", "name"}],
//                "chats": [{"id", "name", "ticket": {"number", "subject"}, "messages": [{"who", "html", "kind"}]}]}
//               the starting chats, copied into State on the first team-chat call
//   "status".tickets (Routes.Tray.cs) are the tickets a chat can be linked to ("ticket": digits of the number or id),
//   "articles" the ones it can share; "user".name names the sender of the test keys.
// State: "chats" = list of chats {id, name, ticket, messages, read}, "msgId" = the last message id given out,
// "chatfile:<n>" = an uploaded file {name, bytes}, served back at GET /lansavel/team-chat/file/<n>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs
{
    public sealed partial class StubServer
    {
        /// <summary>The chats in State, seeded from the data file the first time. Call under Sync.</summary>
        List<Dictionary<string, object>> Chats()
        {
            object v;
            if (State.TryGetValue("chats", out v)) return (List<Dictionary<string, object>>)v;
            List<Dictionary<string, object>> chats = new List<Dictionary<string, object>>();
            State["chats"] = chats;
            State["msgId"] = 0;
            object[] seed = ToArr(DObj("teamChat").ContainsKey("chats") ? DObj("teamChat")["chats"] : null);
            foreach (Dictionary<string, object> c in seed.OfType<Dictionary<string, object>>())
            {
                Dictionary<string, object> chat = Obj("id", Convert.ToInt32(c["id"]), "name", Convert.ToString(c["name"]),
                    "ticket", c.ContainsKey("ticket") ? c["ticket"] : null, "messages", new List<Dictionary<string, object>>(), "read", 0);
                chats.Add(chat);
                foreach (Dictionary<string, object> m in ToArr(c.ContainsKey("messages") ? c["messages"] : null).OfType<Dictionary<string, object>>())
                    Say(chat, Convert.ToString(m["who"]), Convert.ToString(m["html"]), m.ContainsKey("kind") ? Convert.ToString(m["kind"]) : "text", null);
            }
            return chats;
        }

        /// <summary>Adds a message with the next id. Call under Sync.</summary>
        void Say(Dictionary<string, object> chat, string who, string html, string kind, Dictionary<string, object> file)
        {
            int id = (int)State["msgId"] + 1;
            State["msgId"] = id;
            ((List<Dictionary<string, object>>)chat["messages"]).Add(Obj("id", id, "who", who, "at", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
                "html", html, "kind", kind, "file", file));
        }

        /// <summary>The name of the account a key belongs to.</summary>
        string Who(Req r)
        {
            object v;
            lock (Sync) if (State.TryGetValue("key:" + r.Key, out v) && Convert.ToString(v) != "") return Convert.ToString(v);
            return DObj("user").ContainsKey("name") ? Convert.ToString(DObj("user")["name"]) : "Me";
        }

        static Dictionary<string, object> ChatById(List<Dictionary<string, object>> chats, string id)
        {
            return chats.FirstOrDefault(c => Convert.ToString(c["id"]) == id);
        }

        partial void RoutesTeamChat()
        {
            Route("POST", "/lansavel/team-chat/state", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                string me = Who(r);
                lock (Sync)
                    return Obj("ok", true, "colleagues", ToArr(DObj("teamChat").ContainsKey("colleagues") ? DObj("teamChat")["colleagues"] : null),
                        "chats", Chats().Select(c => Obj("id", c["id"], "name", c["name"], "ticket", c["ticket"],
                            "unread", ((List<Dictionary<string, object>>)c["messages"]).Count(m => (string)m["who"] != me && (int)m["id"] > (int)c["read"]))).ToArray());
            });
            Route("POST", "/lansavel/team-chat/start", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                Dictionary<string, object>[] people = ToArr(DObj("teamChat").ContainsKey("colleagues") ? DObj("teamChat")["colleagues"] : null).OfType<Dictionary<string, object>>().ToArray();
                List<string> names = new List<string>();
                foreach (object uid in ToArr(r.Body.ContainsKey("uids") ? r.Body["uids"] : null))
                {
                    Dictionary<string, object> p = people.FirstOrDefault(c => Convert.ToString(c["uid"]) == Convert.ToString(uid));
                    if (p == null) return Obj("ok", false, "error", "No colleague " + uid + ".");
                    names.Add(Convert.ToString(p["name"]));
                }
                if (names.Count == 0) return Obj("ok", false, "error", "Choose somebody to chat to.");
                lock (Sync)
                {
                    List<Dictionary<string, object>> chats = Chats();
                    int id = chats.Count == 0 ? 1 : chats.Max(c => (int)c["id"]) + 1;
                    chats.Add(Obj("id", id, "name", string.Join(", ", names), "ticket", null, "messages", new List<Dictionary<string, object>>(), "read", 0));
                    return Obj("ok", true, "id", id);
                }
            });
            Route("GET", "/lansavel/team-chat/file/{n}", r =>
            {
                object v;
                lock (Sync) v = State.TryGetValue("chatfile:" + r.Args["n"], out v) ? v : null;
                return v == null ? new Reply(404, Obj("ok", false, "error", "No such file.")) : new Reply(200, (byte[])((Dictionary<string, object>)v)["bytes"]);
            });
            Route("POST", "/lansavel/team-chat/{id}", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                int after = r.Body.ContainsKey("after") ? Convert.ToInt32(r.Body["after"]) : 0;
                lock (Sync)
                {
                    Dictionary<string, object> chat = ChatById(Chats(), r.Args["id"]);
                    if (chat == null) return new Reply(404, Obj("ok", false, "error", "No such chat."));
                    List<Dictionary<string, object>> all = (List<Dictionary<string, object>>)chat["messages"];
                    chat["read"] = all.Count == 0 ? 0 : all.Max(m => (int)m["id"]);
                    return Obj("ok", true, "ticket", chat["ticket"], "messages", all.Where(m => (int)m["id"] > after).ToArray());
                }
            });
            Route("POST", "/lansavel/team-chat/{id}/do", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                string me = Who(r), action = r.Str("action");
                lock (Sync)
                {
                    Dictionary<string, object> chat = ChatById(Chats(), r.Args["id"]);
                    if (chat == null) return new Reply(404, Obj("ok", false, "error", "No such chat."));
                    if (action == "say")
                    {
                        if (r.Str("message").Trim() == "") return Obj("ok", false, "error", "Nothing to send.");
                        Say(chat, me, r.Str("message"), "text", null);
                    }
                    else if (action == "ticket")
                    {
                        string n = r.Str("ticket");
                        if (n == "0" || n == "") { chat["ticket"] = null; Say(chat, me, "<p>Unlinked the ticket.</p>", "system", null); return Obj("ok", true); }
                        Dictionary<string, object> t = ToArr(DObj("status").ContainsKey("tickets") ? DObj("status")["tickets"] : null).OfType<Dictionary<string, object>>()
                            .FirstOrDefault(x => Regex.Replace(Convert.ToString(x.ContainsKey("number") ? x["number"] : ""), "[^0-9]", "") == n || Convert.ToString(x.ContainsKey("id") ? x["id"] : "") == n);
                        if (t == null) return Obj("ok", false, "error", "There is no ticket " + n + ".");
                        chat["ticket"] = Obj("number", t["number"], "subject", t.ContainsKey("subject") ? t["subject"] : "");
                        Say(chat, me, "<p>Linked ticket " + t["number"] + ".</p>", "system", null);
                    }
                    else if (action == "article")
                    {
                        Dictionary<string, object> a = DArr("articles").OfType<Dictionary<string, object>>().FirstOrDefault(x => Convert.ToString(x["id"]) == r.Str("article"));
                        if (a == null) return Obj("ok", false, "error", "There is no article " + r.Str("article") + ".");
                        Say(chat, me, "<p>Shared an article: <b>" + a["title"] + "</b></p>", "article", null);
                    }
                    else return Obj("ok", false, "error", "Unknown action " + action + ".");
                    return Obj("ok", true);
                }
            });
            Route("POST", "/lansavel/team-chat/{id}/upload", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                string name; byte[] bytes;
                if (!FilePart(r, out name, out bytes)) return new Reply(400, Obj("ok", false, "error", "No file was sent."));
                if (bytes.Length > 20 * 1024 * 1024) return new Reply(413, Obj("ok", false, "error", "That file is bigger than 20 MB."));
                string me = Who(r);
                lock (Sync)
                {
                    Dictionary<string, object> chat = ChatById(Chats(), r.Args["id"]);
                    if (chat == null) return new Reply(404, Obj("ok", false, "error", "No such chat."));
                    string n = ((int)State["msgId"] + 1).ToString();
                    State["chatfile:" + n] = Obj("name", name, "bytes", bytes);
                    string size = bytes.Length < 1024 ? bytes.Length + " B" : (bytes.Length / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
                    Say(chat, me, "", "file", Obj("url", Url + "/lansavel/team-chat/file/" + n, "name", name, "size", size));
                }
                return Obj("ok", true);
            });
        }

        /// <summary>The part named "file" of a multipart/form-data body: its file name and bytes.</summary>
        static bool FilePart(Req r, out string name, out byte[] bytes)
        {
            name = ""; bytes = null;
            Match b = Regex.Match(r.Http.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!b.Success) return false;
            string text = Encoding.GetEncoding(28591).GetString(r.Raw);   // one char per byte, so offsets are byte offsets
            string delim = "--" + b.Groups[1].Value;
            foreach (string part in text.Split(new[] { delim }, StringSplitOptions.None))
            {
                int head = part.IndexOf("\r\n\r\n");
                if (head < 0) continue;
                Match m = Regex.Match(part.Substring(0, head), "name=\"file\"; filename=\"([^\"]*)\"");
                if (!m.Success) continue;
                name = Encoding.UTF8.GetString(Encoding.GetEncoding(28591).GetBytes(m.Groups[1].Value));
                string body = part.Substring(head + 4);
                if (body.EndsWith("\r\n")) body = body.Substring(0, body.Length - 2);
                bytes = Encoding.GetEncoding(28591).GetBytes(body);
                return true;
            }
            return false;
        }
    }
}
