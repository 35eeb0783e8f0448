using System.Globalization;
using System.Text;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>
/// A file's entries enter the store only after cleaning by this class.
/// </summary>
public static class ImportNames
{
    public const int MaxNameLength = 255;

    public const int MaxFolderComponentLength = 128;

    public const int MaxFolderDepth = 32;

    public const int MaxNotesLength = 65536;

    /// <summary>
    /// A Session name. Unsafe characters become spaces.
    /// </summary>
    public static string CleanName(string name)
    {
        // Null and empty both give "".
        if (string.IsNullOrEmpty(name)) return "";
        // Cap the output while building: an enormous source must not force a full-size copy.
        var builder = new StringBuilder(Math.Min(name.Length, MaxNameLength + 8));
        foreach (var c in name)
        {
            // Builds at most twice the limit, since trimming can shrink the text. A
            // 10,000-character name stops at 510 characters before trimming and the cut to 255.
            if (builder.Length >= 2 * MaxNameLength) break;
            builder.Append(IsUnsafeChar(c) ? ' ' : c);
        }
        // Trimmed first so spaces that replaced unsafe characters at the ends do not use up the
        // limit.
        return Truncate(builder.ToString().Trim(), MaxNameLength);
    }

    /// <summary>A folder component, or null when nothing usable remains.</summary>
    public static string? CleanComponent(string? component)
    {
        if (string.IsNullOrEmpty(component)) return null;
        // Unsafe characters are dropped; '/' becomes '-'.
        var builder = new StringBuilder(Math.Min(component.Length, MaxFolderComponentLength + 8));
        foreach (var c in component)
        {
            if (builder.Length >= 2 * MaxFolderComponentLength) break;
            if (!IsUnsafeChar(c)) builder.Append(c == '/' ? '-' : c);
        }
        var name = Truncate(builder.ToString().Trim(), MaxFolderComponentLength);
        // "." and ".." are refused so a component cannot name the current or parent folder. Blank
        // input such as "  " also gives null.
        return name is "" or "." or ".." ? null : name;
    }

    /// <summary>
    /// A '/'-joined folder path: safe components, within the folder-depth limit.
    /// Empty for an unusable path (such Sessions land at the root).
    /// </summary>
    public static string CleanFolder(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var kept = new List<string>();
        foreach (var raw in path.Split('/'))
        {
            var part = CleanComponent(raw);
            if (part == null) continue;
            kept.Add(part);
            // Empty or unusable components are skipped, so "a//b" gives "a/b". Components past the
            // 32nd are dropped.
            if (kept.Count >= MaxFolderDepth) break;
        }
        return string.Join('/', kept);
    }

    /// <summary>The name of a file's top folder, or "Import" when it has none.</summary>
    public static string SafeFolderName(string name) => CleanComponent(name) ?? L.T("Import");

    /// <summary>
    /// Notes for an imported Session: keeps line structure and tabs, replaces other control
    /// characters, caps the size.
    /// </summary>
    public static string CleanNotes(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return "";
        var builder = new StringBuilder(Math.Min(notes.Length, MaxNotesLength));
        foreach (var c in notes)
        {
            if (builder.Length >= MaxNotesLength) break;
            // Tab and newline are control characters, so they must be kept before the unsafe test.
            // Dropping '\r' turns CRLF into LF and removes a lone CR.
            if (c is '\t' or '\n') builder.Append(c);
            else if (c != '\r' && !IsUnsafeChar(c)) builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Whether a value carries control or invisible-formatting characters.
    /// </summary>
    public static bool HasControl(string? value) => value?.Any(IsUnsafeChar) ?? false;

    /// <summary>True for control characters and for characters that could spoof the UI.</summary>
    private static bool IsUnsafeChar(char c) =>
        char.IsControl(c)
        // Bidi overrides and isolates render the name backwards — a convincing imitation
        // of another connection at a glance — while still passing every character check.
        || c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069'
             or '\u200E' or '\u200F' or '\u2028' or '\u2029';

    private static string Truncate(string value, int max)
    {
        if (value.Length <= max) return value;
        // Never split a surrogate pair at the cut.
        var length = char.IsHighSurrogate(value[max - 1]) ? max - 1 : max;
        return value[..length].TrimEnd();
    }

    /// <summary>Joins a folder path and a name; either may be empty.</summary>
    public static string Join(string folder, string name) => SessionTree.Join(folder, name);

    /// <summary>A culture- and case-insensitive comparer that understands numbers.</summary>
    public static readonly StringComparer Natural = StringComparer.Create(CultureInfo.InvariantCulture,
        CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
}
