using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Vault;

namespace Priritro.Core.Sessions;

/// <summary>
/// Sidebar state that must survive both a session switch and a restart:
/// which folders are expanded. The tree is REBUILT from the DAO on every
/// switch, so the view can neither own nor reset it.
/// </summary>
public sealed class SidebarState
{
    public const string FileName = "panneau.json";

    public static SidebarState ForApp() => new(Path.Combine(AppPaths.DataDirectory, FileName));

    /// <summary>
    /// Applied only when loading; SetExpanded adds keys without a cap.
    /// </summary>
    public const int MaximumCount = 5000;

    private readonly string? _file;
    /// <summary>
    /// Ordinal, to match the ordinal prefix tests used when folders move or are removed. Keys
    /// differing only in case are distinct.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);

    /// <param name="file">The JSON file backing the state; null = in-memory only (tests).</param>
    public SidebarState(string? file = null)
    {
        _file = file;
        // With no file the state starts empty, and nothing is written until a change.
        if (file == null || !File.Exists(file)) return;
        try
        {
            var content = JsonSerializer.Deserialize<Content>(File.ReadAllBytes(file));
            // Empty and over-long keys are skipped before the count cap, so they don't use up the
            // 5000 slots.
            if (content?.ExpandedFolders is { } folders)
                // A corrupt or hostile file must not pin unbounded memory.
                foreach (var key in folders.Where(i => !string.IsNullOrEmpty(i) && i.Length <= 1_000).Take(MaximumCount))
                    _expanded.Add(key);
        }
        // A corrupt file starts empty — never throws.
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>All currently expanded keys (for pruning against live sessions).</summary>
    public IReadOnlySet<string> Expanded => _expanded;

    public bool IsExpanded(string key) => _expanded.Contains(key);

    /// <returns>True when the set actually changed (and persisted).</returns>
    public bool SetExpanded(string key, bool expanded)
    {
        // Add and Remove return false when the key is already in the wanted state, and then
        // nothing is written.
        if (!(expanded ? _expanded.Add(key) : _expanded.Remove(key))) return false;
        Save();
        return true;
    }

    /// <summary>
    /// "section|folder:" + the folder's '/'-joined path.
    /// </summary>
    public static string FolderKey(string section, string path) => section + "|folder:" + path;

    /// <summary>
    /// Re-keys a folder's expanded keys after the folder moved or was renamed
    /// to <paramref name="target"/>: the folder's key and the
    /// keys of every descendant (its remainder kept), all with 'section'
    /// carried. False (nothing written) when no key lived under the folder.
    /// </summary>
    public bool FolderMoved(string section, string path, string target)
    {
        // Only this section's keys carry this prefix, so other sections stay untouched. Moving "a"
        // to "x/a" turns "s|folder:a/b" into "s|folder:x/a/b" but leaves "s|folder:ab" alone.
        var prefix = FolderKey(section, "");
        // SOURCE KEYS, not remainder strings: every old key is removed before
        // any new one is added, so a moved key cannot be dropped by another's
        // removal.
        var moved = _expanded
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => (from: k, to: FolderKey(section,
                SessionTree.MovedWith(k[prefix.Length..], path, target))))
            .Where(m => m.from != m.to)
            .ToList();
        if (moved.Count == 0) return false;
        foreach (var m in moved) _expanded.Remove(m.from);
        foreach (var m in moved) _expanded.Add(m.to);
        Save();
        return true;
    }

    /// <summary>
    /// The folder was DELETED: the folder's own key is dropped; a descendant's
    /// key is re-keyed onto the parent — the sessions there move there too.
    /// False (nothing written) when nothing lived at or below the folder.
    /// </summary>
    public bool FolderRemoved(string section, string path)
    {
        var prefix = FolderKey(section, "");
        // Descendants land under the deleted folder's parent. Deleting "a/b" turns "a/b/c" into
        // "a/c", and a root-level folder's children become root folders.
        var parent = SessionTree.Parent(path);
        var moves = new List<(string from, string? to)>();
        // Moves are gathered first and applied afterwards, because changing _expanded while
        // enumerating it throws.
        foreach (var k in _expanded)
        {
            if (!k.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rem = k[prefix.Length..];
            if (rem == path) moves.Add((k, null));
            else if (rem.StartsWith(path + "/", StringComparison.Ordinal))
                moves.Add((k, FolderKey(section, SessionTree.Join(parent, rem[(path.Length + 1)..]))));
        }
        if (moves.Count == 0) return false;
        // Removals must come first here too. Deleting "a/b" turns "a/b/b/c" into "a/b/c", which is
        // itself a source key about to be removed.
        foreach (var m in moves) _expanded.Remove(m.from);
        foreach (var m in moves) if (m.to != null) _expanded.Add(m.to);
        Save();
        return true;
    }

    /// <summary>Drop entries whose folder key no longer exists in the live tree.</summary>
    public void Prune(Func<string, bool> exists)
    {
        // Writes only when at least one key was dropped.
        if (_expanded.RemoveWhere(k => !exists(k)) > 0) Save();
    }

    private void Save()
    {
        if (_file is null) return;
        try
        {
            // Sorting ordinally makes the content independent of hash-set order, so the same set
            // always writes the same bytes.
            var json = JsonSerializer.SerializeToUtf8Bytes(
                new Content(_expanded.Order(StringComparer.Ordinal).ToList()));
            AtomicFile.Write(_file, json, false);
        }
        // An unwritable home must not break the sidebar.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    // ExpandedFolders nullable: a hand-edited file may hold null for it or
    // leave it out.
    private sealed record Content(
        [property: JsonPropertyName("expandedFolders")] List<string>? ExpandedFolders);
}
