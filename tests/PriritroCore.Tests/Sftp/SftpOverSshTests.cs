using Priritro.Core.Sftp;
using Priritro.Core.Ssh;
using PriritroCore.Tests.Ssh;

namespace Priritro.Core.Tests.Sftp;

/// <summary><see cref="SftpClient"/> on the sftp channel of a session's SSH connection.</summary>
public class SftpOverSshTests(SshServer server) : IClassFixture<SshServer>
{
    private sealed class NoPrompts : ISshPrompts
    {
        public Task<string?> AskSecretAsync(string prompt, AskPassKind kind, CancellationToken token) => Task.FromResult<string?>(null);
        public Task<bool> ConfirmUnknownHostAsync(string host, int port, string keyType, string sha256Fingerprint, CancellationToken token) => Task.FromResult(false);
    }

    [Fact]
    public async Task UploadsListsAndDownloadsOnTheSessionsSftpChannel()
    {
        server.TrustHostKey();
        await using var connection = SessionConnection.For(server.NewSession(withKey: true), () => null, new NoPrompts());
        var (toServer, fromServer, channel) = await connection.OpenSftpChannelAsync(CancellationToken.None);
        using var _ = channel;
        await using var client = await SftpClient.ConnectAsync(toServer, fromServer);
        var local = Path.GetTempFileName();
        await File.WriteAllTextAsync(local, "bonjour");
        try
        {
            var home = await client.RealPathAsync(".");
            var remote = SftpPath.Join(home, "sftp-" + Guid.NewGuid().ToString("N") + ".txt");
            await client.UploadAsync(local, remote);
            Assert.Contains(await client.ListAsync(home), e => e.Name == SftpPath.Name(remote) && e.Attributes.Size == 7);
            await client.DownloadAsync(remote, local);
            Assert.Equal("bonjour", await File.ReadAllTextAsync(local));
            await client.RemoveFileAsync(remote);
        }
        finally { File.Delete(local); }
    }
}
