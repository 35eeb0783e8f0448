using System.Security.AccessControl;
using System.Security.Principal;

namespace Priritro.Core.Vault;

/// <summary>
/// Écriture atomique d'un fichier : un fichier temporaire à côté, vidé sur le disque, puis mis à la
/// place de l'ancien. Une coupure laisse l'ancien fichier ou le nouveau, jamais un mélange.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Remplace <paramref name="path"/> par <paramref name="bytes"/>. With
    /// <paramref name="replaceBackup"/>, the file it replaces is kept as <c>path.bak</c>.
    /// </summary>
    public static void Write(string path, ReadOnlySpan<byte> bytes, bool replaceBackup = false)
    {
        var full = Path.GetFullPath(path);
        var temp = $"{full}.{Guid.NewGuid():N}.tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(full) && replaceBackup)
                File.Replace(temp, full, full + ".bak", ignoreMetadataErrors: true);
            else
                File.Move(temp, full, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Restreint un fichier ou un dossier à l'utilisateur courant (ACL sous Windows, mode 600/700
    /// ailleurs).
    /// </summary>
    public static void RestrictToCurrentUser(string path)
    {
        var isDirectory = Directory.Exists(path);
        if (!isDirectory && !File.Exists(path)) return;
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, isDirectory
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }
        var user = WindowsIdentity.GetCurrent().User!;
        var inherit = isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
        var rule = new FileSystemAccessRule(user, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow);
        if (isDirectory)
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(rule);
            new DirectoryInfo(path).SetAccessControl(security);
        }
        else
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(rule);
            new FileInfo(path).SetAccessControl(security);
        }
    }
}
