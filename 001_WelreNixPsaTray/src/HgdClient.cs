using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WelreNix.PsaTray
{
    internal sealed class HgdHttp
    {
        public int Status;
        public Dictionary<string, object> Data;
        /// <summary>
        /// True only for a 2xx reply whose JSON object has a boolean ok set to true.
        /// </summary>
        public bool Ok { get { return Status >= 200 && Status < 300 && Data != null && Data.ContainsKey("ok") && Data["ok"] is bool && (bool)Data["ok"]; } }
        public string Error = "";
    }

    // Sync service REST caller with an explicit bearer token, held in memory only.
    internal sealed class HgdClient
    {
        private readonly string url;
        private string token;
        /// <summary>
        /// The limit applies both ways: a larger reply leaves Data null, a larger body makes
        /// PostJson throw.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        public HgdClient(string url, string token) { this.url = url.TrimEnd('/'); this.token = token; }
        public void SetToken(string t) { token = t; }

        private HttpWebRequest Req(string method, string path, int timeoutMs)
        {
            var r = (HttpWebRequest)WebRequest.Create(url + path);
            r.Method = method;
            r.Accept = "application/json";
            r.UserAgent = "Portal-Drive";
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = timeoutMs;
            // Redirects are not followed, so the bearer header goes only to url; a 3xx status
            // fails Ok.
            r.AllowAutoRedirect = false;
            r.Headers["Authorization"] = "Bearer " + token;
            return r;
        }
        private static HgdHttp Read(HttpWebResponse res)
        {
            var h = new HgdHttp { Status = (int)res.StatusCode };
            using (var s = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                string js = s.ReadToEnd();
                // A body that is not a JSON object leaves Data null while Status keeps the HTTP
                // code.
                try { h.Data = Js.DeserializeObject(js) as Dictionary<string, object>; } catch { }
            }
            if (h.Data != null && h.Data.ContainsKey("error")) h.Error = Convert.ToString(h.Data["error"]);
            return h;
        }
        private HgdHttp Send(HttpWebRequest req, byte[] body)
        {
            try
            {
                if (body != null)
                {
                    req.ContentLength = body.Length;
                    using (var rs = req.GetRequestStream()) { rs.Write(body, 0, body.Length); }
                }
                using (var res = (HttpWebResponse)req.GetResponse()) return Read(res);
            }
            catch (WebException we)
            {
                // HttpWebRequest throws on error statuses; reading the attached response keeps the
                // server's error field. Status 0 means no reply at all, or one whose body could
                // not be read, as in the try above.
                var rr = we.Response as HttpWebResponse;
                if (rr != null) using (rr) { try { return Read(rr); } catch (Exception ex) { return new HgdHttp { Status = 0, Error = ex.Message }; } }
                return new HgdHttp { Status = 0, Error = we.Message };
            }
            catch (Exception ex) { return new HgdHttp { Status = 0, Error = ex.Message }; }
        }

        public HgdHttp Get(string path, int timeoutMs) { return Send(Req("GET", path, timeoutMs), null); }
        public HgdHttp PostJson(string path, object body)
        {
            var r = Req("POST", path, 60000);
            r.ContentType = "application/json";
            return Send(r, Encoding.UTF8.GetBytes(Js.Serialize(body)));
        }
        public HgdHttp PutBytes(string path, byte[] data, int offset, int count)
        {
            var r = Req("PUT", path, 120000);
            r.ContentType = "application/octet-stream";
            byte[] b = data;
            // A slice is copied out; the whole array is sent as is.
            if (offset != 0 || count != data.Length) { b = new byte[count]; Buffer.BlockCopy(data, offset, b, 0, count); }
            return Send(r, b);
        }
        // Range stream of a file in a library, straight into dest. Returns bytes written, -1 on I/O error.
        public long Range(string lib, string path, long offset, long length, Stream dest)
        {
            try
            {
                var r = Req("GET", "/v1/libs/" + Uri.EscapeDataString(lib) + "/file?path=" + Uri.EscapeDataString(path), 300000);
                r.Accept = "*/*";
                // The range end is inclusive: offset 100, length 50 asks for bytes 100-149. Length
                // 0 or less fetches the whole file.
                if (length > 0) r.AddRange(offset, offset + length - 1);
                using (var res = (HttpWebResponse)r.GetResponse())
                using (var st = res.GetResponseStream())
                {
                    // A server ignoring Range answers 200 from byte 0; that only fits when offset
                    // is 0.
                    if (length > 0 && res.StatusCode != HttpStatusCode.PartialContent && offset > 0) return -1;
                    var buf = new byte[256 * 1024]; long n = 0; int c;
                    long want = length > 0 ? length : long.MaxValue;   // a 200 from byte 0 is cut at the asked length
                    while (n < want && (c = st.Read(buf, 0, (int)Math.Min(buf.Length, want - n))) > 0) { dest.Write(buf, 0, c); n += c; }
                    return n;
                }
            }
            catch { return -1; }
        }
        public static string Escape(string s) { return Uri.EscapeDataString(s); }
    }
}
