using Priritro.Core.Ssh;
using Xunit;

namespace PriritroCore.Tests.Ssh;

/// <summary>The key manager's store, through the real ssh-keygen.</summary>
public sealed class SshKeyStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("keys").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task GeneratedKeyIsListedWithItsFingerprintAndPublicLine()
    {
        var store = new SshKeyStore(_dir);
        var created = await store.GenerateUnprotectedAsync(KeyGenerationType.Ed25519, "id_test", "me@pc");

        var key = Assert.Single(await store.ScanAsync());
        Assert.Equal(created.Fingerprint, key.Fingerprint);
        Assert.StartsWith("SHA256:", key.Fingerprint);
        Assert.Equal(("ED25519", 256, "me@pc", false), (key.Type, key.Bits, key.Comment, key.HasPassphrase));
        var line = await SshKeyStore.PublicKeyTextAsync(key);
        Assert.True(SshKeyStore.IsValidPublicKeyLine(line!));
        Assert.False(SshKeyStore.IsValidPublicKeyLine("ssh-rsa " + line!.Split(' ')[1]));
        // An existing key is never overwritten, and the next free name skips it.
        Assert.Throws<SshKeyException>(() => store.PathForFileName("id_test"));
        Assert.Throws<SshKeyException>(() => store.PathForFileName("../id_test2"));
        Assert.True(SshKeyStore.MarkLoaded([key], [new AgentKey(line, key.Type, key.Bits, key.Fingerprint, "")])[0].InAgent);
    }

    [Fact]
    public void InstallOutputSaysWhatTheScriptDid()
    {
        Assert.Equal(KeyInstallResult.Installed, SshKeyStore.ParseInstallOutput(0, "priritro:ajoutee\n", ""));
        Assert.Equal(KeyInstallResult.AlreadyInstalled, SshKeyStore.ParseInstallOutput(0, "priritro:deja\n", ""));
        Assert.Throws<SshKeyException>(() => SshKeyStore.ParseInstallOutput(3, "", ""));
    }
}
