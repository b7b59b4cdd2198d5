using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WelreNix.PsaTray
{
    // Cloud Files API thin P/Invoke layer (cldapi.dll, Platform SDK cfapi.h). Windows 10 1709+.
    internal static class CfApi
    {
        /// <summary>
        /// Structs without StructLayout marshal sequentially, so field order must follow cfapi.h.
        /// StructSize must hold the marshaled size of the struct.
        /// </summary>
        public struct CF_SYNC_REGISTRATION
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string ProviderName;
            [MarshalAs(UnmanagedType.LPWStr)] public string ProviderVersion;
            public IntPtr SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public Guid ProviderId;
        }
        public struct CF_SYNC_POLICIES
        {
            public uint StructSize;
            public ushort HydrationPrimary;
            public ushort HydrationModifier;
            public ushort PopulationPrimary;
            public ushort PopulationModifier;
            public uint InSync;
            public uint HardLink;
            public uint PlaceholderManagement;
        }
        public struct CF_CALLBACK_REGISTRATION
        {
            public uint Type;
            public IntPtr Callback;
        }
        public const int CF_CALLBACK_TYPE_FETCH_DATA = 0;
        public const int CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2;
        /// <summary>
        /// A callback table passed to CfConnectSyncRoot ends with an entry of this type.
        /// </summary>
        public const uint CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF;

        public struct CF_OPERATION_INFO
        {
            public uint StructSize;
            public uint Type;
            public long ConnectionKey;
            public long TransferKey;
            public IntPtr CorrelationVector;
            public IntPtr SyncStatus;
            public long RequestKey;
        }
        /// <summary>
        /// The fixed offsets place an 8-byte Buffer at 16, so this layout fits only a 64-bit
        /// process.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct CF_OPERATION_PARAMETERS_TRANSFER
        {
            [FieldOffset(0)] public uint ParamSize;
            [FieldOffset(8)] public uint Flags;
            [FieldOffset(12)] public int CompletionStatus;
            [FieldOffset(16)] public IntPtr Buffer;
            [FieldOffset(24)] public long Offset;
            [FieldOffset(32)] public long Length;
        }

        /// <summary>
        /// Times are FILETIME values, 100 ns ticks since 1601 UTC, as DateTime.ToFileTimeUtc gives.
        /// </summary>
        public struct FILE_BASIC_INFO
        {
            public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
            public uint FileAttributes;
        }
        public struct CF_FS_METADATA
        {
            public FILE_BASIC_INFO BasicInfo;
            public long FileSize;
        }
        /// <summary>
        /// Unicode marshals RelativeFileName as a wide string, relative to the base directory given
        /// to CfCreatePlaceholders.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CF_PLACEHOLDER_CREATE_INFO
        {
            public string RelativeFileName;
            public CF_FS_METADATA FsMetadata;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public uint Flags;
            public int Result;
            public long CreateUsn;
        }

        /// <summary>
        /// PINNED, UNPINNED and the RECALL flags have no System.IO.FileAttributes name, so the
        /// attribute tests cast them in.
        /// </summary>
        public const uint FILE_ATTRIBUTE_HIDDEN = 0x2, FILE_ATTRIBUTE_SYSTEM = 0x4, FILE_ATTRIBUTE_DIRECTORY = 0x10,
            FILE_ATTRIBUTE_NORMAL = 0x80, FILE_ATTRIBUTE_OFFLINE = 0x1000, FILE_ATTRIBUTE_PINNED = 0x00080000,
            FILE_ATTRIBUTE_UNPINNED = 0x00100000, FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000,
            FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;

        /// <summary>
        /// The Cf calls return an HRESULT: 0 on success, negative on failure.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CfRegisterSyncRoot(string syncRootPath, ref CF_SYNC_REGISTRATION registration, ref CF_SYNC_POLICIES policies, uint registerFlags);
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CfUnregisterSyncRoot(string syncRootPath);
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CfConnectSyncRoot(string syncRootPath, [In] CF_CALLBACK_REGISTRATION[] callbackTable, IntPtr callbackContext, uint connectFlags, out long connectionKey);
        [DllImport("cldapi.dll")]
        public static extern int CfDisconnectSyncRoot(long connectionKey);
        /// <summary>
        /// In, Out copies each entry's Result and CreateUsn back into the caller's array.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        public static extern int CfCreatePlaceholders(string baseDirectoryPath, [In, Out] CF_PLACEHOLDER_CREATE_INFO[] placeholderArray, uint placeholderCount, uint createFlags, out uint entriesProcessed);
        [DllImport("cldapi.dll")]
        public static extern int CfExecute(ref CF_OPERATION_INFO opInfo, ref CF_OPERATION_PARAMETERS_TRANSFER opParams);
        [DllImport("cldapi.dll")]
        public static extern int CfConvertToPlaceholder(SafeFileHandle fileHandle, byte[] fileIdentity, uint fileIdentityLength, uint convertFlags, out long convertUsn, IntPtr overlapped);
        [DllImport("cldapi.dll")]
        public static extern int CfUpdatePlaceholder(SafeFileHandle fileHandle, ref CF_FS_METADATA fsMetadata, byte[] fileIdentity, uint fileIdentityLength, IntPtr dehydrateRangeArray, uint dehydrateRangeCount, uint updateFlags, ref long updateUsn, IntPtr overlapped);
        [DllImport("cldapi.dll")]
        public static extern int CfSetInSyncState(SafeFileHandle fileHandle, int inSyncState, uint inSyncFlags, IntPtr inSyncUsn);
        [DllImport("cldapi.dll")]
        public static extern int CfSetPinState(SafeFileHandle fileHandle, int pinState, uint pinFlags, IntPtr overlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DefineDosDeviceW(uint flags, string deviceName, string targetPath);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotify(int eventId, uint flags, string item1, string item2);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDeviceW(string deviceName, System.Text.StringBuilder target, int max);

        /// <summary>
        /// Native code keeps the pointer made from this delegate, so the instance must stay
        /// referenced for as long as the root is connected.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate void CfCallback(IntPtr callbackInfo, IntPtr callbackParameters);

        public static SafeFileHandle Open(string path)
        {
            // The \\?\ prefix skips path normalisation, so path must be absolute. Failure comes
            // back as an invalid handle, not an exception.
            return CreateFileW(@"\\?\" + path, 0x00040182, 0x7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
        }
        public static bool Dehydrated(string path)
        {
            // Either attribute marks content not present locally. A missing or unreadable path
            // counts as not dehydrated.
            try { return (File.GetAttributes(path) & (FileAttributes)(FILE_ATTRIBUTE_OFFLINE | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) != 0; }
            catch { return false; }
        }
        public static bool Pinned(string path)
        {
            try { return (File.GetAttributes(path) & (FileAttributes)FILE_ATTRIBUTE_PINNED) != 0; }
            catch { return false; }
        }
    }
}
