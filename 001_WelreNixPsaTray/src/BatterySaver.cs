using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Windows' battery saver: whether it is on now (GetSystemPowerStatus), and the battery level
    /// at which it turns itself on, which powercfg reads and sets on the current power plan.
    /// </summary>
    internal static class BatterySaver
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PowerStatus { public byte AcLine, BatteryFlag, Percent, SaverFlag; public int LifeTime, FullLifeTime; }

        [DllImport("kernel32.dll")] private static extern bool GetSystemPowerStatus(out PowerStatus status);

        public static bool Active()
        {
            try { PowerStatus s; return GetSystemPowerStatus(out s) && s.SaverFlag == 1; }
            catch { return false; }
        }

        /// <summary>The battery percentage, or -1 without a battery (or where Windows can't say).</summary>
        public static int Percent()
        {
            try { PowerStatus s; return GetSystemPowerStatus(out s) && s.Percent <= 100 && (s.BatteryFlag & 128) == 0 ? s.Percent : -1; }
            catch { return -1; }
        }

        /// <summary>The level (%) at which it turns on by itself on battery; -1 when powercfg can't say.</summary>
        public static int Threshold()
        {
            // powercfg prints the battery ("DC") value as hex: "Current DC Power Setting Index: 0x00000014".
            Match m = Regex.Match(TrayApp.RunHidden("powercfg", "/query SCHEME_CURRENT SUB_ENERGYSAVER ESBATTTHRESHOLD"), @"DC Power Setting Index:\s*0x([0-9a-fA-F]+)");
            return m.Success ? int.Parse(m.Groups[1].Value, NumberStyles.HexNumber) : -1;
        }

        /// <summary>
        /// Sets that level on the current plan and applies it; 100 keeps it on whenever the PC is
        /// on battery. True when powercfg reads back what was set. Worker threads only.
        /// </summary>
        public static bool SetThreshold(int percent)
        {
            TrayApp.RunHidden("powercfg", "/setdcvalueindex SCHEME_CURRENT SUB_ENERGYSAVER ESBATTTHRESHOLD " + percent);
            TrayApp.RunHidden("powercfg", "/setactive SCHEME_CURRENT");
            return Threshold() == percent;
        }
    }
}
