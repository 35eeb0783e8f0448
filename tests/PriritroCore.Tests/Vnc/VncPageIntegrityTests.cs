using Priritro.Core.Vnc;

namespace Priritro.Core.Tests.Vnc;

public class VncPageIntegrityTests
{
    /// <summary>The page as committed in the app, checked against the lists the core embeds.</summary>
    private static string PageFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Priritro.sln"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "PriritroApp", "vnc");
    }

    [Fact]
    public void TheShippedPageMatchesTheEmbeddedListsAndAChangedFileDoesNot()
    {
        var page = PageFolder();
        Assert.True(VncPageIntegrity.Verify(page).IsClean, VncPageIntegrity.Verify(page).ToString());

        var copy = Directory.CreateTempSubdirectory("priritro-vnc-").FullName;
        try
        {
            foreach (var file in Directory.EnumerateFiles(page, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(copy, Path.GetRelativePath(page, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            File.AppendAllText(Path.Combine(copy, "session.js"), "//\n");
            File.AppendAllText(Path.Combine(copy, "novnc", "core", "rfb.js"), "//\n");

            var result = VncPageIntegrity.Verify(copy);
            Assert.Equal(["session.js", "novnc/core/rfb.js"], result.Modified);
            Assert.False(result.IsClean);
        }
        finally
        {
            Directory.Delete(copy, true);
        }
    }
}
