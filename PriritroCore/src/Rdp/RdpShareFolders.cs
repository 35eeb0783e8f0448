using System.IO;
using Priritro.Core.Ssh;

namespace Priritro.Core.Rdp;

/// <summary>
/// The local folders an RDP session may see, each one carried as its own virtual drive. A whole
/// disk, a network path, a folder that holds the vault or the SSH keys (such as the profile) and a
/// folder that cannot be found are refused. With no folder chosen, the fallback folder is shared.
/// </summary>
public sealed class RdpShareFolders
{
    /// <summary>The folders kept, in the order chosen.</summary>
    public IReadOnlyList<RdpShare> Shares { get; }

    private RdpShareFolders(IReadOnlyList<RdpShare> shares) => Shares = shares;

    /// <summary>Keeps the folders that may be shared; <paramref name="fallback"/> stands in for an empty choice.</summary>
    public static RdpShareFolders Select(IReadOnlyList<string> chosen, string fallback)
    {
        var shares = new List<RdpShare>();
        foreach (var folder in chosen.Count > 0 ? chosen : [fallback])
            if (Target(folder) is { } target) shares.Add(new RdpShare(folder, target));
        return new(shares);
    }

    /// <summary>The real folder behind a choice (a link is judged by where it leads), or null when it is refused.</summary>
    private static string? Target(string folder)
    {
        if (folder.Trim().Length == 0 || IsNetwork(folder)) return null;
        try
        {
            var info = new DirectoryInfo(Path.GetFullPath(folder));
            if (!info.Exists) return null;
            var full = Path.TrimEndingDirectorySeparator(info.ResolveLinkTarget(true)?.FullName ?? info.FullName);
            if (IsNetwork(full) || Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? "") == full) return null;
            string?[] guarded = [Path.GetDirectoryName(AppPaths.VaultFile), SshKeyStore.DefaultDirectory];
            return guarded.Any(path => path is not null && Holds(full, path)) ? null : full;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static bool IsNetwork(string path) => path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies under it.</summary>
    private static bool Holds(string folder, string path)
    {
        var relative = Path.GetRelativePath(folder, Path.GetFullPath(path));
        return relative == "." || !(relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative));
    }
}
