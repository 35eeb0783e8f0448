using System.Text;
using Priritro.Core.Import;

namespace Priritro.Core.Team;

/// <summary>
/// Normalisation and handling of the paths in the shared tree.
/// </summary>
public static class TeamPath
{
    /// <summary>Maximum number of components of a path.</summary>
    public const int MaximumDepth = 8;

    /// <summary>Maximum length of a formatted component, in bytes.</summary>
    public const int MaximumComponentBytes = 64;

    /// <summary>Maximum length of a path, in bytes.</summary>
    public const int MaximumBytes = 256;

    /// <summary>Normalises a path, or returns null when it is invalid. Slash-separated.</summary>
    public static string? Normalize(string text)
    {
        // The composed form comes first, so the byte limits and the equality test in IsValid see a
        // single spelling of each accented character.
        var formatted = text.Normalize(NormalizationForm.FormC);
        // Trimming and dropping empty parts turns " a//b / " into "a/b"; all-blank input yields
        // "", not null.
        var parts = formatted.Split('/')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();
        if (parts.Count > MaximumDepth) return null;
        foreach (var part in parts)
        {
            if (part is "." or "..") return null;
            if (Encoding.UTF8.GetByteCount(part) > MaximumComponentBytes) return null;
            // Rejects C0 controls, DEL and C1 controls (U+0080 to U+009F).
            if (part.Any(c => c < ' ' || c == '\x7f' || (c >= 128 && c < 160))) return null;
        }
        var result = string.Join('/', parts);
        // Limits are counted in UTF-8 bytes, so a 64-byte component holds only 32 two-byte
        // characters such as "é".
        return Encoding.UTF8.GetByteCount(result) > MaximumBytes ? null : result;
    }

    /// <summary>Normalises the name of a single component; null when empty or invalid.</summary>
    public static string? CleanName(string text)
    {
        // A slash would make several components; an empty result is refused here even though
        // Normalize accepts it.
        if (text.Contains('/')) return null;
        var path = Normalize(text);
        return string.IsNullOrEmpty(path) ? null : path;
    }

    /// <summary>
    /// A path is valid when it is empty or already in its normalised form.
    /// </summary>
    public static bool IsValid(string path) => string.IsNullOrEmpty(path) || Normalize(path) == path;

    /// <summary>Direct parent path; an empty string for a root-level folder.</summary>
    public static string Parent(string path)
    {
        var index = path.LastIndexOf('/');
        return index < 0 ? "" : path[..index];
    }

    /// <summary>Last component of a path.</summary>
    public static string LastComponent(string path)
    {
        var index = path.LastIndexOf('/');
        return index < 0 ? path : path[(index + 1)..];
    }

    /// <summary>
    /// Joins two normalised paths, omitting an empty side. No re-normalisation is performed.
    /// </summary>
    public static string Join(string a, string b) =>
        a.Length == 0 ? b : b.Length == 0 ? a : a + "/" + b;

    /// <summary>True when the path is the folder or one of its descendants (segment-bounded).</summary>
    public static bool IsInside(string path, string folder) =>
        path == folder || path.StartsWith(folder + "/", StringComparison.Ordinal);

    /// <summary>Path of an element after a move; the unchanged path when it is not affected.</summary>
    public static string? Moved(string path, string folder, string newFolder)
    {
        if (path == folder) return newFolder;
        // The "/" after the folder keeps "ab" from counting as inside "a".
        if (!path.StartsWith(folder + "/", StringComparison.Ordinal)) return path;
        // Moved("a/b/c", "a/b", "x") gives "x/c".
        return newFolder + path[folder.Length..];
    }

    /// <summary>
    /// Complete set of folder paths: the declared ones plus every prefix of the item paths,
    /// sorted in natural order.
    /// </summary>
    public static List<string> AllPaths(IEnumerable<string> declared, IEnumerable<string> itemPaths)
    {
        var set = new HashSet<string>(declared.Where(p => p.Length > 0));
        foreach (var path in itemPaths)
            if (path.Length > 0) set.Add(path);
        // Iterates a snapshot because parents are added to the set inside the loop; "a/b/c" adds
        // "a/b" and "a".
        foreach (var path in set.ToList())
        {
            var parent = Parent(path);
            while (parent.Length > 0)
            {
                set.Add(parent);
                parent = Parent(parent);
            }
        }
        var list = set.ToList();
        list.Sort(ImportNames.Natural);
        return list;
    }

    /// <summary>
    /// Deterministic identifier of a subfolder from the record identifier of the folder and its full
    /// path, so the same subfolder always gets the same identifier.
    /// </summary>
    public static string FolderItemId(byte[] folderId, string path) =>
        UuidText(TeamCrypto.Sha256(
        [
            Encoding.UTF8.GetBytes("priritro-team/v1/subfolder"),
            folderId,
            Encoding.UTF8.GetBytes(path),
        ]).AsSpan(0, 16));

    /// <summary>UUID text from 16 bytes.</summary>
    public static string UuidText(ReadOnlySpan<byte> bytes)
    {
        var hex = TeamHex.Encode(bytes);
        // The 32 hex characters are split 8-4-4-4-12.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>16 bytes of a UUID; null when the text is not one.</summary>
    public static byte[]? UuidBytes(string text)
    {
        if (text.Length != 36 || text[8] != '-' || text[13] != '-' ||
            text[18] != '-' || text[23] != '-') return null;
        var raw = TeamHex.Decode(text.Replace("-", ""));
        // The round-trip comparison accepts only the exact text that UuidText produces.
        return raw is { Length: 16 } && UuidText(raw) == text ? raw : null;
    }
}
