using System;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    // Values the MSI baked into HKLM\SOFTWARE\WelreNix\LANSAVEL (DeployKey, Kiosk). Read the 64-bit view first and fall back
    // to the 32-bit (Wow6432Node) one, so it is found either way.
    static class Provisioning
    {
        const string Root = @"SOFTWARE\WelreNix\LANSAVEL";

        static object Read(string name)
        {
            // The first view that has the value wins, so a 64-bit entry hides a different 32-bit
            // one.
            foreach (RegistryView v in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                    using (RegistryKey k = b.OpenSubKey(Root, false))
                        if (k != null) { object o = k.GetValue(name, null); if (o != null) return o; }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns "" when the value is missing, never null. Surrounding whitespace is removed.
        /// </summary>
        public static string DeployKey()
        {
            object o = Read("DeployKey");
            return o == null ? "" : (Convert.ToString(o) ?? "").Trim();
        }

        /// <summary>
        /// Only a value of exactly 1 counts. 0, 2, text or a missing value all give false.
        /// </summary>
        public static bool Kiosk()
        {
            object o = Read("Kiosk");
            try { return o != null && Convert.ToInt32(o) == 1; } catch { return false; }
        }
    }
}
