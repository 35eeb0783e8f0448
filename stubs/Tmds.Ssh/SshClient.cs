// Stand-in for the Tmds.Ssh library (not served here): the SSH client Priritro drives, written
// from Priritro's calls and doing the work through SSH.NET 2026.0.1. Not done: X11 and agent
// forwarding; a connection asking for a forwarding throws
// NotSupportedException, which Priritro turns into its ssh.exe fallback.
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Tmds.Ssh;

/// <summary>The legacy algorithms a connection negotiated.</summary>
public sealed class NegotiatedAlgorithms(IReadOnlyCollection<string> legacyAlgorithms)
{
    public IReadOnlyCollection<string> LegacyAlgorithms { get; } = legacyAlgorithms;
}

/// <summary>An SSH connection to <c>[user@]host[:port]</c>, configured like OpenSSH.</summary>
public sealed class SshClient : IDisposable
{
    private readonly string _destination;
    private readonly SshConfigSettings _config;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly CancellationTokenSource _disconnected = new();
    // The jump hosts' connections, kept open under the connection to the target.
    private readonly List<IDisposable> _hops = [];
    private Renci.SshNet.SshClient? _client;
    private SessionBridge? _bridge;
    private int _disposed;

    public SshClient(string destination, SshConfigSettings settings, ILoggerFactory? loggerFactory = null)
    {
        _destination = destination;
        _config = settings;
        _loggerFactory = loggerFactory;
    }

    /// <summary>Cancelled when the connection is lost or closed.</summary>
    public CancellationToken Disconnected => _disconnected.Token;

    /// <summary>The legacy algorithms in use, <c>null</c> before the connection.</summary>
    public NegotiatedAlgorithms? NegotiatedAlgorithms { get; private set; }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        var target = _config.Resolve(_destination, useOptions: true);
        if (target.ForwardAgent) throw new NotSupportedException("ForwardAgent");
        if (target.ForwardX11) throw new NotSupportedException("ForwardX11");
        var hops = target.ProxyJump?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(hop => _config.Resolve(hop, useOptions: false)).ToList() ?? [];
        hops.Add(target);
        Renci.SshNet.SshClient? previous = null;
        for (var i = 0; i < hops.Count; i++)
        {
            var hop = hops[i];
            var (host, port) = (hop.HostName, hop.Port);
            if (previous != null)
            {
                // The next hop is reached through a port forwarded by the previous one.
                var forward = new ForwardedPortLocal("127.0.0.1", 0, hop.HostName, (uint)hop.Port);
                previous.AddForwardedPort(forward);
                forward.Start();
                (host, port) = ("127.0.0.1", (int)forward.BoundPort);
            }
            previous = await DialAsync(hop, i < hops.Count - 1, host, port, cancellationToken).ConfigureAwait(false);
            if (i < hops.Count - 1) _hops.Add(previous);
        }
        _client = previous!;
        _bridge = new SessionBridge(_client, Lost);
        _client.ErrorOccurred += (_, _) => Lost();
        var info = _client.ConnectionInfo;
        NegotiatedAlgorithms = new NegotiatedAlgorithms(SshClientSettings.AllLegacyAlgorithms.Intersect(
            [info.CurrentKeyExchangeAlgorithm, info.CurrentHostKeyAlgorithm, info.CurrentClientEncryption,
             info.CurrentServerEncryption, info.CurrentClientHmacAlgorithm, info.CurrentServerHmacAlgorithm]).ToList());
    }

    /// <summary>Connects and authenticates one hop, reached at <paramref name="host"/>:<paramref name="port"/>.</summary>
    private async Task<Renci.SshNet.SshClient> DialAsync(SshClientSettings settings, bool isProxy, string host, int port,
        CancellationToken token)
    {
        _config.PostConfigure?.Invoke(new SshConfigSettings.PostConfigureContext(settings, isProxy));
        var info = new SshConnectionInfo { HostName = settings.HostName, Port = settings.Port, UserName = settings.UserName, IsProxy = isProxy };
        using var timer = new ConnectTimer(settings.ConnectTimeout);
        var scope = new AuthenticationScope(info, _config, timer, settings.ExtraLegacyAlgorithms.Intersect(SshClientSettings.LegacyClientKeyAlgorithms).Any(), settings.SshAgentSigning, token);
        var credentials = settings.Credentials.AsEnumerable();
        if (settings.PreferredAuthentications is { } preferred)
            credentials = credentials.Where(c => preferred.Contains(MethodName(c))).OrderBy(c => Array.IndexOf(preferred, MethodName(c)));
        var connection = new ConnectionInfo(host, port, settings.UserName,
            credentials.Select(c => c.ToMethod(settings.UserName, scope)).ToArray())
        {
            // The connect timeout is this client's own, paused while the user answers.
            Timeout = Timeout.InfiniteTimeSpan,
            RetryAttempts = 1,
            // Priritro dials another connection when the server refuses sessions: SSH.NET must not queue them.
            MaxSessions = 1000,
            LoggerFactory = _loggerFactory,
        };
        Restrict(connection, settings);
        var client = new Renci.SshNet.SshClient(connection);
        var rejected = false;
        client.HostKeyReceived += (_, e) => e.CanTrust = !(rejected = !TrustHost(settings, info, timer, e, token));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timer.Token);
        try
        {
            await client.ConnectAsync(linked.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            client.Dispose();
            token.ThrowIfCancellationRequested();
            throw Failure(e, info, timer.Expired, rejected);
        }
        connection.Timeout = TimeSpan.FromSeconds(30);
        if (settings.KeepAliveInterval > TimeSpan.Zero)
            client.KeepAliveInterval = settings.KeepAliveInterval;
        return client;
    }

    private static string MethodName(Credential credential) => credential switch
    {
        PrivateKeyCredential or AgentCredential => "publickey",
        KeyboardInteractiveCredential => "keyboard-interactive",
        _ => "password",
    };

    /// <summary>Takes out the legacy algorithms SSH.NET offers by default, but those enabled for this hop.</summary>
    private static void Restrict(ConnectionInfo connection, SshClientSettings settings)
    {
        var disabled = SshClientSettings.Disabled.Except(settings.ExtraLegacyAlgorithms).ToList();
        foreach (var name in disabled)
        {
            connection.KeyExchangeAlgorithms.Remove(name);
            connection.Encryptions.Remove(name);
            connection.HmacAlgorithms.Remove(name);
            connection.HostKeyAlgorithms.Remove(name);
        }
        if (!settings.Compression)
            connection.CompressionAlgorithms.Remove("zlib@openssh.com");
        else if (connection.CompressionAlgorithms.Remove("none", out var none))
            connection.CompressionAlgorithms.Add("none", none);
    }

    /// <summary>Checks the server key against known_hosts, and asks about a key that is not trusted yet.</summary>
    private bool TrustHost(SshClientSettings settings, SshConnectionInfo info, ConnectTimer timer, HostKeyEventArgs e, CancellationToken token)
    {
        var key = new PublicKey(e.HostKey);
        info.ServerKey = new HostKey(key);
        var result = KnownHostsFiles.Check(settings.UserKnownHostsFilePaths.Concat(settings.GlobalKnownHostsFilePaths),
            settings.HostName, settings.Port, key);
        if (result == KnownHostResult.Trusted) return true;
        if (_config.HostAuthentication is not { } ask) return false;
        bool trusted;
        try { trusted = ask(new HostAuthenticationContext(result, info, timer), token).AsTask().GetAwaiter().GetResult(); }
        catch (Exception) { return false; }
        // A key accepted for the first time is remembered, as OpenSSH does.
        if (trusted && result == KnownHostResult.Unknown && settings.UserKnownHostsFilePaths.Count > 0)
            KnownHostsFiles.Add(settings.UserKnownHostsFilePaths[0], settings.HostName, settings.Port, key);
        return trusted;
    }

    /// <summary>The failure of a connection, in this library's terms.</summary>
    private static Exception Failure(Exception e, SshConnectionInfo info, bool timedOut, bool rejected)
    {
        if (timedOut || e is SshOperationTimeoutException)
            return new ConnectFailedException(ConnectFailedReason.Timeout, "The connection timed out.", info, e);
        if (rejected)
            return new ConnectFailedException(ConnectFailedReason.UntrustedPeer, "The server key is not trusted.", info, e);
        switch (e)
        {
            case SshAuthenticationException:
                return new ConnectFailedException(ConnectFailedReason.AuthenticationFailed, e.Message, info, e);
            case SshConnectionException when NoCommon(e, info) is { } none:
                return new ConnectFailedException(ConnectFailedReason.KeyExchangeFailed, none.Message, info, none);
            case SshConnectionException when e.Message.Contains("identification string", StringComparison.Ordinal):
                return new ConnectFailedException(ConnectFailedReason.ConnectionAborted, e.Message, info,
                    new SshIdentificationException(e.Message, e.Message.Contains("closed", StringComparison.Ordinal), [], e));
            case SshConnectionException:
                return new ConnectFailedException(ConnectFailedReason.ConnectionAborted, e.Message, info,
                    new ProtocolException("Peer unexpectedly closed connection.", e));
            case SocketException socket:
                return new ConnectFailedException(socket.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => ConnectFailedReason.ConnectionRefused,
                    SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => ConnectFailedReason.UnknownHost,
                    SocketError.TimedOut => ConnectFailedReason.Timeout,
                    _ => ConnectFailedReason.Unknown,
                }, e.Message, info, e);
            default:
                return new ConnectFailedException(ConnectFailedReason.Unknown, e.Message, info, e);
        }
    }

    /// <summary>Reads SSH.NET's "No matching ... algorithm (server offers a,b)" refusal.</summary>
    private static SshNoCommonAlgorithmException? NoCommon(Exception e, SshConnectionInfo info)
    {
        var match = System.Text.RegularExpressions.Regex.Match(e.Message,
            @"^No matching (key exchange|host key|client encryption|server encryption|client MAC|server MAC|client compression|server compression) algorithm \(server offers ([^)]*)\)");
        if (!match.Success) return null;
        var (category, legacy) = match.Groups[1].Value switch
        {
            "key exchange" => (AlgorithmCategory.KeyExchange, SshClientSettings.LegacyKeyExchangeAlgorithms),
            "host key" => (AlgorithmCategory.HostKey, SshClientSettings.LegacyServerHostKeyAlgorithms),
            var c when c.EndsWith("encryption", StringComparison.Ordinal) => (AlgorithmCategory.Encryption, SshClientSettings.LegacyEncryptionAlgorithms),
            var c when c.EndsWith("MAC", StringComparison.Ordinal) => (AlgorithmCategory.Mac, SshClientSettings.LegacyMacAlgorithms),
            _ => (AlgorithmCategory.Compression, (IReadOnlyList<string>)[]),
        };
        var offered = match.Groups[2].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return new SshNoCommonAlgorithmException(category, offered, offered.Where(legacy.Contains).ToList(), info, e);
    }

    /// <summary>Asks the server for an answer within <paramref name="timeout"/>: false when none came.</summary>
    public Task<bool> PingAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        => _bridge is { } bridge && !_disconnected.IsCancellationRequested
            ? bridge.PingAsync(timeout, cancellationToken) : Task.FromResult(false);

    /// <summary>Drops a connection that stopped answering.</summary>
    public void CloseUnresponsive() => Dispose();

    public Task<RemoteProcess> ExecuteAsync(string command, ExecuteOptions options, CancellationToken cancellationToken = default)
        => StartAsync("exec", command, options, cancellationToken);

    public Task<RemoteProcess> ExecuteShellAsync(ExecuteOptions options, CancellationToken cancellationToken = default)
        => StartAsync("shell", null, options, cancellationToken);

    public Task<RemoteProcess> ExecuteSubsystemAsync(string subsystem, ExecuteOptions options, CancellationToken cancellationToken = default)
        => StartAsync("subsystem", subsystem, options, cancellationToken);

    private Task<RemoteProcess> StartAsync(string kind, string? argument, ExecuteOptions options, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        var bridge = _bridge ?? throw new InvalidOperationException("Not connected.");
        // SSH.NET waits for the server's answers on the calling thread.
        return Task.Run(() => RemoteProcess.Start(bridge, kind, argument, options), token);
    }

    /// <summary>A TCP connection opened by the server to <paramref name="host"/>:<paramref name="port"/>.</summary>
    public async Task<SshDataStream> OpenTcpConnectionAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        var bridge = _bridge ?? throw new InvalidOperationException("Not connected.");
        var (ours, theirs) = await SocketPair.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // SSH.NET waits for the server's answer on the calling thread.
            await Task.Run(() => bridge.OpenDirect(host, port, theirs), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            ours.Dispose();
            theirs.Dispose();
            throw;
        }
        return new SshDataStream(ours);
    }

    /// <summary>Listens on <paramref name="bindEP"/> and has the server carry each connection on to <paramref name="remoteEP"/>.</summary>
    public Task<LocalForward> StartForwardAsync(EndPoint bindEP, RemoteEndPoint remoteEP, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        var client = _client ?? throw new InvalidOperationException("Not connected.");
        if (bindEP is not IPEndPoint local || remoteEP is not RemoteHostEndPoint remote)
            throw new NotSupportedException("Only an IP end point forwarded to a host end point.");
        var port = new ForwardedPortLocal(local.Address.ToString(), (uint)local.Port, remote.Host, (uint)remote.Port);
        client.AddForwardedPort(port);
        try { port.Start(); }
        catch (Exception e)
        {
            client.RemoveForwardedPort(port);
            port.Dispose();
            throw new SshException(e.Message, e);
        }
        return Task.FromResult(new LocalForward(new IPEndPoint(local.Address, (int)port.BoundPort)));
    }

    private void Lost()
    {
        try { _disconnected.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Lost();
        _client?.Dispose();
        foreach (var hop in Enumerable.Reverse(_hops)) hop.Dispose();
    }
}
