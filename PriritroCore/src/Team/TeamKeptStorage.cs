using System.Buffers.Binary;
using System.Text;

namespace Priritro.Core.Team;

/// <summary>
/// Wraps a relay storage and keeps a local copy of every genuine relay file it sees, so that a
/// relay that comes back empty can be given its files back.
/// </summary>
public sealed class TeamKeptStorage : ITeamStorage
{
    /// <summary>
    /// A marker of our own, not a relay file name: <see cref="IsRelayName"/> never matches it, so it
    /// is never kept or put back as one. Empty on purpose: nothing about it needs to be read.
    /// </summary>
    private const string RestoredMarkName = ".restaure";

    private ITeamStorage _inner;

    private string _directory;

    private readonly object _lock = new();

    public TeamKeptStorage(ITeamStorage inner, string directory)
    {
        _inner = inner;
        _directory = directory;
    }

    /// <summary>
    /// It starts with '.', so IsRelayName never matches it. It is never kept, listed as kept, or
    /// put back.
    /// </summary>
    private string RestoringMark => Path.Combine(_directory, ".remise-en-place");
    private string RestoredMark => Path.Combine(_directory, RestoredMarkName);

    /// <summary>
    /// Whether this address's copies were put back since the mark was last taken — consumed in the
    /// same step. See <see cref="ListFilesAsync"/>.
    /// </summary>
    public static bool TakeRestoredMark(string root, byte[] relaySecret)
    {
        string? directory = Directory(root, relaySecret);
        if (directory is null) return false;
        string mark = Path.Combine(directory, RestoredMarkName);
        if (!File.Exists(mark)) return false;
        // The mark is consumed when read, so each restore is reported once.
        TryDelete(mark);
        return true;
    }

    /// <summary>
    /// Wraps a storage so that what it holds is kept locally; a storage that could not be opened, or
    /// an address with no directory, is handed back as it is.
    /// </summary>
    public static ITeamStorage Wrap(ITeamStorage storage, string root, byte[] relaySecret)
    {
        // A folder that could not even be opened will not be restored either.
        if (storage is UnavailableTeamStorage) return storage;
        string? directory = Directory(root, relaySecret);
        return directory is null ? storage : new TeamKeptStorage(storage, directory);
    }

    /// <summary>
    /// Where this address's own copies live, named by its box — exactly what the relay can already
    /// see (<see cref="TeamCrypto.RelayAddressOf"/>), never the token. <c>null</c> when no box can be
    /// derived from the secret.
    /// </summary>
    public static string? Directory(string root, byte[] relaySecret)
    {
        try
        {
            // These are the v1 relay labels, not the invite's v2 ones. Changing them moves the
            // directory and leaves existing copies behind.
            string box = TeamCrypto.RelayAddressOf(relaySecret, "priritro-team/v1/relay-id", "priritro-team/v1/relay-token").Box;
            // The box becomes a directory name, so only its expected shape is accepted.
            return box.Length == 32 && box.All(Uri.IsHexDigit) ? Path.Combine(root, box) : null;
        }
        catch (TeamCryptoException) { return null; }
    }

    public static void Forget(string root, byte[] relaySecret)
    {
        string? directory = Directory(root, relaySecret);
        if (directory is null) return;
        // An I/O failure leaves whatever could not be deleted in place.
        try { System.IO.Directory.Delete(directory, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public string DisplayName => _inner.DisplayName;

    public async Task<IReadOnlyList<TeamRemoteFile>> ListFilesAsync()
    {
        IReadOnlyList<TeamRemoteFile> listed = await _inner.ListFilesAsync();
        List<string> kept = KeptNames();

        bool restoring = File.Exists(RestoringMark);
        HashSet<string> listedNames = [.. listed.Select(f => f.Name)];

        // An empty listing, or a restore that was interrupted, while copies are kept here: the relay
        // lost what it held, so everything kept is put back.
        if ((listed.Count == 0 | restoring) && kept.Count > 0)
        {
            // Placed before anything is put back, so an interrupted restore resumes on the next listing.
            TryWrite(RestoringMark, []);
            // Written before any copy is put back, so a later TakeRestoredMark still reports a
            // restore that was interrupted.
            TryWrite(RestoredMark, []);

            // Only names the relay does not already list are written back, so a resumed restore
            // skips what earlier passes delivered.
            foreach (string name in kept.Where(n => !listedNames.Contains(n)))
            {
                byte[] data;
                // An unreadable copy is skipped, not fatal. The remaining copies are still put
                // back.
                try { data = File.ReadAllBytes(PathOf(name)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                // Not Keep: the bytes are already where this belongs.
                await _inner.WriteAsync(data, name);
            }

            // If a write above throws, this line is never reached. The restoring mark stays, and
            // the next listing resumes the restore.
            TryDelete(RestoringMark);
            // The relay is listed again, so the caller sees the files as actually restored.
            return await _inner.ListFilesAsync();
        }

        // Whatever the relay no longer lists is no longer kept either.
        foreach (string name in kept.Where(n => !listedNames.Contains(n))) Remove(name);
        return listed;
    }

    public async Task<byte[]> ReadAsync(string name)
    {
        byte[] data = await _inner.ReadAsync(name);
        // Kept only once it also parses as a file that belongs under this name.
        if (LooksGenuine(data, name)) Keep(data, name);
        return data;
    }

    public async Task WriteAsync(byte[] data, string name)
    {
        // The relay write comes first, so a failed write leaves no local copy.
        await _inner.WriteAsync(data, name);
        Keep(data, name);
    }

    public async Task DeleteAsync(string name)
    {
        await _inner.DeleteAsync(name);
        // The copy is removed only once the relay delete has succeeded.
        Remove(name);
    }

    /// <summary>Forwarded, never absorbed.</summary>
    public Task MaintainAsync() => _inner.MaintainAsync();

    public static bool IsRelayName(string name)
    {
        const string suffix = ".eukteam";
        // A relay name is 32 lowercase hex characters plus ".eukteam", 40 characters in all.
        // Uppercase hex, ".tmp" files and the marks are all refused.
        if (name.Length != 32 + suffix.Length || !name.EndsWith(suffix, StringComparison.Ordinal)) return false;
        return name[..32].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    public static bool LooksGenuine(byte[] data, string name)
    {
        if (!IsRelayName(name)) return false;
        TeamParsedFile parsed;
        try { parsed = TeamFileCodec.Parse(data); }
        catch (TeamFileException) { return false; }
        // Kind 3 files are named by folder, author and segment, not by content. Bytes 0–3 of the
        // 8-byte ext hold the big-endian segment number.
        if (parsed.Kind == TeamFileKind.Journal)
        {
            if (parsed.Ext.Length != 8) return false;
            int segment = BinaryPrimitives.ReadInt32BigEndian(parsed.Ext.AsSpan(0, 4));
            return TeamFileCodec.JournalName(parsed.FolderId, parsed.Author, segment) == name;
        }
        return TeamFileCodec.ContentName(data) == name;
    }

    private string PathOf(string name) => Path.Combine(_directory, name);

    private List<string> KeptNames()
    {
        try
        {
            // Ordinal order keeps the restore order the same on every run.
            return [.. System.IO.Directory.EnumerateFiles(_directory).Select(Path.GetFileName).OfType<string>()
                .Where(IsRelayName).Order(StringComparer.Ordinal)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private void Keep(byte[] data, string name)
    {
        if (!IsRelayName(name)) return;
        // The lock covers only this instance. It serialises Keep and Remove against each other.
        lock (_lock)
        {
            string path = PathOf(name);
            try
            {
                System.IO.Directory.CreateDirectory(_directory);
                // An identical copy is not rewritten.
                if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(data)) return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
            TryWrite(path, data);
        }
    }

    private void Remove(string name)
    {
        if (!IsRelayName(name)) return;
        lock (_lock)
        {
            TryDelete(PathOf(name));
            // An empty leftover directory is never worth keeping.
            try
            {
                // Keep recreates the directory at its next write.
                if (System.IO.Directory.Exists(_directory) && !System.IO.Directory.EnumerateFileSystemEntries(_directory).Any())
                    System.IO.Directory.Delete(_directory);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Nothing is ever written over a good copy in place: written aside, then moved over it.</summary>
    private static void TryWrite(string path, byte[] data)
    {
        // The ".tmp" suffix fails IsRelayName, so a leftover temporary file is never listed or
        // restored.
        string temporary = path + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { TryDelete(temporary); }
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, so deleting something already gone is a
        // no-op.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Team secrets kept in the vault.
/// </summary>
public sealed class VaultTeamSecrets(Vault.Vault vault, TimeProvider? clock = null) : ITeamSecrets
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public static Guid ItemId(string account)
    {
        // The first 16 bytes of SHA-256 over the prefixed account give a fixed Guid, so one
        // account always maps to the same item id.
        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("priritro-team-secret/" + account));
        return new Guid(hash[..16]);
    }

    public string? Secret(string account)
    {
        // The kind "team-secret" must match the one used in Save and Delete.
        Vault.VaultItem? item = vault.Contents.Get("team-secret", ItemId(account));
        if (item is null || item.Deleted || item.Data is null) return null;
        // The secret is stored as a JSON string, and data that does not parse as one reads as
        // null.
        try { return System.Text.Json.JsonSerializer.Deserialize<string>(item.Data.ReadOnlySpan); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public bool Save(string text, string account)
    {
        try
        {
            vault.Contents.Put(new Vault.VaultItem
            {
                Id = ItemId(account),
                Kind = "team-secret",
                Modified = _clock.GetUtcNow(),
                Data = Vault.SecretBuffer.CopyOf(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(text)),
            });
            // Only I/O and access failures return false. Anything else thrown by the vault
            // propagates.
            vault.Save();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public void Delete(string account)
    {
        Vault.VaultItem? item = vault.Contents.Get("team-secret", ItemId(account));
        // An absent or already deleted item is left alone, with no save.
        if (item is null || item.Deleted) return;
        vault.Contents.Delete("team-secret", ItemId(account), _clock.GetUtcNow());
        // A failed save is ignored here, so the deletion may exist in memory only.
        try { vault.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
