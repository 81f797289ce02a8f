// Stand-in for the Torritix secure storage plug-in. The real one keeps encrypted stores; this one keeps
// each store's data as plain files under a folder it is given, so that what is stored survives a restart.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Torritix.Client.Framework.Plugin.SecureStorage.Interfaces
{
    public enum SecurityContextType
    {
        Uac
    }

    public enum EncryptionType
    {
        NoEncryption
    }

    public enum HardwareSecurityType
    {
        DeviceProtectionKey
    }

    /// <summary>How a store is protected.</summary>
    public class SecurityContext
    {
        public SecurityContext(SecurityContextType contextType, EncryptionType encryptionType, HardwareSecurityType hardwareSecurityType, byte[] entropy)
        {
        }
    }

    /// <summary>An open store.</summary>
    public class SecureStoreContext
    {
        public SecureStoreContext(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }
    }

    public class SecureBytes
    {
        public SecureBytes(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    /// <summary>A value under a key; disposing it clears its bytes.</summary>
    public sealed class SecureDataInfo : IDisposable
    {
        public SecureDataInfo(string key, byte[] data)
        {
            Key = key;
            Bytes = new SecureBytes(data);
        }

        public string Key { get; }
        public SecureBytes Bytes { get; }

        public void Dispose() => Array.Clear(Bytes.Data);
    }

    public interface ISecureDataStorageAsync
    {
        Task<bool> StoreExistsAsync(string storeName, Guid owner);
        Task<SecureStoreContext> OpenStoreAsync(string storeName, Guid owner, SecurityContext securityContext);
        Task<SecureStoreContext> CreateStoreAsync(string storeName, Guid owner, SecurityContext securityContext);
        Task<bool> DataExistsAsync(SecureStoreContext store, string key);
        Task<SecureDataInfo> GetDataAsync(SecureStoreContext store, string key);
        Task SetDataAsync(SecureStoreContext store, SecureDataInfo data);
        Task DeleteDataAsync(SecureStoreContext store, string key);
    }

    /// <summary>Keeps each store as a folder, and each key's data as a file in it.</summary>
    public class FileSecureDataStorage : ISecureDataStorageAsync
    {
        private readonly string folder;

        public FileSecureDataStorage(string folder)
        {
            this.folder = folder;
        }

        public Task<bool> StoreExistsAsync(string storeName, Guid owner) =>
            Task.FromResult(Directory.Exists(StorePath(storeName, owner)));

        public async Task<SecureStoreContext> OpenStoreAsync(string storeName, Guid owner, SecurityContext securityContext) =>
            await StoreExistsAsync(storeName, owner) ? new SecureStoreContext(StorePath(storeName, owner)) : null;

        public Task<SecureStoreContext> CreateStoreAsync(string storeName, Guid owner, SecurityContext securityContext) =>
            Task.FromResult(new SecureStoreContext(Directory.CreateDirectory(StorePath(storeName, owner)).FullName));

        public Task<bool> DataExistsAsync(SecureStoreContext store, string key) =>
            Task.FromResult(File.Exists(Path.Combine(store.Folder, key)));

        public async Task<SecureDataInfo> GetDataAsync(SecureStoreContext store, string key) =>
            new SecureDataInfo(key, await File.ReadAllBytesAsync(Path.Combine(store.Folder, key)));

        public Task SetDataAsync(SecureStoreContext store, SecureDataInfo data) =>
            File.WriteAllBytesAsync(Path.Combine(store.Folder, data.Key), data.Bytes.Data);

        public Task DeleteDataAsync(SecureStoreContext store, string key)
        {
            File.Delete(Path.Combine(store.Folder, key));
            return Task.CompletedTask;
        }

        private string StorePath(string storeName, Guid owner) => Path.Combine(folder, owner.ToString(), storeName);
    }
}
