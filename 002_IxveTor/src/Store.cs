using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace IxveTor
{
    // Where the service keeps what it knows: the server and its key in the registry (where the tray
    // looks, 001 ServiceSetup.cs), files the tray reads in DataDir, and its own files beside the exe.
    internal static class Store
    {
        public const string RegPath = @"SOFTWARE\WelreNix\OBLENIA";

        public static string Server = "", Key = "";
        // The folder the service runs from (Program Files once installed): only administrators can
        // write there, so a DLL it loads from here cannot be swapped by a user.
        public static string Dir = Path.GetDirectoryName(typeof(Store).Assembly.Location);
        // Shared with the tray (enrol.code, restart-request.json, tray-restart.flag).
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelreNix", "OBLENIA");
        // Downloads wait here until they are verified, out of users' reach.
        public static string WorkDir { get { return Path.Combine(Dir, "work"); } }

        private static readonly object logLock = new object();

        public static void Load()
        {
            Server = Get("Server");
            Key = Get("Key");
        }

        public static string Get(string name)
        {
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegPath, false)) return k == null ? "" : Convert.ToString(k.GetValue(name, "")) ?? ""; }
            catch { return ""; }
        }

        public static void Set(string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            try { using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegPath)) if (k != null) k.SetValue(name, value, kind); }
            catch (Exception ex) { Log("Could not write " + name + " to the registry: " + ex.Message); }
        }

        public static void Log(string msg)
        {
            lock (logLock)
            {
                try
                {
                    string p = Path.Combine(Dir, "service.log");
                    // Kept to about a megabyte: the previous part stays as service.log.1.
                    if (File.Exists(p) && new FileInfo(p).Length > 1024 * 1024) { File.Copy(p, p + ".1", true); File.Delete(p); }
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n", new UTF8Encoding(false));
                }
                catch { }
            }
        }
    }
}
