using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// What starts at sign-in. The user's own entries (HKCU Run and their Startup folder) are
    /// turned on and off as Task Manager does, through Explorer's StartupApproved switches, so
    /// nothing is deleted; the machine-wide ones are listed read-only.
    /// </summary>
    internal static class WinStartup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public sealed class Item
        {
            public string Name = "", Command = "";
            public bool Enabled, Toggleable;
            /// <summary>Where Explorer keeps the switch: the StartupApproved subkey and the value name.</summary>
            internal string Switch = "", Value = "";
        }

        public static List<Item> List()
        {
            List<Item> items = new List<Item>();
            FromRun(items, Registry.CurrentUser, RunKey, "Run", true);
            FromFolder(items, Environment.SpecialFolder.Startup, Registry.CurrentUser, true);
            FromRun(items, Registry.LocalMachine, RunKey, "Run", false);
            FromRun(items, Registry.LocalMachine, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", false);
            FromFolder(items, Environment.SpecialFolder.CommonStartup, Registry.LocalMachine, false);
            return items;
        }

        /// <summary>Turns the item on; the Item itself is left as it was (the caller reads it after).</summary>
        public static bool Enable(Item it) { return Set(it, false); }

        public static bool Disable(Item it) { return Set(it, true); }

        private static void FromRun(List<Item> items, RegistryKey root, string path, string switchKey, bool mine)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(path))
                {
                    if (k == null) return;
                    foreach (string vn in k.GetValueNames())
                        if (vn != "") items.Add(new Item { Name = vn, Command = Convert.ToString(k.GetValue(vn)), Enabled = On(root, switchKey, vn), Toggleable = mine, Switch = switchKey, Value = vn });
                }
            }
            catch { }
        }

        private static void FromFolder(List<Item> items, Environment.SpecialFolder folder, RegistryKey root, bool mine)
        {
            try
            {
                string dir = Environment.GetFolderPath(folder);
                if (dir == "" || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir))
                {
                    string n = Path.GetFileName(f);
                    if (string.Equals(n, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    items.Add(new Item { Name = Path.GetFileNameWithoutExtension(f), Command = f, Enabled = On(root, "StartupFolder", n), Toggleable = mine, Switch = "StartupFolder", Value = n });
                }
            }
            catch { }
        }

        /// <summary>Explorer's switch is 12 bytes whose first is even when on (02, 06) and odd when off (03); no value is on.</summary>
        private static bool On(RegistryKey root, string switchKey, string value)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(Approved + switchKey))
                {
                    byte[] b = k == null ? null : k.GetValue(value) as byte[];
                    return b == null || b.Length == 0 || (b[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        /// <summary>Written as Task Manager writes it: 03 and the time it was turned off, or 02 and zeros.</summary>
        private static bool Set(Item it, bool off)
        {
            if (it == null || !it.Toggleable || it.Switch == "") return false;
            try
            {
                byte[] b = new byte[12];
                b[0] = (byte)(off ? 3 : 2);
                if (off) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Approved + it.Switch))
                    k.SetValue(it.Value, b, RegistryValueKind.Binary);
                return true;
            }
            catch { return false; }
        }
    }
}
