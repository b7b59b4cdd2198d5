using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace HGShared
{
	//The remote viewer's "files" channel, its picture quality and its cobrand header. Shared by the
	//OBLENIA service's SYSTEM streamer and the tray's support helper, so it leans on the .NET Framework only.
	//One JSON request, one JSON reply {op, ok, error?}:
	//  {"op":"hello"} -> brand, logo (base64 PNG), control, system, quality
	//  {"op":"quality","level":"low|auto|high"}
	//  with control only: {"op":"list","path"} (no path: the drives) -> entries[{name,dir,size,mtime}],
	//  {"op":"get","path","offset"} -> size, offset, data (a base64 piece), eof,
	//  {"op":"put","id","path","offset","data","last"} -> received (written to path.part, moved on the last piece)
	internal static class RemoteFiles
	{
		public static Bitmap DefaultLogo;         //the program's own mark, for a brand without a logo
		public static Action<string> Outbound;    //a message to the viewer that no request asked for
		public static int QVersion;               //bumped by each quality choice, so the encoder reopens
		const int PIECE = 256 * 1024;
		static readonly object gate = new object();
		static string brand = "", logoSrc = "", quality = "auto";
		static Bitmap brandLogo;
		//uploads under way: id -> the .part file being written, and the path it becomes
		static readonly Dictionary<string, KeyValuePair<FileStream, string>> uploads = new Dictionary<string, KeyValuePair<FileStream, string>>();

		//the session's brand name and logo (base64 image, bare or as a data: URL)
		public static void BrandFrom(string name, string logo)
		{
			lock(gate)
			{
				brand = name ?? "";
				if((logo ?? "") == logoSrc) return;
				logoSrc = logo ?? "";
				brandLogo = null;
				try
				{
					var b64 = logoSrc.Substring(logoSrc.IndexOf(',') + 1);
					if(b64 != "") using(var ms = new MemoryStream(Convert.FromBase64String(b64))) using(var b = new Bitmap(ms)) brandLogo = new Bitmap(b);
				}
				catch {}
			}
		}

		public static string Handle(string requestJson, bool control, bool system, Action<string> act)
		{
			var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
			var reply = new Dictionary<string, object>();
			try
			{
				var q = ser.DeserializeObject(requestJson) as Dictionary<string, object> ?? new Dictionary<string, object>();
				var op = Str(q, "op");
				reply["op"] = op;
				if(op == "hello")
				{
					reply["control"] = control;
					reply["system"] = system;
					lock(gate)
					{
						reply["brand"] = brand;
						reply["quality"] = quality;
						var logo = brandLogo ?? DefaultLogo;
						if(logo != null) using(var ms = new MemoryStream()) { logo.Save(ms, ImageFormat.Png); reply["logo"] = Convert.ToBase64String(ms.ToArray()); }
					}
				}
				else if(op == "quality")
				{
					var level = Str(q, "level");
					if(level != "low" && level != "auto" && level != "high") throw new ArgumentException("unknown quality " + level);
					lock(gate) { if(quality != level) { quality = level; QVersion++; } }
					act("quality " + level);
				}
				else if(op != "list" && op != "get" && op != "put") throw new ArgumentException("unknown request " + op);
				//the PC's files only for a technician who has control, never for a view-only session
				else if(!control) throw new UnauthorizedAccessException("files need control of the PC");
				else if(op == "list") reply["entries"] = List(Str(q, "path"));
				else if(op == "get") Get(q, reply, act, system);
				else Put(q, reply, act, system);
				reply["ok"] = true;
			}
			catch(Exception e) { reply["ok"] = false; reply["error"] = e.Message; }
			return ser.Serialize(reply);
		}

		static object[] List(string path)
		{
			if(path == "") return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => Entry(d.Name, true, 0, null)).ToArray();
			var dir = new DirectoryInfo(Full(path));
			return dir.GetDirectories().Select(d => Entry(d.Name, true, 0, d.LastWriteTimeUtc))
				.Concat(dir.GetFiles().Select(f => Entry(f.Name, false, f.Length, f.LastWriteTimeUtc))).ToArray();
		}

		static object Entry(string name, bool dir, long size, DateTime? mtime)
		{
			return new Dictionary<string, object> { { "name", name }, { "dir", dir }, { "size", size }, { "mtime", mtime.HasValue ? mtime.Value.ToString("o") : "" } };
		}

		static void Get(Dictionary<string, object> q, Dictionary<string, object> reply, Action<string> act, bool system)
		{
			var path = Full(Str(q, "path"));
			long offset = (long)Num(q, "offset");
			using(var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				if(offset == 0) act("download " + path + " (" + f.Length + " bytes)" + (system ? " as SYSTEM" : ""));
				f.Position = Math.Min(offset, f.Length);
				var buf = new byte[(int)Math.Min(PIECE, f.Length - f.Position)];
				int n = 0, r;
				while(n < buf.Length && (r = f.Read(buf, n, buf.Length - n)) > 0) n += r;
				reply["size"] = f.Length;
				reply["offset"] = offset;
				reply["data"] = Convert.ToBase64String(buf, 0, n);
				reply["eof"] = f.Position >= f.Length;
			}
		}

		static void Put(Dictionary<string, object> q, Dictionary<string, object> reply, Action<string> act, bool system)
		{
			var id = Str(q, "id");
			var path = Full(Str(q, "path"));
			long offset = (long)Num(q, "offset");
			if(id == "") throw new ArgumentException("no upload id");
			var data = Convert.FromBase64String(Str(q, "data"));
			lock(gate)
			{
				KeyValuePair<FileStream, string> up;
				if(!uploads.TryGetValue(id, out up))
				{
					//a later piece of an upload that is not (or no longer) under way: it was cancelled
					if(offset != 0) throw new InvalidOperationException("upload cancelled");
					up = new KeyValuePair<FileStream, string>(new FileStream(path + ".part", FileMode.Create, FileAccess.Write), path);
					uploads[id] = up;
				}
				if(up.Key.Position != offset) throw new InvalidOperationException("expected offset " + up.Key.Position);
				up.Key.Write(data, 0, data.Length);
				reply["received"] = up.Key.Position;
				if(!(q.ContainsKey("last") && q["last"] is bool && (bool)q["last"])) return;
				uploads.Remove(id);
				long size = up.Key.Length;
				up.Key.Close();
				if(File.Exists(up.Value)) File.Delete(up.Value);
				File.Move(up.Value + ".part", up.Value);
				act("upload " + up.Value + " (" + size + " bytes)" + (system ? " as SYSTEM" : ""));
			}
		}

		//control withdrawn: the uploads under way are dropped and the viewer told
		public static void Reset()
		{
			if(Cancel() > 0) { var o = Outbound; if(o != null) o("{\"op\":\"cancelled\",\"reason\":\"control withdrawn\"}"); }
		}

		public static void EndSession()
		{
			Cancel();
			lock(gate) { Outbound = null; quality = "auto"; }
		}

		static int Cancel()
		{
			lock(gate)
			{
				foreach(var up in uploads.Values) { try { up.Key.Close(); File.Delete(up.Key.Name); } catch {} }
				int n = uploads.Count;
				uploads.Clear();
				return n;
			}
		}

		//The encoder's settings for the chosen quality: auto sends the viewer's width (maxWidth) at 30 fps,
		//low at most 1280 px at 15 fps, high the screen's own width; the bit rate follows the pixels sent.
		public static void QualityFor(int maxWidth, int w, int h, out int width, out int fps, out int kbps)
		{
			string level; lock(gate) level = quality;
			int cap = level == "high" ? w : level == "low" ? Math.Min(maxWidth, 1280) : maxWidth;
			width = Math.Max(2, Math.Min(w, cap)) & ~1;
			fps = level == "low" ? 15 : 30;
			double bitsPerPixel = level == "low" ? 0.05 : level == "high" ? 0.1 : 0.07;
			long height = w > 0 ? (long)h * width / w : 0;
			kbps = (int)Math.Max(300, width * height * fps * bitsPerPixel / 1000);
		}

		static string Full(string path)
		{
			if(string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) throw new ArgumentException("a full path is needed");
			return Path.GetFullPath(path);
		}
		static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
		static double Num(Dictionary<string, object> d, string k) { object v; try { return d.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v) : 0; } catch { return 0; } }
	}
}
