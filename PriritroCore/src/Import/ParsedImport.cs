using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>Result of an import: the sessions, the folders they sit in, the
/// names of skipped entries and any warnings.</summary>
public sealed class ParsedImport
{
    /// <summary>Caps every list: a hostile import with millions of lines or
    /// entries should fail/truncate instead of exhausting memory before any
    /// preview appears.</summary>
    public const int MaxSessions = 20_000;

    internal void Add(Session session)
    {
        // Too many sessions aborts the whole import, while the other lists only stop growing.
        if (Sessions.Count >= MaxSessions) throw new ImportException(L.F("Trop de sessions dans ce fichier (plus de %lld).", (long)MaxSessions));
        Sessions.Add(session);
    }

    internal void AddFolder(string folder)
    {
        // An empty folder, meaning the root, is never listed. Duplicates are dropped by exact
        // ordinal match, so names differing only in case both appear.
        if (folder.Length > 0 && Folders.Count < MaxSessions && _folderSet.Add(folder))
            Folders.Add(folder);
    }

    internal void Skip(string name)
    {
        // Past the cap, further names are dropped without any notice.
        if (Skipped.Count < MaxSessions) Skipped.Add(name);
    }

    internal void Warn(string warning)
    {
        if (Warnings.Count < MaxSessions) Warnings.Add(warning);
    }

    public List<Session> Sessions { get; } = [];
    public List<string> Folders { get; } = [];
    public List<string> Skipped { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// This mirrors Folders so duplicate checks stay constant-time while Folders keeps insertion
    /// order.
    /// </summary>
    private readonly HashSet<string> _folderSet = new(StringComparer.Ordinal);
}
