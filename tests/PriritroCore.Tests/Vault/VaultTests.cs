using System.Text;
using Priritro.Core.Vault;

namespace PriritroCore.Tests.Vault;

public class VaultTests
{
    private static void PutNote(Priritro.Core.Vault.Vault vault, Guid id, string text)
    {
        vault.Contents.Put(new VaultItem { Id = id, Kind = "note", Modified = DateTimeOffset.UtcNow, Data = SecretBuffer.CopyOf(Encoding.UTF8.GetBytes($"\"{text}\"")) });
        vault.Save();
    }

    private static string? NoteOf(Priritro.Core.Vault.Vault vault, Guid id)
        => vault.Contents.Get("note", id)?.Data is { } data ? Encoding.UTF8.GetString(data.ReadOnlySpan) : null;

    [Fact]
    public void CreatedVaultLocksAndUnlocksWithPasswordAndRecoveryKey()
    {
        using var folder = new TestVault();
        var id = Guid.NewGuid();
        char[] written;
        using (var vault = folder.Create(out var recoveryKey))
        {
            written = RecoveryKey.Encode(recoveryKey.ReadOnlySpan);
            recoveryKey.Dispose();
            PutNote(vault, id, "secret");
        }

        using (var vault = folder.Unlock())
            Assert.Equal("\"secret\"", NoteOf(vault, id));
        using var typed = RecoveryKey.Decode(new string(written).ToLowerInvariant().Replace('-', ' '))!;
        using (var vault = Priritro.Core.Vault.Vault.UnlockWithRecoveryKey(folder.Path, typed.ReadOnlySpan))
            Assert.Equal("\"secret\"", NoteOf(vault, id));
        Assert.Equal(-1, File.ReadAllBytes(folder.Path).AsSpan().IndexOf("secret"u8));
    }

    [Fact]
    public void WrongPasswordAndWrongRecoveryKeyAreRefused()
    {
        using var folder = new TestVault();
        folder.Create().Dispose();

        var wrong = Assert.Throws<VaultUnlockException>(() => Priritro.Core.Vault.Vault.Unlock(folder.Path, "autre"u8));
        Assert.Equal(VaultUnlockFailure.WrongSecret, wrong.Failure);
        var mistyped = RecoveryKey.Encode(new byte[32]);
        mistyped[0] = mistyped[0] == '1' ? '2' : '1';
        Assert.Null(RecoveryKey.Decode(mistyped));
        var wrongKey = Assert.Throws<VaultUnlockException>(() => Priritro.Core.Vault.Vault.UnlockWithRecoveryKey(folder.Path, new byte[32]));
        Assert.Equal(VaultUnlockFailure.WrongSecret, wrongKey.Failure);
    }

    [Fact]
    public void LostVaultIsRestoredFromItsBackupButNeverOverAVault()
    {
        using var folder = new TestVault();
        var id = Guid.NewGuid();
        using (var vault = folder.Create())
        {
            PutNote(vault, id, "premier");
            PutNote(vault, id, "second");
        }

        var backup = Assert.Single(Priritro.Core.Vault.Vault.FindBackups(folder.Path));
        Assert.Throws<IOException>(() => Priritro.Core.Vault.Vault.RestoreBackup(folder.Path, backup.Path));
        File.Delete(folder.Path);
        Priritro.Core.Vault.Vault.RestoreBackup(folder.Path, backup.Path);

        using var restored = folder.Unlock();
        Assert.Equal("\"premier\"", NoteOf(restored, id));
    }

    [Fact]
    public void SaveRefusesAVaultChangedOnDisk()
    {
        using var folder = new TestVault();
        using var vault = folder.Create();
        File.AppendAllText(folder.Path, "x");

        Assert.Throws<VaultChangedOnDiskException>(vault.Save);
    }
}
