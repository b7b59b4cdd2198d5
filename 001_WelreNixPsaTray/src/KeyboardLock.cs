using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    static class KeyboardLock
    {
        const string RegKey = @"Software\WelreNix\PsaTray\KeyboardLock";
        static IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Held in a static field so the delegate passed to SetWindowsHookEx is not
        /// garbage-collected while the hook is installed.
        /// </summary>
        static readonly LowLevelKeyboardProc proc = Callback;
        const int WH_KEYBOARD_LL = 13;
        const int LLKHF_INJECTED = 0x10;

        public static bool AutoPortrait = true;
        public static bool AllowTouch = true;
        public static bool TabletMode = true;

        delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", SetLastError = true)] static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// True while the low-level hook is installed, meaning the physical keyboard is blocked.
        /// </summary>
        public static bool Off { get { return hook != IntPtr.Zero; } }
        public static bool Portrait { get { return lastPortrait ?? false; } }

        static Control ui;
        static Action<string, string> tell;
        static Timer poll;
        static bool? lastPortrait;

        public static void Init(Control uiControl, Action<string, string> balloon)
        {
            ui = uiControl;
            tell = balloon;
            AutoPortrait = ReadBool("AutoPortrait", true);
            AllowTouch = ReadBool("AllowTouchKeyboard", true);
            TabletMode = ReadBool("TabletMode", true);
            // Undo the touch-keyboard tweaks from a previous crash, so a tablet is never left stuck in tablet mode on an app we no longer use.
            TabletOff();
            // This event is raised off the UI thread, so the check is marshalled onto the
            // control's thread. If the handle does not exist yet, the change is left for the poll.
            SystemEvents.DisplaySettingsChanged += delegate
            {
                try { if (ui != null && ui.IsHandleCreated) ui.BeginInvoke((MethodInvoker)delegate { Check(false); }); }
                catch { }
            };
            // Poll as well: not every rotation raises DisplaySettingsChanged.
            poll = new Timer();
            poll.Interval = 2000;
            poll.Tick += delegate { Check(false); };
            poll.Start();
            // The startup check only records the orientation, so the keyboard is never blocked at
            // launch even on a portrait screen.
            Check(true);
        }

        static bool ScreenIsPortrait()
        {
            Rectangle b = Screen.PrimaryScreen.Bounds;
            return b.Height > b.Width;
        }

        static void Check(bool startup)
        {
            bool portrait;
            try { portrait = ScreenIsPortrait(); }
            catch { return; }
            // The first call always gets past this because lastPortrait starts out null.
            if (lastPortrait.HasValue && lastPortrait.Value == portrait) return;   // only act on a real change
            lastPortrait = portrait;
            if (startup) return;                                                // just record the state at boot
            if (AutoPortrait) Set(portrait, true);
        }

        /// <summary>
        /// Start and Stop do nothing when already in the requested state. The tablet tweaks and the
        /// balloon only happen when the state actually changes.
        /// </summary>
        public static void Set(bool off, bool announce)
        {
            bool changed = (off != Off);
            if (off) Start(); else Stop();
            if (changed)
            {
                // Only TabletMode gates the turn-on. The turn-off always runs, so tweaks applied
                // earlier are undone even if TabletMode was switched off since.
                if (off && TabletMode) TabletOn(); else if (!off) TabletOff();
            }
            if (changed && announce && tell != null)
                tell(off ? "Keyboard disabled" : "Keyboard enabled", off
                    ? (((Portrait && AutoPortrait) ? "The screen is in portrait. " : "")
                       + (TabletMode ? "Tablet mode: tap a text box for the on-screen keyboard. " : "")
                       + "Right-click the tray icon > Keyboard > Enable Keyboard to turn it back on.")
                    : "The keyboard works again.");
        }

        public static void SetTabletMode(bool on)
        {
            TabletMode = on;
            WriteBool("TabletMode", on);
            // The tweaks are only applied or undone now while the keyboard is blocked. Otherwise
            // the setting takes effect at the next Set.
            if (Off) { if (on) TabletOn(); else TabletOff(); }
        }

        // ---- tablet mode: make Windows 10 use the Modern on-screen keyboard on any ordinary text box (the
        //      same way it does on a real tablet) ------------------------------------------------------------

        const string TipKey = @"Software\Microsoft\TabletTip\1.7";
        const string ShellKey = @"Software\Microsoft\Windows\CurrentVersion\ImmersiveShell";

        static readonly string[][] TabletValues = new string[][]
        {
            new[] { TipKey, "EnableDesktopModeAutoInvoke" },     // universal touch keyboard, on tap (Windows 10)
            new[] { TipKey, "TipbandDesiredVisibility" },        // pin the keyboard to the tray
            new[] { ShellKey, "TabletMode" }                     // Continuum / tablet shell
        };

        static bool IsWindows10()
        {
            try
            {
                // A missing or non-numeric build leaves build at 0, which counts as not Windows
                // 10. For example, "19045" gives true and "22621" gives false.
                int build = 0; Int32.TryParse(Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "0")), out build);
                return build >= 10240 && build < 22000;
            }
            catch { return false; }
        }

        static void TabletOn()
        {
            // Skipping here keeps the first saved copy, so a value already forced to 1 is never
            // recorded as the user's own setting.
            if (ReadBool("TabletApplied", false)) return;        // already on (e.g. we crashed before TabletOff ran); don't re-save
            try
            {
                // Each value's previous state goes into the Saved subkey before it is overwritten.
                // -1 marks a value that did not exist, so TabletOff deletes it instead of writing
                // a number.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey + @"\Saved"))
                {
                    foreach (string[] v in TabletValues)
                    {
                        // The shell TabletMode value is only touched on builds 10240 to 21999. On
                        // other builds it is neither saved nor set, and TabletOff skips it because
                        // nothing was saved.
                        if (v[1] == "TabletMode" && !IsWindows10()) continue;
                        object had = Registry.GetValue(@"HKEY_CURRENT_USER\" + v[0], v[1], null);    // null = value not there before
                        k.SetValue(v[1], had == null ? -1 : Convert.ToInt32(had), RegistryValueKind.DWord);
                        Registry.SetValue(@"HKEY_CURRENT_USER\" + v[0], v[1], 1, RegistryValueKind.DWord);
                    }
                }
                // This is written only after every value is saved and set. If the loop throws, the
                // flag stays false and TabletOff will not run the undo.
                WriteBool("TabletApplied", true);                // persist it too, so a crash doesn't lose it
                Broadcast();
            }
            catch { }
        }

        public static void TabletOff()
        {
            if (!ReadBool("TabletApplied", false)) return;       // nothing of ours to undo
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey + @"\Saved"))
                {
                    foreach (string[] v in TabletValues)
                    {
                        object saved = (k == null ? null : k.GetValue(v[1]));
                        if (saved == null) continue;
                        int was = Convert.ToInt32(saved);
                        using (RegistryKey w = Registry.CurrentUser.CreateSubKey(v[0]))
                        {
                            // A saved -1 means the value was absent before, so it is removed
                            // rather than set to -1.
                            if (was < 0) { if (w.GetValue(v[1]) != null) w.DeleteValue(v[1]); }
                            else w.SetValue(v[1], was, RegistryValueKind.DWord);
                        }
                    }
                }
                Registry.CurrentUser.DeleteSubKeyTree(RegKey + @"\Saved", false);
            }
            catch { }
            WriteBool("TabletApplied", false);                   // clear it last, so a crash mid-undo re-runs it next time
            Broadcast();
        }

        static void Broadcast()
        {
            try
            {
                IntPtr r;
                foreach (string a in new[] { "UserInteractionMode", "TabletTip", "ImmersiveColorSet" })
                    SendMessageTimeout(new IntPtr(0xFFFF), 0x1A, IntPtr.Zero, a, 0x0002, 1000, out r);
            }
            catch { }
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();

        [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITipInvocation
        {
            void Toggle(IntPtr hwnd);
        }

        // Bring up the real Windows 10 on-screen keyboard (TabTip), so it's there the instant a text box gets focus.
        public static void ShowTouchKeyboard()
        {
            // Runs on a pool thread so the 800 ms wait for a freshly started TabTip does not
            // freeze the UI.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate
            {
                try
                {
                    if (Process.GetProcessesByName("TabTip").Length == 0)
                    {
                        string exe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                                                            @"microsoft shared\ink\TabTip.exe");
                        if (System.IO.File.Exists(exe))
                            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                        System.Threading.Thread.Sleep(800);
                    }
                    ITipInvocation tip = (ITipInvocation)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("4ce576fa-83dc-4F88-951c-9d0782b4e376")));
                    tip.Toggle(GetDesktopWindow());
                    Marshal.ReleaseComObject(tip);
                }
                catch { /* the keyboard appears on its own the next time a text box is tapped */ }
            }));
        }

        public static void SetAuto(bool on)
        {
            AutoPortrait = on;
            WriteBool("AutoPortrait", on);
            // Enabling applies the current orientation at once, so switching this on in landscape
            // also re-enables the keyboard.
            if (on) { try { Set(ScreenIsPortrait(), true); } catch { } }
        }

        public static void SetAllowTouch(bool on)
        {
            AllowTouch = on;
            // The hook reads AllowTouch on every key, so this takes effect on the next keystroke
            // without reinstalling it.
            WriteBool("AllowTouchKeyboard", on);
        }

        static void Start()
        {
            if (hook != IntPtr.Zero) return;
            // With thread id 0 the hook is global. If SetWindowsHookEx fails, hook stays zero and
            // Off reports false.
            using (Process p = Process.GetCurrentProcess())
            using (ProcessModule m = p.MainModule)
                hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(m.ModuleName), 0);
        }

        public static void Stop()
        {
            if (hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        static IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int flags = Marshal.ReadInt32(lParam, 8);    // offset of flags in KBDLLHOOKSTRUCT on x64/x86
                // With AllowTouch off, injected keys are swallowed too, so every keystroke is
                // blocked.
                if (!AllowTouch || (flags & LLKHF_INJECTED) == 0)   // allow only the software keyboard's injected keystrokes
                    return (IntPtr)1;                                // swallow physical/hardware keyboard input
            }
            return CallNextHookEx(hook, nCode, wParam, lParam);
        }

        static bool ReadBool(string name, bool dflt)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    object v = (k == null ? null : k.GetValue(name));
                    // Any non-zero DWORD reads as true. A non-numeric value falls to the catch and
                    // returns the default.
                    return v == null ? dflt : Convert.ToInt32(v) != 0;
                }
            }
            catch { return dflt; }
        }

        static void WriteBool(string name, bool v)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey)) k.SetValue(name, v ? 1 : 0, RegistryValueKind.DWord); }
            catch { }
        }
    }
}
