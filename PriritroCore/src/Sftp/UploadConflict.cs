namespace Priritro.Core.Sftp;

/// <summary>
/// A drop target that already holds an item of the dropped name: the asker's whole input, so
/// the engine knows whether replacing is even on the table. Replacing is refused whenever
/// either side is a directory.
/// </summary>
public sealed record UploadConflict(
    string Name,
    string RemoteDirectory,
    bool LocalIsDirectory,
    bool RemoteIsDirectory)
{
    public bool CanReplace => !LocalIsDirectory && !RemoteIsDirectory;
}
