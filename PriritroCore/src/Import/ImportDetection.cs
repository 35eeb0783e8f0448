using System.Text;
using Priritro.Core.Localization;

namespace Priritro.Core.Import;

/// <summary>
/// Everything an import needs to read a picked file as text: the boundaries read and decode the file,
/// and the creators stay pure <c>string → result</c> so every corpus case runs without a file.
/// </summary>
public static class ImportText
{
    public const int MaxFileBytes = 20_000_000;

    /// <summary>
    /// It throws on invalid bytes, so Decode can fall back to windows-1252 instead of keeping
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>The file's cleaned name, trailing path separators ignored; empty if the path is not valid.</summary>
    public static string SafeFileName(string path)
    {
        // Trimming first makes "C:\exports\" yield "exports" rather than an empty name.
        try { return ImportNames.CleanName(Path.GetFileName(path.TrimEnd('\\', '/'))); }
        catch (ArgumentException) { return ""; }
    }

    public static byte[] ReadFile(string path, int maxBytes = MaxFileBytes)
    {
        var name = SafeFileName(path);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.Directory))
            { throw new ImportException(L.F("Lecture de %@ impossible : %@", name, L.T("fichier introuvable"))); }
            if (info.Length > maxBytes)
            { throw new ImportException(L.T("Ce fichier est trop volumineux pour être un export de sessions.")); }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            var output = new MemoryStream((int)Math.Min(info.Length + 1, maxBytes + 1L));
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The size was checked before opening, but the file is shared for writing and may
                // grow. This keeps the total at or below maxBytes.
                if (output.Length + read > maxBytes)
                { throw new ImportException(L.T("Ce fichier est trop volumineux pour être un export de sessions.")); }
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        catch (ImportException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        { throw new ImportException(L.F("Lecture de %@ impossible : %@", name, SystemMessage.For(ex))); }
    }

    public static string Decode(ReadOnlySpan<byte> data)
    {
        string text;
        if (data.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) { text = Encoding.UTF8.GetString(data[3..]); }
        else if (data.StartsWith(new byte[] { 0xFF, 0xFE })) { text = Utf16(data[2..], bigEndian: false); }
        else if (data.StartsWith(new byte[] { 0xFE, 0xFF })) { text = Utf16(data[2..], bigEndian: true); }
        else if (data.Length >= 4 && data[1] == 0 && data[3] == 0 && data[0] != 0) { text = Utf16(data, bigEndian: false); }
        else if (data.Length >= 4 && data[0] == 0 && data[2] == 0 && data[1] != 0) { text = Utf16(data, bigEndian: true); }
        else
        {
            // Try UTF-8 without a BOM first and, only if that fails, windows-1252.
            try { text = StrictUtf8.GetString(data); }
            catch (DecoderFallbackException) { text = Windows1252(data); }
        }
        // NUL characters are removed whatever encoding was used.
        return text.Contains('\0') ? text.Replace("\0", "") : text;
    }

    private static string Utf16(ReadOnlySpan<byte> data, bool bigEndian)
    {
        // For example, 7 bytes decode as 3 characters.
        var even = data[..(data.Length & ~1)];        // a trailing odd byte is dropped
        return (bigEndian ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(even);
    }

    /// <summary>
    /// Windows-1252 without exceptions: bytes 0x80–0x9F go through the table below, where the undefined
    /// slots are U+FFFD; every other byte is its own code point.
    /// </summary>
    public static string Windows1252(ReadOnlySpan<byte> data)
    {
        var chars = new char[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            chars[i] = b is >= 0x80 and <= 0x9F ? Cp1252High[b - 0x80] : (char)b;
        }
        return new string(chars);
    }

    private static readonly char[] Cp1252High =
    {
        '€', '�', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '�', 'Ž', '�', //  80–8F
        '�', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '�', 'ž', 'Ÿ', //  90–9F
    };

    /// <summary>Line breaks beyond \n: CR, NEL, U+2028/U+2029, vertical tab and form feed all end a line.</summary>
    private static readonly string[] LineBreaks = { "\r\n", "\n", "\r", "\u0085", "\u2028", "\u2029", "\u000B", "\u000C" };

    /// <summary>
    /// "\r\n" comes before "\n" and "\r" so a CRLF counts as one break and not two. Empty lines are
    /// kept, so a trailing break adds a final empty entry.
    /// </summary>
    public static string[] Lines(string text) => text.Split(LineBreaks, StringSplitOptions.None);
}

public sealed class ImportException : Exception
{
    public ImportException(string message) : base(message) { }
}
