using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Priritro.Core.Sessions;

namespace Priritro.Core.Palette;

/// <summary>A fuzzy-match candidate. The highlight indexes are code-point positions into
/// <see cref="PaletteItem.Label"/>.</summary>
public sealed record PaletteRow(PaletteItem Item, IReadOnlyList<int> Highlight)
{
    /// <summary>The palette's selection / auto-focus key.</summary>
    public string? Id => this.Item.Id;
}

/// <summary>A group-headered block of matches (Sessions, Actions, or Settings).</summary>
public sealed record PaletteSection(PaletteGroup Group, IReadOnlyList<PaletteRow> Rows);

/// <summary>The palette's backing data. Plain values only — the shell builds it from the
/// connection index, the config snapshot, and the command registry, so the palette model
/// never references Eto and the unit tests build it inline.</summary>
public sealed class PaletteCatalog
{
    /// <summary>The curated, bounded list of sessions to match against: connection index
    /// files with bookmarks and recents first (newest first).</summary>
    public IReadOnlyList<PaletteItem> Sessions { get; init; } = Array.Empty<PaletteItem>();

    /// <summary>Every action surface: UI commands, local files, and actions pack files.</summary>
    public IReadOnlyList<PaletteItem> Actions { get; init; } = Array.Empty<PaletteItem>();

    /// <summary>Curated, named settings deep-links shown under the Settings group and
    /// surfaced by a non-">" query when the term matches their text.</summary>
    public IReadOnlyList<PaletteItem> Settings { get; init; } = Array.Empty<PaletteItem>();

    /// <summary>The default SSH user, used to complete a user-less quick-connect target's
    /// invocation.</summary>
    public string DefaultUser { get; init; } = "";
}

/// <summary>
/// The normalized input to <see cref="PaletteRanking.Rank"/>: the raw query with surrounding
/// ASCII blanks trimmed and the ">" mode prefix resolved.
/// </summary>
public sealed record PaletteQuery
{
    /// <summary>Builds a query from the raw box content: leading spaces are insignificant
    /// (typing is never blocked), and a leading ">" switches to actions-only matching.</summary>
    public PaletteQuery(string raw)
    {
        // Only leading spaces, not tabs, are skipped before looking for the ">" prefix, so "\t>x"
        // is an ordinary search.
        var t = raw.TrimStart(' ');
        if (t.StartsWith('>'))
        {
            ActionsOnly = true;
            // For example " > git " gives ActionsOnly true and Term "git".
            Term = t[1..].Trim(' ', '\t');
        }
        else
        {
            ActionsOnly = false;
            Term = raw.Trim(' ', '\t');
        }
    }

    /// <summary>True when the text began with ">" (only the Actions group may show).</summary>
    public bool ActionsOnly { get; }

    /// <summary>The query text after the prefix, ASCII blanks trimmed both ends.</summary>
    public string Term { get; }
}

/// <summary>
/// One parsed quick-connect target (<c>ssh user@host:port</c>). Descriptive only: the
/// textual remainder is preserved verbatim.
/// </summary>
public sealed record QuickConnectTarget(
    SessionType Type,
    /// <summary>Null when the target carried no user@ segment.</summary>
    string? User,
    string Host,
    int? Port,
    /// <summary>The verbatim trimmed input text.</summary>
    string Text)
{
    /// <summary>The human form shown as the row title: the type prefix, then user@host:port.</summary>
    public string Display
    {
        get
        {
            var sb = new System.Text.StringBuilder(SessionTypeInfo.RawValue(Type));
            sb.Append(' ');
            if (User != null) sb.Append(User).Append('@');
            // A host containing ':' is bracketed before the port is appended, e.g. "::1" with port
            // 22 shows as "[::1]:22".
            if (Port is int p)
                sb.Append(Host.Contains(':') ? "[" + Host + "]" : Host)
                  .Append(':').Append(p.ToString(CultureInfo.InvariantCulture));
            else
                sb.Append(Host);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Parses a raw target into a quick-connect target object, or null when the text is not
    /// a confidently recognized target (it then falls through to ordinary fuzzy matching).
    /// Recognition is strict so an ordinary query word never sprouts a bogus row: either the
    /// "user@host" shape where user is a SafeUser, or the type prefix guarantees
    /// recognition, the bracketed [host]:port is strict, and a bare trailing :port is
    /// digits-only; the host must be a safe token that is a DNS host (dotted or localhost)
    /// or an IP literal (colons only appear in those unambiguous forms, never bare).
    /// </summary>
    public static QuickConnectTarget? Parse(string raw)
    {
        var text = raw.Trim(' ', '\t');
        // Over-long input is never treated as a target.
        if (text.Length == 0 || text.Length > 255)
            return null;

        var type = SessionType.Ssh;
        var typed = false;
        // Only a first word that equals a session type's raw value is consumed; otherwise the
        // space stays and the whitespace check below rejects the text.
        var space = text.IndexOf(' ');
        if (space > 0)
        {
            var word = text[..space].ToLowerInvariant();
            foreach (var candidate in Enum.GetValues<SessionType>())
            {
                if (SessionTypeInfo.RawValue(candidate) != word) continue;
                type = candidate;
                typed = true;
                text = text[(space + 1)..].Trim(' ', '\t');
                break;
            }
        }

        // Past the optional type word, any inner whitespace means this is search text, not a
        // target.
        if (text.Any(char.IsWhiteSpace))
            return null;

        text = QuickConnectSyntax.StripScheme(text, ref type, ref typed);

        string? user = null;
        var rest = text;
        // The last '@' splits the text, so the host part never holds an '@'; everything before it
        // must pass as a user.
        var at = text.LastIndexOf('@');
        if (at >= 0)
        {
            var candidateUser = text[..at];
            if (!SessionSafety.IsSafeUser(candidateUser)) return null;
            user = candidateUser;
            rest = text[(at + 1)..];
        }

        string hostText;
        int? port = null;
        if (QuickConnectSyntax.TryBracketed(rest, out var bracketHost, out var bracketPort))
        {
            // [ipv6] or [host]:port is unambiguous: no other form contains brackets.
            if (bracketPort is <= 0 or > 65535)
                return null;
            hostText = bracketHost;
            port = bracketPort;
        }
        else if (rest.Count(c => c == ':') == 1)
        {
            var colon = rest.IndexOf(':');
            // NumberStyles.None rejects signs, blanks and separators, so "host:+22", "host: 22"
            // and "host:" all fail; port 0 is refused too.
            if (!int.TryParse(rest.AsSpan(colon + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var p) || p is < 1 or > 65535)
                return null;
            port = p;
            hostText = rest[..colon];
        }
        else
        {
            // Two or more colons and no brackets means a bare IPv6 literal, which can carry no
            // port.
            hostText = rest;
        }

        if (!IsHostName(hostText))
            return null;
        // After IsHostName, a colon in the host can only come from an IP literal.
        var ipv6 = hostText.Contains(':');

        // A bare "word" (no user@, no port, plain host) must still be a dotted/ipv6 host or
        // carry the session-type prefix before it becomes a quick-connect row.
        if (user == null && !typed && port is null && !ipv6 &&
            !hostText.Contains('.') &&
            !hostText.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return null;

        // Text keeps any type word and scheme, because it is trimmed from the raw input rather
        // than from the stripped text.
        return new QuickConnectTarget(type, user, hostText, port, raw.Trim(' ', '\t'));
    }

    /// <summary>
    /// The host grammar for quick connect: a safe token that is either an IP literal
    /// (colons, hex digits, dots) or a DNS host — labels of letters, digits, '-' and '_'
    /// separated by single dots. Bare colon-free words pass here too; <c>Parse</c> adds
    /// the confidence rule that gates them.
    /// </summary>
    private static bool IsHostName(string host)
    {
        if (host.Length == 0 || !SessionSafety.IsSafeToken(host))
            return false;

        if (host.Contains(':'))
        {
            // An IP literal may arrive with or without brackets; after stripping them it needs at
            // least one colon, so a dotted-decimal string never takes this branch.
            var inner = host.Trim('[', ']');
            return inner.All(c => char.IsAsciiHexDigit(c) || c == ':' || c == '.') &&
                   inner.Contains(':');
        }

        // This rejects empty labels such as ".a", "a." and "a..b".
        if (host.StartsWith('.') || host.EndsWith('.') || host.Contains(".."))
            return false;

        // The IsAscii test is needed because char.IsLetterOrDigit also accepts non-ASCII letters.
        return host.All(c => char.IsAscii(c) &&
                             (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'));
    }
}
