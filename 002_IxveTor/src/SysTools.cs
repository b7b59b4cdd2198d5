using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace IxveTor
{
    // Windows' own tools by their full path: a SYSTEM process must not pick up a same-named program
    // from a folder on PATH.
    internal static class SysExe
    {
        public static string Of(string exe)
        {
            string sys = Environment.SystemDirectory;
            if (string.IsNullOrEmpty(sys)) sys = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32");
            if (exe.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)) return Path.Combine(sys, @"WindowsPowerShell\v1.0", exe);
            return Path.Combine(sys, exe);
        }

        // Runs a fixed PowerShell script (encoded, so nothing in it is re-parsed by a command line).
        public static string Ps(string script, int timeoutMs)
        {
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            ProcessStartInfo psi = new ProcessStartInfo(Of("powershell.exe"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) return ProcOut.Read(p, timeoutMs);
        }
    }

    internal static class ProcOut
    {
        // Both pipes are drained at once, so a child that fills one while we wait on the other
        // cannot stall; a child still running at the limit is ended.
        public static string Read(Process p, int timeoutMs)
        {
            Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
            try { Task.WaitAll(new Task[] { o, e }, 5000); } catch { }
            return (o.Status == TaskStatus.RanToCompletion ? o.Result : "") + (e.Status == TaskStatus.RanToCompletion ? e.Result : "");
        }
    }

    // The pipe's caller, checked by what it is rather than what it says: its process image must
    // carry the same signer as this service.
    internal static class TrustedPipe
    {
        public static bool IsOurTray(NamedPipeServerStream pipe)
        {
            uint pid; string path;
            return IsOurTray(pipe, out pid, out path);
        }

        public static bool IsOurTray(NamedPipeServerStream pipe, out uint pid, out string path)
        {
            pid = 0; path = "";
            try
            {
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out pid) || pid == 0) return false;
                IntPtr h = OpenProcess(0x1000 /* query limited information */, false, pid);
                if (h == IntPtr.Zero) return false;
                try
                {
                    StringBuilder sb = new StringBuilder(1024); int size = sb.Capacity;
                    if (QueryFullProcessImageName(h, 0, sb, ref size)) path = sb.ToString();
                }
                finally { CloseHandle(h); }
                return path != "" && Authenticode.SameSigner(path);
            }
            catch { return false; }
        }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder buf, ref int size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    }

    // Starts a program as the user signed in at the console, on their desktop (a service runs in
    // session 0, where nothing it starts can be seen).
    internal static class Elevator
    {
        public static bool LaunchAsConsoleUser(string exePath, out string err)
        {
            err = "";
            IntPtr user = IntPtr.Zero, token = IntPtr.Zero, env = IntPtr.Zero;
            try
            {
                uint session = WTSGetActiveConsoleSessionId();
                if (session == 0xFFFFFFFF) { err = "no one is signed in at the console."; return false; }
                if (!WTSQueryUserToken(session, out user)) { err = "no user token for session " + session + " (" + Marshal.GetLastWin32Error() + ")."; return false; }
                if (!DuplicateTokenEx(user, 0x02000000 /* maximum allowed */, IntPtr.Zero, 2 /* impersonation */, 1 /* primary */, out token)) { err = "token (" + Marshal.GetLastWin32Error() + ")."; return false; }
                if (!CreateEnvironmentBlock(out env, token, false)) env = IntPtr.Zero;
                STARTUPINFO si = new STARTUPINFO(); si.cb = Marshal.SizeOf(typeof(STARTUPINFO)); si.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(token, null, "\"" + exePath + "\"", IntPtr.Zero, IntPtr.Zero, false, 0x00000400 /* unicode environment */,
                        env, Path.GetDirectoryName(exePath), ref si, out pi))
                { err = "start failed (" + Marshal.GetLastWin32Error() + ")."; return false; }
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
            finally
            {
                try { if (env != IntPtr.Zero) DestroyEnvironmentBlock(env); } catch { }
                try { if (token != IntPtr.Zero) CloseHandle(token); if (user != IntPtr.Zero) CloseHandle(user); } catch { }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO { public int cb; public string lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError; }
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int level, int type, out IntPtr newToken);
        [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr env);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string app, string cmd, IntPtr pattrs, IntPtr tattrs, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    }
}
