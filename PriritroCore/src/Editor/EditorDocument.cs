using System.Text;
using Priritro.Core.Localization;

namespace Priritro.Core.Editor;

/// <summary>
/// A file is larger than the reading limit: the user stays at the decision point until they
/// explicitly choose to open it anyway.
/// </summary>
public sealed class FileTooLargeException : IOException
{
    public long Size { get; }
    public long Limit { get; }

    public FileTooLargeException(long size, long limit) : base(Describe(size)) => (Size, Limit) = (size, limit);

    /// <summary>
    /// Builds the user-facing text from the size alone, formatted in decimal units by ByteCount.
    /// </summary>
    private static string Describe(long size) =>
        L.F("Ce fichier est très volumineux (%@) : ", ByteCount.Format(size))
        + L.T("le télécharger et l'ouvrir peut être long et utiliser beaucoup de mémoire.");
}

/// <summary>Formatting of a byte count in decimal units.</summary>
public static class ByteCount
{
    public static string Format(long bytes)
    {
        // Below 1000 the count is shown exactly, with no unit, so the loop below always runs at
        // least once and unit is never -1 afterwards.
        if (bytes < 1000) return L.F("%lld octets", bytes);

        string[] units = { "Ko", "Mo", "Go", "To" };
        double value = bytes;
        int unit = -1;
        // Stops at "To": larger counts stay in terabytes, so 5 000 000 000 000 000 bytes gives
        // 5000 To.
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        // Kilobytes are rounded to a whole number (1 234 bytes gives "1 Ko"), while larger units
        // keep one decimal (1 500 000 bytes gives "1,5 Mo" or "1.5 Mo", depending on the current
        // culture).
        string number = unit == 0
            ? Math.Round(value).ToString("0", System.Globalization.CultureInfo.CurrentCulture)
            : value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        return number + " " + L.T(units[unit]);
    }
}

public sealed record EditorLoadResult(string? Text, string? Error, bool Forceable)
{
    /// <summary>
    /// A null Text means nothing is loaded; Error then explains why, and Forceable says whether
    /// retrying with force can succeed.
    /// </summary>
    public bool IsReady => Text != null;
}

public sealed record EditorSaveResult(bool Saved, string Message);

/// <summary>
/// Handling of a text file: local or remote reading with decoding, encoding and
/// line-ending tracking, and language recomputation from the extension and
/// the first line.
/// </summary>
public sealed class EditorFile
{
    public EditorFile(string fileName, string path, string? host, IEditorFileIO io)
    {
        FileName = fileName;
        Path = path;
        Host = host;
        IO = io;
        // No content has been read yet, so detection starts from the name and path alone;
        // LoadAsync refines it with the first line.
        LanguageId = EditorSyntax.Detect(fileName, path, "");
    }

    /// <summary>Last name of the file in use.</summary>
    public string FileName { get; }

    /// <summary>Remote path, or local path.</summary>
    public string Path { get; }

    /// <summary>Host of the file (null for a local file).</summary>
    public string? Host { get; }

    /// <summary>Local or remote reading/writing channel.</summary>
    public IEditorFileIO IO { get; }

    /// <summary>Encoding detected then preserved at saving.</summary>
    public TextEncodingKind Encoding { get; private set; }

    public bool HasBom { get; private set; }

    public LineEnding LineEnding { get; set; }

    /// <summary>Encoding label displayed in the header.</summary>
    public string EncodingName => EditorTextCodec.Name(Encoding, HasBom);

    /// <summary>Known modification stamp, to detect modifications from outside.</summary>
    public DateTimeOffset? KnownModified { get; private set; }

    /// <summary>Time of the last save.</summary>
    public DateTimeOffset? LastSaved { get; private set; }

    /// <summary>Identifier of the language in use.</summary>
    public string LanguageId { get; private set; }

    /// <summary>Chosen language, null to follow the extension and the first line.</summary>
    public string? LanguageOverride { get; private set; }

    public bool IsLanguageOverridden => LanguageOverride != null;

    /// <summary>
    /// Reading of the file with a limit, decoding and language detection.
    /// Does not touch the buffer if the file is unusable, so the screen displays a
    /// decision rather than an error page.
    /// </summary>
    public async Task<EditorLoadResult> LoadAsync(bool force = false, CancellationToken token = default)
    {
        try
        {
            // Normal limit: beyond it, opening stays a decision. Forced reading still has a
            // hard ceiling, since the whole content goes into memory.
            var (data, modified) = await IO.ReadAsync(force ? EditorTextCodec.HardLimit : EditorTextCodec.ConfirmSize, token);
            // A forced load skips the binary check, so the user can still open a file that was
            // refused as binary.
            if (!force && EditorTextCodec.LooksBinary(data))
                return new EditorLoadResult(null, L.T("Ce fichier ne ressemble pas à du texte (il contient des octets nuls)."), true);

            // Decoding above about 1 MB runs off the calling thread so the UI stays responsive.
            var decoded = data.Length > 1_000_000
                ? await Task.Run(() => EditorTextCodec.Decode(data), token)
                : EditorTextCodec.Decode(data);
            // File state changes only after reading and decoding succeed; a failed load leaves the
            // previous encoding, stamp and language intact.
            Encoding = decoded.Encoding;
            HasBom = decoded.HasBom;
            LineEnding = decoded.LineEnding;
            KnownModified = modified;

            // A manual language choice survives reloads.
            if (LanguageOverride == null)
                LanguageId = EditorSyntax.Detect(FileName, Path, EditorSyntax.FirstLine(decoded.Text));
            return new EditorLoadResult(decoded.Text, null, false);
        }
        catch (FileTooLargeException e)
        {
            // Forcing only helps when the normal limit was hit; at the 1 GiB ceiling the file is
            // refused for good.
            return new EditorLoadResult(null, e.Message, e.Limit < EditorTextCodec.HardLimit);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or Sftp.SftpException or InvalidOperationException)
        {
            // Other exceptions, including cancellation, propagate to the caller.
            return new EditorLoadResult(null, SystemMessage.For(e), false);
        }
    }

    /// <summary>
    /// Writes the text back in the encoding and line ending it was read with, then records the new
    /// modification stamp. Text the encoding cannot hold is not written.
    /// </summary>
    public async Task<EditorSaveResult> SaveAsync(string text, CancellationToken token = default)
    {
        var data = EditorTextCodec.Encode(text, Encoding, HasBom, LineEnding);
        if (data == null)
            return new EditorSaveResult(false, L.F("Ce texte contient des caractères que l'encodage %@ ne peut pas enregistrer.", EncodingName));
        try
        {
            KnownModified = await IO.WriteAsync(data, token);
            LastSaved = DateTimeOffset.UtcNow;
            return new EditorSaveResult(true, L.F("« %@ » enregistré.", FileName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or Sftp.SftpException or InvalidOperationException)
        {
            return new EditorSaveResult(false, SystemMessage.For(e));
        }
    }

    /// <summary>Restores a held session state: encoding, stamp, language.</summary>
    public void RestoreHeld(HeldEdit held)
    {
        Encoding = held.Encoding;
        HasBom = held.HasBom;
        LineEnding = held.LineEnding;
        KnownModified = held.KnownModified;
        LanguageOverride = held.LanguageOverride;
        // The override wins; otherwise the language is recomputed from the held text, as on a
        // fresh load.
        LanguageId = held.LanguageOverride
                   ?? EditorSyntax.Detect(FileName, Path, EditorSyntax.FirstLine(held.Text));
    }

    /// <summary>Manual choice of syntax. Null resumes following the extension.</summary>
    public void SetLanguage(string? id, string text)
    {
        LanguageOverride = id;
        LanguageId = id ?? EditorSyntax.Detect(FileName, Path, EditorSyntax.FirstLine(text));
    }
}

/// <summary>Local editor reading/writing channel: direct file, writing back in place.</summary>
public sealed class LocalEditorFile : IEditorFileIO
{
    public LocalEditorFile(string path) => FullPath = System.IO.Path.GetFullPath(path);

    public string FullPath { get; }

    private static DateTimeOffset? Modified(string path)
        => File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) : null;

    /// <summary>An edit opened through a link writes on the linked file.</summary>
    private string Target()
    {
        var info = new FileInfo(FullPath);
        // With a true argument the whole link chain is followed, so the replace below lands on the
        // final file rather than swapping the link itself for a regular file.
        return info.LinkTarget == null ? FullPath : (info.ResolveLinkTarget(true)?.FullName ?? FullPath);
    }

    public async Task<(byte[] Data, DateTimeOffset? Modified)> ReadAsync(long limit, CancellationToken token = default)
    {
        var info = new FileInfo(FullPath);
        if (!info.Exists) throw new FileNotFoundException(L.F("« %@ » est introuvable.", info.Name), FullPath);
        if (info.Length > limit) throw new FileTooLargeException(info.Length, limit);

        // Sharing lets other programs keep writing or deleting the file while it is read.
        await using var stream = new FileStream(FullPath, FileMode.Open, FileAccess.Read,
                                                FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
                                                FileOptions.Asynchronous);
        var buffer = new MemoryStream();
        // Bounded copy: the file may grow while it is read.
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            if (buffer.Length + read > limit)
                throw new FileTooLargeException(buffer.Length + read, limit);
            buffer.Write(chunk, 0, read);
        }
        // The stamp is taken after reading, so it matches the content just read.
        return (buffer.ToArray(), Modified(FullPath));
    }

    public async Task<DateTimeOffset?> WriteAsync(byte[] data, CancellationToken token = default)
    {
        var target = Target();
        // Temp file in the same directory: File.Replace swaps it in on the same volume.
        var dir = Path.GetDirectoryName(target)!;
        // A unique hidden name in the target's directory avoids collisions between concurrent
        // saves.
        var temp = Path.Combine(dir, $".~priritro-{Guid.NewGuid():N}.tmp");
        bool replaced = false;
        bool written = false;
        // Only an existing file can be swapped; a new file goes straight to the in-place write.
        if (File.Exists(target))
        {
            try
            {
                await File.WriteAllBytesAsync(temp, data, token);
                written = true;
                File.Replace(temp, target, null, true);
                replaced = true;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
                                      && (written || e is not IOException))
            {
                // Volume without atomic swap: writing in place, slightly less safe but more tolerant.
                // An I/O failure while writing the temp file propagates, leaving the original intact.
            }
            finally
            {
                // After a successful replace the temp file no longer exists; otherwise it is
                // removed, and a failed removal is ignored.
                if (!replaced)
                {
                    try { File.Delete(temp); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
        }

        if (!replaced)
        {
            await using var stream = new FileStream(target, FileMode.OpenOrCreate, FileAccess.Write,
                                                    FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            // OpenOrCreate does not truncate, so without this a shorter content would keep the old
            // file's tail.
            stream.SetLength(0);
            await stream.WriteAsync(data, token);
        }
        return Modified(target);
    }

    public Task<DateTimeOffset?> ModifiedAsync(CancellationToken token = default)
        => Task.FromResult(Modified(FullPath));
}

/// <summary>Reading/writing channel on an SFTP connection.</summary>
public sealed class SftpEditorFile : IEditorFileIO
{
    private Func<Sftp.IRemoteFileClient?> client;

    public SftpEditorFile(Func<Sftp.IRemoteFileClient?> client, string remotePath)
    {
        this.client = client;
        RemotePath = remotePath;
    }

    public string RemotePath { get; }

    private Priritro.Core.Sftp.IRemoteFileClient Client
    {
        get
        {
            // The factory is queried on every access, so a reconnected client is picked up; a
            // closed one raises the exception LoadAsync turns into a message.
            var c = client();
            if (c == null || !c.IsOpen)
                throw new InvalidOperationException(Localization.L.T(
                    "La connexion SFTP est fermée. Relancez la session SSH pour enregistrer."));
            return c;
        }
    }

    public async Task<(byte[] Data, DateTimeOffset? Modified)> ReadAsync(long limit, CancellationToken token = default)
    {
        var (data, attrs) = await Client.ReadFileAsync(RemotePath, limit, token);
        return (data, attrs.Modified);
    }

    public async Task<DateTimeOffset?> WriteAsync(byte[] data, CancellationToken token = default)
    {
        // One client is captured so the write and the stamp read use the same connection.
        var c = Client;
        await c.WriteFileAsync(RemotePath, data, token);
        // Final stamp read back from the server (best effort: the write is done).
        try
        {
            var attrs = await c.StatAsync(RemotePath, followLinks: true, token);
            return attrs.Modified;
        }
        catch (Sftp.SftpStatusException) { return null; }
    }

    public async Task<DateTimeOffset?> ModifiedAsync(CancellationToken token = default)
    {
        try
        {
            var attrs = await Client.StatAsync(RemotePath, followLinks: true, token);
            return attrs.Modified;
        }
        catch (Exception e) when (e is Sftp.SftpException or InvalidOperationException)
        {
            // No stamp to compare against.
            return null;
        }
    }
}
