namespace Priritro.Core.Updates;

/// <summary>Why an update check failed.</summary>
public enum UpdateErrorKind
{
    /// <summary>No usable feed address.</summary>
    NotConfigured,
    /// <summary>The server could not be reached or answered otherwise than 200.</summary>
    Network,
    /// <summary>The feed is too large, unsigned, wrongly signed or unreadable.</summary>
    InvalidFeed,
}
