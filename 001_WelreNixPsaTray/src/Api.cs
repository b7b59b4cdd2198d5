using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace WelreNix.PsaTray
{
    // Minimal caller for the agent API.
    internal sealed class ApiResult
    {
        public int Status;
        public Dictionary<string, object> Data;
        public string Error = "";
        /// <summary>
        /// Ok needs a 200 status, a parsed JSON object and a true "ok" field. A 200 with any other
        /// body is not Ok.
        /// </summary>
        public bool Ok { get { return Status == 200 && Data != null && Json.Bool(Data, "ok"); } }
    }

    internal static class Api
    {
        public static string CleanServer(string typed)
        {
            if (string.IsNullOrWhiteSpace(typed)) return null;
            string t = typed.Trim();
            // A bare host is given https. Plain http is accepted only for a loopback address.
            if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                t = "https://" + t;
            Uri u;
            if (!Uri.TryCreate(t, UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)) return null;
            // Only scheme, host and port are kept, so a typed path or query is dropped.
            return u.GetLeftPart(UriPartial.Authority);
        }

        public static ApiResult Post(string server, string path, Dictionary<string, object> body, string key) { return Post(server, path, body, key, 20000); }

        public static ApiResult Get(string server, string path, string key, int timeoutMs)
        {
            var r = new ApiResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "GET"; req.Accept = "application/json"; req.UserAgent = "HG-PSA-Tray/1.35.96";
                // With redirects off, a 3xx comes back as its own status and the request, with its
                // bearer header, is never re-sent elsewhere.
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;
                using (var res = (HttpWebResponse)req.GetResponse()) Read(res, r);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                // Error statuses still carry a body, so the server's "error" text is read the same
                // way as on success.
                if (res != null) using (res) Read(res, r);
                else { r.Status = 0; r.Error = ex.Message; }
            }
            catch (Exception ex) { r.Status = 0; r.Error = ex.Message; }
            return r;
        }

        public static ApiResult Post(string server, string path, Dictionary<string, object> body, string key, int timeoutMs)
        {
            var r = new ApiResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
                req.UserAgent = "HG-PSA-Tray/1.35.96"; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;
                var js = new JavaScriptSerializer();
                // A null body is sent as "{}".
                byte[] bytes = Encoding.UTF8.GetBytes(js.Serialize(body ?? new Dictionary<string, object>()));
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (var res = (HttpWebResponse)req.GetResponse()) Read(res, r);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                if (res != null) using (res) Read(res, r);
                else { r.Status = 0; r.Error = ex.Message; }
            }
            catch (Exception ex) { r.Status = 0; r.Error = ex.Message; }
            return r;
        }

        // POST a JSON document built by the caller, bypassing the serializer.
        public static ApiResult PostRaw(string server, string path, string json, string key)
        {
            var r = new ApiResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
                req.UserAgent = "HG-PSA-Tray/1.35.96"; req.Timeout = 60000; req.ReadWriteTimeout = 60000; req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;
                byte[] bytes = Encoding.UTF8.GetBytes(json ?? "{}");
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (var res = (HttpWebResponse)req.GetResponse()) Read(res, r);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                if (res != null) using (res) Read(res, r);
                else { r.Status = 0; r.Error = ex.Message; }
            }
            catch (Exception ex) { r.Status = 0; r.Error = ex.Message; }
            return r;
        }

        private static void Read(HttpWebResponse res, ApiResult r)
        {
            r.Status = (int)res.StatusCode;
            try
            {
                using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    // A body over 2,000,000 characters leaves Data null. On a 200 that gives Ok
                    // false with an empty Error.
                    if (text.Length > 2000000) return;
                    var js = new JavaScriptSerializer { MaxJsonLength = 4000000 };
                    r.Data = js.DeserializeObject(text) as Dictionary<string, object>;
                    r.Error = Json.Str(r.Data, "error");
                }
            }
            catch { r.Data = null; }
            // For example, a 503 with no "error" field gives "HG PSA answered 503.".
            if (r.Error == "" && r.Status != 200) r.Error = "HG PSA answered " + r.Status + ".";
        }

        // POSTs a real file as multipart/form-data with the key in a header, so a
        // customer's long bearer key never travels in a URL or its query string.
        public static ApiResult Upload(string server, string path, string filePath, string key)
        {
            var r = new ApiResult();
            string boundary = "hgpsa" + Guid.NewGuid().ToString("N");
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.UserAgent = "HG-PSA-Tray/1.35.96"; req.Timeout = 120000; req.ReadWriteTimeout = 120000; req.AllowAutoRedirect = false;
                req.AllowWriteStreamBuffering = false; // stream big recordings straight to the proxy
                // Chunked sending means no Content-Length is needed, so the file is never measured
                // or read ahead.
                req.SendChunked = true;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;
                // Quotes are stripped from the file name so it cannot end the quoted filename
                // parameter early.
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath).Replace("\"", "") + "\"\r\n" +
                    "Content-Type: application/octet-stream\r\n\r\n");
                // The leading CRLF ends the file data. The closing boundary with "--" ends the
                // form.
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                using (var s = req.GetRequestStream())
                using (var fs = File.OpenRead(filePath))
                {
                    s.Write(head, 0, head.Length); fs.CopyTo(s); s.Write(tail, 0, tail.Length);
                }
                using (var res = (HttpWebResponse)req.GetResponse()) Read(res, r);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                if (res != null) using (res) Read(res, r);
                else { r.Status = 0; r.Error = ex.Message; }
            }
            catch (Exception ex) { r.Status = 0; r.Error = ex.Message; }
            return r;
        }

        // Fast POST of raw bytes with a short timeout and reused (keep-alive)
        // connection, so a frequent heartbeat adds negligible delay.
        public static ApiResult PostRaw(string server, string path, byte[] data, string key)
        {
            var r = new ApiResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST"; req.ContentType = "application/octet-stream";
                req.UserAgent = "HG-PSA-Tray/1.35.96";
                req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.AllowAutoRedirect = false;
                // Skipping Expect: 100-continue saves a round trip before the body is sent. These
                // ServicePoint settings are shared by every request to the same host.
                req.KeepAlive = true; req.ServicePoint.Expect100Continue = false;
                req.ServicePoint.UseNagleAlgorithm = false; req.ServicePoint.ConnectionLimit = 8;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var res = (HttpWebResponse)req.GetResponse()) Read(res, r);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                if (res != null) using (res) Read(res, r);
                else { r.Status = 0; r.Error = ex.Message; }
            }
            catch (Exception ex) { r.Status = 0; r.Error = ex.Message; }
            return r;
        }

        // Reads an audio body; returns null unless the remote answers 200 with an audio
        // content-type, and caps the body at 8 MB.
        public static byte[] PostForAudio(string server, string path, Dictionary<string, object> body, string key, int timeoutMs)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "audio/mpeg";
                req.UserAgent = "HG-PSA-Tray/1.35.96"; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;
                var js = new JavaScriptSerializer();
                byte[] bytes = Encoding.UTF8.GetBytes(js.Serialize(body ?? new Dictionary<string, object>()));
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (var res = (HttpWebResponse)req.GetResponse())
                {
                    string contentType = (res.ContentType ?? "").ToLowerInvariant();
                    if (res.StatusCode != HttpStatusCode.OK || contentType.IndexOf("audio") < 0) return null;
                    using (var s = res.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        var chunk = new byte[16384]; int n; int total = 0;
                        while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            // The size check runs before the chunk is written, so anything over
                            // 8,388,608 bytes returns null, not a partial body.
                            total += n; if (total > 8 * 1024 * 1024) return null;
                            ms.Write(chunk, 0, n);
                        }
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        // A link may only point at the same host we talk to.
        public static void Open(string server, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            Uri link, srv;
            if (!Uri.TryCreate(url, UriKind.Absolute, out link) || !Uri.TryCreate(server, UriKind.Absolute, out srv)) return;
            // The link must match the server's scheme, host and port exactly, with host case
            // ignored.
            if (link.Scheme != srv.Scheme || !string.Equals(link.Authority, srv.Authority, StringComparison.OrdinalIgnoreCase)) return;
            // Shell execute hands the URL to the default browser.
            try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }
    }
}
