/*
 * Turns a downloaded JSON news feed into at most ten display items. It returns an empty list
 * whenever the bytes are empty, too large or not an object holding an items array. Parse walks
 * that array and hands each object to Read. Read drops expired entries, picks the text in the
 * requested language or else the other one, and builds the item from cleaned text, a capped id and
 * a link that passes SafeLink. No state is kept between calls.
 */
using System.Globalization;
using System.Text.Json;
using Priritro.Core.Ssh;

namespace Priritro.Core.News;

/// <summary>Decodes the news feed.</summary>
public static class NewsFeed
{
    public const int MaxItems = 10;
    public const int MaxTextLength = 140;
    public const int MaxIdLength = 64;
    public const int MaxLinkLength = 300;
    public const int MaximumSize = 65536;

    /// <summary>Code of the application language ("fr" or "en" only).</summary>
    public static string LanguageCode(bool isFrench) => isFrench ? "fr" : "en";

    /// <summary>Active entries of a feed, filtered to the current language and capped. Empty when not safely understood.</summary>
    public static IReadOnlyList<NewsItem> Parse(ReadOnlySpan<byte> json, string language, DateOnly today)
    {
        // Feeds outside 1 to 65536 bytes are refused before any parsing.
        if (json.Length == 0 || json.Length > MaximumSize)
        {
            return [];
        }
        try
        {
            // Nesting deeper than 8 levels raises a JsonException, which the catch below turns
            // into an empty list.
            var reader = new Utf8JsonReader(json, new JsonReaderOptions { MaxDepth = 8 });
            using var document = JsonDocument.ParseValue(ref reader);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return [];
            }
            var entries = new List<NewsItem>();
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in items.EnumerateArray())
            {
                // The cap counts kept entries only, so skipped elements do not use up the ten.
                if (entries.Count >= MaxItems)
                {
                    break;
                }
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var item = Read(element, language, today);
                // For a repeated non-empty id only the first entry is kept; items with an empty id
                // are never treated as duplicates.
                if (item is null || (item.Id.Length > 0 && !identifiers.Add(item.Id)))
                {
                    continue;
                }
                entries.Add(item);
            }
            return entries;
        }
        catch (JsonException)
        {
            return [];
        }
        catch (InvalidOperationException)
        {
            return [];
        }
    }

    private static NewsItem? Read(JsonElement element, string language, DateOnly today)
    {
        // An entry is dropped when "until" is present and neither null nor a blank string, unless
        // it is a string whose date is today or later. So a number, an unreadable date or a past
        // date hides the entry, while a date equal to today still shows it.
        if (element.TryGetProperty("until", out var until) && until.ValueKind != JsonValueKind.Null
            && (until.ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(until.GetString()))
            && !(until.ValueKind == JsonValueKind.String && ParseDay(until.GetString()!) is { } day && today <= day))
        {
            return null;
        }
        // If the text in the requested language cleans to nothing, the other language's text is
        // used; if both are empty, the entry is dropped.
        var other = language == "fr" ? "en" : "fr";
        var text = CleanText(Text(element, language) ?? "");
        if (text.Length == 0)
        {
            text = CleanText(Text(element, other) ?? "");
        }
        return text.Length == 0
            ? null
            : new NewsItem(ServerRefusal.Clean(Text(element, "id") ?? "", MaxIdLength), text, SafeLink(Text(element, "url")));
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>One display line of at most <see cref="MaxTextLength"/> characters.</summary>
    public static string CleanText(string text)
    {
        var collapsed = ServerRefusal.Clean(text, MaxTextLength);
        return collapsed.Length <= MaxTextLength ? collapsed : ServerRefusal.Clean(text, MaxTextLength - 1);
    }

    /// <summary>
    /// Accepts a bare yyyy-MM-dd date, or a longer text with a space or 'T' at index 10 whose whole
    /// value also parses as a date and time. Only the date part is kept.
    /// </summary>
    private static DateOnly? ParseDay(string text)
    {
        text = text.Trim();
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            return day;
        }
        return text.Length > 10 && (text[10] == ' ' || text[10] == 'T') && DateOnly.TryParseExact(text[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out day) && DateTimeOffset.TryParse(text,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? day : null;
    }

    /// <summary>The site the links come from: https, the news host, no port or credentials, short; otherwise none.</summary>
    public static Uri? SafeLink(string? url)
    {
        // Blank or over-long input, and any control or whitespace character, is rejected before
        // Uri parsing.
        if (string.IsNullOrWhiteSpace(url) || url.Length > MaxLinkLength || url.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return null;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Apart from https and the single news host, the link must use the default port (443),
        // carry no user info, and still fit MaxLinkLength once normalized.
        return uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals("news-site.example", StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.AbsoluteUri.Length > MaxLinkLength ? null : uri;
    }
}
