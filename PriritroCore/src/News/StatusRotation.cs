namespace Priritro.Core.News;

/// <summary>A line of the slow-changing status bar: the security note, or one piece of news.</summary>
public sealed record StatusEntry(StatusEntryKind Kind, NewsItem? News = null)
{
    public static StatusEntry ForNews(NewsItem item) => new(StatusEntryKind.News, item);
    public static readonly StatusEntry Agent = new(StatusEntryKind.Agent);
}

/// <summary>Order in which the lines appear: the security note first when there are keys, then the news.</summary>
public static class StatusRotation
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(300);

    /// <param name="newsEnabled">Off: only the security note.</param>
    public static IReadOnlyList<StatusEntry> Entries(bool agentHasKeys, IEnumerable<NewsItem> news, bool newsEnabled = true)
    {
        var entries = new List<StatusEntry>();
        // The security note always comes first, so index 0 is that note whenever the agent has
        // keys.
        if (agentHasKeys)
        {
            entries.Add(StatusEntry.Agent);
        }
        if (newsEnabled)
        {
            // News keeps the feed's order and its cap of ten.
            entries.AddRange(news.Select(StatusEntry.ForNews));
        }
        return entries;
    }

    /// <summary>Next line, cyclically; stays put with zero or one line.</summary>
    public static int Next(int current, int count) => count <= 1 ? 0 : (current + 1) % count;

    /// <summary>No switching with a single line or while the pointer rests on the bar.</summary>
    public static bool ShouldRotate(int count, bool hovered) => count > 1 && !hovered;

    /// <summary>Index of the shown line in the current list (-1 when there is none). One gone: start over.</summary>
    public static int Resolve(StatusEntry? shown, IReadOnlyList<StatusEntry> entries)
    {
        if (entries.Count == 0)
        {
            return -1;
        }
        if (shown is null)
        {
            return 0;
        }
        // Matching uses Same rather than record equality, so a refreshed list with new NewsItem
        // instances keeps its position. Only Text and Id count, and the other members of the item
        // are ignored.
        for (var index = 0; index < entries.Count; index++)
        {
            if (Same(entries[index], shown))
            {
                return index;
            }
        }
        // If the shown line is gone, rotation restarts at the first line rather than reusing an
        // index that now points elsewhere.
        return 0;
    }

    /// <summary>Same line across list refreshes: same kind and, for news, same item.</summary>
    public static bool Same(StatusEntry a, StatusEntry b)
        => a.Kind == b.Kind && (a.Kind != StatusEntryKind.News || a.News is not null && b.News is not null
            && a.News.Text == b.News.Text && a.News.Id == b.News.Id);
}
