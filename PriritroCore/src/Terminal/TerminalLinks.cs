using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Priritro.Core.Terminal;

/// <summary>
/// Finds the links worth offering to open in a block's output, and prepares
/// them for display before they are opened.
/// </summary>
public static partial class TerminalLinks
{
    /// <summary>
    /// Everything of a link from its scheme to its last link character; a
    /// trailing punctuation mark such as the full stop at the end of a
    /// sentence is not taken along.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?:https?|ftp|file)://|mailto:|www\.)[-A-Za-z0-9+&@#/%?=~_|$!:,.;]*[A-Za-z0-9+&@#/%=~_|$]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrlPattern();

    public readonly record struct Match(int Start, int Length, string Url);

    public static IEnumerable<Match> Find(string text)
    {
        foreach (System.Text.RegularExpressions.Match match in UrlPattern().Matches(text))
            yield return new Match(match.Index, match.Length, Normalize(match.Value));
    }

    /// <summary>
    /// The link under <paramref name="index"/>, by the same scan as
    /// <see cref="Find"/>.
    /// </summary>
    public static Match? At(string text, int index)
    {
        // The text is scanned again on every call. The end is exclusive, and an index outside
        // every link gives null.
        foreach (Match m in Find(text))
            if (index >= m.Start && index < m.Start + m.Length) return m;
        return null;
    }

    /// <summary>
    /// A www address has no scheme, so it is completed with http://.
    /// </summary>
    private static string Normalize(string url) =>
        url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + url : url;

    /// <summary>
    /// A link of reasonable length with no control or whitespace characters
    /// and a scheme. This is the shape test alone; which schemes open without
    /// asking is decided by OpensWithoutAsking.
    /// </summary>
    public static bool IsOpenable(string link)
    {
        // Empty links and links over 8192 characters are refused outright.
        if (link.Length == 0 || link.Length > 8192) return false;
        // C0 controls, DEL, C1 controls from 0x80 to 0x9F and any Unicode whitespace each reject
        // the whole link.
        foreach (char c in link)
            if (c < 0x20 || c == 0x7f || char.IsWhiteSpace(c) ||
                c is >= (char)0x80 and <= (char)0x9f) return false;
        return Scheme(link) is not null;
    }

    /// <summary>
    /// The scheme a URI begins with, lower-cased; null if it has none.
    /// Scheme names are ASCII letters, digits and '+', '-', '.', never empty
    /// and always starting with a letter.
    /// </summary>
    public static string? Scheme(string link)
    {
        int colon = link.IndexOf(':');
        // No colon, or a colon in first place, means there is no scheme.
        if (colon <= 0) return null;
        for (int i = 0; i < colon; i++)
        {
            char c = link[i];
            bool schemeSymbol = (char.IsAsciiDigit(c) || c == '+' || c == '-' || c == '.') && i > 0;
            if (!char.IsAsciiLetter(c) && !schemeSymbol) return null;
        }
        // "C:\x" gives the scheme "c" and "localhost:8080" gives "localhost". Both pass
        // IsOpenable, yet both ask before opening.
        return link[..colon].ToLowerInvariant();
    }

    /// <summary>
    /// http, https and mailto open without asking; any other scheme asks
    /// first.
    /// </summary>
    public static bool OpensWithoutAsking(string link) =>
        Scheme(link) is "http" or "https" or "mailto";

    /// <summary>
    /// The most characters <see cref="Shown"/> gives before it cuts out the
    /// middle of a link.
    /// </summary>
    public const int ShownLength = 300;

    /// <summary>
    /// The whole link, cut down to about <see cref="ShownLength"/> where it
    /// is longer: the scheme and host are kept, a long userinfo and a very
    /// long host are shortened, and the middle of the rest is cut so its
    /// beginning and its ending remain. Each cut is marked with an ellipsis.
    /// </summary>
    public static string Shown(string link)
    {
        // Made visible first, so lengths count the markers as drawn.
        string made = MakeVisible(link);
        if (made.Length <= ShownLength) return made;

        int start = AuthorityStart(made);
        int end = made.IndexOfAny(['/', '?', '#'], start);
        if (end < 0) end = made.Length;
        string authority = made[start..end];

        // Split at the last '@', so any earlier '@' stays in the userinfo.
        int at = authority.LastIndexOf('@');
        string userinfo = at >= 0 ? authority[..(at + 1)] : "";
        string host = authority[(at + 1)..];
        // Keeps 20 characters, an ellipsis, then the last 19 ending in the '@': 40 in all.
        if (userinfo.Length > 40) userinfo = Cut(userinfo, 0, 20) + "…" + Cut(userinfo, userinfo.Length - 19, 19);
        if (host.Length > 255) host = Cut(host, 0, 255) + "…";
        string head = made[..start] + userinfo + host;
        string tail = made[end..];
        // At least 90 characters of the rest are kept, so a long head makes the result exceed
        // ShownLength. With a 50-character head the room is 250: keep is 166, begin is 83, and the
        // ellipsis makes 250.
        int room = Math.Max(ShownLength - head.Length, 90);
        if (tail.Length <= room) return head + tail;
        int keep = room * 2 / 3;
        int begin = room - keep - 1;
        return head + Cut(tail, 0, begin) + "…" + Cut(tail, tail.Length - keep, keep);
    }

    /// <summary>
    /// True when <see cref="Shown"/> leaves something out.
    /// </summary>
    public static bool IsAbbreviated(string link) => MakeVisible(link).Length > ShownLength;

    /// <summary>
    /// The first character of the authority, past the scheme and its
    /// slashes. 0 when there is no colon.
    /// </summary>
    private static int AuthorityStart(string link)
    {
        int colon = link.IndexOf(':');
        if (colon < 0) return 0;
        ReadOnlySpan<char> rest = link.AsSpan(colon + 1);
        return rest.StartsWith("//") ? colon + 3 : colon + 1;
    }

    /// <summary>
    /// <paramref name="length"/> characters from <paramref name="index"/>,
    /// moved inward at either end so the cut never splits a surrogate pair.
    /// </summary>
    private static string Cut(string text, int index, int length)
    {
        int start = Math.Clamp(index, 0, text.Length);
        int end = Math.Clamp(index + length, start, text.Length);
        if (start > 0 && start < text.Length && char.IsLowSurrogate(text[start])) start++;
        if (end > start && end < text.Length && char.IsLowSurrogate(text[end])) end--;
        return text[start..end];
    }

    /// <summary>
    /// Replaces characters that draw nothing or nothing of use (controls,
    /// format characters, line and paragraph separators, surrogates, private
    /// use, unassigned, invalid UTF-16, and spaces other than the plain one)
    /// with a <c>‹U+XXXX›</c> marker, so the link shown is the one opened.
    /// </summary>
    private static string MakeVisible(string link)
    {
        StringBuilder? made = null;
        int copied = 0;
        int i = 0;
        while (i < link.Length)
        {
            bool decoded = Rune.DecodeFromUtf16(link.AsSpan(i), out Rune rune, out int read) == OperationStatus.Done;
            // At least one character is consumed, so the loop always advances.
            if (read == 0) read = 1;
            UnicodeCategory category = Rune.GetUnicodeCategory(rune);
            // Undecodable UTF-16, such as a lone surrogate, is marked as U+FFFD rather than by its
            // own value.
            if (!decoded) rune = new Rune(0xfffd);
            bool show = !decoded || Rune.IsControl(rune) ||
                category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
                    UnicodeCategory.Format or UnicodeCategory.PrivateUse or
                    UnicodeCategory.Surrogate or UnicodeCategory.OtherNotAssigned ||
                category == UnicodeCategory.SpaceSeparator && rune.Value != ' ';
            // A zero-width space shows as "‹U+200B›" and a no-break space as "‹U+00A0›". "X4" pads
            // to four digits, and longer code points take more.
            if (show)
            {
                made ??= new StringBuilder(link.Length + 16);
                made.Append(link, copied, i - copied)
                    .Append("‹U+").Append(rune.Value.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)).Append('›');
                copied = i + read;
            }
            i += read;
        }
        // When nothing was replaced, the same string is returned without copying.
        if (made is null) return link;
        made.Append(link, copied, link.Length - copied);
        return made.ToString();
    }
}
