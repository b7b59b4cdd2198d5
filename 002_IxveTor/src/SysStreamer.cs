using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SIPSorcery.Net;

namespace IxveTor
{
	internal static class SysStreamer
	{
		//The app's logo for the remote-help cobrand header fallback.
		const string LOGO_RES = "IxveTor.mark.png";
		static volatile bool running;
		static volatile bool reoffered;
		static volatile string diag = "";
		static volatile string connState = "new";
		static volatile string lastErr = "";
		static volatile string lastDims = "";
		static volatile string gpuInfo = "";
		static bool hgcapReady;
		static bool hgcapTried;
		static volatile bool sConnected;
		static volatile bool sControl;
		static volatile int sMonitor;
		static volatile int sScreens;
		static volatile int sShown;
		static int framesSent;
		static Rect capRect;
		static System.Collections.Concurrent.BlockingCollection<Action> filesQ;
		static DateTime standDownUntil = DateTime.MinValue;
		static DateTime hgcapRetry = DateTime.MinValue;
		public static void Start()
		{
			running = true;
			new Thread(Loop) { IsBackground = true, Name = "CALRIVAN Remote SYSTEM streamer" }.Start();
		}

		static void Loop()
		{
			SetDpiAware();
			Thread.Sleep(5000);
			while(running)
			{
				var fast = false;
				try
				{
					var server = Store.Server;
					var key = Store.Key;
					if(server != "" && key != "" && EnsureHgcap())
					{
						//only stream while no user is signed in at the console and this
						//worker has not stood down after a session that sent no picture
						var stream = DateTime.UtcNow >= standDownUntil && !SignedIn();
						var post = new Dictionary<string, object> {
							{ "stream", stream ? 1 : 0 }, { "version", "1.35.91" },
						};
						string user; post["signed_in"] = SignedIn(out user) ? 1 : 0; post["user"] = user;
						post["diag"] = diag;
						var r = Api.Post(server, "/oblenia/agent/service/remote", post, key);
						if(r != null && r.Ok)
						{
							fast = Json.Bool(r.Data, "hot", false);
							var live = Json.Obj(r.Data, "live");
							if(stream
							&& live != null && Json.Str(live, "mode") == "webrtc" && Json.Str(live, "offer") != "")
							{
								framesSent = 0;
								try { RunSession(live, server, key); }
								catch(Exception e) { diag = "session " + e.GetType().Name; }
								if(framesSent == 0 && !reoffered)
								{
									//a session that never sent a picture: stand this worker down for a while
									standDownUntil = DateTime.UtcNow.AddMinutes(10);
									diag = "stood down: last session sent no picture (" + lastErr + connState + ")";
								}
								fast = true;
							}
						}
					}
				}
				catch {}
				Thread.Sleep(fast ? 1500 : 6000);
			}
		}

		//ensure hgcap.dll is on disk AND loaded, from its own path
		static bool EnsureHgcap()
		{
			if(hgcapReady) return true;
			//retry at most every 30 min
			if(hgcapTried && DateTime.UtcNow < hgcapRetry) return false;
			hgcapTried = true;
			hgcapRetry = DateTime.UtcNow.AddMinutes(30);
			try
			{
				//only ever load the encoder when it carries the same signer as this service
				var own = Authenticode.Own();
				if(own == "") { diag = "gpu=unsigned-service"; return false; }
				var p = Path.Combine(Store.Dir, "hgcap.dll");
				byte[] bytes;
				using(var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(SysStreamer).Namespace + ".hgcap.dll"))
				{
					if(s == null) { diag = "gpu=none"; return false; }
					using(var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
				}
				bool same = false; try { same = File.Exists(p) && File.ReadAllBytes(p).SequenceEqual(bytes); } catch {}
				if(!same) { try { File.WriteAllBytes(p, bytes); } catch {} }
				if(!string.Equals(Authenticode.Subject(p), own, StringComparison.Ordinal))
				{ diag = "gpu=bad-signature"; return false; }
				hgcapReady = LoadLibrary(p) != IntPtr.Zero;
				diag = hgcapReady ? "gpu=ok" : "gpu=load-failed " + Marshal.GetLastWin32Error();
				return hgcapReady;
			}
			catch(Exception e) { diag = "gpu=" + e.GetType().Name; return false; }
		}

		//one capture-offer loop
		static void RunSession(Dictionary<string, object> live, string server, string key)
		{
			var id = Json.Str(live, "id");
			var offer = Json.Str(live, "offer");
			//Accept either form the hub carries, a bare browser SDP string or a
			//{type,sdp} envelope.
			var offerSdp = offer;
			if(offerSdp.TrimStart().StartsWith("{")) {
				try {
					var env = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(offerSdp) as Dictionary<string, object>;
					if(env != null) offerSdp = Json.Str(env, "sdp");
				} catch {}
			}
			if(id == "" || offerSdp == "") return;
			reoffered = false;
			sRunning = true;
			sConnected = false;
			framesSent = 0;
			lastErr = "";
			lastDims = "";
			connState = "new";
			sControl = Json.Bool(live, "control", false);
			HGShared.RemoteFiles.BrandFrom(Json.Str(live, "brand"), Json.Str(live, "brand_logo"));
			if(HGShared.RemoteFiles.DefaultLogo == null)
				try { using(var ls = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(LOGO_RES))
					if(ls != null) HGShared.RemoteFiles.DefaultLogo = new System.Drawing.Bitmap(ls); } catch {}
			sMonitor = Json.Int(live, "monitor");
			lock(inputQ) inputQ.Clear();
			RTCPeerConnection pc = null;
			Thread captureThread = null;
			Thread inputThread = null;
			var pendingOut = new List<object>();
			var pendingLock = new object();
			int bIceSeen = 0;
			bool answerAcked = false;
			try
			{
				var ice = Json.Arr(live, "ice_servers");
				var conf = new RTCConfiguration { iceServers = ParseIceServers(ice) };
				var stunHost = StunHost(ice);
				conf.X_BindAddress = LocalIPv4For(stunHost != "" ? stunHost : "stun.example");
				pc = new RTCPeerConnection(conf);
				var track = new MediaStreamTrack(new List<SIPSorceryMedia.Abstractions.VideoFormat> {
					new SIPSorceryMedia.Abstractions.VideoFormat(SIPSorceryMedia.Abstractions.VideoCodecsEnum.H264, 102, 90000, "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f"),
				}, MediaStreamStatusEnum.SendOnly);
				pc.addTrack(track);
				pc.onicecandidate += c => {
					if(c == null || string.IsNullOrEmpty(c.candidate)) return;
					var o = new Dictionary<string, object>();
					o["candidate"] = c.candidate;
					o["sdpMid"] = c.sdpMid;
					o["sdpMLineIndex"] = c.sdpMLineIndex;
					lock(pendingLock) pendingOut.Add(o);
				};
				pc.onconnectionstatechange += state => {
					connState = state.ToString();
					if(state == RTCPeerConnectionState.connected) { sConnected = true; return; }
					if(state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.closed) sRunning = false;
				};
				pc.oniceconnectionstatechange += state => {
					if(state == RTCIceConnectionState.connected) sConnected = true;
				};
				pc.ondatachannel += dc => {
					//Files-protocol channel: one request -> one reply, on its own worker
					if(dc.label == "files") {
						HGShared.RemoteFiles.Outbound = s => { try { dc.send(s); } catch {} };
						dc.onmessage += (chan, proto, data) => {
							try
							{
								if(data == null || data.Length == 0) return;
								var request = Encoding.UTF8.GetString(data);
								filesQ.Add(() => { try {
									var reply = HGShared.RemoteFiles.Handle(request, sControl, true, Act);
									if(reply != null) dc.send(reply);
								} catch {} });
							} catch {}
						};
						return;
					}
					//Input runs on its own worker, off the channel's receive callback
					dc.onmessage += (chan, proto, data) => {
						try
						{
							if(data == null || data.Length == 0 || !sControl) return;
							var s = Encoding.UTF8.GetString(data);
							lock(inputQ)
							{
								if(inputQ.Count < 500) inputQ.Enqueue(s);
								Monitor.Pulse(inputQ);
							}
						}
						catch {}
					};
				};
				//file requests run serially on this one worker
				filesQ = new System.Collections.Concurrent.BlockingCollection<Action>(64);
				var fq = filesQ;
				new Thread(() => {
					try { foreach(var work in fq.GetConsumingEnumerable()) { try { work(); } catch {} } }
					catch {}
				}) { IsBackground = true, Name = "CALRIVAN Remote files" }.Start();
				if(pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offerSdp }) != SetDescriptionResultEnum.OK)
				{
					//sipsorcery returns a code instead of throwing
					diag = "offer rejected (no H.264 in the browser offer?)";
					return;
				}
				bIceSeen = ApplyRemoteIce(pc, Json.Arr(live, "b_ice"), 0);
				var answer = pc.createAnswer(null);
				pc.setLocalDescription(answer);
				captureThread = new Thread(() => CaptureLoop(pc, Math.Max(640, Json.Int(live, "width") > 0 ? Json.Int(live, "width") : 1920)))
				{ IsBackground = true, Name = "CALRIVAN Remote capture" };
				captureThread.Start();
				inputThread = new Thread(InputLoop) { IsBackground = true, Name = "CALRIVAN Remote input" };
				inputThread.Start();
				var hardEnd = DateTime.UtcNow.AddHours(2);
				var connectBy = DateTime.UtcNow.AddSeconds(25);
				while(running && sRunning && DateTime.UtcNow < hardEnd)
				{
					if(!sConnected && DateTime.UtcNow > connectBy)
					{
						diag = "gave up: no connection in 25 s (" + connState + ")";
						return;
					}
					Dictionary<string, object> rtc = new Dictionary<string, object>();
					rtc["session"] = id;
					if(!answerAcked) rtc["answer"] = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
						new Dictionary<string, object> { { "type", "answer" }, { "sdp", answer.sdp } });
					object[] candidates;
					lock(pendingLock) { candidates = pendingOut.ToArray(); pendingOut.Clear(); }
					if(candidates.Length > 0) rtc["ice"] = candidates;
					rtc["diag"] = "SYSTEM streamer " + gpuInfo + " conn=" + connState + " sent=" + framesSent + (lastDims != "" ? " " + lastDims : "") + (lastErr != "" ? " err=" + lastErr : "");
					rtc["screens"] = sScreens;
					rtc["shown"] = sShown;
					var acts = TakeActions();
					if(acts.Length > 0) rtc["actions"] = acts;
					//a failed post must not destroy the live pair
					Dictionary<string, object> body = new Dictionary<string, object>();
					body["stream"] = 1;
					string user; body["signed_in"] = SignedIn(out user) ? 1 : 0; body["user"] = user;
					body["rtc"] = rtc;
					ApiResult reply = null;
					try { reply = Api.Post(server, "/oblenia/agent/service/remote", body, key); }
					catch { reply = null; }
					if(reply != null && reply.Ok) answerAcked = true;
					//only an answered reply that dropped or replaced the session ends the pair
					var latest = reply != null ? Json.Obj(reply.Data, "live") : null;
					if(reply != null && reply.Ok) { if(latest == null) break; if(Json.Str(latest, "id") != id) return; }
					//a fresh offer: end the pair so the outer loop answers it
					if(latest != null && Json.Str(latest, "offer") != "" && Json.Str(latest, "offer") != offer) { reoffered = true; return; }
					if(latest != null)
					{
						bIceSeen = ApplyRemoteIce(pc, Json.Arr(latest, "b_ice"), bIceSeen);
					}
					//live control toggling (Manage opens view-only until the tech takes control)
					if(latest != null)
					{
						var control = Json.Bool(latest, "control", false);
						if(sControl && !control) {
							//release held keys behind any queued input frame
							lock(inputQ) {
								inputQ.Clear();
								inputQ.Enqueue("{\"kind\":\"release\"}");
								Monitor.Pulse(inputQ);
							}
							ThreadPool.QueueUserWorkItem(_ => HGShared.RemoteFiles.Reset());
						}
						sControl = control;
						var mon = Json.Int(latest, "monitor");
						if(mon >= -1 && mon <= 16) sMonitor = mon;
					}
					Thread.Sleep(1200);
				}
			}
			finally
			{
				sRunning = false;
				lock(inputQ) { inputQ.Clear(); inputQ.Enqueue("{\"kind\":\"release\"}"); Monitor.PulseAll(inputQ); }
				try { if(captureThread != null) captureThread.Join(3000); } catch {}
				try { if(inputThread != null) inputThread.Join(2000); } catch {}
				try { if(pc != null) pc.close(); } catch {}
				try { if(filesQ != null) filesQ.CompleteAdding(); } catch {}
				try { HGShared.RemoteFiles.EndSession(); } catch {}
			}
		}

		//actions reported with the next session POST
		static readonly List<string> actions = new List<string>();
		static void Act(string what) { lock(actions) { if(actions.Count < 200) actions.Add(what); } }
		static string[] TakeActions()
		{
			lock(actions) { var a = actions.ToArray(); actions.Clear(); return a; }
		}

		//Is a user signed in at the console right now? False when there is no console
		//session or its user name is blank, true otherwise (also when the query fails).
		static bool SignedIn() { string u; return SignedIn(out u); }
		//as above, also naming who (domain\user when the domain is known)
		static bool SignedIn(out string who)
		{
			who = "";
			IntPtr name = IntPtr.Zero, domain = IntPtr.Zero;
			try
			{
				uint sid = WTSGetActiveConsoleSessionId();
				if(sid == 0xFFFFFFFF) return false;
				uint bytes;
				if(!WTSQuerySessionInformation(IntPtr.Zero, sid, 5, out name, out bytes) || name == IntPtr.Zero)
				{
					return true;
				}
				var user = Marshal.PtrToStringUni(name).Trim();
				if(user == "") return false;
				var dom = "";
				if(WTSQuerySessionInformation(IntPtr.Zero, sid, 7, out domain, out bytes) && domain != IntPtr.Zero)
					dom = Marshal.PtrToStringUni(domain).Trim();
				who = dom != "" ? dom + "\\" + user : user;
				return true;
			}
			catch { return true; }
			finally { if(name != IntPtr.Zero) WTSFreeMemory(name); if(domain != IntPtr.Zero) WTSFreeMemory(domain); }
		}

		static volatile bool sRunning;
		static readonly Queue<string> inputQ = new Queue<string>();
		static void InputLoop()
		{
			//input is applied on this thread, pointed at the current input desktop
			IntPtr inputDesk = IntPtr.Zero;
			try { while(true)
			{
				string s = null;
				lock(inputQ)
				{
					while(inputQ.Count == 0 && sRunning) Monitor.Wait(inputQ, 500);
					if(inputQ.Count > 0) s = inputQ.Dequeue();
					else if(!sRunning) break;
				}
				if(s == null) continue;
				//control toggled off: drop the frame, but never a release
				bool release = s.IndexOf("\"release\"", StringComparison.Ordinal) >= 0;
				if(!sControl && !release) continue;
				inputDesk = InputBroker.PointAtInputDesktop(inputDesk);
				InputBroker.ApplyBatch(ToDesktopFractions(s));
				if(!sRunning && release) break;
			} }
			catch {}
			finally {
				try { InputBroker.ReleaseAllHeld(); } catch {}
				if(inputDesk != IntPtr.Zero) { try { CloseDesktop(inputDesk); } catch {} }
			}
		}

		//The browser's pointer is a fraction of the captured rect; re-express each
		//x/y as a fraction of the virtual desktop.
		static string ToDesktopFractions(string json)
		{
			Rect cap; lock(capLock) cap = capRect;
			Rect vs = VirtualScreen();
			if(cap.W <= 0 || vs.W <= 0 || (cap.X == vs.X && cap.Y == vs.Y && cap.W == vs.W && cap.H == vs.H)) return json;
			try
			{
				var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
				object top = ser.DeserializeObject(json);
				object[] ev = top as object[] ?? new object[] { top };
				foreach(var e in ev)
				{
					var m = e as Dictionary<string, object>;
					if(m == null || !m.ContainsKey("x") || !m.ContainsKey("y")) continue;
					double fx = Math.Max(0, Math.Min(1, Json.Num(m, "x")));
					double fy = Math.Max(0, Math.Min(1, Json.Num(m, "y")));
					//pixel on capture rect, then re-express on the virtual desktop
					double px = cap.X + fx * (cap.W - 1), py = cap.Y + fy * (cap.H - 1);
					m["x"] = (px - vs.X) / Math.Max(1, vs.W - 1);
					m["y"] = (py - vs.Y) / Math.Max(1, vs.H - 1);
				}
				return ser.Serialize(ev);
			}
			catch { return json; }
		}

		//capture loop: GPU frames from hgcap, or a GDI grab pushed into the encoder
		static void CaptureLoop(RTCPeerConnection pc, int maxWidth)
		{
			int fps = 30;
			int frameMs = 1000 / fps;
			int qVersion = HGShared.RemoteFiles.QVersion;
			var connectBy = DateTime.UtcNow.AddSeconds(15);
			while(sRunning && !sConnected && DateTime.UtcNow < connectBy) Thread.Sleep(100);
			var buf = new byte[8 * 1024 * 1024];
			IntPtr enc = IntPtr.Zero;
			var encRect = default(Rect);
			var clock = System.Diagnostics.Stopwatch.StartNew();
			long lastMs = -1;
			DateTime lastGrab = DateTime.MinValue;
			IntPtr grabDesk = IntPtr.Zero;
			try
			{
				while(running && sRunning && sConnected)
				{
					var started = DateTime.UtcNow;
					int count, shown;
					var rect = CaptureRect(sMonitor, out count, out shown);
					sScreens = count;
					sShown = shown;
					int q = HGShared.RemoteFiles.QVersion;
					//(re)open the encoder when the screen or the quality changes
					if(enc == IntPtr.Zero || !rect.Same(encRect) || q != qVersion)
					{
						qVersion = q;
						if(enc != IntPtr.Zero) { try { hgcap_close(enc); } catch {} enc = IntPtr.Zero; }
						int width, kbps;
						HGShared.RemoteFiles.QualityFor(maxWidth, rect.W, rect.H, out width, out fps, out kbps);
						frameMs = Math.Max(16, 1000 / fps);
						enc = hgcap_open(rect.X, rect.Y, rect.X + rect.W, rect.Y + rect.H, width, fps, kbps, 0);
						if(enc == IntPtr.Zero) { lastErr = "gpu open failed"; Thread.Sleep(1000); continue; }
						encRect = rect;
						lock(capLock) capRect = rect;
						try
						{
							var info = new StringBuilder(256);
							hgcap_info(enc, info, info.Capacity);
							gpuInfo = "gpu=" + info.ToString();
						}
						catch {}
					}
					int len = 0, key = 0;
					int rc = shown == -1 ? -2 : hgcap_frame(enc, frameMs, buf, buf.Length, out len, out key);
					if(rc == -2)
					{
						//no GPU frame for this rect: grab with GDI, at most every 66 ms
						if((DateTime.UtcNow - lastGrab).TotalMilliseconds < 66) { Thread.Sleep(10); continue; }
						lastGrab = DateTime.UtcNow;
						grabDesk = InputBroker.PointAtInputDesktop(grabDesk);
						rc = PushGrab(enc, rect, buf, out len, out key);
					}
					if(rc == 1 && len > 0)
					{
						long now = clock.ElapsedMilliseconds;
						uint duration = lastMs < 0 ? 3000u : (uint)Math.Max(1L, (now - lastMs) * 90);
						lastMs = now;
						var frame = new byte[len];
						Buffer.BlockCopy(buf, 0, frame, 0, len);
						try
						{
							pc.SendVideo(duration, frame);
							framesSent++;
							lastDims = "h264 " + rect.W + "x" + rect.H;
						}
						catch(Exception ex) { lastErr = ex.GetType().Name; }
					}
					else if(rc < 0 && rc != -2)
					{
						lastErr = "gpu rc=" + rc;
						Thread.Sleep(50);
					}
					int rest = frameMs - (int)(DateTime.UtcNow - started).TotalMilliseconds;
					if(rest > 0) Thread.Sleep(rest);
				}
			}
			finally
			{
				if(enc != IntPtr.Zero) { try { hgcap_close(enc); } catch {} }
				if(grabDesk != IntPtr.Zero) { try { CloseDesktop(grabDesk); } catch {} }
			}
		}

		//GDI copy of the rect, handed to the encoder as BGRA
		static int PushGrab(IntPtr enc, Rect r, byte[] outBuf, out int len, out int key)
		{
			len = 0;
			key = 0;
			try
			{
				using(var bmp = new System.Drawing.Bitmap(r.W, r.H, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
				{
					using(var g = System.Drawing.Graphics.FromImage(bmp))
						g.CopyFromScreen(r.X, r.Y, 0, 0, new System.Drawing.Size(r.W, r.H), System.Drawing.CopyPixelOperation.SourceCopy);
					var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, r.W, r.H), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					try { return hgcap_push_bgra(enc, bits.Scan0, r.W, r.H, bits.Stride, outBuf, outBuf.Length, out len, out key); }
					finally { bmp.UnlockBits(bits); }
				}
			}
			catch { return 0; }
		}

		struct Rect
		{
			public int X, Y, W, H;
			public bool Same(Rect o) { return X == o.X && Y == o.Y && W == o.W && H == o.H; }
		}
		static readonly object capLock = new object();
		#region "native calls"
		//per-monitor-v2 DPI awareness so every API here works in true desktop coordinates
		const int DPI_PER_MONITOR_V2 = -4;
		[DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
		[DllImport("user32.dll")] static extern bool SetProcessDPIAware();
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibrary(string path);
		[DllImport("hgcap.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr hgcap_open(int left, int top, int right, int bottom, int maxWidth, int fps, int kbps, int flags);
		[DllImport("hgcap.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int hgcap_frame(IntPtr h, int timeoutMs, byte[] outBuf, int cap, out int len, out int key);
		[DllImport("hgcap.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int hgcap_push_bgra(IntPtr h, IntPtr bgra, int w, int hgt, int stride, byte[] outBuf, int cap, out int len, out int key);
		[DllImport("hgcap.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int hgcap_info(IntPtr h, StringBuilder buf, int cap);
		[DllImport("hgcap.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void hgcap_close(IntPtr h);
		[DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
		[DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool WTSQuerySessionInformation(IntPtr server, uint session, int infoClass,
			out IntPtr buffer, out uint bytes);
		[DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr p);
		delegate bool MonitorEnumProc(IntPtr hMon, IntPtr hdc, ref RECT rc, IntPtr data);
		[StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
		[DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
		[StructLayout(LayoutKind.Sequential)]
		struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
		[DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr hMon, ref MONITORINFO mi);
		[DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
		[DllImport("user32.dll", SetLastError=true)] static extern bool CloseDesktop(IntPtr hdesk);
		#endregion

		#region "streaming helper"
		static void SetDpiAware()
		{
			try { if(SetProcessDpiAwarenessContext((IntPtr)DPI_PER_MONITOR_V2)) return; } catch {}
			//fallback: system DPI awareness
			try { SetProcessDPIAware(); } catch {}
		}
		static Rect VirtualScreen()
		{
			var r = new Rect();
			r.X = GetSystemMetrics(76); r.Y = GetSystemMetrics(77);
			r.W = GetSystemMetrics(78); r.H = GetSystemMetrics(79);
			return r;
		}
		//monitors sorted left to right; want < 0 is the whole virtual desktop, 0 the
		//primary, otherwise the 1-based monitor (clamped to the last one)
		static Rect CaptureRect(int want, out int screens, out int shown)
		{
			var list = new List<Rect>();
			int primary = -1;
			try
			{
				var found = new List<KeyValuePair<Rect, bool>>();
				EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate(IntPtr h, IntPtr dc, ref RECT rc, IntPtr d) {
					var mi = new MONITORINFO();
					mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
					bool prim = GetMonitorInfo(h, ref mi) && ((mi.dwFlags & 1) != 0);
					found.Add(new KeyValuePair<Rect, bool>(new Rect { X = rc.Left, Y = rc.Top, W = rc.Right - rc.Left, H = rc.Bottom - rc.Top }, prim));
					return true;
				}, IntPtr.Zero);
				found.Sort(delegate(KeyValuePair<Rect, bool> a, KeyValuePair<Rect, bool> b) {
					return a.Key.X == b.Key.X ? a.Key.Y.CompareTo(b.Key.Y) : a.Key.X.CompareTo(b.Key.X);
				});
				for(int i = 0; i < found.Count; i++) { list.Add(found[i].Key); if(found[i].Value) primary = i; }
			}
			catch {}
			screens = list.Count;
			var vs = VirtualScreen();
			if(screens <= 1 || want < 0) { shown = screens <= 1 ? 1 : -1; return screens == 1 ? list[0] : vs; }
			int idx = want == 0 ? (primary >= 0 ? primary : 0) : Math.Min(want, screens) - 1;
			shown = idx + 1;
			return list[idx];
		}

		static string FirstUrl(Dictionary<string, object> d)
		{
			var urls = Json.Arr(d, "urls");
			if(urls != null && urls.Length > 0) return Convert.ToString(urls[0]);
			return Json.Str(d, "urls");
		}

		//host of the first ICE server url ("stun:host:port?..." -> "host")
		static string StunHost(object[] list)
		{
			if(list == null) return "";
			foreach(var item in list)
			{
				var d = item as Dictionary<string, object>;
				var url = d != null ? FirstUrl(d) : "";
				int colon = url.IndexOf(':');
				if(colon < 0) continue;
				var host = url.Substring(colon + 1);
				int query = host.IndexOf('?');
				if(query >= 0) host = host.Substring(0, query);
				int port = host.LastIndexOf(':');
				if(port > 0) host = host.Substring(0, port);
				if(host != "") return host;
			}
			return "";
		}

		static List<RTCIceServer> ParseIceServers(object[] list)
		{
			var result = new List<RTCIceServer>();
			if(list == null) return result;
			foreach(var item in list)
			{
				var d = item as Dictionary<string, object>;
				if(d == null) continue;
				var url = FirstUrl(d);
				if(string.IsNullOrEmpty(url)) continue;
				var server = new RTCIceServer { urls = url };
				var user = Json.Str(d, "username");
				var cred = Json.Str(d, "credential");
				if(user != "") server.username = user;
				if(cred != "") server.credential = cred;
				result.Add(server);
			}
			return result;
		}

		//adds the browser candidates not seen yet, returns how many have been seen
		static int ApplyRemoteIce(RTCPeerConnection pc, object[] bIce, int already)
		{
			if(bIce == null) return already;
			for(int i = already; i < bIce.Length; i++)
			{
				var d = bIce[i] as Dictionary<string, object>;
				var cand = d != null ? Json.Str(d, "candidate") : "";
				if(cand == "") continue;
				try
				{
					pc.addIceCandidate(new RTCIceCandidateInit { candidate = cand, sdpMid = Json.Str(d, "sdpMid"), sdpMLineIndex = (ushort)Json.Int(d, "sdpMLineIndex") });
				}
				catch {}
			}
			return bIce.Length;
		}

		//the local IPv4 address that routes towards host (no packet is sent)
		static IPAddress LocalIPv4For(string host)
		{
			try
			{
				using(var udp = new UdpClient(AddressFamily.InterNetwork))
				{
					udp.Connect(host, 3478);
					var ep = udp.Client.LocalEndPoint as IPEndPoint;
					if(ep != null && !IPAddress.IsLoopback(ep.Address) && !ep.Address.Equals(IPAddress.Any)) return ep.Address;
				}
			}
			catch {}
			return IPAddress.Any;
		}
		#endregion
	}
}
