using Priritro.Core.Sessions;
using PriritroCore.Tests.Vault;

namespace PriritroCore.Tests.Sessions;

public class SavedTabsTests
{
    [Fact]
    public void OpenTabsAreSavedInTheVaultAndReopenedFromTheStoredSession()
    {
        using var folder = new TestVault();
        var ssh = Session.New(SessionType.Ssh, "");
        ssh.Host = "serveur";
        var vnc = Session.New(SessionType.Vnc, "");
        var shell = Session.New(SessionType.Shell, "");
        var tabs = SavedTabs.Collect([(ssh, false), (vnc, false), (shell, false), (null, true)], _ => false);

        using (var vault = folder.Create())
        {
            Assert.True(tabs.Save(vault));
            Assert.False(tabs.Save(vault));
        }

        using var reopened = folder.Unlock();
        var loaded = SavedTabs.Load(reopened)!;
        Assert.Equal(1, loaded.Selected);
        var edited = ssh.Clone();
        edited.Host = "nouveau";
        var open = loaded.ToOpen(id => id == ssh.Id ? edited : null);
        Assert.Equal(["nouveau"], open.OfType<Session>().Select(s => s.Host));
        Assert.Null(open[1]);
        Assert.True(SavedTabs.Clear(reopened));
        Assert.Null(SavedTabs.Load(reopened));
    }
}
