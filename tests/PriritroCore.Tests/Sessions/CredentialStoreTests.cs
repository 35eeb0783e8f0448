using System.Text;
using Priritro.Core.Sessions;
using PriritroCore.Tests.Vault;

namespace PriritroCore.Tests.Sessions;

public class CredentialStoreTests
{
    [Fact]
    public void SavedCredentialAndPasswordAreReadBackAfterUnlock()
    {
        using var folder = new TestVault();
        var credential = new Credential { Name = "Prod", Username = "admin" };
        var password = Encoding.UTF8.GetBytes("p\"a\\ss é");
        using (var vault = folder.Create())
            new CredentialStore(vault).Upsert(credential, password, setPassword: true);

        using var reopened = folder.Unlock();
        var store = new CredentialStore(reopened);
        Assert.Equal("Prod - admin", Assert.Single(store.Credentials).Label);
        using var read = store.Password(credential.Id);
        Assert.Equal(password, read!.ReadOnlySpan.ToArray());
    }

    [Fact]
    public void RemoveKeepingSecretKeepsThePasswordUntilPurged()
    {
        using var folder = new TestVault();
        using var vault = folder.Create();
        var store = new CredentialStore(vault);
        var credential = new Credential { Name = "a" };
        store.Upsert(credential, "x"u8, setPassword: true);

        store.RemoveKeepingSecret(credential.Id);
        Assert.True(store.HasPassword(credential.Id));
        store.PurgeSecret(credential.Id);
        Assert.False(store.HasPassword(credential.Id));
    }
}
