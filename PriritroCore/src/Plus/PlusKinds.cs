namespace Priritro.Core.Plus;

/// <summary>Why a call to the licence server failed.</summary>
public enum LicenseClientErrorKind
{
    /// <summary>No usable server address.</summary>
    NotConfigured,
    /// <summary>The server could not be reached.</summary>
    Offline,
    /// <summary>The server answered with an error code.</summary>
    Server,
    /// <summary>The reply could not be read.</summary>
    InvalidResponse,
}

/// <summary>Why a licence was refused.</summary>
public enum PlusLicenseErrorKind
{
    Malformed,
    BadSignature,
    Unsupported,
    Revoked,
    WrongDevice,
    /// <summary>The token does not answer this request's nonce.</summary>
    Replayed,
}
