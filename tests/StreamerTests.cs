// The service's remote screen (002 SysStreamer) behind its signature checks: a session's signalling with the
// SIPSorcery stand-in against the stand-in server, and the viewer's "files" channel and quality (RemoteFiles,
// reached by reflection: the tray compiles the same class).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using IxveTor;
using Xunit;

namespace Tests
{
    public class StreamerTests
    {
        const string Remote = "/oblenia/agent/service/remote";
        static readonly Type Files = typeof(SysStreamer).Assembly.GetType("HGShared.RemoteFiles");
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();

        static Dictionary<string, object> Live(string codec)
        {
            string offer = "v=0\r\no=- 1 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0 1\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\n"
                + "a=mid:0\r\na=recvonly\r\na=rtpmap:96 " + codec + "/90000\r\nm=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:1\r\n";
            return new Dictionary<string, object> { { "mode", "webrtc" }, { "id", "s1" }, { "offer", offer },
                { "ice_servers", new object[] { new Dictionary<string, object> { { "urls", "stun:127.0.0.1:3478" } } } } };
        }

        static Dictionary<string, object> Handle(object request, bool control, Action<string> act = null)
        {
            string reply = (string)TrayHost.Call(Files, "Handle", Ser.Serialize(request), control, true, act ?? (s => { }));
            return (Dictionary<string, object>)Ser.DeserializeObject(reply);
        }

        [Fact]
        public void SessionPostsItsAnswerAndCandidatesAndEndsWhenTheServerDropsIt()
        {
            // an unsigned build never loads the encoder, so the streamer's loop stays off
            Assert.False((bool)TrayHost.Call(typeof(SysStreamer), "EnsureHgcap"));
            Assert.Equal("gpu=unsigned-service", TrayHost.Get<string>(typeof(SysStreamer), "diag"));
            using (var stub = new StubHost())
            {
                var live = Live("H264");
                stub.Write(new { remote = new { hot = true, live } });
                Exception failed = null;
                TrayHost.Set(typeof(SysStreamer), "running", true);
                var t = new Thread(() => { try { TrayHost.Call(typeof(SysStreamer), "RunSession", live, stub.Url, StubHost.Key); } catch (Exception e) { failed = e; } }) { IsBackground = true };
                try
                {
                    t.Start();
                    Func<List<Dictionary<string, object>>> rtc = () => { lock (stub.Server.Sync) { object l; return stub.Server.State.TryGetValue("remote:rtc", out l) ? ((List<object>)l).Cast<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>(); } };
                    Assert.True(Temp.WaitFor(() => rtc().Any(r => r.ContainsKey("ice")), 8000), "no candidates posted");
                    var first = rtc()[0];
                    Assert.Equal("s1", first["session"]);
                    var answer = (Dictionary<string, object>)Ser.DeserializeObject((string)first["answer"]);
                    Assert.Equal("answer", answer["type"]);
                    Assert.Contains("a=rtpmap:96 H264/90000", (string)answer["sdp"]);
                    Assert.Contains(rtc().SelectMany(r => r.ContainsKey("ice") ? (object[])r["ice"] : new object[0]), c => ((string)((Dictionary<string, object>)c)["candidate"]).Contains("typ host"));
                    // once the server has acknowledged the answer it is not sent again
                    Assert.True(Temp.WaitFor(() => rtc().Count >= 2, 5000));
                    Assert.False(rtc().Last().ContainsKey("answer"));
                    stub.Write(new { remote = new { hot = false } });
                    Assert.True(t.Join(6000), "the session did not end when live was dropped");
                    Assert.Null(failed);
                }
                finally { TrayHost.Set(typeof(SysStreamer), "running", false); t.Join(6000); }
            }
        }

        [Fact]
        public void OfferWithoutH264IsReportedAsRejected()
        {
            using (var stub = new StubHost())
            {
                TrayHost.Set(typeof(SysStreamer), "running", true);
                try { TrayHost.Call(typeof(SysStreamer), "RunSession", Live("VP8"), stub.Url, StubHost.Key); }
                finally { TrayHost.Set(typeof(SysStreamer), "running", false); }
                Assert.StartsWith("offer rejected", TrayHost.Get<string>(typeof(SysStreamer), "diag"));
                Assert.Empty(stub.Requests(Remote));
            }
        }

        [Fact]
        public void FilesAreListedAndSentOnlyUnderControl()
        {
            string dir = Temp.Dir("files"), file = Path.Combine(dir, "notes.txt");
            File.WriteAllText(file, "hello");
            var acts = new List<string>();
            var list = Handle(new { op = "list", path = dir }, true);
            Assert.True((bool)list["ok"]);
            Assert.Contains(((object[])list["entries"]).Cast<Dictionary<string, object>>(), e => (string)e["name"] == "notes.txt" && Convert.ToInt32(e["size"]) == 5);
            var get = Handle(new { op = "get", path = file, offset = 0 }, true, acts.Add);
            Assert.Equal("hello", Encoding.UTF8.GetString(Convert.FromBase64String((string)get["data"])));
            Assert.True((bool)get["eof"]);
            Assert.Equal(new[] { "download " + file + " (5 bytes) as SYSTEM" }, acts);
            var refused = Handle(new { op = "get", path = file, offset = 0 }, false);
            Assert.False((bool)refused["ok"]);
            Assert.False(refused.ContainsKey("data"));
        }

        [Fact]
        public void WithdrawnControlCancelsAnUpload()
        {
            string target = Path.Combine(Temp.Dir("files"), "up.bin");
            var told = new List<string>();
            TrayHost.Set(Files, "Outbound", (Action<string>)told.Add);
            try
            {
                Assert.True((bool)Handle(new { op = "put", id = "u1", path = target, offset = 0, data = Convert.ToBase64String(new byte[10]) }, true)["ok"]);
                Assert.True(File.Exists(target + ".part"));
                TrayHost.Call(Files, "Reset");
                Assert.False(File.Exists(target + ".part"));
                Assert.Contains("cancelled", told.Single());
                var late = Handle(new { op = "put", id = "u1", path = target, offset = 10, data = "", last = true }, true);
                Assert.False((bool)late["ok"]);
                Assert.False(File.Exists(target));
            }
            finally { TrayHost.Call(Files, "EndSession"); }
        }

        [Fact]
        public void QualityChoiceChangesWidthFpsAndBitRate()
        {
            Func<int[]> q = () => { var a = new object[] { 1920, 2560, 1440, 0, 0, 0 }; Files.GetMethod("QualityFor").Invoke(null, a); return new[] { (int)a[3], (int)a[4], (int)a[5] }; };
            try
            {
                int v = TrayHost.Get<int>(Files, "QVersion");
                var auto = q();
                Assert.Equal(new[] { 1920, 30 }, auto.Take(2));
                // a view-only technician may choose the picture too
                Assert.True((bool)Handle(new { op = "quality", level = "low" }, false)["ok"]);
                Assert.Equal(v + 1, TrayHost.Get<int>(Files, "QVersion"));
                var low = q();
                Assert.True(low[0] == 1280 && low[1] == 15 && low[2] < auto[2], string.Join(",", low));
                Handle(new { op = "quality", level = "high" }, false);
                var high = q();
                Assert.True(high[0] == 2560 && high[2] > auto[2], string.Join(",", high));
                Assert.False((bool)Handle(new { op = "quality", level = "ultra" }, false)["ok"]);
            }
            finally { TrayHost.Call(Files, "EndSession"); }
        }
    }
}
