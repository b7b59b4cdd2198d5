using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IxveTor
{
	//Replays the remote technician's mouse and keys on the input desktop (logon screen included).
	//A batch is one event or an array of them: {"kind":"move|down|up|wheel","x","y","button","dy","dx"},
	//{"kind":"keydown|keyup","vk"}, {"kind":"text","text"}, {"kind":"release"}; x and y are fractions
	//of the virtual desktop, button is the browser's (0 left, 1 middle, 2 right).
	internal static class InputBroker
	{
		//what is held down now, so a lost connection never leaves a key or button pressed
		static readonly HashSet<ushort> heldKeys = new HashSet<ushort>();
		static readonly HashSet<int> heldButtons = new HashSet<int>();

		//Points this thread at the desktop that takes input now (Winlogon's secure desktop or the
		//user's); returns the handle to keep, closing the one it replaces.
		public static IntPtr PointAtInputDesktop(IntPtr current)
		{
			var d = OpenInputDesktop(0, false, MAXIMUM_ALLOWED);
			if(d == IntPtr.Zero) return current;
			if(!SetThreadDesktop(d)) { CloseDesktop(d); return current; }
			if(current != IntPtr.Zero) CloseDesktop(current);
			return d;
		}

		public static void ApplyBatch(string json)
		{
			var top = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json);
			var list = new List<INPUT>();
			foreach(var o in top as object[] ?? new object[] { top })
			{
				var e = o as Dictionary<string, object>;
				if(e == null) continue;
				var kind = Convert.ToString(Val(e, "kind"));
				if(kind == "release") { Send(list); list.Clear(); ReleaseAllHeld(); continue; }
				if(kind == "keydown" || kind == "keyup")
				{
					var vk = (ushort)Num(e, "vk");
					if(vk == 0) continue;
					lock(heldKeys) { if(kind == "keydown") heldKeys.Add(vk); else heldKeys.Remove(vk); }
					list.Add(Key(vk, (char)0, kind == "keyup" ? KEYEVENTF_KEYUP : 0));
					continue;
				}
				if(kind == "text")
				{
					foreach(var ch in Convert.ToString(Val(e, "text")))
					{
						list.Add(Key(0, ch, KEYEVENTF_UNICODE));
						list.Add(Key(0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
					}
					continue;
				}
				if(!e.ContainsKey("x") || !e.ContainsKey("y")) continue;
				//absolute position on the virtual desktop, 0..65535 on each axis
				int x = (int)Math.Round(Math.Max(0, Math.Min(1, Num(e, "x"))) * 65535);
				int y = (int)Math.Round(Math.Max(0, Math.Min(1, Num(e, "y"))) * 65535);
				list.Add(Mouse(x, y, MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, 0));
				int b = (int)Num(e, "button");
				if((kind == "down" || kind == "up") && b >= 0 && b <= 2)
				{
					lock(heldButtons) { if(kind == "down") heldButtons.Add(b); else heldButtons.Remove(b); }
					list.Add(Mouse(x, y, ButtonFlag(b, kind == "down") | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, 0));
				}
				//the browser's deltaY grows downwards, Windows' wheel upwards
				else if(kind == "wheel")
				{
					int dy = -(int)Num(e, "dy"), dx = (int)Num(e, "dx");
					if(dy != 0) list.Add(Mouse(x, y, MOUSEEVENTF_WHEEL, dy));
					if(dx != 0) list.Add(Mouse(x, y, MOUSEEVENTF_HWHEEL, dx));
				}
			}
			Send(list);
		}

		//lets go of every key and button still held
		public static void ReleaseAllHeld()
		{
			var list = new List<INPUT>();
			lock(heldKeys) { foreach(var vk in heldKeys) list.Add(Key(vk, (char)0, KEYEVENTF_KEYUP)); heldKeys.Clear(); }
			lock(heldButtons) { foreach(var b in heldButtons) list.Add(Mouse(0, 0, ButtonFlag(b, false), 0)); heldButtons.Clear(); }
			Send(list);
		}

		//self-contained (no IxveTor helpers), so the tray's support helper can link this file too
		static object Val(Dictionary<string, object> e, string k) { object v; return e.TryGetValue(k, out v) ? v : null; }
		static double Num(Dictionary<string, object> e, string k) { try { return Convert.ToDouble(Val(e, k) ?? 0); } catch { return 0; } }

		static void Send(List<INPUT> list)
		{
			if(list.Count > 0) SendInput((uint)list.Count, list.ToArray(), Marshal.SizeOf(typeof(INPUT)));
		}

		static uint ButtonFlag(int b, bool down)
		{
			if(b == 2) return down ? 0x0008u : 0x0010u;
			if(b == 1) return down ? 0x0020u : 0x0040u;
			return down ? 0x0002u : 0x0004u;
		}

		static INPUT Mouse(int x, int y, uint flags, int data)
		{
			var i = new INPUT { type = 0 };
			i.u.mi = new MOUSEINPUT { dx = x, dy = y, mouseData = data, dwFlags = flags };
			return i;
		}

		static INPUT Key(ushort vk, char ch, uint flags)
		{
			//arrows, Insert/Delete, Home/End, Page keys, the Windows and menu keys and the right-hand
			//Ctrl/Alt are "extended" keys: without the flag they arrive as their numpad twins
			if((vk >= 0x21 && vk <= 0x28) || vk == 0x2D || vk == 0x2E || (vk >= 0x5B && vk <= 0x5D) || vk == 0x6F || vk == 0x90 || vk == 0xA3 || vk == 0xA5)
				flags |= KEYEVENTF_EXTENDEDKEY;
			var i = new INPUT { type = 1 };
			i.u.ki = new KEYBDINPUT { wVk = vk, wScan = ch, dwFlags = flags };
			return i;
		}

		const uint MAXIMUM_ALLOWED = 0x02000000;
		const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_HWHEEL = 0x1000;
		const uint MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;
		const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;
		[StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }
		[StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
		[StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
		[StructLayout(LayoutKind.Sequential)] struct INPUT { public uint type; public InputUnion u; }
		[DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, INPUT[] inputs, int size);
		[DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
		[DllImport("user32.dll", SetLastError = true)] static extern bool SetThreadDesktop(IntPtr desk);
		[DllImport("user32.dll", SetLastError = true)] static extern bool CloseDesktop(IntPtr desk);
	}
}
