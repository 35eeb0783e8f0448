using Priritro.Core.Localization;

namespace Priritro.Core.Sftp;

/// <summary>
/// The panel's decisions about whole selections: where they may go, the names they take, their
/// size, and copies made through the client.
/// </summary>
public static class SftpTree
{
    /// <summary>A remote directory in the one form two paths are compared in.</summary>
    public static string Normalized(string path) => SftpPath.Normalized(path);

    /// <summary>
    /// Whether the items <paramref name="names"/> of <paramref name="source"/> may move or be
    /// copied into <paramref name="target"/>: not onto their own place, nor into themselves
    /// or below.
    /// </summary>
    public static bool CanTransfer(IReadOnlyList<string> names, string source, string target)
    {
        var from = Normalized(source);
        var to = Normalized(target);
        if (from == to) return false;
        foreach (var name in names)
        {
            var item = Normalized(SftpPath.Join(from, name));
            if (to == item || to.StartsWith(item + "/", StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>The first "x (n).txt" (n from 1) that <paramref name="taken"/> doesn't hold.</summary>
    public static string NumberedName(string name, ISet<string> taken)
    {
        var n = 1;
        while (taken.Contains(SftpPath.Numbered(name, n))) n++;
        return SftpPath.Numbered(name, n);
    }

    /// <summary>The name of a copy made in the same folder: "x - copie.txt", then
    /// "x - copie (2).txt"... the first that <paramref name="taken"/> doesn't hold.</summary>
    public static string CopyName(string name, ISet<string> taken)
    {
        var dot = name.LastIndexOf('.');
        var (stem, extension) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");
        var copy = stem + " - " + L.T("copie");
        var candidate = copy + extension;
        for (var n = 2; taken.Contains(candidate); n++) candidate = $"{copy} ({n}){extension}";
        return candidate;
    }

    /// <summary>The local names the remote names take side by side in one folder: made valid
    /// for Windows and numbered where they collide, case ignored.</summary>
    public static IEnumerable<string> PlannedLocalNames(IEnumerable<string> names)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return names.Select(name => SftpPath.ReserveLocalName(taken, name)).ToList();
    }

    /// <summary>
    /// Bytes of an entry of <paramref name="directory"/>, a directory counting everything below
    /// it; links to directories below the entry are not followed, as in a download. The sum
    /// saturates instead of wrapping.
    /// </summary>
    public static async Task<ulong> TotalSizeAsync(IRemoteFileClient client, SftpEntry entry,
        string directory, CancellationToken token, int depth = 0)
    {
        if (!entry.IsDirectory) return entry.Attributes.Size ?? 0;
        if (depth >= RemoteFileTree.MaximumDepth || depth > 0 && entry.Attributes.IsSymlink) return 0;
        var path = SftpPath.Join(directory, entry.Name);
        ulong total = 0;
        foreach (var child in await client.ListAsync(path, token))
        {
            var size = await TotalSizeAsync(client, child, path, token, depth + 1);
            total = ulong.MaxValue - total < size ? ulong.MaxValue : total + size;
        }
        return total;
    }

    /// <summary>
    /// Copies <paramref name="item"/> of <paramref name="source"/> to <paramref name="target"/>
    /// on the same server through the client: downloaded into <paramref name="scratch"/>, then
    /// uploaded under the target's name.
    /// </summary>
    public static async Task CopyItemAsync(IRemoteFileClient client, SftpEntry item, string source,
        string target, string scratch, IProgress<(ulong Done, ulong? Total)>? progress,
        CancellationToken token)
    {
        // Each item gets its own folder, so copies of equal names never meet.
        var folder = Path.Combine(scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var local = await client.DownloadItemAsync(item, source, folder, progress, token: token);
        if (local is null) return;
        if (!item.IsDirectory)
        {
            await client.UploadAsync(local, target, progress, token);
            return;
        }
        // A directory is uploaded under its leaf name: it takes the target's name first.
        var named = Path.Combine(folder, "copie", SftpPath.LocalName(SftpPath.Name(target)));
        Directory.CreateDirectory(Path.GetDirectoryName(named)!);
        Directory.Move(local, named);
        await client.UploadItemAsync(named, SftpPath.Parent(target), progress, token);
    }
}
