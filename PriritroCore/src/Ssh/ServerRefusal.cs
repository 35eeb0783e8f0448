using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Priritro.Core.Localization;
using Tmds.Ssh;

namespace Priritro.Core.Ssh;

/// <summary>
/// What the server said when it refused the connection before the SSH exchange
/// even started (RFC 4253 §4.2): <c>connection_closed</c>,
/// <c>connection_reset</c> and the fail2ban-style <c>Not allowed at this
/// time</c> read exactly the same at this layer — garbage lines sent in place
/// of the version banner and nothing intelligible. They are the one refusal
/// the server gives no reason for by design, so the useful thing here is to
/// tell the user it happened and what the usual causes are, instead of a
/// generic "connection impossible".
/// </summary>
public static partial class ServerRefusal
{
    /// <summary>
    /// OpenSSH's fixed reply for a blocked peer address: it blocks an address
    /// for a few minutes once it has failed too many connection attempts or
    /// attempted to connect too fast, and refuses with this single line before
    /// the version exchange.
    /// </summary>
    public const string PenaltyText = "Not allowed at this time";

    /// <summary>Cap on how long the server's own words get, everywhere here.
    /// A penalty line is at most ~30 chars; the rest may be anything and must
    /// not drown the rest of the message.</summary>
    public const int MaxShownLength = 300;

    /// <summary>Did the server give this refusal? Exact through the library;
    /// through the legacy <c>ssh</c>'s stderr it is the same phrase in
    /// practice, but it is matched case-insensitively.</summary>
    public static bool IsPenalty(string line)
        => line.TrimEnd().Equals(PenaltyText, System.StringComparison.OrdinalIgnoreCase);

    public static string PenaltyMessage => L.T(
        "Le serveur refuse pour l'instant les connexions de ce PC (« " +
        PenaltyText + " »). OpenSSH bloque une adresse pendant quelques minutes après " +
        "plusieurs connexions ratées ; attendez avant de réessayer.");

    /// <summary>Walks an exception (through <c>InnerException</c>) to the
    /// library's own identification failure; <c>null</c> when the failure is
    /// something else entirely, so callers test with the boolean below.</summary>
    public static SshIdentificationException? Find(System.Exception e)
    {
        // Only the first match counts, and the walk starts from the outer exception, so a
        // wrapper's own type is never what gets returned.
        for (var x = e; x is not null; x = x.InnerException)
            if (x is SshIdentificationException sie) return sie;
        return null;
    }

    /// <summary>Whether this is genuinely a pre-SSH refusal rather than a
    /// server that ignored the exchange: the library raises the identical
    /// exception in both cases (an empty close reads exactly like a server
    /// that never sent a banner at all), so only a non-empty banner section
    /// identifies the refusal.</summary>
    public static bool IsRefusal(System.Exception e)
        => Find(e) is { LinesBeforeVersion.Count: > 0 };

    /// <summary>The friendly one-paragraph explanation for the connection
    /// tooltips, or <c>null</c> when this is not a pre-SSH refusal.</summary>
    public static string? Describe(System.Exception e)
    {
        var sie = Find(e);
        // A non-null result only needs the exception to be found; its banner lines may be empty,
        // which picks the no-reason wording below.
        return sie is null ? null : Describe(sie.LinesBeforeVersion, sie.ConnectionClosed);
    }

    /// <summary>The same diagnosis from the pieces the library's exception
    /// carries: its banner lines (a verbose client may list several) and
    /// whether the connection was closed rather than the lines sent.</summary>
    public static string Describe(IReadOnlyList<string> lines, bool closed)
    {
        // Any single penalty line wins over the other lines, whatever their order.
        if (lines.Any(IsPenalty)) return PenaltyMessage;
        // Several banner lines become one line separated by spaces, then one cleaned and capped
        // string.
        var own = Clean(string.Join(" ", lines));
        if (!closed)
            return L.F(
                "Le serveur n'a pas répondu comme un serveur SSH : « %@ »",
                own);
        // Lines made only of controls or escapes clean down to nothing, so an empty string is
        // possible here even with lines present.
        return own.Length > 0
            ? L.F(
                "Le serveur a fermé la connexion avant de commencer : « %@ »",
                own)
            : L.T(
                "Le serveur a fermé la connexion avant de commencer, sans donner de " +
                "raison (limite de connexions simultanées du serveur, ou blocage " +
                "temporaire de ce PC après des connexions ratées).");
    }

    /// <summary>The same diagnosis recovered from the stderr of the legacy
    /// <c>ssh</c> child process: OpenSSH reports each line the server sent in
    /// place of its banner as a <c>kex_exchange_identification</c> line.
    /// <c>null</c> when the output holds no diagnosis.</summary>
    public static string? FromSshOutput(string output)
    {
        // Sanitizing with line breaks kept lets the pattern's [^\n]* stop at each server line, and
        // drops carriage returns so a CRLF line still matches the penalty phrase.
        foreach (Match m in BannerLine().Matches(Sanitize(output, keepLines: true)))
        {
            if (IsPenalty(m.Groups["text"].Value)) return PenaltyMessage;
        }

        // Only the penalty phrase is recognised in stderr; any other banner text gives null.
        return null;
    }

    [GeneratedRegex(@"kex_exchange_identification: banner line \d+: ?(?<text>[^\n]*)", RegexOptions.CultureInvariant)]
    private static partial Regex BannerLine();

    /// <summary>External text reduced to safe plain text: control characters,
    /// ANSI/VT escape sequences and Unicode control/format marks (bidi
    /// overrides included) are dropped or flattened to spaces, whitespace runs
    /// collapse, and the result is capped at <paramref name="maxLength"/>
    /// characters ending in an ellipsis. Owned text here is always French
    /// authored by us; the server's words are not trusted to arrive clean.</summary>
    public static string Clean(string text, int maxLength = MaxShownLength)
    {
        // A full budget can be followed by the ellipsis, hence one extra unit of capacity.
        var sb = new StringBuilder(System.Math.Min(text.Length, maxLength + 1));
        bool pendingSpace = false;
        foreach (var rune in Sanitize(text, keepLines: false).EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                // A space is only held pending once text exists, so leading and trailing
                // whitespace never show and each run becomes one space.
                pendingSpace = sb.Length > 0;
                continue;
            }

            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            // The budget counts UTF-16 units: with 299 used and a two-unit emoji next, 301 > 300,
            // so "…" ends the text at 300.
            if (sb.Length + rune.Utf16SequenceLength > maxLength)
            {
                sb.Append('…');
                break;
            }

            sb.Append(rune.ToString());
        }

        return sb.ToString();
    }

    /// <summary>The one terminal-escape walk both layers share, so the hostile
    /// output handling has a single implementation: ANSI/VT escape sequences
    /// are skipped whole (CSI, OSC and DCS/SOS/PM/APC strings — BEL or ST
    /// terminated — and two-character escapes), C1 control code points are
    /// read as the sequence introducers they are on a terminal (0x9b is CSI),
    /// Unicode controls other than line breaks are dropped, tabs, separators,
    /// format marks and private-use characters become spaces, and line breaks
    /// become spaces too — or stay, when <paramref name="keepLines"/> is set.</summary>
    internal static string Sanitize(string text, bool keepLines)
    {
        var sb = new StringBuilder(text.Length);
        // An array lets SkipSequence look ahead and move the index; a surrogate pair is one rune
        // here.
        var runes = text.EnumerateRunes().ToArray();
        for (int i = 0; i < runes.Length; i++)
        {
            var rune = runes[i];
            int v = rune.Value;
            // Escape and C1 code points go through the sequence walk; the index it returns is
            // skipped, so the whole sequence, or a lone code point, adds nothing.
            if (v == 0x1b || v is >= 0x80 and <= 0x9f) i = SkipSequence(runes, i);
            else if (v == '\n') sb.Append(keepLines ? '\n' : ' ');
            else if (v is '\t' or '\r') sb.Append(keepLines && v == '\r' ? "" : " ");
            else if (Rune.IsControl(runes[i])) continue;
            else if (Rune.GetUnicodeCategory(runes[i]) is
                     UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                     or UnicodeCategory.Format or UnicodeCategory.PrivateUse)
                sb.Append(' ');
            else sb.Append(runes[i].ToString());
        }

        return sb.ToString();
    }

    /// <summary>Index of the last rune of the sequence starting at
    /// runes[start] (same index when it does not start a known sequence).
    /// An unterminated string ends the walk so it cannot run past it.</summary>
    private static int SkipSequence(System.Text.Rune[] runes, int start)
    {
        int v = runes[start].Value;
        int i = start;
        char introducer;
        if (v == 0x1b)
        {
            if (i + 1 >= runes.Length)
                return i; // a bare escape at the very end
            introducer = runes[++i].Value switch
            {
                '[' => '[',                  // CSI
                ']' => ']',                  // OSC
                'P' or 'X' or '^' or '_' => 'P', // DCS, SOS, PM, APC
                _ => '\0',
            };
            if (introducer == 0)
            {
                // a two-character escape: intermediates 0x20..0x2f, then its final character
                while (i < runes.Length - 1 && runes[i].Value is >= 0x20 and <= 0x2f) i++;
                return i;
            }
        }
        else
        {
            // 0x90 is DCS, 0x98 SOS, 0x9e PM and 0x9f APC; a lone 0x9c (ST) falls to the default
            // and is dropped.
            introducer = v switch // the same sequences introduced by their C1 code points
            {
                0x9b => '[',
                0x9d => ']',
                0x90 or 0x98 or 0x9e or 0x9f => 'P',
                _ => '\0',
            };
            if (introducer == 0)
                return i; // a lone C1 code point, dropped on its own
        }

        // Here i is on the introducer; each loop below starts reading at the rune after it.
        switch (introducer)
        {
            case '[': // CSI: parameters/intermediates, final byte 0x40..0x7e
                while (i + 1 < runes.Length)
                {
                    int c = runes[++i].Value;
                    // A control or non-ASCII rune also ends the sequence, and is skipped with it,
                    // so a broken CSI cannot swallow the text that follows.
                    if (c is >= 0x40 and <= 0x7e or < 0x20 or > 0x7e) return i;
                }

                return i;

            case ']': // OSC: BEL, C1 ST (a real OSC-8 hyperlink uses it) or ESC \
                while (i + 1 < runes.Length)
                {
                    int c = runes[++i].Value;
                    if (c is 0x07 or 0x9c) return i;
                    // ESC followed by a backslash is the two-character ST, skipped whole; any
                    // other ESC just ends the string and is skipped itself.
                    if (c == 0x1b)
                        return i + 1 < runes.Length && runes[i + 1].Value == '\\'
                            ? i + 1 : i;
                }

                return i;

            default: // DCS/SOS/PM/APC: BEL, ST or ESC \ (they must not leak their payload)
                while (i + 1 < runes.Length)
                {
                    int c = runes[++i].Value;
                    if (c is 0x07 or 0x9c) return i;
                    if (c == 0x1b)
                        return i + 1 < runes.Length && runes[i + 1].Value == '\\'
                            ? i + 1 : i;
                }

                return i;
        }
    }
}

/// <summary>
/// The connection error, owned copy: nothing from the server goes through as
/// a raw message anymore.
/// </summary>
public static class ServerText
{
    public const int MaxLength = 2000;

    /// <summary>Text from the other side (an exception message, the legacy
    /// ssh's stderr) rendered as a readable diagnostic: hostile escape
    /// sequences and controls stripped, and — unlike <see cref="ServerRefusal.Clean"/>
    /// — the server's own line breaks kept as <c>\n</c>, so one server line
    /// maps to exactly one displayed line. Lines are trimmed and blank lines
    /// collapse into a single empty line. The <paramref name="maxLength"/> cap
    /// counts the newlines too.</summary>
    public static string Clean(string text, int maxLength = MaxLength)
    {
        // Empty or null input returns an empty string before any work.
        if (string.IsNullOrEmpty(text)) return "";
        var lines = ServerRefusal.Sanitize(text, keepLines: true)
            .Split('\n');
        var sb = new StringBuilder(System.Math.Min(text.Length, maxLength + 1));
        bool firstLine = true, pendingBlank = false;
        foreach (var raw in lines)
        {
            // Trimming also removes the spaces Sanitize put in place of tabs at line ends.
            var line = raw.Trim();
            if (line.Length == 0)
            {
                // Blank lines collapse into one, and only between text.
                pendingBlank = sb.Length > 0;
                continue;
            }

            // The separator is appended before the line's own budget check, so newlines use the
            // budget: "a", "", "", "b" gives "a\n\nb".
            if (!firstLine) sb.Append(pendingBlank ? "\n\n" : "\n");
            firstLine = false;
            pendingBlank = false;
            foreach (var rune in line.EnumerateRunes())
            {
                // Same accounting as ServerRefusal.Clean: emoji are two UTF-16
                // units, worth exactly two characters of the budget.
                if (sb.Length + rune.Utf16SequenceLength > maxLength) return sb.Append('…').ToString();
                // Whole runes only, so the cap never splits a surrogate pair.
                sb.Append(rune.ToString());
            }
        }

        return sb.ToString();
    }

    /// <summary>The message in ANSI bold red, cleaned like any other text from
    /// the other side, with its line breaks turned into the <c>\r\n</c> a
    /// terminal expects.</summary>
    public static string RedLine(string message)
        => "\x1b[1;31m" + Clean(message).Replace("\n", "\r\n") + "\x1b[0m\r\n";
}
