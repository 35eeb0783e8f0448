using System.Text.Json;
using Priritro.Core.Sessions;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.Core.Macros;

/// <summary>
/// Macros in the encrypted vault's <see cref="MacroStore.ItemKind"/> items.
/// </summary>
/// <remarks>
/// Held decrypted for the whole unlocked session rather than read when a tab has to send one.
///
/// A macro is stored whole, as a session is, because a macro is exactly what someone
/// scripts a password through and then forgets. <see cref="Get"/> returns the stored
/// instance, not a copy.
/// </remarks>
public sealed class MacroStore
{
    /// <summary>
    /// The vault kind macros are filed and loaded under; items of any other kind are never read
    /// here.
    /// </summary>
    public const string ItemKind = "macro";
    private readonly Vault.Vault _vault;
    private readonly TimeProvider _clock;
    private readonly List<Macro> _macros = [];

    public MacroStore(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;

        // Everything is read first, so the list is sorted once after all items load.
        var loaded = new List<(Macro Macro, DateTimeOffset Created)>();
        foreach (var item in vault.Contents.Live(ItemKind))
        {
            try
            {
                var macro = Macro.FromJson(item.Data.ReadOnlySpan);
                // An item whose stored identity differs from its vault identity is counted
                // unreadable, since Upsert and Delete address the vault by the macro's identity.
                if (macro.Id != item.Id) throw new JsonException("Identifiant différent de celui de l'élément.");

                // Falls back to the item's edit time when the identity yields no creation time.
                loaded.Add((macro, TunnelStore.CreatedAt(macro.Id) ?? item.Modified));
            }
            catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException)
            {
                // Only these exception types are absorbed; any other escapes the constructor.
                UnreadableCount++;
            }
        }

        // Vaults written before "created" existed have none, and fall back to the
        // edit stamp. The identifier breaks ties, so the order is stable.
        _macros.AddRange(loaded.OrderBy(r => r.Created)
            .ThenBy(r => r.Macro.Id)
            .Select(r => r.Macro));
    }

    /// <summary>
    /// Items in the vault that cannot be read as a macro; they are skipped when loading.
    /// </summary>
    public int UnreadableCount { get; }

    /// <summary>Raised after a change to the macro list is saved.</summary>
    public event Action? Changed;

    /// <summary>The stored macros, in the order they were created.</summary>
    public IReadOnlyList<Macro> Macros => _macros;

    /// <summary>The macro with that identity, or <c>null</c> when it is not stored.</summary>
    public Macro? Get(Guid id) => _macros.FirstOrDefault(m => m.Id == id);

    /// <summary>Adds the macro or replaces the one with the same identity.</summary>
    public void Upsert(Macro macro)
    {
        // The store keeps its own copy, so later edits to the caller's instance change nothing
        // until it is upserted again.
        var copy = macro.Clone();
        var index = _macros.FindIndex(m => m.Id == copy.Id);
        if (index >= 0)
            _macros[index] = copy;
        else
            _macros.Add(copy);

        _vault.Contents.Put(new VaultItem
        {
            Id = copy.Id,
            Kind = ItemKind,
            Modified = _clock.GetUtcNow(),
            Data = SecretBuffer.CopyOf(copy.ToJson()),
        });
        Commit();
    }

    /// <summary>Deletes the macro.</summary>
    public void Delete(Guid id)
    {
        // An unknown identity saves nothing and raises no Changed.
        if (_macros.RemoveAll(m => m.Id == id) == 0) return;

        _vault.Contents.Delete(ItemKind, id, _clock.GetUtcNow());
        Commit();
    }

    /// <summary>Stores a copy with a fresh identity.</summary>
    public Macro Duplicate(Macro macro)
    {
        var copy = macro.Duplicate();
        Upsert(copy);
        return copy;
    }

    private void Commit()
    {
        // The vault is saved before Changed fires. If Save throws, Changed is skipped although the
        // list in memory has already changed.
        _vault.Save();
        Changed?.Invoke();
    }
}
