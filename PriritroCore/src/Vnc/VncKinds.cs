namespace Priritro.Core.Vnc;

/// <summary>How a VNC connection ended.</summary>
public enum VncEndKind
{
    /// <summary>Closed by the user: nothing to report.</summary>
    Ended,
    /// <summary>Cut after it was up; the only kind that reconnects on its own.</summary>
    Lost,
    /// <summary>Never came up.</summary>
    Failed,
    /// <summary>The server refused the password.</summary>
    CredentialsRejected,
    /// <summary>The server refuses for now after too many failed attempts.</summary>
    TooManyFailures,
}

/// <summary>Why the relay could not carry a VNC connection.</summary>
public enum VncFailure
{
    Unreachable,
    Refused,
    Timeout,
    NotRfb,
    NoSecurity,
    EncryptionRequired,
    AnonymousTlsOnly,
    TlsRefused,
    ServerClosed,
    ClientNeverConnected,
    Other,
}

/// <summary>How much of the path to the VNC server an SSH jump host protects.</summary>
public enum VncPathProtection
{
    /// <summary>No jump host: the connection goes straight to the server.</summary>
    Direct,
    /// <summary>Only the leg to the jump host is encrypted.</summary>
    GatewayOnly,
    /// <summary>The tunnel ends on the server itself.</summary>
    WholePath,
}

/// <summary>How the remote screen is shown.</summary>
public enum VncViewMode
{
    /// <summary>Scaled to fit the window (the default).</summary>
    Fit,
    /// <summary>At its real size.</summary>
    Real,
    /// <summary>The remote desktop is resized to the window.</summary>
    Resize,
}
