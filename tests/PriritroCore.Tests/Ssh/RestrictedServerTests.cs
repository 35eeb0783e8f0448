using System.Text;
using Priritro.Core.Launch;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;

namespace PriritroCore.Tests.Ssh;

/// <summary>Servers set apart from the defaults: a legacy key exchange only, one session per connection.</summary>
public sealed class RestrictedServerTests
{
    private sealed class NoQuestions : ISshPrompts
    {
        public Task<string?> AskSecretAsync(string prompt, AskPassKind kind, CancellationToken token) => throw new InvalidOperationException(prompt);
        public Task<bool> ConfirmUnknownHostAsync(string host, int port, string keyType, string sha256Fingerprint, CancellationToken token) => throw new InvalidOperationException(host);
    }

    [Fact]
    public async Task LegacyKeyExchangeIsLearnedAndRemembered()
    {
        using var server = SshServer.With("KexAlgorithms diffie-hellman-group14-sha1");
        server.TrustHostKey();
        var store = new LegacyAlgorithmStore(Path.Combine(server.Directory, "legacy.json"));
        var session = server.NewSession(withKey: true);
        await using var connection = SessionConnection.For(session, () => null, new NoQuestions());
        connection.LegacyStore = store;

        await connection.ConnectAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

        Assert.Equal(["diffie-hellman-group14-sha1"], connection.LegacyAlgorithmsUsed);
        Assert.Equal(["diffie-hellman-group14-sha1"], store.Find("127.0.0.1", server.Port));
        // ssh.exe is given the same algorithm for this host.
        Assert.Equal(["-o", "KexAlgorithms=+diffie-hellman-group14-sha1"], SshLaunch.LegacyOptions(session, store));
    }

    [Fact]
    public async Task SessionRefusedByTheServerOpensAnotherConnection()
    {
        using var server = SshServer.With("MaxSessions 1");
        server.TrustHostKey();
        await using var connection = SessionConnection.For(server.NewSession(withKey: true), () => null, new NoQuestions());
        var token = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
        using var first = await connection.OpenTerminalAsync(80, 24, token);
        using var second = await connection.OpenTerminalAsync(80, 24, token);
        Assert.Equal(2, connection.ConnectionCount);
    }
}
