using Priritro.Core.Sessions;

namespace Priritro.Core.Ssh;

/// <summary>
/// Which known_hosts lines a confirmed host key change would edit.
/// </summary>
public sealed record HostKeyChange
{
    public required string SessionName { get; init; }

    public required string Address { get; init; }

    public string KeyType { get; init; }

    public string? OldFingerprint { get; init; }

    public string? NewFingerprint { get; init; }

    public string? EntryName { get; init; }

    public IReadOnlyList<string> Files { get; init; } = [];

    public IReadOnlyList<string> RefusedFiles { get; init; } = [];

    /// <summary>
    /// A <c>*.example.com</c> line matches this host but isn't edited: deleting its whole host
    /// spec would remove entries for other hosts too.
    /// </summary>
    public bool HasWildcardLines { get; init; }

    /// <summary>
    /// Describes the change the app would make for a warning.
    /// </summary>
    public static HostKeyChange Make(HostKeyWarning warning, Session session)
    {
        string host = session.Host.Trim();

        // The target host goes first and the jump hosts follow, so entries[0] is the session's own
        // host.
        var entries = new List<string> { KnownHosts.EntryName(host, session.Port) };
        foreach ((string name, int port) in KnownHosts.JumpHosts(session.Ssh.JumpHost))
        {
            entries.Add(KnownHosts.EntryName(name, port));
        }

        // With a named key, only an entry matching that name case-insensitively among the target
        // and its jump hosts is used. If none matches, EntryName stays null and no file is chosen.
        // Without a name, the target host's own entry is used.
        string? entryName = warning.HostKeyName is { } named
            ? entries.FirstOrDefault(entry => string.Equals(entry, named, StringComparison.OrdinalIgnoreCase))
            : entries[0];

        string user = session.Username.Length == 0 ? "" : session.Username + "@";
        // Port 22 is left out of the address, e.g. "me@host" versus "me@host:2222".
        string portSuffix = session.Port == 22 ? "" : $":{session.Port}";

        return new HostKeyChange
        {
            SessionName = session.DisplayName,
            Address = $"{user}{host}{portSuffix}",
            KeyType = warning.KeyType,
            NewFingerprint = warning.NewFingerprint,
            EntryName = entryName,
        };
    }

    /// <summary>
    /// Checks that a warning is real before the caller asks for confirmation.
    /// </summary>
    public static async Task<HostKeyWarning?> ConfirmAsync(Session session, HostKeyWarning warning, bool detectedByApp, CancellationToken token = default)
    {
        if (detectedByApp)
        {
            // Re-read the file: it may have been edited since the warning arrived.
            return await KnownHosts.IsChangedAsync(session, warning, token).ConfigureAwait(false) ? warning : null;
        }

        // Only a Changed result gives a warning. Unchanged and Inconclusive both return null.
        return await KnownHosts.VerifyAsync(session, token).ConfigureAwait(false) is HostKeyVerification.Changed changed
            ? changed.Warning
            : null;
    }

    /// <summary>
    /// Reads the files once and files this host's lines there under editable or refused.
    /// Pass known_hosts files the caller already has so they aren't looked up again.
    /// </summary>
    public static async Task<HostKeyChange> PrepareAsync(HostKeyWarning warning, Session session, string? editableDirectory = null, IReadOnlyList<string>? knownHostsFiles = null, CancellationToken token = default)
    {
        var change = Make(warning, session);
        // Only null triggers a lookup. An empty list means there are no files to check.
        var paths = knownHostsFiles ?? await KnownHosts.FilesForAsync(session, token).ConfigureAwait(false);
        (var editable, var refused) = KnownHosts.Classify(paths, editableDirectory);

        var files = new List<string>();
        string? oldFingerprint = null;
        bool hasWildcardLines = false;

        if (change.EntryName is { } entry)
        {
            // The old fingerprint comes only from editable files.
            oldFingerprint = KnownHosts.StoredFingerprint(entry, change.KeyType, editable);
            foreach (string path in editable)
            {
                (var exact, bool wildcard) = KnownHosts.ExactLines(entry, path);
                // A file is listed only for an exact line. A wildcard match sets the flag but adds
                // no file.
                if (exact.Count > 0) { files.Add(path); }
                if (wildcard) { hasWildcardLines = true; }
            }
        }

        return change with
        {
            OldFingerprint = oldFingerprint,
            Files = files,
            RefusedFiles = refused,
            HasWildcardLines = hasWildcardLines,
        };
    }
}

/// <summary>
/// A known_hosts line for a host.
/// </summary>
public sealed record KnownHostLine(int Number, bool Exact, string? Marker, string? KeyType, string? Fingerprint);
