namespace Priritro.Core.Sync;

/// <summary>Where the devices' sync files are kept: one file per device.</summary>
public interface ISyncStorage
{
    Task<IReadOnlyList<SyncRemoteFile>> ListFilesAsync(CancellationToken cancel = default);

    Task<byte[]> ReadAsync(string name, CancellationToken cancel = default);

    Task WriteAsync(byte[] data, string name, CancellationToken cancel = default);

    Task DeleteAsync(string name, CancellationToken cancel = default);
}

/// <summary>The three local stores of the sync: key, configuration and state.</summary>
public enum SyncSlot
{
    Secrets,
    Config,
    State,
}

/// <summary>Keeps the bytes of each <see cref="SyncSlot"/> on this device.</summary>
public interface ISyncPersistence
{
    /// <summary>Null when nothing is stored.</summary>
    byte[]? Read(SyncSlot slot);

    /// <summary>Null clears the slot.</summary>
    void Write(SyncSlot slot, byte[]? data);
}
