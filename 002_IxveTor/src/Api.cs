using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace IxveTor
{
    internal sealed class ApiResult
    {
        public int Status;
        public Dictionary<string, object> Data;
        public bool Ok { get { return Status == 200 && Data != null && Json.Bool(Data, "ok", false); } }
        public string Error = "";
    }

    internal static class Json
    {
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }
        public static int Int(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToInt32(v); } catch { return 0; }
        }
        public static double Num(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToDouble(v); } catch { return 0; }
        }
        public static bool Bool(Dictionary<string, object> d, string k, bool fallback)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || !(v is bool)) return fallback;
            return (bool)v;
        }
        public static object[] Arr(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            object[] o = v as object[]; if (o != null) return o;
            System.Collections.ArrayList l = v as System.Collections.ArrayList;
            return l == null ? null : l.ToArray();
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v)) return null;
            return v as Dictionary<string, object>;
        }
    }

    internal static class Api
    {
        public static ApiResult Post(string server, string path, Dictionary<string, object> body, string key)
        {
            ApiResult r = new ApiResult();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.UserAgent = "CALRIVAN-RMM-Agent/1.35.91";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;

                string json = new JavaScriptSerializer().Serialize(body ?? new Dictionary<string, object>());
                byte[] data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) Read(res, r);
            }
            catch (WebException wex)
            {
                HttpWebResponse res = wex.Response as HttpWebResponse;
                if (res != null) { using (res) Read(res, r); }
                else { r.Status = 0; r.Error = wex.Message; }
            }
            catch (Exception ex)
            {
                r.Status = 0; r.Error = ex.Message;
            }
            return r;
        }

        private static void Read(HttpWebResponse res, ApiResult r)
        {
            r.Status = (int)res.StatusCode;
            try
            {
                using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    if (text.Length > 2000000) return;
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = 4000000;
                    r.Data = js.DeserializeObject(text) as Dictionary<string, object>;
                    r.Error = Json.Str(r.Data, "error");
                }
            }
            catch { r.Data = null; }
            if (r.Error == "" && r.Status != 200) r.Error = "CALRIVAN PSA answered " + r.Status + ".";
        }
    }
}
