using System.Text.RegularExpressions;

namespace Priritro.Core.Ssh;

/// <summary>
/// Host-key warning recognised in the error output of a refused SSH connection.
/// </summary>
public sealed record HostKeyWarning
{
    /// <summary>Host-key type, upper-cased, when ssh names it.</summary>
    public string? KeyType { get; init; }

    /// <summary>New key fingerprint as printed by ssh.</summary>
    public string? NewFingerprint { get; init; }

    /// <summary>Host as ssh names it in the warning, e.g. <c>172.26.192.1</c>.</summary>
    public string? HostKeyName { get; init; }
}

/// <summary>
/// Recognises OpenSSH host-key warnings. Terminal escape sequences are removed first, and
/// fields are recovered one by one because the warning does not always have the same shape.
/// </summary>
public static partial class HostKeyOutput
{
    public static string Clean(string raw)
    {
        // Removing CR lets patterns using \S+ and literal text match lines ending in CRLF.
        var text = raw.Replace("\r", "");
        // Removes control sequences such as ESC[31m.
        text = Csi().Replace(text, "");
        return Osc().Replace(text, "");
    }

    [GeneratedRegex(@"\x1b\[[0-9;?]*[ -/]*[@-~]")]
    private static partial Regex Csi();

    /// <summary>
    /// An OSC sequence ends at BEL or at ESC followed by a backslash.
    /// </summary>
    [GeneratedRegex(@"\x1b\][^\x07\x1b]*(\x07|\x1b\\)")]
    private static partial Regex Osc();

    [GeneratedRegex(@"Host key for (\S+) has changed and you have requested strict checking")]
    private static partial Regex StrictLine();

    [GeneratedRegex(@"Offending \S+ key in \S+:\d+")]
    private static partial Regex OffendingLine();

    [GeneratedRegex(@"fingerprint for the (\S+) key sent by the remote host is\s+(SHA256:[A-Za-z0-9+/=]+)")]
    private static partial Regex KeyFingerprint();

    /// <summary>
    /// Requires at least 20 characters after SHA256:, so a label without a value is not taken as a
    /// fingerprint.
    /// </summary>
    [GeneratedRegex(@"(SHA256:[A-Za-z0-9+/=]{20,})")]
    private static partial Regex AnyFingerprint();

    [GeneratedRegex(@"Host key for (\S+) has changed")]
    private static partial Regex ChangedHost();

    /// <summary>Parses the stderr text of a failed SSH connection; null when it holds no host-key warning.</summary>
    public static HostKeyWarning? Parse(string raw)
    {
        var text = Clean(raw);
        var changed = text.Contains("REMOTE HOST IDENTIFICATION HAS CHANGED", StringComparison.Ordinal);
        var strict = StrictLine().IsMatch(text);
        var offending = OffendingLine().IsMatch(text);
        // An Offending line counts only together with the verification-failure line. The banner or
        // the strict-checking line counts on its own.
        if (!changed && !strict && !(offending && text.Contains("Host key verification failed", StringComparison.Ordinal)))
        {
            return null;
        }

        string? keyType = null;
        string? fingerprint = null;
        string? host = null;

        // The typed form gives both key type and fingerprint. The fallback gives a fingerprint
        // with no type.
        var typed = KeyFingerprint().Match(text);
        if (typed.Success)
        {
            keyType = typed.Groups[1].Value.ToUpperInvariant();
            fingerprint = typed.Groups[2].Value;
        }
        else
        {
            var any = AnyFingerprint().Match(text);
            if (any.Success)
            {
                fingerprint = any.Groups[1].Value;
            }
        }

        // Any field may stay null even when a warning is returned.
        var changedHost = ChangedHost().Match(text);
        if (changedHost.Success)
        {
            host = changedHost.Groups[1].Value;
        }

        return new HostKeyWarning { KeyType = keyType, NewFingerprint = fingerprint, HostKeyName = host };
    }
}
