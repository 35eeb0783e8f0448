/*
 * Serializes the local sessions, folder names, credentials, macros and tunnels into one document,
 * encrypts it under a key derived from the caller's local key, and saves it as a timestamped file.
 * Each file begins with a header made of magic bytes, a version byte and a random nonce, and that
 * same header is passed to the cipher as associated data. Read checks the header and reverses the
 * encryption. After each write, Prune deletes the oldest files beyond Keep, ordered by name.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Priritro.Core.Macros;
using Priritro.Core.Sessions;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.Core.Sync;

public static class SyncBackup
{
    /// <summary>
    /// Number of newest files Prune leaves; with 12 files, the first 2 by name are deleted.
    /// </summary>
    public const int Keep = 10;

    public const string FolderName = "sync-backups";

    public const string Extension = ".eukbak";

    // Magic + version + nonce, always authenticated.
    private static readonly byte[] Magic = "EUKB"u8.ToArray();
    /// <summary>
    /// Passed as the Hkdf info, so the backup key is derived for this purpose alone.
    /// </summary>
    private const string KeyInfo = "priritro-sync/v1/backup";

    /// <summary>
    /// Full, atomic file, kept to 10.
    /// </summary>
    public static string Write(SyncLocalData data, string directory, DateTimeOffset now, byte[] localKey)
    {
        // Folders are sorted ordinally, so the same set always serializes in the same order.
        var dump = SyncValue.Object(
            ("created", SyncValue.Of(now.ToUnixTimeMilliseconds())),
            ("sessions", SyncValue.Of(data.Sessions.Sessions.Select(s => SyncValue.Parse(s.ToJson())))),
            ("folders", SyncValue.Of(data.Sessions.Folders.Order(StringComparer.Ordinal).Select(SyncValue.Of))),
            ("credentials", SyncValue.Of(data.Credentials.Credentials.Select(c =>
                SyncValue.Parse(JsonSerializer.SerializeToUtf8Bytes(c, Session.Json))))),
            ("macros", SyncValue.Of(data.Macros.Macros.Select(m => SyncValue.Parse(m.ToJson())))),
            ("tunnels", SyncValue.Of(data.Tunnels.Tunnels.Select(t => SyncValue.Parse(t.ToJson()))))
        ).ToBytes();

        var nonce = SyncCrypto.RandomBytes(SyncCrypto.NonceLength);
        // Header layout is the magic bytes, one version byte (1), then the nonce.
        var head = new byte[Magic.Length + 1 + nonce.Length];
        Magic.CopyTo(head, 0);
        head[Magic.Length] = 1;
        nonce.CopyTo(head, Magic.Length + 1);

        var key = SyncCrypto.Hkdf(localKey, KeyInfo, SyncCrypto.KeyLength);
        byte[] file;
        try
        {
            // The header is stored in clear and also passed to Encrypt as associated data, so
            // altering the version or nonce makes decryption fail.
            file = [.. head, .. SyncCrypto.Encrypt(dump, key, nonce, head)];
        }
        finally
        {
            // The plaintext and derived key are wiped even when Encrypt throws.
            CryptographicOperations.ZeroMemory(dump);
            CryptographicOperations.ZeroMemory(key);
        }

        // UTC date and time to the second plus three-digit milliseconds, so ordinal name order
        // follows creation time.
        var name = $"sauvegarde-{now.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{now.Millisecond.ToString("000", CultureInfo.InvariantCulture)}{Extension}";
        Directory.CreateDirectory(directory);
        AtomicFile.RestrictToCurrentUser(directory);
        var path = Path.Combine(directory, name);
        AtomicFile.Write(path, file, false);
        Prune(directory);
        return path;
    }

    /// <summary>Null if the file is not a backup or cannot be read with this key.</summary>
    public static SyncValue? Read(string path, byte[] localKey)
    {
        var all = File.ReadAllBytes(path);
        // Files shorter than header plus tag, or with the wrong magic or a version other than 1,
        // are rejected before any key is derived.
        if (all.Length < Magic.Length + 1 + SyncCrypto.NonceLength + SyncCrypto.TagLength
            || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic) || all[Magic.Length] != 1)
            return null;

        var key = SyncCrypto.Hkdf(localKey, KeyInfo, SyncCrypto.KeyLength);
        try
        {
            var plain = SyncCrypto.Decrypt(all.AsSpan(Magic.Length + 1 + SyncCrypto.NonceLength), key,
                all.AsSpan(Magic.Length + 1, SyncCrypto.NonceLength), all.AsSpan(0, Magic.Length + 1 + SyncCrypto.NonceLength));
            // Decrypt yields null when authentication fails, and malformed JSON is caught below.
            return plain is null ? null : SyncValue.Parse(plain);
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Oldest first (the timestamps sort as strings).</summary>
    public static List<string> Files(string directory) => !Directory.Exists(directory)
        ? []
        : Directory.EnumerateFiles(directory, $"sauvegarde-*{Extension}")
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();

    public static void Prune(string directory)
    {
        var files = Files(directory);
        // The count to take is zero while the folder holds Keep files or fewer.
        foreach (var old in files.Take(Math.Max(0, files.Count - Keep)))
        {
            // A file that cannot be deleted is skipped, so pruning continues and Write still
            // returns.
            try { File.Delete(old); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
