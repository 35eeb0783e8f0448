using System.Text.Json;
using Priritro.Core.Vault;

namespace Priritro.Core.Net;

/// <summary>Fingerprints that another device accepted for a server, waiting for this device's OK.</summary>
public interface IHostKeyProposals
{
    /// <summary>Proposed fingerprints, per "host:port".</summary>
    IReadOnlyDictionary<string, string> All();

    void Remove(string entryKey);

    /// <summary>False when nothing changed.</summary>
    bool Propose(string entryKey, string fingerprint);
}

/// <summary>Proposed fingerprints inside the vault (saved encrypted with each change), like <see cref="MemoryHostKeyProposals"/>.</summary>
/// <param name="kind">Vault item kind.</param>
/// <param name="id">Fixed identifier of the item (see <see cref="VaultCertificatePins.S3ProposedItemId"/>).</param>
public sealed class VaultHostKeyProposals(Vault.Vault vault, string kind, Guid id) : IHostKeyProposals
{
    private readonly Lock _lock = new();

    private Dictionary<string, string> Load()
    {
        var item = vault.Contents.Get(kind, id);
        if (item is not { Deleted: false, Data: { } secret })
        {
            return [];
        }
        try
        {
            // Unreadable JSON and malformed fingerprints count as no proposal.
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(secret.ReadOnlySpan) ?? [];
            return map.Where(p => p.Key.Length <= 300 && CertificateTrust.IsFingerprint(p.Value)).ToDictionary(p => p.Key, p => p.Value);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void Save(Dictionary<string, string> map)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, string>(map, StringComparer.Ordinal));
        vault.Contents.Put(new VaultItem { Id = id, Kind = kind, Modified = DateTimeOffset.UtcNow, Data = SecretBuffer.CopyOf(json) });
        vault.Save();
    }

    public IReadOnlyDictionary<string, string> All()
    {
        lock (_lock)
        {
            return Load();
        }
    }

    public void Remove(string entryKey)
    {
        lock (_lock)
        {
            var map = Load();
            if (map.Remove(entryKey.ToLowerInvariant()))
            {
                Save(map);
            }
        }
    }

    public bool Propose(string entryKey, string fingerprint)
    {
        var key = entryKey.ToLowerInvariant();
        lock (_lock)
        {
            var map = Load();
            // Same rule as MemoryHostKeyProposals: nothing changes for a fingerprint already
            // proposed, nor for a new server past 500 entries.
            if (map.TryGetValue(key, out var known) ? known == fingerprint : map.Count >= 500)
            {
                return false;
            }
            map[key] = fingerprint;
            Save(map);
            return true;
        }
    }
}
