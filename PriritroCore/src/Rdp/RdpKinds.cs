namespace Priritro.Core.Rdp;

/// <summary>Where the remote computer's sound is played.</summary>
public enum RdpAudio
{
    /// <summary>On this PC (the default).</summary>
    Local,
    /// <summary>On the server itself.</summary>
    Remote,
    /// <summary>Not played.</summary>
    None,
}

/// <summary>When the RD Gateway is used.</summary>
public enum RdpGatewayMode
{
    /// <summary>For every connection (the default).</summary>
    Always,
    /// <summary>Except for addresses on the local network.</summary>
    ExceptLocal,
}

/// <summary>How an RDP connection ended.</summary>
public enum RdpEndKind
{
    /// <summary>Closed by the user: nothing to report.</summary>
    Ended,
    /// <summary>The server closed the session.</summary>
    ClosedByServer,
    /// <summary>The server refused the credentials.</summary>
    CredentialsRejected,
    /// <summary>The connection failed or was lost.</summary>
    Failed,
}
