/*
 * Keeps a usage history of typed shell commands for suggestions, after rejecting any command that
 * looks like it holds a secret. Record runs input through Recordable, then updates the command's
 * entry: total count, last use, per-host counts and counts of the command typed just before it.
 * Each of those maps is capped, the whole set is trimmed, and the change is flagged through
 * IsDirty and Changed. ToJson and FromJson give a stable JSON form, and Load and Save move it
 * through the vault under one fixed id and kind, with Save clearing the dirty flag.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Priritro.Core.Vault;

namespace Priritro.Core.Terminal;

/// <summary>Historique des commandes saisies, pour alimenter la suggestion : usage par hôte et commandes qui les précèdent. Les commandes contenant un secret ne sont jamais retenues.</summary>
public sealed class CommandHistory
{
    /// <summary>
    /// Caps on distinct commands, hosts per command and preceding commands per command.
    /// </summary>
    public const int MaxEntries = 5000, MaxHosts = 20, MaxPrevious = 8;

    /// <summary>L'historique vit dans le coffre, comme objet annexe au format JSON.</summary>
    public static readonly Guid ItemId = Guid.Parse("00000000-0000-4000-8000-00000000E0E1");
    public const string ItemKind = "commandHistory";

    /// <summary>
    /// Keyed by the trimmed command text with ordinal comparison, so commands differing only in
    /// case stay separate.
    /// </summary>
    private readonly Dictionary<string, HistoryEntry> _entries = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;

    /// <summary>
    /// The clock can be injected so timestamps on entries and vault items are predictable.
    /// </summary>
    public CommandHistory(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public IReadOnlyCollection<HistoryEntry> All => _entries.Values;
    public int Count => _entries.Count;
    // Dirty : mise à jour côté contenu, sauvegarde reportée. Un raw non-enregistrable (secret, commande
    // courte) ne change rien.
    public bool IsDirty { get; private set; }
    public event Action? Changed;

    public void Record(string raw, string host, string? previous)
    {
        // Rejected input returns before any change, so IsDirty and Changed stay untouched.
        var command = Recordable(raw);
        if (command is null) return;
        var now = _clock.GetUtcNow();
        if (!_entries.TryGetValue(command, out var entry))
        {
            entry = new HistoryEntry { Command = command, LastUsed = now };
            _entries[command] = entry;
        }
        entry.Count++;
        entry.LastUsed = now;
        entry.Hosts[host] = entry.Hosts.GetValueOrDefault(host) + 1;
        // A host seen for the first time starts at 1, so it can itself be the one removed if it
        // ties the lowest count and sorts first by name.
        if (entry.Hosts.Count > MaxHosts) entry.Hosts.Remove(Weakest(entry.Hosts));
        // A repeated command is not counted as following itself.
        if (previous is not null && previous != command)
        {
            entry.After[previous] = entry.After.GetValueOrDefault(previous) + 1;
            if (entry.After.Count > MaxPrevious) entry.After.Remove(Weakest(entry.After));
        }
        TrimIfNeeded();
        IsDirty = true;
        Changed?.Invoke();
    }

    // Clé faible : compte le plus bas puis le nom — borne déterministe, sans tri aléatoire chez l'appelant.
    private static string Weakest(Dictionary<string, int> counts) => counts.OrderBy(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;

    public void Clear()
    {
        _entries.Clear();
        IsDirty = true;
        Changed?.Invoke();
    }

    private void TrimIfNeeded()
    {
        if (_entries.Count <= MaxEntries) return;
        // Above the cap the set drops to 4500, removing the least used entries first and the
        // oldest on ties: 5001 entries lose 501. ToList is needed because removing from the
        // dictionary while it is being enumerated would throw.
        foreach (var entry in _entries.Values.OrderBy(e => e.Count).ThenBy(e => e.LastUsed).Take(_entries.Count - 4500).ToList())
            _entries.Remove(entry.Command);
    }

    /// <summary>Entrée mémorisable : visible (un espace en tête veut dire hors mémoire), courte, une seule ligne, et sans aucun motif de secret.</summary>
    public static string? Recordable(string raw)
    {
        // The leading-space check runs before trimming, since Trim would hide it.
        if (raw.StartsWith(' ')) return null;
        var command = raw.Trim();
        // Length is measured after trimming, so a single character surrounded by spaces is still
        // rejected.
        if (command.Length is < 2 or > 500 || command.Contains('\n') || command.Contains('\r')) return null;
        // Each pattern has a 200 ms timeout, and a timeout counts as a refusal.
        try
        {
            foreach (var pattern in SecretPatterns)
                if (pattern.IsMatch(command)) return null;
        }
        catch (RegexMatchTimeoutException) { return null; } // entrée pathologique : pas de mémorisation plutôt qu'un risque
        return command;
    }

    /// <summary>
    /// These cover key=value or key: value assignments, password or token flags, database clients
    /// given -p or -P with an attached value, sshpass, Authorization headers, URLs with
    /// user:password@, and exports of key, token, secret or pass variables.
    /// </summary>
    private static readonly Regex[] SecretPatterns =
    [
        new(@"(?i)(pass(word|wd|phrase)?|secret|token|api[_-]?key|access[_-]?key|credential|bearer)\w*\s*[=:]\s*\S", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)),
        new(@"(?i)--(password|passwd|token|secret|api-key)\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)),
        new(@"(?i)\b(mysql|mysqldump|mariadb|psql|mongo|mongosh|redis-cli|sshpass)\b.*\s-(p|P)\S", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)),
        new(@"(?i)\bsshpass\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)),
        new(@"(?i)authorization\s*:", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)),
        new(@"://[^/\s:@]+:[^@\s]+@", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)), // URL avec mot de passe
        new(@"(?i)\bexport\s+\w*(key|token|secret|pass)\w*=", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)),
    ];

    /// <summary>Entrées triées par commande, dates au format du coffre.</summary>
    public byte[] ToJson()
    {
        using var stream = new MemoryStream();
        // The inner block disposes the writer, which flushes it before the stream is copied out.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            // Commands and properties are written in a fixed order, so the same content always
            // gives the same bytes.
            foreach (var entry in _entries.Values.OrderBy(e => e.Command, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                WriteCounts(writer, "after", entry.After);
                writer.WriteString("command", entry.Command);
                writer.WriteNumber("count", entry.Count);
                WriteCounts(writer, "hosts", entry.Hosts);
                writer.WriteString("lastUsed", VaultContents.FormatDate(entry.LastUsed));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return stream.ToArray();
    }

    private static void WriteCounts(Utf8JsonWriter writer, string name, Dictionary<string, int> counts)
    {
        writer.WriteStartObject(name);
        foreach (var (key, value) in counts.OrderBy(p => p.Key, StringComparer.Ordinal)) writer.WriteNumber(key, value);
        writer.WriteEndObject();
    }

    /// <summary>Robuste : valeurs mal formées ignorées, bornes réappliquées.</summary>
    public static CommandHistory FromJson(ReadOnlySpan<byte> json, TimeProvider? clock = null)
    {
        var history = new CommandHistory(clock);
        // Nesting deeper than 16 levels makes parsing fail with a JsonException, which Load
        // catches.
        using var document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        if (document.RootElement.ValueKind != JsonValueKind.Array) throw new JsonException("Historique : tableau attendu.");
        foreach (var item in document.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("command", out var commandEl) || commandEl.ValueKind != JsonValueKind.String) continue;
            var command = commandEl.GetString()!;
            // Comparing with Recordable also rejects stored text that is not already trimmed. When
            // a command appears twice, the first one is kept.
            if (Recordable(command) != command || history._entries.ContainsKey(command)) continue;
            // A negative count becomes 0. A missing or unreadable date becomes the Unix epoch, so
            // such entries are trimmed first among entries with equal counts.
            var entry = new HistoryEntry
            {
                Command = command,
                Count = item.TryGetProperty("count", out var count) && count.TryGetInt32(out var c) ? Math.Max(0, c) : 0,
                LastUsed = item.TryGetProperty("lastUsed", out var last) && last.ValueKind == JsonValueKind.String && TryDate(last.GetString()!, out var date) ? date : DateTimeOffset.UnixEpoch,
                Hosts = ReadCounts(item, "hosts"),
                After = ReadCounts(item, "after"),
            };
            history._entries[command] = entry;
        }
        // Trimming runs here so an oversized stored history obeys the entry cap again.
        history.TrimIfNeeded();
        return history;
    }

    /// <summary>
    /// A date without an offset is read as UTC.
    /// </summary>
    private static bool TryDate(string text, out DateTimeOffset date) => DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out date);

    private static Dictionary<string, int> ReadCounts(JsonElement item, string name)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        if (!item.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Object) return counts;
        foreach (var property in el.EnumerateObject())
            if (property.Value.TryGetInt32(out var value)) counts[property.Name] = value;
        return counts;
    }

    // Historique lu depuis le coffre. Absent ou illisible : historique vide.
    public static CommandHistory Load(Vault.Vault vault, TimeProvider? clock = null)
    {
        var item = vault.Contents.Get(ItemKind, ItemId);
        // An item marked deleted is treated as absent, giving an empty history.
        if (item is not null && !item.Deleted && item.Data is { } data)
            try { return FromJson(data.ReadOnlySpan, clock); }
            catch (JsonException) { } // contenu illisible : on repart vide plutôt que de bloquer l'ouverture
        return new CommandHistory(clock);
    }

    /// <summary>Enregistre l'état courant dans le coffre. Vide : l'objet disparaît.</summary>
    public void Save(Vault.Vault vault)
    {
        var now = _clock.GetUtcNow();
        // An empty history deletes the vault item instead of storing an empty array.
        if (_entries.Count == 0) vault.Contents.Delete(ItemKind, ItemId, now);
        else vault.Contents.Put(new VaultItem { Id = ItemId, Kind = ItemKind, Data = SecretBuffer.CopyOf(ToJson()), Modified = now });
        // IsDirty is cleared only after the vault save returns, so the flag stays set if the save
        // throws.
        vault.Save();
        IsDirty = false;
    }
}
