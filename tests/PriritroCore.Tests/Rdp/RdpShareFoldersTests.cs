using Priritro.Core.Rdp;

namespace Priritro.Core.Tests.Rdp;

public class RdpShareFoldersTests
{
    [Fact]
    public void KeepsAPlainFolderAndRefusesDisksProfilesAndMissingFolders()
    {
        var folder = Directory.CreateTempSubdirectory("priritro-share-test").FullName;
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var shares = RdpShareFolders.Select([folder, Path.GetPathRoot(folder)!, home, Path.Combine(folder, "absent")], "").Shares;
            Assert.Equal([new RdpShare(folder, folder)], shares);
            // With no folder chosen, the fallback is shared.
            Assert.Equal(folder, Assert.Single(RdpShareFolders.Select([], folder).Shares).Target);
        }
        finally { Directory.Delete(folder, true); }
    }
}
