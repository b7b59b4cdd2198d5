// Stand-in for the few WinRT types the tray's TordaRio drive uses (TordaRioSync.RegisterWithShell):
// Explorer's sync-root registration, which exists only on Windows 10+. The package that carries
// their metadata (Microsoft.Windows.SDK.Contracts) is not served by the registry here, so this
// holds only those members, with the real enum values; every call that would reach Windows
// throws PlatformNotSupportedException, and the tray's own try/catch takes it from there.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Canceled = 2, Completed = 1, Error = 3, Started = 0 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { uint Capacity { get; } uint Length { get; set; } }
}

namespace Windows.Storage
{
    public interface IStorageFolder { }

    public sealed class StorageFolder : IStorageFolder
    {
        StorageFolder() { }
        public static Windows.Foundation.IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            throw new PlatformNotSupportedException("WinRT storage is only on Windows");
        }
    }
}

namespace Windows.Storage.Provider
{
    public enum StorageProviderHydrationPolicy { Partial = 0, Progressive = 1, Full = 2, AlwaysFull = 3 }
    [Flags] public enum StorageProviderHydrationPolicyModifier { None = 0, ValidationRequired = 1, StreamingAllowed = 2, AutoDehydrationAllowed = 4, AllowFullRestartHydration = 8 }
    public enum StorageProviderPopulationPolicy { Full = 1, AlwaysFull = 2 }
    [Flags] public enum StorageProviderInSyncPolicy : uint { Default = 0 }
    public enum StorageProviderHardlinkPolicy { None = 0, Allowed = 1 }
    public enum StorageProviderProtectionMode { Personal = 0, Unknown = 1 }

    public sealed class StorageProviderSyncRootInfo
    {
        public string Id { get; set; }
        public IStorageFolder Path { get; set; }
        public Guid ProviderId { get; set; }
        public string DisplayNameResource { get; set; }
        public string IconResource { get; set; }
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
        public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
        public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
        public bool ShowSiblingsAsGroup { get; set; }
        public string Version { get; set; }
        public StorageProviderProtectionMode ProtectionMode { get; set; }
        public bool AllowPinning { get; set; }
        public Windows.Storage.Streams.IBuffer Context { get; set; }
    }

    public static class StorageProviderSyncRootManager
    {
        public static void Register(StorageProviderSyncRootInfo syncRootInformation) { throw new PlatformNotSupportedException("Explorer sync roots are only on Windows"); }
        public static void Unregister(string id) { throw new PlatformNotSupportedException("Explorer sync roots are only on Windows"); }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 = 0, Utf16LE = 1, Utf16BE = 2 }

    public static class CryptographicBuffer
    {
        public static Windows.Storage.Streams.IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) { throw new PlatformNotSupportedException("WinRT buffers are only on Windows"); }
    }
}
