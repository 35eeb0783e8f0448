using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.Launch;

/// <summary>
/// A started bundled X server: its process, its authority file and its held files, released
/// together.
/// </summary>
public sealed class X11Server(IX11Process process, X11Authority authority, IX11ServerFiles protectedFiles) : IDisposable
{
    private int _disposed;

    public X11Authority Authority { get; } = authority;
    public int Number => Authority.Number;
    public string Display => X11Support.DisplayFor(Number);
    public bool HasExited
    {
        get
        {
            try { return process.HasExited; }
            catch (InvalidOperationException) { return true; }
        }
    }

    /// <summary>Stops the server (its whole process tree), then deletes its authority and releases its files.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { if (!process.HasExited) process.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        process.Dispose();
        Authority.Delete();
        protectedFiles.Dispose();
    }
}

/// <summary>
/// The authority file of one display: a single MIT-MAGIC-COOKIE-1 entry for display N, with a
/// fresh random cookie. Only the server and the clients Priritro starts are given its path.
/// </summary>
public sealed class X11Authority
{
    public const string CookieName = "MIT-MAGIC-COOKIE-1";

    private readonly byte[] _cookie;

    private X11Authority(string filePath, int number, byte[] cookie)
    {
        FilePath = filePath;
        Number = number;
        _cookie = cookie;
    }

    public string FilePath { get; }
    public int Number { get; }

    /// <summary>A copy of the cookie: the caller wipes it when done.</summary>
    public byte[] Cookie => (byte[])_cookie.Clone();

    /// <summary>Writes the file in <paramref name="folder"/>, replacing any earlier one for the same display.</summary>
    public static X11Authority Create(string folder, int number)
    {
        Directory.CreateDirectory(folder);
        var cookie = RandomNumberGenerator.GetBytes(16);
        var path = Path.Combine(folder, "autorite-" + number.ToString(CultureInfo.InvariantCulture));
        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Xauthority entry: family, address, display number, protocol name, data, each
            // field but the family prefixed by its big-endian 16-bit length. FamilyWild with no
            // address: X clients map 127.0.0.1 to a local-host entry, which this one also matches.
            Span<byte> family = [0xFF, 0xFF];
            file.Write(family);
            Field(file, []);
            Field(file, Encoding.ASCII.GetBytes(number.ToString(CultureInfo.InvariantCulture)));
            Field(file, Encoding.ASCII.GetBytes(CookieName));
            Field(file, cookie);
        }
        return new X11Authority(path, number, cookie);
    }

    private static void Field(Stream stream, ReadOnlySpan<byte> value)
    {
        stream.WriteByte((byte)(value.Length >> 8));
        stream.WriteByte((byte)value.Length);
        stream.Write(value);
    }

    /// <summary>Wipes the cookie and removes the file; a file already gone is not an error.</summary>
    public void Delete()
    {
        CryptographicOperations.ZeroMemory(_cookie);
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
