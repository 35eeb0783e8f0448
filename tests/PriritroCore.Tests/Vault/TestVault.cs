using System.Text;
using Priritro.Core.Vault;

namespace PriritroCore.Tests.Vault;

/// A vault in a temporary folder, with cheap Argon2id settings so the tests stay fast.
public sealed class TestVault : IDisposable
{
    public static readonly Argon2Settings Cheap = new(MemoryKiB: 1024, Passes: 1, Parallelism: 1);
    public static readonly byte[] Password = Encoding.UTF8.GetBytes("mot de passe");

    public string Folder { get; } = Directory.CreateTempSubdirectory("priritro-vault-").FullName;
    public string Path => System.IO.Path.Combine(Folder, "coffre.eukv");

    public Priritro.Core.Vault.Vault Create(out SecretBuffer recoveryKey) => Priritro.Core.Vault.Vault.Create(Path, Password, Cheap, out recoveryKey);

    public Priritro.Core.Vault.Vault Create()
    {
        var vault = Create(out var recoveryKey);
        recoveryKey.Dispose();
        return vault;
    }

    public Priritro.Core.Vault.Vault Unlock() => Priritro.Core.Vault.Vault.Unlock(Path, Password);

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
