// The TordaRio drive: the tray turns it on from an RMM check-in and asks the stand-in for its session, a
// locked folder is unlocked through AskUnlock, and HgdChunker + HgdClient talk to the stand-in's engine.
// Explorer's Cloud Files API is absent here, so the drive's start ends in its own "could not start".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class DriveTests
    {
        static object Data(string token)
        {
            return new Dictionary<string, object>
            {
                { "rmm", new Dictionary<string, object> { { "drive", new Dictionary<string, object> { { "on", true }, { "letter", "K" }, { "cache", "" } } } } },
                { "drive_session", new Dictionary<string, object> { { "token", token }, { "expires", 4102444800L }, { "quota", 10737418240L }, { "used", 0 },
                    { "libs", new object[] { new Dictionary<string, object> { { "id", "L1" }, { "name", "Docs" }, { "perm", "rw" }, { "locked", new[] { "Secret" } } } } } } },
                { "drive_passwords", new Dictionary<string, object> { { "L1:Secret", "open-sesame" } } },
            };
        }

        [Fact]
        public void CheckInTurnsTheDriveOnAndItsSessionAndUnlockComeFromTheServer()
        {
            string root = Temp.Dir("drive-root");
            Directory.CreateDirectory(Path.Combine(root, "Docs"));   // the library's folder exists, so no placeholder is asked of Windows
            TordaRioSync.RootOverride = root;
            TordaRioSync.StateOverride = Temp.Dir("drive-state");
            try
            {
                using (var stub = new StubHost(Data("drive-t1")))
                using (var tray = new TrayHost(stub))
                {
                    Assert.True(Temp.WaitFor(() => stub.Requests("/oblenia/agent/drive/session").Count > 0, 20000), "the check-in did not start the drive");
                    Assert.True(Temp.WaitFor(() => TordaRioSync.StatusText.StartsWith("TordaRio could not start"), 20000), TordaRioSync.StatusText);
                    Assert.True((bool)stub.Requests("/oblenia/agent/drive/session")[0]["auth"]);

                    Dictionary<string, object> s = TordaRioSync.AskSession();
                    Assert.Equal(true, s["ok"]);
                    Assert.Equal(stub.Url, s["url"]);
                    Assert.Equal("drive-t1", s["token"]);

                    Assert.Equal("Wrong password", TordaRioSync.Unlock("L1|Secret", "guess"));
                    Assert.Equal("", TordaRioSync.Unlock("L1|Secret", "open-sesame"));
                    Assert.Contains("L1:secret", ((object[])TordaRioSync.AskSession()["unlocked"]).Select(Convert.ToString));
                }
            }
            finally { TordaRioSync.RootOverride = null; TordaRioSync.StateOverride = null; }
        }

        [Fact]
        public void AnUploadSendsOnlyTheNeededChunksAndAStaleBaseIsRefused()
        {
            using (var stub = new StubHost(Data("drive-t2")))
            {
                var token = (string)((Dictionary<string, object>)Api.Post(stub.Url, "/oblenia/agent/drive/session", new Dictionary<string, object>(), StubHost.Key).Data)["token"];
                var client = new HgdClient(stub.Url, token);
                var bytes = new byte[600 * 1024];
                new Random(7).NextBytes(bytes);
                string hash;
                List<TordaRio.HgdChunk> chunks = TordaRio.HgdChunker.ChunkStream(new MemoryStream(bytes), out hash);
                Assert.True(chunks.Count > 1);
                Assert.Equal(bytes.Length, chunks.Sum(c => c.Length));

                Func<long, HgdHttp> upload = b => client.PostJson("/v1/libs/L1/upload", new Dictionary<string, object> { { "path", "a.bin" }, { "size", bytes.Length }, { "mtime", 0 }, { "hash", hash }, { "base", b },
                    { "chunks", chunks.Select(c => new Dictionary<string, object> { { "h", c.Hash }, { "n", c.Length } }).ToArray() } });
                HgdHttp up = upload(0);
                Assert.True(up.Ok, up.Error);
                var need = ((object[])up.Data["need"]).Select(Convert.ToString).ToList();
                Assert.Equal(chunks.Select(c => c.Hash).Distinct().OrderBy(h => h), need.OrderBy(h => h));
                foreach (var c in chunks) Assert.True(client.PutBytes("/v1/uploads/" + up.Data["id"] + "/" + c.Hash, bytes, (int)c.Offset, c.Length).Ok);
                HgdHttp done = client.PostJson("/v1/uploads/" + up.Data["id"] + "/commit", new Dictionary<string, object>());
                Assert.True(done.Ok, done.Error);
                Assert.Equal(1, Convert.ToInt32(((Dictionary<string, object>)done.Data["entry"])["ver"]));

                var back = new MemoryStream();
                Assert.Equal(bytes.Length, client.Range("L1", "a.bin", 0, 0, back));
                Assert.Equal(bytes, back.ToArray());

                HgdHttp stale = upload(0);
                Assert.Equal(409, stale.Status);
                Assert.Equal("conflict", stale.Error);
            }
        }
    }
}
