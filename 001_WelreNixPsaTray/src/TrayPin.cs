using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // Tray-icon pinning (Windows 11). The pin lives in the current user's
    // HKCU\Control Panel\NotifyIconSettings\<guid>\IsPromoted (1 = on the taskbar, 0 = hidden overflow);
    // entries are located by matching their ExecutablePath value.
    internal static class TrayPin
    {
        const string Root = @"Control Panel\NotifyIconSettings";

        /// <summary>
        /// Matches the exact path ignoring case, or any value that starts with "{" and ends in "\"
        /// plus this exe's file name, whatever folder the braces stand for.
        /// </summary>
        static bool Mine(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string me = Application.ExecutablePath;
            if (string.Equals(path, me, StringComparison.OrdinalIgnoreCase)) return true;
            // also match an entry that shares this exe name (path may be "{guid}\<exe>")
            return path.StartsWith("{") && path.EndsWith("\\" + Path.GetFileName(me), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Visits every entry Mine accepts, opened writable. Returns true once any entry has
        /// matched; an exception ends the walk silently.
        /// </summary>
        static bool Each(Action<RegistryKey> action)
        {
            bool any = false;
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(Root, false))
                {
                    if (root == null) return false;
                    foreach (string sk in root.GetSubKeyNames())
                    {
                        using (RegistryKey k = root.OpenSubKey(sk, true))
                        {
                            if (k == null || !Mine(k.GetValue("ExecutablePath") as string)) continue;
                            any = true; action(k);
                        }
                    }
                }
            }
            catch { }
            return any;
        }

        // One-shot Windows 11 promotion: respect a later choice by only setting it when unset.
        // Returns false when Explorer has not created our notification-settings entry yet.
        public static bool Promote()
        {
            return Each(delegate(RegistryKey key)
            {
                if (key.GetValue("IsPromoted") == null) key.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
            });
        }

        // -1 = no entry yet, otherwise 1 if any matching entry is promoted, else 0.
        public static int State()
        {
            int state = -1;
            Each(delegate(RegistryKey key)
            {
                object value = key.GetValue("IsPromoted");
                // Max means one promoted entry is enough for 1; a missing or non-DWORD value
                // counts as 0.
                state = Math.Max(state, value is int && (int)value == 1 ? 1 : 0);
            });
            return state;
        }

        public static void Set(bool shown)
        {
            // Unlike Promote, this overwrites an existing choice.
            Each(delegate(RegistryKey key) { key.SetValue("IsPromoted", shown ? 1 : 0, RegistryValueKind.DWord); });
        }
    }
}
