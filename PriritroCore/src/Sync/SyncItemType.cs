using System.Collections.Generic;

namespace Priritro.Core.Sync;

/// <summary>
/// Item type names used by the sync documents.
/// </summary>
public static class SyncItemType
{
    public const string Session = "session";
    public const string Folder = "folder";
    public const string Credential = "credential";
    public const string Macro = "macro";
    public const string Tunnel = "tunnel";
    public const string HostKey = "hostkey";
    public const string Setting = "setting";
    public const string SshKey = "sshkey";

    /// <summary>
    /// The item types that can be copied on conflict.
    /// </summary>
    public static readonly IReadOnlySet<string> CopiedOnConflict = new HashSet<string>(StringComparer.Ordinal)
    {
        Session, Credential, Macro, Tunnel,
    };
}
