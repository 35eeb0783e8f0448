using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Monitoring;

/// <summary>
/// L'accueil de l'application : ce qu'il y a « à voir maintenant », calculé sur la liste (déterministe,
/// sans accès SSH). La liste reste la grille ; l'accueil ne liste pas la flotte.
/// <para>
/// Les rappels se choisissent sur la dernière mesure connue : disque plein à 90 % ou plus, mémoire
/// utilisée à 95 % ou plus, les disques d'abord, cinq au plus. Une section sans rien à dire reste vide.
/// </para>
/// </summary>
public sealed record HomeOverview(
    IReadOnlyList<Session> Resume,
    IReadOnlyList<Session> Favorites,
    IReadOnlyList<HomeAlert> Alerts)
{
    /// <summary>Les dernières connectées, les plus récentes d'abord.</summary>
    public static List<Session> ResumeOf(IEnumerable<Session> sessions) =>
        sessions.Where(s => s.LastUsed is not null)
                .OrderByDescending(s => s.LastUsed)
                .Take(3)
                .ToList();

    /// <summary>Les favorites existantes, par nom naturel.</summary>
    public static List<Session> FavoritesOf(IEnumerable<Session> sessions, IEnumerable<string> ids)
    {
        // Ids that are not Guids are dropped and duplicates collapse. Ids with no matching session
        // vanish, because the result starts from sessions.
        var wanted = ids.Select(i => Guid.TryParse(i, out var g) ? g : (Guid?)null)
                        .OfType<Guid>().ToHashSet();
        return sessions.Where(s => wanted.Contains(s.Id))
                       .OrderBy(s => s.DisplayName, SessionTree.Natural)
                       .ToList();
    }

    public static List<HomeAlert> AlertsOf(
        IReadOnlyCollection<Session> sessions,
        IReadOnlyDictionary<Guid, LastMeasure> measures)
    {
        List<HomeAlert> ByName(List<HomeAlert> list) =>
            list.OrderBy(i => i.SessionName, SessionTree.Natural).ToList();
        var disks = new List<HomeAlert>();
        var memory = new List<HomeAlert>();
        // A session with no known measure raises nothing. One session can raise both a disk and a
        // memory alert.
        foreach (var s in sessions)
            if (measures.TryGetValue(s.Id, out var m))
            {
                // The threshold is tested on the raw value before rounding. 89.6 raises nothing,
                // though it would display as 90, and 90.5 displays as 91.
                if (m.DiskPercent is { } d && d >= 90)
                    disks.Add(new HomeAlert(HomeAlertKind.Disk, s.Id, s.DisplayName)
                    {
                        Mount = m.DiskMount ?? "/",
                        Percent = (int)Math.Round(d, MidpointRounding.AwayFromZero),
                        MeasuredAt = m.Date,
                    });
                if (m.MemoryPercent is { } p && p >= 95)
                    memory.Add(new HomeAlert(HomeAlertKind.Memory, s.Id, s.DisplayName)
                    {
                        Percent = (int)Math.Round(p, MidpointRounding.AwayFromZero),
                        MeasuredAt = m.Date,
                    });
            }
        // Disk alerts come first, each group in natural name order, and the cut at five applies
        // after joining: with five disk alerts, no memory alert is shown.
        return ByName(disks).Concat(ByName(memory)).Take(5).ToList();
    }

    public static HomeOverview Make(
        IReadOnlyCollection<Session> sessions,
        IEnumerable<string> favoriteIds,
        IReadOnlyDictionary<Guid, LastMeasure> measures) =>
        new(ResumeOf(sessions), FavoritesOf(sessions, favoriteIds), AlertsOf(sessions, measures));

    /// <summary>
    /// Alerts are not counted: a home with only alerts is still empty.
    /// </summary>
    public bool IsEmpty => Resume.Count == 0 && Favorites.Count == 0;
}

public sealed record HomeAlert(HomeAlertKind Kind, Guid SessionId, string SessionName)
{
    /// <summary>La clé de ce rappel pour « Plus tard » et « Faire », une par session et par genre.</summary>
    public string Id => $"{SessionId}|{Kind}";

    /// <summary>Le point de montage, pour le seul rappel disque.</summary>
    public string? Mount { get; init; }

    /// <summary>Le pourcentage mesuré, pour dire le chiffre tel qu'il l'est.</summary>
    public int? Percent { get; init; }

    /// <summary>
    /// Without a date, Detail gives an empty string.
    /// </summary>
    public DateTimeOffset? MeasuredAt { get; init; }

    public string Title => Kind == HomeAlertKind.Disk
        ? L.F("%@ : disque %@ plein à %lld %%", SessionName, Mount ?? "/", Percent ?? 0)
        : L.F("%@ : mémoire utilisée à %lld %%", SessionName, Percent ?? 0);

    /// <summary>Quand on l'a vu, pour que « Fait » n'apparaisse pas à l'aveugle : à la prochaine mesure, le
    /// rappel se reposera s'il tient toujours.</summary>
    public string Detail(DateTimeOffset? now = null) =>
        MeasuredAt is { } date
            ? L.F("Vu à la dernière mesure, %@", HomeFormat.Age(date, now ?? DateTimeOffset.UtcNow))
            : "";
}
