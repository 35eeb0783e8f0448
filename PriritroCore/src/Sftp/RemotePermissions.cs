using Priritro.Core.Localization;

namespace Priritro.Core.Sftp;

public static class RemotePermissions
{
    /// <summary>
    /// Applies a mode to an entry and, depending on <paramref name="scope"/>, everything
    /// below.
    /// </summary>
    public static async Task ApplyPermissionsAsync(this IRemoteFileClient client,
                                                   SftpEntry entry, string directory, uint mode,
                                                   PermissionScope scope,
                                                   int depth = 0, CancellationToken token = default)
    {
        string path = SftpPath.Join(directory, entry.Name);

        // A symbolic link shows a mode too, and changing it changes nothing — it would only
        // look that way. Leave links alone.
        if (entry.Attributes.IsSymlink)
            return;

        // A file, or a directory with scope None, only gets its own mode.
        if (entry.IsDirectory && scope != PermissionScope.None)
        {
            // The top entry is depth 0, so at most 64 directory levels are walked. Deeper trees
            // throw, and entries changed before that keep their new mode.
            if (depth >= RemoteFileTree.MaximumDepth)
                throw new SftpException(L.T("Arborescence trop profonde."));

            // The directory is listed before its own mode changes, so a mode that removes read or
            // execute from the owner doesn't stop the walk.
            foreach (SftpEntry child in await client.ListAsync(path, token))
            {
                token.ThrowIfCancellationRequested();
                // Links inside the tree are skipped too, so the change never follows a link out of
                // the tree.
                if (child.Attributes.IsSymlink)
                    continue;
                // Subdirectories are walked for both Directories and All. Files are changed only
                // with All.
                if (child.IsDirectory)
                    await client.ApplyPermissionsAsync(child, path, mode, scope, depth + 1, token);
                else if (scope == PermissionScope.All)
                    await client.SetPermissionsAsync(SftpPath.Join(path, child.Name), mode, token);
            }
        }

        // A directory gets its mode after its content, so a failure partway leaves the directory
        // itself unchanged.
        await client.SetPermissionsAsync(path, mode, token);
    }
}
