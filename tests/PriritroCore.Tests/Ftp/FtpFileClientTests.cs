using Priritro.Core.Ftp;
using Priritro.Core.Sftp;

namespace Priritro.Core.Tests.Ftp;

public class FtpFileClientTests(FtpServer server) : IClassFixture<FtpServer>
{
    private Task<FtpFileClient> Connect(string password = FtpServer.Password) =>
        FtpFileClient.ConnectAsync(new FtpLogin("127.0.0.1", server.Port, FtpServer.User, password, Secure: false));

    [Fact]
    public async Task UploadsListsDownloadsAndDeletesAFile()
    {
        await using var client = await Connect();
        var local = Path.GetTempFileName();
        await File.WriteAllTextAsync(local, "bonjour");
        try
        {
            await client.MakeDirectoryAsync("/docs");
            await client.UploadAsync(local, "/docs/note.txt");

            var entry = Assert.Single(await client.ListAsync("/docs"));
            Assert.Equal(("note.txt", 7UL), (entry.Name, entry.Attributes.Size));

            // An older local file of the same name is replaced, not resumed.
            await File.WriteAllTextAsync(local + ".back", "au revoir");
            await client.DownloadAsync("/docs/note.txt", local + ".back");
            Assert.Equal("bonjour", await File.ReadAllTextAsync(local + ".back"));

            await client.RemoveFileAsync("/docs/note.txt");
            Assert.Empty(await client.ListAsync("/docs"));
            var missing = await Assert.ThrowsAsync<SftpStatusException>(() => client.StatAsync("/docs/note.txt"));
            Assert.True(missing.IsNoSuchFile);
        }
        finally
        {
            File.Delete(local);
            File.Delete(local + ".back");
        }
    }

    [Fact]
    public async Task ReportsAWrongPasswordAsARefusedLogin()
    {
        var refused = await Assert.ThrowsAsync<SftpStatusException>(() => Connect("wrong"));
        Assert.True(FtpFileClient.IsLoginRefused(refused));
    }
}
