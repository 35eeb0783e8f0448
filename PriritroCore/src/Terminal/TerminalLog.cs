using System.Text;
using Priritro.Core.Vault;

namespace Priritro.Core.Terminal;

/// <summary>
/// Appends the terminal's output to a file, the text as it passes rather
/// than the screen drawn from it, so a program's own coloring and cursor
/// motion travel with the text.
/// </summary>
public sealed class TerminalLog : IDisposable
{
    public string Path { get; }
    private readonly object _lock = new();
    /// <summary>
    /// The encoder keeps state across writes, so a surrogate pair split between calls encodes as
    /// one character. Without a BOM, appending adds none mid-file.
    /// </summary>
    private readonly Encoder _encoder = new UTF8Encoding(false).GetEncoder();
    private FileStream? _stream;

    private TerminalLog(string path, FileStream stream) { Path = path; _stream = stream; }

    public static string Directory => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Priritro", "Logs");

    /// <summary>
    /// The tab's name leads the file name; only letters, digits and
    /// "-_.@" are kept from it, every other character becoming '_'. A UTC
    /// timestamp to the second follows.
    /// </summary>
    public static string FileName(string tabName, DateTimeOffset now)
    {
        StringBuilder clean = new(tabName.Length);
        // "web 01/prod" becomes "web_01_prod", so the name never holds a path separator.
        foreach (Rune rune in tabName.EnumerateRunes())
            clean.Append(Rune.IsLetter(rune) || Rune.IsDigit(rune) ||
                rune.IsAscii && "-_.@".Contains((char)rune.Value)
                    ? rune.ToString()
                    : "_");
        string stamp = now.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss",
            System.Globalization.CultureInfo.InvariantCulture);
        return $"Priritro_{clean}_{stamp}.log";
    }

    /// <summary>
    /// Opens the log file for appending, creating the folder and the file
    /// readable by the current user only where they do not exist yet.
    /// </summary>
    public static TerminalLog Start(string directory, string tabName, DateTimeOffset now)
    {
        if (!System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
            AtomicFile.RestrictToCurrentUser(directory);
        }
        string path = System.IO.Path.Combine(directory, FileName(tabName, now));
        bool existed = File.Exists(path);
        // Append keeps earlier content under the same name. Other processes may read the file but
        // not write it.
        FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        // Only a file this call created is restricted.
        if (!existed) AtomicFile.RestrictToCurrentUser(path);
        return new TerminalLog(path, stream);
    }

    public void Write(string text)
    {
        lock (_lock)
        {
            if (_stream is null || text.Length == 0) return;
            ReadOnlySpan<char> rest = text.AsSpan();
            Span<byte> buffer = stackalloc byte[4096];
            while (!rest.IsEmpty)
            {
                // 1024 characters encode to at most 3073 bytes, counting a pair completed from the
                // previous call, so they fit the 4096-byte buffer.
                int take = Math.Min(rest.Length, 1024);
                _encoder.Convert(rest[..take], buffer, false, out int charsUsed, out int used, out _);
                _stream.Write(buffer[..used]);
                rest = rest[charsUsed..];
            }
            // Flushed after each write, so a forced close leaves everything
            // written so far in the file.
            _stream.Flush();
        }
    }

    public void Dispose()
    {
        // This shares Write's lock, so the stream never closes mid-write. After it, writes are
        // dropped.
        lock (_lock)
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
