/*
 * Manages favourite sessions as a list of string keys. FavoriteSessions holds the list logic with
 * no I/O: it turns each Guid into an upper-case hyphenated key and compares keys without regard to
 * case. FavoriteStore reads its JSON file once in the constructor. Each later change that alters
 * the list rewrites the whole file and raises Changed. A null path gives a store that lives only
 * in memory. Read and write errors are swallowed, so an unreadable or malformed file yields an
 * empty list instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Vault;

namespace Priritro.Core.Sessions;

/// Rédaction pure des favoris. Les clés sont les Guid des sessions en majuscules, écrits avec des tirets.
public static class FavoriteSessions
{
    public static List<string> Toggled(Guid id, IEnumerable<string> ids)
    {
        string key = Key(id); List<string> list = ids.ToList();
        // An absent key is appended at the end. A present key is removed, together with every
        // entry that matches it apart from case.
        if (!list.Contains(key, StringComparer.OrdinalIgnoreCase)) return [.. list, key];
        return [.. list.Where(i => !string.Equals(i, key, StringComparison.OrdinalIgnoreCase))];
    }

    public static bool Contains(Guid id, IEnumerable<string> ids) => ids.Contains(Key(id), StringComparer.OrdinalIgnoreCase);

    public static string Key(Guid id) => id.ToString("D").ToUpperInvariant();
}

/// Les favoris, conservés dans un fichier JSON du dossier de données.
public sealed class FavoriteStore
{
    public const string FileName = "favoris.json";
    /// <summary>
    /// Loading truncates the list to this many entries, and Set refuses any change that would
    /// exceed it.
    /// </summary>
    public const int MaximumCount = 5000;

    private readonly string? _file;
    private List<string> _ids = [];

    public event Action? Changed;

    public FavoriteStore(string? file = null)
    {
        _file = file;
        if (file is null || !File.Exists(file)) return;
        try
        {
            var content = JsonSerializer.Deserialize<Content>(File.ReadAllBytes(file));
            // Entries that do not parse as a Guid are dropped and the rest are rewritten as keys
            // before Distinct, so lower-case and upper-case forms of the same Guid collapse into
            // one entry.
            if (content?.Favorites is { } values)
                _ids = values.Where(IsId).Select(i => FavoriteSessions.Key(Guid.Parse(i))).Distinct().Take(MaximumCount).ToList();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
    }

    public static FavoriteStore ForApp() => new(Path.Combine(AppPaths.DataDirectory, FileName));

    public IReadOnlyList<string> Ids => _ids;

    public bool Contains(Guid id) => FavoriteSessions.Contains(id, _ids);

    public bool Toggle(Guid id)
    {
        _ids = FavoriteSessions.Toggled(id, _ids);
        Save();
        Changed?.Invoke();
        return Contains(id);
    }

    public bool Set(IEnumerable<Guid> ids, bool favorite)
    {
        // Keys are deduplicated first. When adding, only keys not already present are appended, in
        // the order given.
        var keys = ids.Select(FavoriteSessions.Key).Distinct().ToList();
        List<string> updated = favorite
            ? [.. _ids, .. keys.Where(k => !_ids.Contains(k, StringComparer.OrdinalIgnoreCase))]
            : [.. _ids.Where(i => !keys.Contains(i, StringComparer.OrdinalIgnoreCase))];
        // Returns false without saving when the cap would be exceeded or nothing changed, for
        // example when unfavouriting ids that were never favourites.
        if (updated.Count > MaximumCount || updated.SequenceEqual(_ids)) return false;
        _ids = updated;
        Save();
        Changed?.Invoke();
        return true;
    }

    public void Prune(IReadOnlySet<Guid> keeping)
    {
        // Filtering can only remove entries, so comparing counts is enough to detect a change.
        var updated = _ids.Where(i => Guid.TryParse(i, out Guid id) && keeping.Contains(id)).ToList();
        if (updated.Count == _ids.Count) return;
        _ids = updated;
        Save();
        Changed?.Invoke();
    }

    private static bool IsId(string text) => text is not null && Guid.TryParse(text, out _);

    private void Save()
    {
        if (_file is null) return;
        // A failed write is swallowed, so the in-memory list stays updated even when the file is
        // not.
        try { AtomicFile.Write(_file, JsonSerializer.SerializeToUtf8Bytes(new Content(_ids))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    private sealed record Content([property: JsonPropertyName("favorites")] List<string> Favorites);
}
