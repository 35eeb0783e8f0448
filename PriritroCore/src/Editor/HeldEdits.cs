using System.Linq;

namespace Priritro.Core.Editor;

/// <summary>
/// One file's unsaved work, kept while its vault is locked.
/// Immutable once taken: the list of held edits is all there is of a held file.
/// </summary>
public sealed record HeldEdit(
    string FileName,
    string Path,
    string Host,
    System.Guid? SessionId,
    string? RemotePath,
    string Text,
    TextEncodingKind Encoding,
    bool HasBom,
    LineEnding LineEnding,
    string? LanguageOverride,
    System.DateTimeOffset? KnownModified,
    int CaretOffset)
{
    /// <summary>A remote file (through SFTP), as opposed to a local one.</summary>
    public bool IsRemote => SessionId is not null && RemotePath is not null;

    /// <summary>The very same file (a local path compared ignoring case, a remote one exactly).</summary>
    public bool IsSameFile(HeldEdit other) => IsRemote
        ? other.IsRemote && SessionId == other.SessionId && string.Equals(RemotePath, other.RemotePath, System.StringComparison.Ordinal)
        : !other.IsRemote && string.Equals(Path, other.Path, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The caret is clamped into 0..text.Length, so a caret taken before the text changed cannot
    /// point past the held text.
    /// </summary>
    public static HeldEdit From(EditorFile file, string text, System.Guid? sessionId, string? remotePath, int caretOffset) =>
        new(file.FileName, file.Path, file.Host, sessionId, remotePath, text,
            file.Encoding, file.HasBom, file.LineEnding, file.LanguageOverride, file.KnownModified,
            System.Math.Clamp(caretOffset, 0, text.Length));
}

/// <summary>
/// The files whose unsaved work the editor keeps in memory while the vault is locked,
/// and the question asked before letting such unsaved work go.
/// </summary>
public sealed class HeldEdits
{
    /// <summary>How many file names the loss message spells out before saying "… and N others".</summary>
    public const int MaxNamesShown = 8;

    /// <summary>How much of a file name is shown back to the user: file names may come from
    /// remote servers, and a path must stay recognisable without flooding the message.</summary>
    const int MaxNameLength = 80;

    /// <summary>
    /// Kept in the order edits were held; the loss message lists names in this order.
    /// </summary>
    readonly System.Collections.Generic.List<HeldEdit> _items = [];

    public int Count => _items.Count;
    public System.Collections.Generic.IReadOnlyList<HeldEdit> Items => _items;

    /// <summary>
    /// Takes edits from a closing window, replacing a held edit of the same file: the newest
    /// text wins, and so does the caret and its bookkeeping.
    /// </summary>
    public void Hold(System.Collections.Generic.IEnumerable<HeldEdit> edits)
    {
        foreach (var edit in edits)
        {
            // Removing before adding keeps at most one entry per file. The replaced file moves to
            // the end, and within one batch the later edit of a file wins.
            _items.RemoveAll(edit.IsSameFile);
            _items.Add(edit);
        }
    }

    /// <summary>Empties the store, returning what was in it (the order things were held in).</summary>
    public System.Collections.Generic.IReadOnlyList<HeldEdit> Take()
    {
        // The list is copied before clearing, so later Hold calls do not change what was returned.
        var taken = _items.ToList();
        _items.Clear();
        return taken;
    }

    /// <summary>Throws all held edits away.</summary>
    public void Clear() => _items.Clear();

    /// <summary>The window title of the lock question.</summary>
    public string LossTitle => Count == 1
        ? Core.Localization.L.T("Un fichier modifié sera perdu")
        : Core.Localization.L.F("%lld fichiers modifiés seront perdus", Count);

    /// <summary>The lock question's text: what happens, and which files it is about.</summary>
    public string LossMessage
    {
        get
        {
            var lines = _items.Take(MaxNamesShown).Select(e => "• " + Clean(e.FileName)).ToList();
            // With 11 held files, 8 names are listed, then "… et 3 autres".
            if (_items.Count > MaxNamesShown) lines.Add(Core.Localization.L.F("… et %lld autres", _items.Count - MaxNamesShown));
            return (Count == 1
                ? Core.Localization.L.T("Ce fichier a été gardé en mémoire quand le coffre s'est verrouillé. Déverrouillez le coffre pour l'enregistrer, ou quittez sans lui.")
                : Core.Localization.L.T("Ces fichiers ont été gardés en mémoire quand le coffre s'est verrouillé. Déverrouillez le coffre pour les enregistrer, ou quittez sans eux.")) +
                "\n\n" + string.Join("\n", lines);
        }
    }

    /// <summary>A file name, readable and bounded (see <see cref="MaxNameLength"/>).</summary>
    public static string Clean(string name)
    {
        // Control characters are dropped before counting, so newlines vanish rather than break the
        // line. Taking one extra character shows whether the name was cut, without walking all of
        // it: 80 characters, then "…".
        var chars = name.Where(c => !char.IsControl(c)).Take(MaxNameLength + 1).ToArray();
        return chars.Length <= MaxNameLength ? new string(chars) : new string(chars, 0, MaxNameLength) + "…";
    }
}
