namespace Priritro.Core.Ssh;

/// <summary>
/// Signals that the in-process SSH engine could not connect and the caller may
/// fall back to the legacy OpenSSH <c>ssh</c> child process.
/// </summary>
public sealed class SshFallbackException : System.Exception
{
    /// <summary>
    /// The reason becomes the exception's Message, the only data this type carries; the type alone
    /// tells the caller the fallback is allowed.
    /// </summary>
    public SshFallbackException(string reason) : base(reason) { }
}

/// <summary>
/// A connection failure the in-process engine reports itself, with the friendly
/// message already computed. It does not lead to the legacy fallback.
/// </summary>
public sealed class SshConnectException : System.Exception
{
    /// <summary>The captured host key, when the rejection came from
    /// verification rather than a refused connection.</summary>
    public HostKeyWarning? RejectedHostKey { get; init; }

    /// <summary>Whether the failure counts as a network error.</summary>
    public bool IsNetwork { get; }

    /// <summary><paramref name="isNetwork"/>: a network failure, where ssh.exe may do better.</summary>
    public SshConnectException(string message, bool isNetwork) : this(message, null, isNetwork) { }

    public SshConnectException(string message, System.Exception? inner, bool isNetwork) : base(message, inner)
        => IsNetwork = isNetwork;
}
