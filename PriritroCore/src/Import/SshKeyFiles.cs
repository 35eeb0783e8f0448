namespace Priritro.Core.Import;

public static partial class SshKeyFiles
{
    /// <summary>Default key store for imports: <c>~/.ssh</c>.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
}
