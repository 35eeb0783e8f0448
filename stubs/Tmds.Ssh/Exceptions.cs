// Stand-in for the Tmds.Ssh library (not served here): the exceptions Priritro catches or reads.
// Written from Priritro's callers; the work is done through SSH.NET (see SshClient.cs).
namespace Tmds.Ssh;

/// <summary>Base of the errors of the SSH client.</summary>
public class SshException : Exception
{
    public SshException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Why a connection could not be established.</summary>
public enum ConnectFailedReason
{
    Unknown,
    ConnectionRefused,
    UnknownHost,
    AuthenticationFailed,
    UntrustedPeer,
    KeyExchangeFailed,
    Timeout,
    ConnectionAborted,
}

/// <summary>The connection failed; <see cref="Reason"/> and <see cref="ConnectionInfo"/> are also read by name.</summary>
public sealed class ConnectFailedException : SshException
{
    public ConnectFailedException(ConnectFailedReason reason, string message, SshConnectionInfo connectionInfo, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
        ConnectionInfo = connectionInfo;
    }

    public ConnectFailedReason Reason { get; }
    public SshConnectionInfo ConnectionInfo { get; }
}

/// <summary>The peer broke the protocol or closed the connection.</summary>
public sealed class ProtocolException(string message, Exception? inner = null) : SshException(message, inner);

/// <summary>The server refused to open a channel; <see cref="ReasonCode"/> is the SSH reason code.</summary>
public sealed class SshChannelOpenException(uint reasonCode, string message, Exception? inner = null)
    : SshException(message, inner)
{
    public uint ReasonCode { get; } = reasonCode;
}

/// <summary>The server did not send a valid identification line.</summary>
public sealed class SshIdentificationException(string message, bool connectionClosed, IReadOnlyList<string> linesBeforeVersion, Exception? inner = null)
    : SshException(message, inner)
{
    /// <summary>What the server sent before its version line (SSH.NET does not keep it: always empty here).</summary>
    public IReadOnlyList<string> LinesBeforeVersion { get; } = linesBeforeVersion;
    public bool ConnectionClosed { get; } = connectionClosed;
}

/// <summary>Which kind of algorithm the two sides have none in common of.</summary>
public enum AlgorithmCategory { KeyExchange, HostKey, Encryption, Mac, Compression }

/// <summary>
/// The key exchange found no common algorithm. <see cref="LegacyAlgorithmsOfferedByServer"/> holds
/// the legacy algorithms of the server's offer that this client can enable.
/// </summary>
public sealed class SshNoCommonAlgorithmException(AlgorithmCategory category, IReadOnlyList<string> offered,
    IReadOnlyList<string> legacyOffered, SshConnectionInfo connectionInfo, Exception? inner = null)
    : SshException($"No common {category} algorithm (server offers {string.Join(",", offered)}).", inner)
{
    public AlgorithmCategory Category { get; } = category;
    public IReadOnlyList<string> AlgorithmsOfferedByServer { get; } = offered;
    public IEnumerable<string> LegacyAlgorithmsOfferedByServer { get; } = legacyOffered;
    public SshConnectionInfo ConnectionInfo { get; } = connectionInfo;
}
