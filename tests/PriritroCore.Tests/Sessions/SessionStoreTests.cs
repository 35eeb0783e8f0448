using Priritro.Core.Sessions;
using PriritroCore.Tests.Vault;

namespace PriritroCore.Tests.Sessions;

public class SessionStoreTests
{
    private static Session Ssh(string host, string folder)
    {
        var session = Session.New(SessionType.Ssh, folder);
        session.Host = host;
        return session;
    }

    [Fact]
    public void SessionsAndFoldersAreStoredMovedAndDeletedInTheVault()
    {
        using var folder = new TestVault();
        var web = Ssh("web", "prod/");
        var db = Ssh("db", "prod/base");
        using (var vault = folder.Create())
        {
            var store = new SessionStore(vault);
            store.Upsert(web);
            store.Upsert(db);
            store.AddFolder("vide");
            Assert.True(store.MoveSessions([web.Id.ToString(), "pas un id"], "test"));
        }

        using (var vault = folder.Unlock())
        {
            var store = new SessionStore(vault);
            Assert.Equal("test", store.Get(web.Id)!.Folder);
            Assert.Equal(["prod", "prod/base", "test", "vide"], store.AllFolderPaths.Order());
            var prod = Assert.Single(store.Tree(), n => n.Name == "prod");
            Assert.Equal(1, prod.SessionCount);

            store.DeleteFolder("prod");
            Assert.Equal("base", store.Get(db.Id)!.Folder);
            store.Delete(web.Id);
            Assert.True(store.IsDeleted(web.Id));
        }

        using var reopened = folder.Unlock();
        var last = new SessionStore(reopened);
        Assert.Equal([db.Id], last.Sessions.Select(s => s.Id));
        Assert.DoesNotContain("prod", last.AllFolderPaths);
    }

    [Fact]
    public void UnsafeSessionIsRefusedAndNothingIsStored()
    {
        using var folder = new TestVault();
        using var vault = folder.Create();
        var store = new SessionStore(vault);
        var session = Ssh("-oProxyCommand=calc", "");

        Assert.Throws<SessionSafetyException>(() => store.Upsert(session));
        Assert.Empty(store.Sessions);
        Assert.Null(vault.Contents.Get("session", session.Id));
    }
}
