using System.Text;
using Priritro.Core.S3;
using Priritro.Core.Sftp;

namespace Priritro.Core.Tests.S3;

public class S3ClientTests(MotoServer server) : IClassFixture<MotoServer>
{
    private Task<S3Client> Connect(string? secret = null) => S3Client.ConnectAsync(new S3Client.Configuration(
        new S3Endpoint("127.0.0.1", server.Port, Secure: false, S3Addressing.Path), "us-east-1",
        new S3Credentials(server.AccessKey, Encoding.UTF8.GetBytes(secret ?? server.SecretKey))));

    [Fact]
    public async Task CreatesABucketThenPutsListsGetsMovesAndDeletesObjects()
    {
        await using var client = await Connect();
        var local = Path.GetTempFileName();
        await File.WriteAllTextAsync(local, "bonjour");
        try
        {
            await client.MakeDirectoryAsync("/photos");
            await client.UploadAsync(local, "/photos/2026/a.txt");
            Assert.Contains(await client.ListAsync("/"), e => e.Name == "photos" && e.IsDirectory);
            Assert.True(Assert.Single(await client.ListAsync("/photos")).IsDirectory);

            // A rename is a server-side copy followed by a delete.
            await client.RenameAsync("/photos/2026/a.txt", "/photos/2026/b.txt");
            var (content, attributes) = await client.ReadFileAsync("/photos/2026/b.txt", 1024);
            Assert.Equal(("bonjour", 7UL), (Encoding.UTF8.GetString(content), attributes.Size));
            Assert.Equal(["b.txt"], (await client.ListAsync("/photos/2026")).Select(e => e.Name));

            // Deleting a folder from the panel removes everything under its prefix at once.
            await client.DeleteItemsAsync(await client.ListAsync("/photos"), "/photos");
            Assert.Empty(await client.ListAsync("/photos"));
            await client.RemoveDirectoryAsync("/photos");
            Assert.DoesNotContain(await client.ListAsync("/"), e => e.Name == "photos");
        }
        finally { File.Delete(local); }
    }

    [Fact]
    public async Task APresignedUrlServesTheObjectOverPlainHttp()
    {
        await using var client = await Connect();
        await client.MakeDirectoryAsync("/shared");
        await client.WriteFileAsync("/shared/note.txt", "partagé"u8.ToArray());

        using var http = new HttpClient();
        Assert.Equal("partagé", await http.GetStringAsync(client.PresignedUrl("/shared/note.txt", 60)));
    }

    [Fact]
    public Task AWrongSecretIsReportedAsARefusedLoginAndTheRightOneSigns() => server.CheckingSignatures(async () =>
    {
        var refused = await Assert.ThrowsAsync<SftpStatusException>(() => Connect("not the secret"));
        Assert.True(S3Client.IsLoginRefused(refused));
        await using var client = await Connect();
        Assert.True(client.IsOpen);
    });
}
