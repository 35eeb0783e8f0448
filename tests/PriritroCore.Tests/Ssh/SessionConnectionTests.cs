using System.Diagnostics;
using System.Text;
using Priritro.Core.Monitoring;
using Priritro.Core.Sessions;
using Priritro.Core.Sftp;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;

namespace PriritroCore.Tests.Ssh;

/// <summary>The built-in SSH connection of a session, as the app drives it, against a real sshd.</summary>
public sealed class SessionConnectionTests(SshServer server) : IClassFixture<SshServer>
{
    private readonly CancellationToken _token = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    /// <summary>Answers the questions like a user would, and keeps what was asked.</summary>
    private sealed class Prompts(string? secret = null, bool acceptHost = false) : ISshPrompts
    {
        public List<AskPassKind> Secrets { get; } = [];
        public int HostQuestions { get; private set; }

        public Task<string?> AskSecretAsync(string prompt, AskPassKind kind, CancellationToken token)
        {
            Secrets.Add(kind);
            return Task.FromResult(secret);
        }

        public Task<bool> ConfirmUnknownHostAsync(string host, int port, string keyType, string sha256Fingerprint, CancellationToken token)
        {
            HostQuestions++;
            return Task.FromResult(acceptHost);
        }
    }

    private static Func<SecretBuffer?> Stored(string? password)
        => () => password == null ? null : SecretBuffer.CopyOf(Encoding.UTF8.GetBytes(password));

    private async Task<SessionConnection> ConnectedAsync(Session session, string? password = null, ISshPrompts? prompts = null)
    {
        var connection = SessionConnection.For(session, Stored(password), prompts ?? new Prompts());
        await connection.ConnectAsync(_token);
        return connection;
    }

    [Fact]
    public async Task StoredPasswordLogsIn()
    {
        server.TrustHostKey();
        var prompts = new Prompts();
        await using var connection = await ConnectedAsync(server.NewSession(), server.Password, prompts);
        Assert.True(connection.IsConnected);
        Assert.True(connection.PasswordSent);
        Assert.Empty(prompts.Secrets);
    }

    [Fact]
    public async Task KeyFileLogsIn()
    {
        server.TrustHostKey();
        await using var connection = await ConnectedAsync(server.NewSession(withKey: true));
        Assert.True(connection.IsConnected);
        Assert.False(connection.PasswordSent);
    }

    [Fact]
    public async Task RefusedPasswordAsksAgainThenFails()
    {
        server.TrustHostKey();
        var prompts = new Prompts(secret: null);
        var error = await Assert.ThrowsAsync<SshConnectException>(
            () => ConnectedAsync(server.NewSession(), "wrong", prompts));
        // The stored password went first; the question that follows says it was refused.
        Assert.Equal([AskPassKind.Retry], prompts.Secrets);
        Assert.False(error.IsNetwork);
    }

    [Fact]
    public async Task UnknownHostKeyIsAskedThenRemembered()
    {
        File.Delete(server.KnownHostsPath);
        var prompts = new Prompts(acceptHost: true);
        await using (await ConnectedAsync(server.NewSession(withKey: true), prompts: prompts)) { }
        Assert.Equal(1, prompts.HostQuestions);
        Assert.Contains(server.KnownHostsLine, File.ReadAllText(server.KnownHostsPath));

        var again = new Prompts(acceptHost: true);
        await using (await ConnectedAsync(server.NewSession(withKey: true), prompts: again)) { }
        Assert.Equal(0, again.HostQuestions);
    }

    [Fact]
    public async Task ChangedHostKeyIsRefusedWithoutAsking()
    {
        // Another key recorded for this host and port, as after a reinstalled server.
        var other = File.ReadAllText(server.UserKeyPath + ".pub").Split(' ');
        File.WriteAllText(server.KnownHostsPath, $"[127.0.0.1]:{server.Port} {other[0]} {other[1]}\n");
        var prompts = new Prompts(acceptHost: true);
        var session = server.NewSession(withKey: true);
        var error = await Assert.ThrowsAsync<SshConnectException>(
            () => ConnectedAsync(session, prompts: prompts));
        Assert.Equal(0, prompts.HostQuestions);
        Assert.Contains("known_hosts", error.Message);
        Assert.False(error.IsNetwork);
        // The refused key is handed on for the identity alert, which confirms it against the file.
        Assert.NotNull(error.RejectedHostKey);
        Assert.Same(error.RejectedHostKey, await HostKeyChange.ConfirmAsync(session, error.RejectedHostKey, detectedByApp: true, _token));
    }

    [Fact]
    public async Task TerminalRunsTheTypedCommand()
    {
        server.TrustHostKey();
        await using var connection = await ConnectedAsync(server.NewSession(withKey: true));
        using var shell = await connection.OpenTerminalAsync(100, 30, _token);
        await shell.WriteLineAsync("echo $((6*7))x; stty size", _token);
        var screen = new StringBuilder();
        var buffer = new byte[4096];
        while (!screen.ToString().Contains("30 100"))
        {
            var (_, count) = await shell.ReadAsync(buffer, buffer, _token);
            Assert.NotEqual(0, count);
            screen.Append(Encoding.UTF8.GetString(buffer, 0, count));
        }
        Assert.Contains("42x", screen.ToString());
    }

    [Fact]
    public async Task CommandReadsItsInputAndGivesItsExitCode()
    {
        server.TrustHostKey();
        await using var connection = await ConnectedAsync(server.NewSession(withKey: true));
        // As the public-key install: one line on the input, then the end of it.
        using var process = await connection.OpenCommandAsync("read line; echo \"got $line\"; echo oops >&2; exit 3", _token);
        await process.WriteLineAsync("ssh-ed25519 AAAA key", _token);
        process.WriteEof();
        var (stdout, stderr) = await process.ReadToEndAsStringAsync(_token);
        Assert.Equal(("got ssh-ed25519 AAAA key\n", "oops\n"), (stdout, stderr));
        Assert.Equal(3, await process.GetExitCodeAsync(_token));
    }

    [Fact]
    public async Task SftpChannelListsAFolder()
    {
        server.TrustHostKey();
        await using var connection = await ConnectedAsync(server.NewSession(withKey: true));
        var (toServer, fromServer, remote) = await connection.OpenSftpChannelAsync(_token);
        using (remote)
        await using (var sftp = await SftpClient.ConnectAsync(toServer, fromServer, _token))
        {
            var names = (await sftp.ListAsync(server.Directory, _token)).Select(e => e.Name);
            Assert.Contains("authorized_keys", names);
        }
    }

    [Fact]
    public async Task MonitorReadsServerStats()
    {
        server.TrustHostKey();
        await using var connection = await ConnectedAsync(server.NewSession(withKey: true));
        var monitor = new ServerMonitor(token => SshMonitorChannel.OpenAsync(connection, token), startedAutomatically: false);
        var stats = new TaskCompletionSource<ServerStats>(TaskCreationOptions.RunContinuationsAsynchronously);
        monitor.Changed += () => { if (monitor.Stats is { } s) stats.TrySetResult(s); };
        monitor.Start();
        try
        {
            var first = await stats.Task.WaitAsync(_token);
            Assert.True(first.MemTotalKB > 0);
            Assert.Equal(SshServer.User, monitor.RemoteUser);
        }
        finally { monitor.Stop(); }
    }

    [Fact]
    public async Task DistrustedConnectionThatAnswersIsKept()
    {
        server.TrustHostKey();
        await using var connection = await ConnectedAsync(server.NewSession(withKey: true));
        var client = await connection.ConnectAsync(_token);
        connection.Distrust();
        Assert.Same(client, await connection.ConnectAsync(_token));
    }

    [Fact]
    public async Task AgentKeyLogsIn()
    {
        server.TrustHostKey();
        var socket = Path.Combine(server.Directory, "agent.sock");
        using var agent = Process.Start("ssh-agent", ["-D", "-a", socket]);
        var previous = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        try
        {
            while (!File.Exists(socket)) await Task.Delay(20, _token);
            var add = new ProcessStartInfo("ssh-add", [server.UserKeyPath]) { RedirectStandardError = true };
            add.Environment["SSH_AUTH_SOCK"] = socket;
            using (var adding = Process.Start(add)!) await adding.WaitForExitAsync(_token);
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", socket);
            var prompts = new Prompts();
            await using var connection = await ConnectedAsync(server.NewSession(), prompts: prompts);
            Assert.True(connection.IsConnected);
            Assert.Empty(prompts.Secrets);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", previous);
            agent.Kill();
        }
    }
}
