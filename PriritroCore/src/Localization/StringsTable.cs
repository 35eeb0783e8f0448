using System.Globalization;
using System.Text;

namespace Priritro.Core.Localization;

/// <summary>
/// A translation table read from a <c>.strings</c> file: lines of <c>"key" = "value";</c>, with
/// <c>/* */</c> and <c>//</c> comments and the escapes <c>\" \\ \n \r \t \Uxxxx</c>.
/// </summary>
public sealed class StringsTable
{
    private readonly Dictionary<string, string> _entries;

    private StringsTable(Dictionary<string, string> entries) => _entries = entries;

    /// <summary>No entry: every key stands for itself.</summary>
    public static StringsTable Empty { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));

    public bool TryGet(string key, out string value) => _entries.TryGetValue(key, out value!);

    /// <summary>Reads a table (UTF-8, or UTF-16 with its byte-order mark).</summary>
    /// <exception cref="FormatException">The text is not a <c>.strings</c> table.</exception>
    public static StringsTable Load(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var text = reader.ReadToEnd();
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        var i = 0;
        while (true)
        {
            SkipBlank(text, ref i);
            if (i >= text.Length) break;
            var key = Quoted(text, ref i);
            SkipBlank(text, ref i);
            Expect(text, ref i, '=');
            SkipBlank(text, ref i);
            var value = Quoted(text, ref i);
            SkipBlank(text, ref i);
            Expect(text, ref i, ';');
            entries[key] = value;
        }
        return new StringsTable(entries);
    }

    private static void SkipBlank(string text, ref int i)
    {
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i])) i++;
            else if (string.CompareOrdinal(text, i, "//", 0, 2) == 0)
            {
                var end = text.IndexOf('\n', i);
                i = end < 0 ? text.Length : end + 1;
            }
            else if (string.CompareOrdinal(text, i, "/*", 0, 2) == 0)
            {
                var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) throw new FormatException("Commentaire non fermé.");
                i = end + 2;
            }
            else return;
        }
    }

    private static void Expect(string text, ref int i, char c)
    {
        if (i >= text.Length || text[i] != c) throw new FormatException($"« {c} » attendu à la position {i}.");
        i++;
    }

    private static string Quoted(string text, ref int i)
    {
        Expect(text, ref i, '"');
        var sb = new StringBuilder();
        while (i < text.Length && text[i] != '"')
        {
            var c = text[i++];
            if (c != '\\' || i >= text.Length) { sb.Append(c); continue; }
            var e = text[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'U' or 'u' when i + 4 <= text.Length:
                    sb.Append((char)int.Parse(text.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                default: sb.Append(e); break;
            }
        }
        Expect(text, ref i, '"');
        return sb.ToString();
    }
}
