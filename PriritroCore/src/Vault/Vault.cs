using System.Security.Cryptography;
using Priritro.Core.Localization;

namespace Priritro.Core.Vault;

/// <summary>The open vault: contents, unlocked by a secret of any of its envelopes.</summary>
public sealed class Vault : IDisposable
{
    private readonly string _path;
    private SecretBuffer? _dataKey;
    private VaultFileData _file;
    private byte[]? _diskHash;

    public VaultContents Contents { get; }
    public string Path => _path;
    public bool HasRecoveryKey => _file.Envelopes.Any(e => e.Type == EnvelopeType.RecoveryKey);
    public Argon2Settings PasswordSettings => _file.Envelopes.Single(e => e.Type == EnvelopeType.Password).Kdf!.Value;

    private Vault(string path, SecretBuffer dataKey, VaultFileData file, VaultContents contents, byte[]? diskHash)
    {
        _path = path;
        _dataKey = dataKey;
        _file = file;
        Contents = contents;
        _diskHash = diskHash;
    }

    private static byte[]? HashOfFile(string path)
    {
        if (!File.Exists(path))
        {
            // Null means "no file" and stays distinct from every hash. WriteFile compares this
            // null state as well as the bytes.
            return null;
        }
        // Sharing read, write and delete lets the hash be taken while another process holds the
        // file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return SHA256.HashData(stream);
    }

    private ReadOnlySpan<byte> DataKey => (_dataKey ?? throw new ObjectDisposedException("Vault", "Coffre verrouillé.")).ReadOnlySpan;

    /// <summary>
    /// The file does not exist yet, so the vault starts with no disk hash. WriteFile then refuses
    /// to write if a file has appeared at the path in the meantime, so Create never overwrites an
    /// existing vault.
    /// </summary>
    public static Vault Create(string path, ReadOnlySpan<byte> password, Argon2Settings settings, out SecretBuffer recoveryKey)
    {
        var dataKey = SecretBuffer.Random(VaultFormat.KeyLength);
        var secretRecovery = SecretBuffer.Random(VaultFormat.KeyLength);
        var contents = new VaultContents();
        try
        {
            var envelopes = new List<Envelope>
            {
                PasswordEnvelope(dataKey.ReadOnlySpan, password, settings, VaultCrypto.RandomBytes(VaultFormat.SaltLength), VaultCrypto.RandomBytes(VaultFormat.NonceLength)),
                RecoveryEnvelope(dataKey.ReadOnlySpan, secretRecovery.ReadOnlySpan, VaultCrypto.RandomBytes(VaultFormat.NonceLength)),
            };
            var file = Seal(dataKey.ReadOnlySpan, envelopes, contents, VaultCrypto.RandomBytes(VaultFormat.NonceLength));
            var vault = new Vault(path, dataKey, file, contents, null);
            KeepOrphanBackup(path);
            vault.WriteFile(file, replaceBackup: false);
            // The caller owns the recovery key only once the file is written. On failure it is
            // disposed here.
            recoveryKey = secretRecovery;
            return vault;
        }
        catch
        {
            dataKey.Dispose();
            secretRecovery.Dispose();
            contents.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Moves the <c>.bak</c> copy aside when no vault exists anymore, so that creating a new
    /// vault does not overwrite it.
    /// </summary>
    private static void KeepOrphanBackup(string path)
    {
        var backup = path + ".bak";
        if (File.Exists(path) || !File.Exists(backup))
        {
            return;
        }
        // The time has one-second precision. A name already taken gets a counter starting at 2, as
        // in name.ancien-yyyyMMdd-HHmmss-2.bak.
        var kept = $"{path}.ancien-{DateTime.Now:yyyyMMdd-HHmmss}.bak";
        var n = 2;
        while (File.Exists(kept))
        {
            kept = $"{path}.ancien-{DateTime.Now:yyyyMMdd-HHmmss}-{n}.bak";
            n++;
        }
        try
        {
            File.Move(backup, kept);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a file in use is not a reason to refuse creating the vault.
        }
    }

    /// <summary>Files that could serve as safety copies, most usable first.</summary>
    public static IReadOnlyList<BackupCopy> FindBackups(string path)
    {
        var found = new List<BackupCopy>();
        try
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            if (!Directory.Exists(dir))
            {
                return found;
            }
            var baseName = System.IO.Path.GetFileName(path);
            // The pattern is wider than needed. The suffix test below keeps only ".bak" and
            // ".ancien-….bak".
            foreach (var file in Directory.EnumerateFiles(dir!, baseName + ".*bak"))
            {
                var suffix = System.IO.Path.GetFileName(file)[baseName.Length..];
                var kept = suffix.StartsWith(".ancien-", StringComparison.Ordinal) && suffix.EndsWith(".bak", StringComparison.Ordinal);
                if (suffix == ".bak" || kept)
                {
                    found.Add(new BackupCopy(file, File.GetLastWriteTime(file)));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A directory we cannot read yields no extra candidate: not an error for the scan.
        }
        return found
            .OrderByDescending(c => c.LastWriteTime)
            .ThenBy(c => c.Path.EndsWith(".bak", StringComparison.Ordinal) && !c.Path.Contains(".ancien-", StringComparison.Ordinal) ? 0 : 1)
            .ToList();
    }

    /// <summary>Puts a safety copy back in place of the (damaged or lost) vault.</summary>
    public static void RestoreBackup(string path, string backupPath)
    {
        // Restoring never replaces an existing vault, even a damaged one.
        if (File.Exists(path))
        {
            throw new IOException(L.T("Un coffre existe déjà : la copie n'a pas été restaurée."));
        }
        var bytes = File.ReadAllBytes(backupPath);
        // The copy must be a readable Priritro vault before it replaces anything.
        VaultFormat.Read(bytes);
        AtomicFile.Write(path, bytes, replaceBackup: false);
    }

    public static bool Exists(string path) => File.Exists(path);

    /// <summary>Unlocks with the master password. Throws VaultUnlockException if wrong or if the vault was tampered with outside Priritro.</summary>
    public static Vault Unlock(string path, ReadOnlySpan<byte> password)
    {
        var bytes = File.ReadAllBytes(path);
        var file = VaultFormat.Read(bytes);
        var envelope = file.Envelopes.Single(e => e.Type == EnvelopeType.Password);
        using var kek = VaultCrypto.DeriveFromPassword(password, envelope.Salt, envelope.Kdf!.Value);
        // This hashes the exact bytes that were read rather than the file a second time. A change
        // made between the read and a later save then shows up as stale.
        return Open(path, file, envelope, kek.ReadOnlySpan, VaultUnlockFailure.WrongSecret, SHA256.HashData(bytes));
    }

    /// <summary>Unlocks with the recovery key.</summary>
    public static Vault UnlockWithRecoveryKey(string path, ReadOnlySpan<byte> recoveryKey)
    {
        var bytes = File.ReadAllBytes(path);
        var file = VaultFormat.Read(bytes);
        var envelope = file.Envelopes.SingleOrDefault(e => e.Type == EnvelopeType.RecoveryKey)
            ?? throw new VaultUnlockException(VaultUnlockFailure.NoRecoveryKey, "Ce coffre n'a pas de clé de secours.");
        using var kek = VaultCrypto.DeriveFromRecoveryKey(recoveryKey);
        return Open(path, file, envelope, kek.ReadOnlySpan, VaultUnlockFailure.WrongSecret, SHA256.HashData(bytes));
    }

    internal static Vault Open(string path, VaultFileData file, Envelope envelope, ReadOnlySpan<byte> kek, VaultUnlockFailure failure, byte[]? diskHash = null)
    {
        var dataKey = VaultCrypto.Open(kek, envelope.Nonce, VaultFormat.EnvelopeAssociatedData(envelope), envelope.WrappedKey)
            ?? throw new VaultUnlockException(failure, "Mot de passe incorrect.");
        return OpenWithDataKey(path, file, dataKey, diskHash);
    }

    /// <summary>
    /// Opens the vault directly with its 32-byte data key. No envelope, no Argon2id, no key wrap:
    /// the key alone is what every envelope wraps, so the body and header checks are the same as
    /// after an unlock — this only replaces deriving the key from a secret for the current session.
    /// </summary>
    public static Vault UnlockWithDataKey(string path, ReadOnlySpan<byte> dataKey)
    {
        var bytes = File.ReadAllBytes(path);
        var file = VaultFormat.Read(bytes);
        return OpenWithDataKey(path, file, SecretBuffer.CopyOf(dataKey), SHA256.HashData(bytes));
    }

    /// <summary>Copy of the open data key, for storing it.</summary>
    public SecretBuffer CopyDataKey() => SecretBuffer.CopyOf(DataKey);

    private static Vault OpenWithDataKey(string path, VaultFileData file, SecretBuffer dataKey, byte[]? diskHash)
    {
        try
        {
            // This method accepts a span of any length, so the length is checked before the key is
            // used. With a raw key there is no envelope to fail, so a wrong key is reported as
            // Tampered.
            if (dataKey.Length != VaultFormat.KeyLength
                || !VaultCrypto.CheckHeaderTag(dataKey.ReadOnlySpan, VaultFormat.SealedHeader(file.Envelopes), file.HeaderTag))
            {
                throw new VaultUnlockException(VaultUnlockFailure.Tampered, "Le coffre a été modifié en dehors d'Priritro : ouverture refusée.");
            }
            using var body = VaultCrypto.Open(dataKey.ReadOnlySpan, file.BodyNonce, VaultFormat.Preamble(), file.BodyCiphertext)
                ?? throw new VaultUnlockException(VaultUnlockFailure.Tampered, "Le contenu du coffre a été modifié en dehors d'Priritro : ouverture refusée.");
            var contents = VaultContents.Deserialize(body.ReadOnlySpan);
            // Callers of Open that pass no hash get one computed from the file as it is now.
            return new Vault(path, dataKey, file, contents, diskHash ?? HashOfFile(path));
        }
        catch
        {
            dataKey.Dispose();
            throw;
        }
    }

    /// <summary>Writes the current contents back (atomic; a previous valid vault is kept as <c>.bak</c>).</summary>
    public void Save()
    {
        // This seals with a fresh random nonce on every save. The data key stays the same across
        // saves, so a body nonce must never repeat under it.
        WriteFile(Seal(DataKey, _file.Envelopes, Contents, VaultCrypto.RandomBytes(VaultFormat.NonceLength)));
    }

    /// <summary>Changes the master password: the contents are untouched, only the password envelope is replaced.</summary>
    public void ChangePassword(ReadOnlySpan<byte> newPassword, Argon2Settings settings)
    {
        var replaced = PasswordEnvelope(DataKey, newPassword, settings, VaultCrypto.RandomBytes(VaultFormat.SaltLength), VaultCrypto.RandomBytes(VaultFormat.NonceLength));
        var envelopes = _file.Envelopes.Select(e => e.Type == EnvelopeType.Password ? replaced : e).ToList();
        // The body stays sealed under the unchanged data key. Only the header tag needs
        // recomputing, because it covers the envelopes.
        var next = _file with { Envelopes = envelopes, HeaderTag = VaultCrypto.HeaderTag(DataKey, VaultFormat.SealedHeader(envelopes)) };
        WriteFile(next, replaceBackup: true);
    }

    /// <summary>
    /// New data key and recovery key, same contents. Returns the new recovery key — the caller
    /// must show it once and then dispose it.
    /// </summary>
    public SecretBuffer RotateKeys(ReadOnlySpan<byte> newPassword, Argon2Settings settings)
    {
        var dataKey = SecretBuffer.Random(VaultFormat.KeyLength);
        var recoveryKey = SecretBuffer.Random(VaultFormat.KeyLength);
        try
        {
            var envelopes = new List<Envelope>
            {
                PasswordEnvelope(dataKey.ReadOnlySpan, newPassword, settings, VaultCrypto.RandomBytes(VaultFormat.SaltLength), VaultCrypto.RandomBytes(VaultFormat.NonceLength)),
                RecoveryEnvelope(dataKey.ReadOnlySpan, recoveryKey.ReadOnlySpan, VaultCrypto.RandomBytes(VaultFormat.NonceLength)),
            };
            WriteFile(Seal(dataKey.ReadOnlySpan, envelopes, Contents, VaultCrypto.RandomBytes(VaultFormat.NonceLength)), replaceBackup: true);
            // The key is swapped only after the write succeeds. If the write fails, the vault
            // keeps its old key and the new secrets are disposed.
            var previous = _dataKey;
            _dataKey = dataKey;
            previous?.Dispose();
            return recoveryKey;
        }
        catch
        {
            dataKey.Dispose();
            recoveryKey.Dispose();
            throw;
        }
    }

    /// <summary>Whether the given password matches the open vault's password envelope.</summary>
    public bool VerifyPassword(ReadOnlySpan<byte> password)
    {
        var envelope = _file.Envelopes.Single(e => e.Type == EnvelopeType.Password);
        using var kek = VaultCrypto.DeriveFromPassword(password, envelope.Salt, envelope.Kdf!.Value);
        using var key = VaultCrypto.Open(kek.ReadOnlySpan, envelope.Nonce, VaultFormat.EnvelopeAssociatedData(envelope), envelope.WrappedKey);
        // A wrong password yields null. A wrap that opens but holds another key also counts as a
        // mismatch.
        return key is not null && CryptographicOperations.FixedTimeEquals(key.ReadOnlySpan, DataKey);
    }

    /// <summary>New recovery key; returns the new secret once (the caller must show it and then dispose it).</summary>
    public SecretBuffer ReplaceRecoveryKey()
    {
        var recoveryKey = SecretBuffer.Random(VaultFormat.KeyLength);
        try
        {
            var envelope = RecoveryEnvelope(DataKey, recoveryKey.ReadOnlySpan, VaultCrypto.RandomBytes(VaultFormat.NonceLength));
            var envelopes = _file.Envelopes.Where(e => e.Type != EnvelopeType.RecoveryKey).Append(envelope).ToList();
            var next = _file with { Envelopes = envelopes, HeaderTag = VaultCrypto.HeaderTag(DataKey, VaultFormat.SealedHeader(envelopes)) };
            WriteFile(next, replaceBackup: true);
            return recoveryKey;
        }
        catch
        {
            recoveryKey.Dispose();
            throw;
        }
    }

    private void WriteFile(VaultFileData next, bool replaceBackup = false)
    {
        var bytes = VaultFormat.Write(next);
        var onDisk = HashOfFile(_path);
        // The save counts as stale if the file appeared, vanished or changed since it was opened
        // or last written by this vault.
        var stale = (onDisk is null) != (_diskHash is null) || (onDisk is not null && !onDisk.AsSpan().SequenceEqual(_diskHash));
        if (stale)
        {
            throw new VaultChangedOnDiskException("Le coffre a été modifié sur le disque depuis son ouverture : rien n'a été enregistré.");
        }
        try
        {
            AtomicFile.Write(_path, bytes, replaceBackup: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing is updated before this throw, so _file and _diskHash still describe the file
            // on disk.
            throw new VaultWriteException(SystemMessage.For(ex), ex);
        }
        _file = next;
        // The next save is compared against what this vault itself wrote.
        _diskHash = SHA256.HashData(bytes);

        // Plain saves stop here. After a key or password change, the .bak is overwritten with the
        // same new bytes, so it opens only with the new secrets.
        if (!replaceBackup)
        {
            return;
        }
        try
        {
            // An I/O exception thrown from this hook is handled like a failed backup write.
            BeforeBackupReplace?.Invoke();
            AtomicFile.Write(_path + ".bak", bytes, replaceBackup: false);
            StaleBackupError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The copy still holds the previous keys: the caller must be able to say so.
            StaleBackupError = SystemMessage.For(ex);
        }
    }

    /// <summary>Set when the vault changed but the safety copy could not follow.</summary>
    public string? StaleBackupError { get; private set; }

    internal Action? BeforeBackupReplace { get; set; }

    internal static Envelope PasswordEnvelope(ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> password, Argon2Settings settings, byte[] salt, byte[] nonce)
    {
        using var kek = VaultCrypto.DeriveFromPassword(password, salt, settings);
        // Unlock recomputes the associated data from the stored envelope. The result must
        // therefore be the same with this 48-byte placeholder as with the real wrapped key.
        var envelope = new Envelope(EnvelopeType.Password, settings, salt, nonce, new byte[VaultFormat.WrappedKeyLength]);
        return envelope with { WrappedKey = VaultCrypto.Seal(kek.ReadOnlySpan, nonce, VaultFormat.EnvelopeAssociatedData(envelope), dataKey) };
    }

    internal static Envelope RecoveryEnvelope(ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> recoveryKey, byte[] nonce)
    {
        using var kek = VaultCrypto.DeriveFromRecoveryKey(recoveryKey);
        var envelope = new Envelope(EnvelopeType.RecoveryKey, null, null, nonce, new byte[VaultFormat.WrappedKeyLength]);
        return envelope with { WrappedKey = VaultCrypto.Seal(kek.ReadOnlySpan, nonce, VaultFormat.EnvelopeAssociatedData(envelope), dataKey) };
    }

    internal static VaultFileData Seal(ReadOnlySpan<byte> dataKey, IReadOnlyList<Envelope> envelopes, VaultContents contents, byte[] bodyNonce)
    {
        using var json = contents.Serialize();
        return SealPayload(dataKey, envelopes, json.ReadOnlySpan, bodyNonce);
    }

    /// <summary>Seals an already serialized payload.</summary>
    internal static VaultFileData SealPayload(ReadOnlySpan<byte> dataKey, IReadOnlyList<Envelope> envelopes, ReadOnlySpan<byte> payload, byte[] bodyNonce)
    {
        // The header tag and the body are both keyed by the data key. Changing envelopes therefore
        // needs a new tag but not a new body.
        var headerTag = VaultCrypto.HeaderTag(dataKey, VaultFormat.SealedHeader(envelopes));
        var body = VaultCrypto.Seal(dataKey, bodyNonce, VaultFormat.Preamble(), payload);
        return new VaultFileData(envelopes, headerTag, bodyNonce, body);
    }

    public void Dispose()
    {
        Contents.Dispose();
        // After this the DataKey property throws, so every key operation fails on a disposed
        // vault.
        _dataKey?.Dispose();
        _dataKey = null;
    }

    /// <summary>A file that could serve as safety copy for a vault, newest first in <see cref="FindBackups"/>.</summary>
    public sealed record BackupCopy(string Path, DateTime LastWriteTime)
    {
        public string FileName => System.IO.Path.GetFileName(Path);
    }
}
