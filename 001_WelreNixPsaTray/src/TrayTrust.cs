using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace WelreNix.PsaTray
{
    // One trust gate for every place this copy takes code from elsewhere — the self-update and the installer's
    // look at the profile folder alike: the file is validly signed (WinVerifyTrust) and its publisher is the
    // same as this copy's own — never merely "a signature".
    internal static class TrayTrust
    {
        /// <summary>
        /// The cached subject of this copy. An unsigned result of "" is cached too, because it is
        /// not null.
        /// </summary>
        private static string own;
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // true if `path` carries a valid signature.
        public static bool Verified(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // hFile is zero, so WinVerifyTrust opens the file itself by path.
            var wfi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
            IntPtr pWfi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            try
            {
                Marshal.StructureToPtr(wfi, pWfi, false);
                Marshal.StructureToPtr(new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2 /*silent*/,
                    fdwRevocationChecks = 0 /*no revocation checks*/,
                    dwUnionChoice = 1 /*file*/, pFile = pWfi, dwStateAction = 1 /*verify*/,
                    dwProvFlags = 0x00001000 /*cached URL retrieval only*/
                }, pData, false);
                // 0 means the signature verified; any other value is a failure.
                uint r = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, pData);
                // Close the verification state.
                var d = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                // 2 closes the state that the verify call left in hWVTStateData. It is read back
                // first so that handle is passed in.
                d.dwStateAction = 2;
                Marshal.StructureToPtr(d, pData, true);
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, pData);
                // The answer comes from the verify call; the close call's result is ignored.
                return r == 0;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(pData); Marshal.FreeHGlobal(pWfi); }
        }

        /// <summary>
        /// The subject is read only after verification, so it is "" for an unsigned or invalid
        /// file.
        /// </summary>
        public static string Subject(string path)
        { try { return Verified(path) ? (new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).Subject ?? "") : ""; } catch { return ""; } }

        /// <summary>
        /// The executing assembly is this exe, so this is the subject of this running copy.
        /// </summary>
        public static string Own() { return own ?? (own = Subject(Assembly.GetExecutingAssembly().Location)); }

        // The short display name of the signer — "" when the file is not validly signed. Shown, never compared.
        public static string SignerName(string path)
        { try { if (!Verified(path)) return ""; return new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).GetNameInfo(X509NameType.SimpleName, false) ?? ""; } catch { return ""; } }

        // Same signer as this copy: valid signature AND identical subject. Fails closed when this copy is unsigned.
        public static bool SameSigner(string path)
        {
            string mine = Own();
            // When this copy is unsigned, every candidate is rejected.
            if (string.IsNullOrEmpty(mine)) return false;
            string s = Subject(path);
            // Exact ordinal match of the full subject, and "" never matches.
            return s != "" && string.Equals(s, mine, StringComparison.Ordinal);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WINTRUST_FILE_INFO { public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }
        [StructLayout(LayoutKind.Sequential)] private struct WINTRUST_DATA { public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference; public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings; }
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);
    }
}
