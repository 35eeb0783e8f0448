using System.Net;
using System.Net.Sockets;
using Priritro.Core.Launch;
using Priritro.Core.Ssh;
using Priritro.Core.Tunnels;

namespace Priritro.Core.Tests.Tunnels;

public class TunnelTests
{
    [Fact]
    public void TheSshArgumentsFollowTheTunnel()
    {
        var tunnel = new Tunnel
        {
            Kind = TunnelKind.Remote, ListenPort = 9000, DestinationHost = "db", DestinationPort = 5432,
            SshHost = "gw", SshPort = 2222, SshUser = "ops", PrivateKeyPath = "~/.ssh/id_ed25519",
        };

        Assert.Equal(["-N", "-T", "-o", "ExitOnForwardFailure=yes", "-o", "ServerAliveInterval=30", "-o", "BatchMode=yes",
                "-R", "9000:db:5432", "-p", "2222", "-i", SshLaunch.ExpandHome("~/.ssh/id_ed25519"), "-l", "ops", "--", "gw"],
            tunnel.SshArguments());

        // With a password: no key offered, no batch mode, and the login given by the credential.
        tunnel.CredentialId = Guid.NewGuid();
        tunnel.Kind = TunnelKind.DynamicProxy;
        tunnel.SshPort = 22;
        Assert.Equal(["-N", "-T", "-o", "ExitOnForwardFailure=yes", "-o", "ServerAliveInterval=30",
                "-o", "StrictHostKeyChecking=yes", "-o", "PreferredAuthentications=password,keyboard-interactive",
                "-o", "NumberOfPasswordPrompts=1", "-D", "127.0.0.1:9000", "-l", "root", "--", "gw"],
            tunnel.SshArguments(user: "root"));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task TheRunnerReportsStartingRunningStoppedThenFailed()
    {
        // A server that accepts and says nothing keeps ssh waiting: alive, so running.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var tunnel = new Tunnel
        {
            SshHost = "127.0.0.1", SshPort = ((IPEndPoint)silent.LocalEndpoint).Port, ListenPort = LocalPort.Free(),
        };
        var legacy = new LegacyAlgorithmStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
        using var runner = new TunnelRunner(sshExe: "/usr/bin/ssh", legacyStore: legacy);
        var states = new List<TunnelState>();
        runner.StatusChanged += (_, status) => { lock (states) states.Add(status.State); };

        runner.Start(tunnel);
        await Until(() => runner.StatusOf(tunnel.Id).State == TunnelState.Running);
        runner.Stop(tunnel.Id);
        lock (states) Assert.Equal([TunnelState.Starting, TunnelState.Running, TunnelState.Stopped], states);

        // Nobody listens any more: ssh ends, and the runner tells why.
        silent.Stop();
        runner.Start(tunnel);
        await Until(() => runner.StatusOf(tunnel.Id).State == TunnelState.Failed);
        Assert.Contains("Connection refused", runner.StatusOf(tunnel.Id).Error);
        Assert.Equal(0, runner.ActiveCount);
    }
}
