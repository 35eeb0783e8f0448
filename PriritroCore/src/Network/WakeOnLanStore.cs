/*
 * Holds the wake targets in memory and mirrors each change into the vault under the kind
 * wakeTarget. The constructor loads live items, counting those that fail to parse, and orders them
 * by creation time; Upsert and Delete update the list, then the vault, then save and raise Changed
 * through Commit.
 */
using System.Text.Json;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.Core.Network;

public sealed class WakeOnLanStore
{
    public const string Kind = "wakeTarget";

    private readonly Vault.Vault _vault;
    private readonly TimeProvider _clock;
    private readonly List<WakeTarget> _targets = [];

    public WakeOnLanStore(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;

        List<(WakeTarget Record, DateTimeOffset Created)> order = [];

        foreach (var item in vault.Contents.Live(Kind))
        {
            try
            {
                var record = WakeTarget.FromJson(item.Data.ReadOnlySpan);
                // Creation time comes from TunnelStore.CreatedAt on the id, falling back to the
                // item's Modified time; Id breaks ties so the order is stable.
                order.Add((record, TunnelStore.CreatedAt(record.Id) ?? item.Modified));
            }
            catch (Exception e) when (e is JsonException or FormatException or ArgumentException)
            {
                UnreadableCount++;
            }
        }

        _targets.AddRange(order
            .OrderBy(static r => r.Created).ThenBy(r => r.Record.Id)
            .Select(static r => r.Record));
    }

    /// <summary>Entrées du coffre de ce type qui n'ont pas pu être lues.</summary>
    public int UnreadableCount { get; }

    public IReadOnlyList<WakeTarget> Targets => _targets;

    public event Action? Changed;

    public void Upsert(WakeTarget target)
    {
        // Validation runs before any change, so a rejected target leaves both the list and the
        // vault untouched; an empty broadcast passes.
        if (WakeOnLan.ParseMac(target.Mac) is null)
            throw new ArgumentException("Adresse MAC invalide.", nameof(target));

        if (target.Broadcast.Length > 0 && !WakeOnLan.IsIPv4(target.Broadcast))
            throw new ArgumentException("Adresse de diffusion invalide.", nameof(target));

        // An existing id is replaced in place, keeping its position in the list.
        var index = _targets.FindIndex(t => t.Id == target.Id);

        if (index >= 0)
            _targets[index] = target;
        else
            _targets.Add(target);

        _vault.Contents.Put(new VaultItem
        {
            Id = target.Id,
            Kind = Kind,
            Modified = _clock.GetUtcNow(),
            Data = SecretBuffer.CopyOf(target.ToJson())
        });

        Commit();
    }

    public void Delete(Guid id)
    {
        // For an unknown id nothing is written, saved or signalled.
        if (_targets.RemoveAll(t => t.Id == id) == 0) return;

        _vault.Contents.Delete(Kind, id, _clock.GetUtcNow());

        Commit();
    }

    private void Commit()
    {
        // Handlers run only after Save returns; if Save throws, Changed is not raised.
        _vault.Save();
        Changed?.Invoke();
    }
}
