using System.Buffers;
using System.Text;
using Priritro.Core.Localization;

namespace Priritro.Core.Editor;

/// <summary>The character coding an edited file was read and should be written in.</summary>
public enum TextEncodingKind
{
    /// <summary>UTF-8, with or without the byte order mark recorded on the document.</summary>
    Utf8 = 0,

    /// <summary>UTF-16, little-endian.</summary>
    Utf16LittleEndian = 1,

    /// <summary>UTF-16, big-endian.</summary>
    Utf16BigEndian = 2,

    /// <summary>Windows code page 1252, the legacy Latin script encoding.</summary>
    Windows1252 = 3,

    /// <summary>ISO-8859-1, the fallback when a file is not valid anything above.</summary>
    Latin1 = 4,
}

/// <summary>How lines are separated in an edited file.</summary>
public enum LineEnding
{
    /// <summary>A line feed, as on Unix.</summary>
    Lf = 0,

    /// <summary>A carriage return followed by a line feed, as on Windows.</summary>
    Crlf = 1,

    /// <summary>A carriage return, as on classic Mac OS.</summary>
    Cr = 2,
}

/// <summary>
/// Display and on-disk forms of a LineEnding. In each of them an undefined value falls back to LF.
/// </summary>
public static class LineEndings
{
    public static string Characters(this LineEnding ending) => ending switch
    {
        LineEnding.Crlf => "\r\n",
        LineEnding.Cr => "\r",
        _ => "\n",
    };

    public static string Code(this LineEnding ending) => ending switch
    {
        LineEnding.Crlf => "CRLF",
        LineEnding.Cr => "CR",
        _ => "LF",
    };

    public static string Label(this LineEnding ending) => ending switch
    {
        LineEnding.Crlf => L.T("CRLF (Windows)"),
        LineEnding.Cr => L.T("CR (ancien Mac)"),
        _ => L.T("LF (Unix)"),
    };

    public static IReadOnlyList<LineEnding> All { get; } =
    [
        LineEnding.Lf,
        LineEnding.Crlf,
        LineEnding.Cr,
    ];
}

/// <summary>A file's text, as the codec read and will write it back.</summary>
/// <param name="Text"><paramref name="Text"/> always uses line feed inside; the line ending is kept separately and applied on save.</param>
public sealed record DecodedText(string Text, TextEncodingKind Encoding, bool HasBom, LineEnding LineEnding)
{
    /// <summary>The label shown in the status bar, including the byte order mark when the file had one.</summary>
    public string EncodingName => EditorTextCodec.Name(Encoding, HasBom);
}

/// <summary>Decodes and encodes source text without losing the encoding or line endings.</summary>
/// <remarks>
/// An encoding that cannot represent what was asked of it — a character Windows-1252 does not have,
/// an isolated UTF-16 surrogate, bytes that are not valid UTF-8 — throws rather than substituting a
/// replacement character: silently writing back the text the user did not edit is a worse outcome
/// than the save failing with a message.
/// </remarks>
public static class EditorTextCodec
{
    /// <summary>Above this size, opening an editor asks before reading the whole file into memory.</summary>
    public const long ConfirmSize = 100L * 1024 * 1024;

    /// <summary>Above this size an editor refuses to open at all.</summary>
    public const long HardLimit = 1024L * 1024 * 1024;

    /// <summary>
    /// Decode strips these marks from the body, and Encode writes them back only as the preamble.
    /// </summary>
    static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
    static readonly byte[] Utf16LeBom = [0xFF, 0xFE];
    static readonly byte[] Utf16BeBom = [0xFE, 0xFF];

    // Code page 1252 bytes that map to an undefined code point. Offering such a file as
    // Windows-1252 would let the decode succeed by substituting something else; falling back to
    // ISO-8859-1 keeps the bytes intact instead.
    static readonly SearchValues<byte> Undefined1252 = SearchValues.Create([0x81, 0x8D, 0x8F, 0x90, 0x9D]);

    /// <summary>
    /// Code page 1252 is not built into .NET. Without this provider, Strict throws for
    /// Windows-1252.
    /// </summary>
    static EditorTextCodec() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The UI label for an encoding, with the byte order mark when present.</summary>
    public static string Name(TextEncodingKind encoding, bool hasBom) => encoding switch
    {
        TextEncodingKind.Utf8 => hasBom ? L.T("UTF-8 (BOM)") : "UTF-8",
        TextEncodingKind.Utf16LittleEndian => L.T("UTF-16 LE"),
        TextEncodingKind.Utf16BigEndian => L.T("UTF-16 BE"),
        TextEncodingKind.Windows1252 => "Windows-1252",
        _ => "ISO-8859-1",
    };

    /// <summary>Whether content is treated as a binary file rather than text.</summary>
    public static bool LooksBinary(ReadOnlySpan<byte> data)
    {
        // A UTF-16 file holds a zero byte for every ASCII character, so its byte order mark alone
        // marks it as text.
        if (data.StartsWith(Utf16LeBom) || data.StartsWith(Utf16BeBom))
        {
            return false;
        }

        // Only the first 8000 bytes are searched for a zero byte, which bounds the cost on large
        // files. Empty data counts as text.
        return data[..Math.Min(data.Length, 8000)].Contains((byte)0);
    }

    /// <summary>
    /// Every encoding here throws instead of substituting, when reading and when writing. GetBytes
    /// adds no byte order mark; Encode prepends it separately.
    /// </summary>
    static Encoding Strict(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8 => new UTF8Encoding(false, throwOnInvalidBytes: true),
        TextEncodingKind.Utf16LittleEndian => new UnicodeEncoding(false, false, throwOnInvalidBytes: true),
        TextEncodingKind.Utf16BigEndian => new UnicodeEncoding(true, false, throwOnInvalidBytes: true),
        TextEncodingKind.Windows1252 => Encoding.GetEncoding(
            1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
        _ => Encoding.GetEncoding(
            28591, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
    };

    static bool HasUndefined1252(ReadOnlySpan<byte> data) => data.IndexOfAny(Undefined1252) >= 0;

    static bool TryDecode(ReadOnlySpan<byte> body, TextEncodingKind kind, out string text)
    {
        text = "";
        // Rejected before decoding, so that such a file falls through to ISO-8859-1.
        if (kind == TextEncodingKind.Windows1252 && HasUndefined1252(body))
        {
            return false;
        }

        try
        {
            text = Strict(kind).GetString(body);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            // An invalid code point pair rather than a byte sequence.
            return false;
        }
    }

    /// <summary>Decodes raw file content.</summary>
    /// <remarks>
    /// A byte order mark picks the encoding tried first; without one it is UTF-8. When that fails
    /// the bytes are tried as Windows-1252, then as ISO-8859-1, which accepts everything and so
    /// ends the chain.
    /// </remarks>
    public static DecodedText Decode(ReadOnlySpan<byte> data)
    {
        var body = data;
        var encoding = TextEncodingKind.Utf8;
        var hasBom = false;
        // The UTF-8 mark is three bytes and the UTF-16 marks are two. Only the body after the mark
        // is decoded.
        if (data.StartsWith(Utf8Bom))
        {
            body = data[3..];
            hasBom = true;
        }
        else if (data.StartsWith(Utf16LeBom))
        {
            body = data[2..];
            encoding = TextEncodingKind.Utf16LittleEndian;
            hasBom = true;
        }
        else if (data.StartsWith(Utf16BeBom))
        {
            body = data[2..];
            encoding = TextEncodingKind.Utf16BigEndian;
            hasBom = true;
        }

        if (!TryDecode(body, encoding, out var text))
        {
            if (TryDecode(body, TextEncodingKind.Windows1252, out text))
            {
                encoding = TextEncodingKind.Windows1252;
            }
            else
            {
                // Every byte is a valid ISO-8859-1 character, so this cannot fail. Cp1252 has
                // undefined bytes ISO-8859-1 does not, so the file is kept on the latter.
                text = Encoding.Latin1.GetString(body);
                encoding = TextEncodingKind.Latin1;
            }

            // Neither fallback encoding has a byte order mark, so the document carries none into
            // Encode.
            hasBom = false;
        }

        // Measured before normalising, since afterwards only line feeds remain.
        var lineEnding = DominantLineEnding(text.AsSpan());
        // CR LF is replaced before a lone CR. "a\r\nb" becomes "a\nb", whereas the reverse order
        // would give "a\n\nb". Text without a CR skips both copies.
        if (text.Contains('\r'))
        {
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        return new DecodedText(text, encoding, hasBom, lineEnding);
    }

    /// <summary>The line ending used by more lines than any other.</summary>
    /// <remarks>
    /// Counting rather than comparing the first line means a file whose first line is unusual does
    /// not decide for all of them, and a mixed file keeps to the majority rather than being
    /// rewritten wholesale.
    /// </remarks>
    public static LineEnding DominantLineEnding(ReadOnlySpan<char> text)
    {
        var lf = 0;
        var crlf = 0;
        var cr = 0;
        var previous = '\0';
        foreach (var c in text)
        {
            if (c == '\n')
            {
                if (previous == '\r')
                {
                    crlf++;
                    // The CR before this LF was already counted as a lone CR, so it moves to the
                    // CR LF count. "\r\r\n" ends as one CR and one CRLF.
                    cr--;
                }
                else
                {
                    lf++;
                }
            }
            else if (c == '\r')
            {
                cr++;
            }

            previous = c;
        }

        // Ties go to LF against either other ending, and to CRLF against CR. For example, 2 LF and
        // 2 CRLF give LF. Text with no line break gives LF.
        if (crlf > lf && crlf >= cr)
        {
            return LineEnding.Crlf;
        }

        if (cr > lf && cr > crlf)
        {
            return LineEnding.Cr;
        }

        return LineEnding.Lf;
    }

    /// <summary>Encodes editor text back to its original encoding, restoring its line endings.</summary>
    /// <returns><see langword="null"/> when a character is not representable in the chosen encoding.</returns>
    public static byte[]? Encode(string text, TextEncodingKind encoding, bool hasBom, LineEnding lineEnding)
    {
        // Editor text may still contain CR, so it is normalised first and every break then gets
        // the chosen ending exactly once. With Crlf, "a\r\nb\rc" is written as "a\r\nb\r\nc".
        var normalised = text.Contains('\r') ? text.Replace("\r\n", "\n").Replace('\r', '\n') : text;
        var onDisk = lineEnding == LineEnding.Lf
            ? normalised
            : normalised.Replace("\n", LineEndings.Characters(lineEnding));

        byte[] body;
        try
        {
            body = Strict(encoding).GetBytes(onDisk);
        }
        catch (EncoderFallbackException)
        {
            // Failure is reported as null rather than thrown, and the caller decides on the
            // message.
            return null;
        }
        catch (ArgumentException)
        {
            // `"\uD800"` is legal in a .NET string but is not a valid scalar value.
            return null;
        }

        if (!hasBom)
        {
            return body;
        }

        // The 8-bit encodings have no byte order mark, so hasBom adds nothing for them.
        var preamble = encoding switch
        {
            TextEncodingKind.Utf8 => Utf8Bom,
            TextEncodingKind.Utf16LittleEndian => Utf16LeBom,
            TextEncodingKind.Utf16BigEndian => Utf16BeBom,
            _ => [],
        };

        var output = new byte[preamble.Length + body.Length];
        preamble.CopyTo(output, 0);
        body.CopyTo(output, preamble.Length);
        return output;
    }
}
