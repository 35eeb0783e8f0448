using System.Globalization;
using System.Text;

namespace Priritro.Core.Localization;

/// <summary>
/// The interface text. French strings are the keys; in any other UI language they are
/// looked up in the English table and fall back to the French when missing.
/// </summary>
public static class L
{
    /// <summary>
    /// Empty until Configure. IsFrench starts true, so before Configure every string comes back as
    /// its French key.
    /// </summary>
    private static StringsTable _english = StringsTable.Empty;

    /// <summary>Whether the interface speaks French.</summary>
    public static bool IsFrench { get; private set; } = true;

    /// <summary>Sets the English table and picks the language from <paramref name="uiCulture"/>.</summary>
    public static void Configure(StringsTable english, CultureInfo uiCulture)
    {
        _english = english;
        // Only the two-letter name is compared, so fr-FR and fr-CA both select French.
        IsFrench = uiCulture.TwoLetterISOLanguageName == "fr";
    }

    /// <summary>The text for <paramref name="french"/> in the interface language.</summary>
    public static string T(string french)
    {
        if (IsFrench) return french;
        return _english.TryGet(french, out var english) ? english : french;
    }

    /// <summary>
    /// One of two texts written in place, for those that hold a value and so cannot be table keys.
    /// </summary>
    public static string Pick(string french, string english) => IsFrench ? french : english;

    /// <summary>The text for <paramref name="french"/>, translated, then filled in with <paramref name="args"/>.</summary>
    public static string F(string french, params object[] args) => Format(T(french), args);

    /// <summary>
    /// Fills in printf-style placeholders: <c>%@ %d %i %u %s %f</c>, with an optional position
    /// (<c>%2$@</c>), precision (<c>%.2f</c>) and length modifiers (<c>%lld</c>), and <c>%%</c>
    /// for a percent sign. A placeholder with no argument left is dropped; one that is not
    /// understood is written as it stands.
    /// </summary>
    public static string Format(string pattern, params object[] args)
    {
        var sb = new StringBuilder(pattern.Length + 16);
        var next = 0;
        for (var i = 0; i < pattern.Length; i++)
        {
            var ch = pattern[i];
            // A % as the last character is written as it is.
            if (ch != '%' || i + 1 >= pattern.Length)
            {
                sb.Append(ch);
                continue;
            }

            var at = i + 1;
            if (pattern[at] == '%')
            {
                sb.Append('%');
                i = at;
                continue;
            }

            var position = -1;
            var end = at;
            while (end < pattern.Length && char.IsAsciiDigit(pattern[end])) end++;
            // Digits count as a position only when a $ follows: %2$@ takes the second argument.
            if (end > at && end < pattern.Length && pattern[end] == '$')
            {
                position = int.Parse(pattern.AsSpan(at, end - at), CultureInfo.InvariantCulture) - 1;
                at = end + 1;
            }

            var precision = -1;
            if (at < pattern.Length && pattern[at] == '.')
            {
                var digits = at + 1;
                while (digits < pattern.Length && char.IsAsciiDigit(pattern[digits])) digits++;
                // "%.f" with no digits means precision 0.
                precision = digits == at + 1
                    ? 0
                    : int.Parse(pattern.AsSpan(at + 1, digits - at - 1), CultureInfo.InvariantCulture);
                at = digits;
            }

            while (at < pattern.Length && pattern[at] is 'h' or 'l' or 'q' or 'z') at++;

            // Only the % is written and scanning resumes at the next character, so "%x" comes out
            // as "%x".
            if (at >= pattern.Length || pattern[at] is not ('@' or 'd' or 'f' or 'i' or 's' or 'u'))
            {
                sb.Append(ch);
                continue;
            }

            // A positional placeholder does not advance the sequential counter.
            var index = position < 0 ? next++ : position;
            // A placeholder with no argument left writes nothing.
            if (index < args.Length)
            {
                var arg = args[index];
                // Precision applies only to %f with a formattable argument, at most 15 digits, in
                // the current culture: %.2f of 1.5 is "1.50", or "1,50" under French.
                sb.Append(pattern[at] == 'f' && precision >= 0 && arg is IFormattable formattable
                    ? formattable.ToString("F" + Math.Min(precision, 15).ToString(), CultureInfo.CurrentCulture)
                    : Convert.ToString(arg, CultureInfo.CurrentCulture));
            }

            // Scanning resumes after the conversion character.
            i = at;
        }

        return sb.ToString();
    }
}
