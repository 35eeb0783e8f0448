using System.Text;
using Priritro.Core.Sftp;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using PriritroCore.Tests.Ssh;

namespace Priritro.Core.Tests.Terminal;

/// <summary>The shell's directory read from /proc over the SFTP channel of its own connection, against a real sshd.</summary>
public sealed class ShellDirectoryOverSshTests(SshServer server) : IClassFixture<SshServer>
{
    [Fact]
    public async Task ReadsTheDirectoryOfTheShellOnTheSameConnection()
    {
        var token = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
        server.TrustHostKey();
        // A key login asks no question, so no prompts are handed in.
        await using var connection = SessionConnection.For(server.NewSession(withKey: true), () => null, null!);
        await connection.ConnectAsync(token);
        using var shell = await connection.OpenTerminalAsync(80, 24, token);
        await shell.WriteLineAsync("cd /usr/share && echo do''ne", token);
        var output = new StringBuilder();
        var buffer = new byte[4096];
        while (!output.ToString().Contains("done"))
        {
            var (_, count) = await shell.ReadAsync(buffer, buffer, token);
            output.Append(Encoding.UTF8.GetString(buffer, 0, count));
        }

        var (toServer, fromServer, remote) = await connection.OpenSftpChannelAsync(token);
        using (remote)
        await using (var sftp = await SftpClient.ConnectAsync(toServer, fromServer, token))
        {
            var tracker = new ShellDirectoryTracker();
            var result = await tracker.ReadAsync(new SftpProcReader(sftp), () => new ShellPosition(0, 1), token);
            Assert.Equal(ShellDirectoryStatus.Found, result.Status);
            Assert.Equal("/usr/share", result.Directory);
        }
    }
}
