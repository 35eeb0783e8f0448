namespace Priritro.Core.Ssh;

/// <summary>
/// The result of checking the host key the server offered against the known_hosts files.
/// </summary>
public abstract record HostKeyVerification
{
    /// <summary>The offered key doesn't match what's stored for this host.</summary>
    public sealed record Changed(HostKeyWarning Warning) : HostKeyVerification;

    /// <summary>The offered key matches what's stored.</summary>
    public sealed record Unchanged : HostKeyVerification;

    /// <summary>The check couldn't be said to pass.</summary>
    public sealed record Inconclusive : HostKeyVerification;
}
