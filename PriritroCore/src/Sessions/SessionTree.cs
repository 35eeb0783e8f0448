using System.Globalization;

namespace Priritro.Core.Sessions;

/// <summary>
/// The project's directory tree, as the sidebar builds it: folder paths are
/// '/'-joined and live on the session, components sort their own way. Pure
/// string-on-tree logic.
/// </summary>
public static class SessionTree
{
    /// <summary>
    /// Natural name order: "web2" before "web10", case blind — the order the
    /// tree lists folders by, reused for the sessions inside.
    /// </summary>
    public static readonly StringComparer Natural =
        StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    /// <summary>
    /// A path as typed: components trimmed, empties dropped, '/'-joined.
    /// </summary>
    public static string Normalize(string path) =>
        string.Join('/', path.Split('/').Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>"" for a path with no parent — a root folder's.</summary>
    public static string Parent(string path)
    {
        // "a/b/c" gives "a/b", and "a" gives "".
        var i = path.LastIndexOf('/');
        return i < 0 ? "" : path[..i];
    }

    /// <summary>The leaf name a tree node shows — the whole path for none.</summary>
    public static string LastComponent(string path)
    {
        // "a/b/c" gives "c".
        var i = path.LastIndexOf('/');
        return i < 0 ? path : path[(i + 1)..];
    }

    /// <summary>Join two paths — either (or both) may be ""; never a stray '/'.</summary>
    public static string Join(string a, string b) =>
        a.Length == 0 ? b : b.Length == 0 ? a : a + "/" + b;

    /// <summary>
    /// The folder's new path after a rename — the same path with <paramref name="newName"/>
    /// as its LAST component, '/' flattened to '-' (a name is one component). Null
    /// — nothing to do — for an empty name.
    /// </summary>
    public static string? Renamed(string path, string newName)
    {
        // Slashes are flattened before trimming, so renaming "work/old" to " a/b " gives
        // "work/a-b". A name that trims to empty returns null.
        var n = newName.Replace('/', '-').Trim();
        return n.Length == 0 ? null : Join(Parent(path), n);
    }

    /// <summary>
    /// A path carried along when its folder <paramref name="path"/> moved or was
    /// renamed to <paramref name="target"/>: a path AT the folder becomes
    /// the target, one beneath it keeps its own tail. Paths outside the folder
    /// come back unchanged.
    /// </summary>
    public static string MovedWith(string p, string path, string target) =>
        p == path ? target
        : p.StartsWith(path + "/", StringComparison.Ordinal) ? target + p[path.Length..]
        : p;

    /// <summary>
    /// Every folder's full path, each one's ancestors included and
    /// natural-ordered: the persisted folders plus the sessions' folders, so
    /// no child is left without its parent in the tree.
    /// </summary>
    public static List<string> AllFolderPaths(
        IEnumerable<Session> sessions,
        IEnumerable<string> folders)
    {
        // "" is the root and never a folder of its own. The set compares ordinally, so "Web" and
        // "web" stay two separate folders.
        var all = new HashSet<string>(folders.Where(f => f.Length > 0));
        foreach (var s in sessions)
            if (s.Folder.Length > 0) all.Add(s.Folder);
        // ToList takes a snapshot, because adding to a HashSet while enumerating it throws.
        // "a/b/c" adds "a/b" and then "a".
        foreach (var f in all.ToList())
            for (var parent = Parent(f); parent.Length > 0; parent = Parent(parent))
                all.Add(parent);
        return all.Order(Natural).ToList();
    }

    /// <summary>
    /// The sessions with a remembered connection, most recent first.
    /// </summary>
    public static List<Session> Recent(IEnumerable<Session> sessions, int count = 12) =>
        sessions.Where(s => s.LastUsed is not null)
                .OrderByDescending(s => s.LastUsed)
                .Take(count)
                .ToList();

    /// <summary>
    /// A session matched against the sidebar's filter text: always when the
    /// query is empty, otherwise on its name, host, user or folder.
    /// </summary>
    public static bool Matches(Session s, string query) =>
        query.Length == 0
        || s.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
        || s.Host.Contains(query, StringComparison.OrdinalIgnoreCase)
        || s.Username.Contains(query, StringComparison.OrdinalIgnoreCase)
        || s.Folder.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The directory tree as view-tree nodes: folders first (name-sorted), each
    /// with its own subtree, then its sessions; <paramref name="filter"/>
    /// (trimmed, case insensitive) prunes the tree to matching sessions and
    /// the folders holding them. Nodes carry no expanded flag — the caller
    /// merges theirs over.
    /// </summary>
    public static List<SessionNode> Build(
        IReadOnlyCollection<Session> sessions,
        IEnumerable<string> folders,
        string filter = "")
    {
        var query = filter.Trim();
        var matching = sessions.Where(s => Matches(s, query)).ToList();
        // With a filter, persisted and empty folders are left out. Only folders holding a matching
        // session, plus their ancestors, are shown. Without a filter every session matches, so the
        // loop below adds nothing new.
        var folderPaths = query.Length == 0
            ? AllFolderPaths(sessions, folders)
            : new List<string>();
        var withAncestors = new HashSet<string>(folderPaths);
        foreach (var s in matching)
            for (var f = s.Folder; f.Length > 0; f = Parent(f)) withAncestors.Add(f);

        List<SessionNode> Under(string path)
        {
            // Parent(f) == path is an exact ordinal match, so each call takes only direct children
            // and the recursion builds the deeper levels.
            var children = withAncestors
                .Where(f => Parent(f) == path)
                .Order(Natural)
                .Select(f => new SessionNode(
                    "folder:" + f, LastComponent(f), f, null, Under(f)))
                .ToList();
            // Sessions come after the subfolders. A session whose Folder is "" lands at the root.
            children.AddRange(matching
                .Where(s => s.Folder == path)
                .OrderBy(s => s.DisplayName, Natural)
                .Select(s => new SessionNode(
                    s.Id.ToString(), s.DisplayName, null, s, Array.Empty<SessionNode>())));
            return children;
        }

        return Under("");
    }
}

/// <summary>
/// The sidebar's reading of a grid selection, alone: a session row pick, or the
/// team model's pick — which stays the team's (Sessions drops it).
/// </summary>
public sealed record SidebarPick(Session Session, bool IsTeam = false);

/// <summary>
/// One entry of the multi-selection context menu — a pure model the view maps
/// onto flyout items, so its wording and structure are testable without the UI.
/// </summary>
public sealed record SidebarSelectionEntry(
    SidebarSelectionAction Action,
    string Title,
    string? Folder = null,
    IReadOnlyList<SidebarSelectionEntry>? Children = null)
{ public static readonly SidebarSelectionEntry Separator = new(SidebarSelectionAction.Separator, ""); }

/// <summary>
/// What a multi-selection context menu reads and applies — the pure half of the
/// sidebar's bulk actions plus the wording of its confirmation dialogs. The view
/// maps actions to commands; nothing here touches the DAO, the UI, or the clock.
/// </summary>
public static class SidebarSelection
{

    /// <summary>
    /// Up to this many sessions open without a dialog; AsksBeforeOpening asks from 11 on.
    /// </summary>
    public const int OpenWithoutAsking = SidebarSelection.ListedNames;

    /// <summary>Sessions named in the deletion dialog before the overflow counter — the modal's list.</summary>
    public const int ListedNames = 10;

    /// <summary>Two or more sessions: the run moves together, deletion confirms first.</summary>
    public static bool IsGroup(int sessionCount) => sessionCount >= 2;

    /// <summary>
    /// The session behind each session pick, deduplicated BY ID keeping
    /// first-pick order; team picks and empty picks have nothing to act on.
    /// </summary>
    public static List<Session> Sessions(IEnumerable<SidebarPick> picksInListOrder)
    {
        var shown = new HashSet<Guid>();
        var picked = new List<Session>();
        foreach (var pick in picksInListOrder)
            if (pick is { IsTeam: false, Session: { } s } && shown.Add(s.Id)) picked.Add(s);
        return picked;
    }

    /// <summary>The folder label the MoveTo entries show — its components joined with " › ".</summary>
    public static string FolderLabel(string path) =>
        string.Join(" › ", path.Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The context menu's entries: open, move to (the root, a separator, then
    /// every folder), toggle favorites, export, a separator, and delete.
    /// </summary>
    public static List<SidebarSelectionEntry> Menu(
        int count,
        bool allFavorites,
        IEnumerable<string> folderPaths)
    {
        var moveTargets = new List<SidebarSelectionEntry>
        {
            new(SidebarSelectionAction.MoveTo, Localization.L.T("Mes sessions (hors dossier)"), Folder: ""),
            SidebarSelectionEntry.Separator,
        };
        // This menu sorts by the current culture, not by Natural, so "web10" may come before
        // "web2" here while the tree lists them the other way round.
        foreach (var path in folderPaths
            .Where(p => p.Length > 0)
            .Distinct()
            .Order(StringComparer.CurrentCultureIgnoreCase))
            moveTargets.Add(new(SidebarSelectionAction.MoveTo, FolderLabel(path), Folder: path));
        // With no folder beyond the root, the separator would end the submenu, so dropping it
        // leaves the root entry alone.
        if (moveTargets.Count == 2) moveTargets.RemoveAt(1);

        return
        [
            new(SidebarSelectionAction.Open, Localization.L.F("Ouvrir les %lld sessions", count)),
            new(SidebarSelectionAction.MoveTo, Localization.L.T("Déplacer vers"), Children: moveTargets),
            new(SidebarSelectionAction.ToggleFavorites,
                allFavorites ? Localization.L.T("Retirer des favoris") : Localization.L.T("Ajouter aux favoris")),
            new(SidebarSelectionAction.Export, Localization.L.F("Exporter les %lld sessions…", count)),
            SidebarSelectionEntry.Separator,
            new(SidebarSelectionAction.Delete, Localization.L.F("Supprimer les %lld sessions…", count)),
        ];
    }

    /// <summary>Title of the deletion dialog.</summary>
    public static string DeleteTitle(int count) =>
        Localization.L.F("Supprimer ces %lld sessions ?", count);

    /// <summary>The listed names, one per line, "et N autre(s)" past the cap, then the warning.</summary>
    public static string DeleteMessage(IReadOnlyList<string> names)
    {
        // With 13 names this gives 10 bullets followed by "… et 3 autre(s)".
        var lines = names.Take(ListedNames).Select(n => "• " + n).ToList();
        if (names.Count > ListedNames)
            lines.Add(Localization.L.F("… et %lld autre(s)", names.Count - ListedNames));
        // A blank line separates the name list from the warning.
        return string.Join("\n", lines) + "\n\n" + Localization.L.T("Cette action est définitive.");
    }

    /// <summary>Whether opening <paramref name="count"/> sessions asks first (>10).</summary>
    public static bool AsksBeforeOpening(int count) => count > OpenWithoutAsking;

    public static string OpenTitle(int count) =>
        Localization.L.F("Ouvrir %lld sessions ?", count);

    /// <summary>
    /// Read through the localizer on every access.
    /// </summary>
    public static string OpenMessage => Localization.L.T("Chacune s'ouvre dans un nouvel onglet.");
}
