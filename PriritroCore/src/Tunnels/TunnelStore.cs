/*
 * Keeps an in-memory list of the vault's live "tunnel" items, ordered by creation time, and on
 * each change writes the item back to the vault, saves it and raises Changed. Items that fail to
 * parse at load are skipped and counted. Ids come from NewId as UUIDv7, and CreatedAt reads their
 * millisecond timestamp back for ordering.
 */
using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Vault;

namespace Priritro.Core.Tunnels;

/// <summary>Tunnels in the vault. UUIDv7s are unique and chronological; copies receive a new ID.</summary>
public sealed class TunnelStore
{
    private readonly Vault.Vault _vault;
    private readonly TimeProvider _clock;
    private readonly List<Tunnel> _tunnels = [];
    static readonly Lock IdLock = new();
    /// <summary>
    /// Static, so ids stay strictly increasing across every store instance in the process.
    /// </summary>
    static long _lastIdMilliseconds;

    public TunnelStore(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
        var loaded = new List<(Tunnel Tunnel, DateTimeOffset Created)>();
        foreach (var item in vault.Contents.Live("tunnel"))
        {
            try
            {
                var tunnel = Tunnel.FromJson(item.Data.ReadOnlySpan);
                // Ids that are not version 7 fall back to the item's modification time.
                loaded.Add((tunnel, CreatedAt(tunnel.Id) ?? item.Modified));
            }
            catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
            {
                UnreadableCount++;
            }
        }
        // Equal creation times are ordered by id so the load order is stable.
        _tunnels.AddRange(loaded.OrderBy(row => row.Created).ThenBy(row => row.Tunnel.Id).Select(row => row.Tunnel));
    }

    public static Guid NewId()
    {
        long millis;
        lock (IdLock)
        {
            // Two calls in the same millisecond, say 1000, get 1000 and 1001, and a clock stepping
            // back still yields increasing values. This uses the system clock, not `_clock`.
            millis = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _lastIdMilliseconds + 1);
            _lastIdMilliseconds = millis;
        }
        return Guid.CreateVersion7(DateTimeOffset.FromUnixTimeMilliseconds(millis));
    }

    /// <summary>Date de création lue sur l'UUIDv7.</summary>
    public static DateTimeOffset? CreatedAt(Guid id)
    {
        if (id.Version != 7)
        {
            return null;
        }
        Span<byte> bytes = stackalloc byte[16];
        // In big-endian layout the first 6 bytes of a UUIDv7 hold the Unix time in milliseconds.
        id.TryWriteBytes(bytes, bigEndian: true, out _);
        var millis = 0L;
        for (var i = 0; i < 6; i++)
        {
            millis = (millis << 8) | bytes[i];
        }
        return DateTimeOffset.FromUnixTimeMilliseconds(millis);
    }

    /// <summary>Éléments du coffre ignorés à la lecture (contenu illisible).</summary>
    public int UnreadableCount { get; }

    public event Action? Changed;
    public IReadOnlyList<Tunnel> Tunnels => _tunnels;

    public Tunnel? Get(Guid id) => _tunnels.FirstOrDefault(t => t.Id == id);

    public void Upsert(Tunnel tunnel)
    {
        if (!tunnel.IsValid)
        {
            throw new ArgumentException("Tunnel invalide.", nameof(tunnel));
        }
        var index = _tunnels.FindIndex(t => t.Id == tunnel.Id);
        if (index >= 0)
        {
            // An existing tunnel keeps its position in the list, while a new one is appended to
            // the end.
            _tunnels[index] = tunnel;
        }
        else
        {
            _tunnels.Add(tunnel);
        }
        _vault.Contents.Put(new VaultItem
        {
            Id = tunnel.Id,
            Kind = "tunnel",
            Modified = _clock.GetUtcNow(),
            Data = SecretBuffer.CopyOf(tunnel.ToJson()),
        });
        Commit();
    }

    public void Delete(Guid id)
    {
        // Deleting an unknown id writes nothing and raises no event.
        if (_tunnels.RemoveAll(t => t.Id == id) == 0)
        {
            return;
        }
        _vault.Contents.Delete("tunnel", id, _clock.GetUtcNow());
        Commit();
    }

    public Tunnel Duplicate(Tunnel tunnel)
    {
        var copy = tunnel.Clone();
        // The new id gives the copy the current creation time, so it sorts after every tunnel
        // loaded with earlier ids.
        copy.Id = NewId();
        copy.Name = tunnel.DisplayName + L.T(" (copie)");
        Upsert(copy);
        return copy;
    }

    private void Commit()
    {
        // Changed fires only after Save returns, and if Save throws no event is raised even though
        // the list has already changed.
        _vault.Save();
        Changed?.Invoke();
    }
}
