using Priritro.Core.Vault;

namespace Priritro.Core.Sync;

/// <summary>
/// The vault-backed default: the three sync stores are vault items of reserved kinds,
/// stored in the vault file like everything else. A write that changes nothing leaves
/// the vault untouched; any other write saves the vault.
/// </summary>
/// <remarks>
/// Fixed, well-known item ids: sync state must survive a document that isn't there yet
/// (a fresh vault records its first deviceID), and find it again on every later open.
/// </remarks>
public sealed class VaultSyncPersistence : ISyncPersistence
{
    public const string SecretsKind = "syncSecrets";
    public const string ConfigKind = "syncConfig";
    public const string StateKind = "syncState";

    /// <summary>
    /// Fixed ids let the same items be found again on every open, even before any other sync data
    /// exists.
    /// </summary>
    public static readonly Guid SecretsId = Guid.Parse("00000000-0000-4000-8000-00000000E5A0");
    public static readonly Guid ConfigId = Guid.Parse("00000000-0000-4000-8000-00000000E5A1");
    public static readonly Guid StateId = Guid.Parse("00000000-0000-4000-8000-00000000E5A2");

    private Vault.Vault _vault;
    private TimeProvider _clock;

    public VaultSyncPersistence(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
    }

    private static (string Kind, Guid Id) Where(SyncSlot slot) => slot switch
    {
        SyncSlot.Secrets => (SecretsKind, SecretsId),
        SyncSlot.Config => (ConfigKind, ConfigId),
        _ => (StateKind, StateId),
    };

    /// <inheritdoc />
    public byte[]? Read(SyncSlot slot)
    {
        var (kind, id) = Where(slot);
        // A deleted item reads as absent.
        return _vault.Contents.Get(kind, id) is { Deleted: false, Data: { } data }
            ? data.ReadOnlySpan.ToArray()
            : null;
    }

    /// <inheritdoc />
    public void Write(SyncSlot slot, byte[]? data)
    {
        var (kind, id) = Where(slot);
        var modified = (_clock ?? TimeProvider.System).GetUtcNow();
        if (data == null)
        {
            // Deleting an item that is missing or already deleted returns without saving.
            if (_vault.Contents.Get(kind, id) is not { Deleted: false }) return;
            _vault.Contents.Delete(kind, id, modified);
        }
        else
        {
            // Identical bytes return early, so an unchanged write never touches or saves the
            // vault.
            if (_vault.Contents.Get(kind, id) is { Deleted: false, Data: { } existing }
                && existing.ReadOnlySpan.SequenceEqual(data)) return;
            _vault.Contents.Put(new VaultItem
            {
                Id = id,
                Kind = kind,
                Modified = modified,
                Data = SecretBuffer.CopyOf(data),
            });
        }
        // Every write that changes something saves the vault at once.
        _vault.Save();
    }
}
