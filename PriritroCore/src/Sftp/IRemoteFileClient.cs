namespace Priritro.Core.Sftp;

/// <summary>
/// The transport behind the panel: the few operations a file manager needs, whatever
/// protocol they travel over.
/// </summary>
public interface IRemoteFileClient : IAsyncDisposable
{
    /// <summary>Short label of the protocol, for the panel's header ("SFTP", "FTP"...).</summary>
    string ProtocolName { get; }

    /// <summary>False once the connection dropped (timeout, server closed its end
    /// without warning...).</summary>
    bool IsOpen { get; }

    /// <summary>The connection was found dead after the fact, from whatever thread noticed
    /// first.</summary>
    event Action<Exception>? Closed;

    /// <summary>
    /// The real, full path behind <paramref name="path"/> ("." and ".." resolved).
    /// </summary>
    Task<string> RealPathAsync(string path, CancellationToken token = default);

    /// <summary>
    /// Information about a path. Follows links by default; with <paramref name="followLinks"/>
    /// false, a link stats as the link itself.
    /// </summary>
    Task<SftpAttributes> StatAsync(string path, bool followLinks = true,
                                   CancellationToken token = default);

    /// <summary>
    /// Lists a directory, without "." and "..".
    /// </summary>
    Task<List<SftpEntry>> ListAsync(string path, CancellationToken token = default);

    /// <summary>
    /// The default 493 is octal 0755: all rights for the owner, and read and execute for the group
    /// and others.
    /// </summary>
    Task MakeDirectoryAsync(string path, uint mode = 493 /* 0755 */, CancellationToken token = default);

    /// <summary>
    /// Removes an item, whatever it is — files collected by the panel can be symbolic links,
    /// so the implementation must not dereference them.
    /// </summary>
    Task RemoveFileAsync(string path, CancellationToken token = default);

    /// <summary>
    /// Removes a directory that must already be empty.
    /// </summary>
    Task RemoveDirectoryAsync(string path, CancellationToken token = default);

    Task RenameAsync(string from, string to, CancellationToken token = default);

    /// <summary>
    /// Changes the mode (the permission bits; the server keeps the type bits).
    /// </summary>
    Task SetPermissionsAsync(string path, uint mode, CancellationToken token = default);

    /// <summary>
    /// Creates an empty file, or does nothing if it already exists intact.
    /// </summary>
    Task CreateFileAsync(string path, uint mode = 420 /* 0644 */, CancellationToken token = default);

    /// <summary>
    /// Downloads a file to a local path, reporting (transferred, total) as it goes — total
    /// is the file's size when the transport knows it, null otherwise.
    /// </summary>
    /// <param name="sourceUrl">
    /// The <see cref="SourceUrl"/> of the file being transferred, when the caller knows it.
    /// </param>
    Task DownloadAsync(string remote, string local,
                       IProgress<(ulong Transferred, ulong? Total)>? progress = null,
                       string? sourceUrl = null,
                       CancellationToken token = default);

    /// <summary>
    /// Uploads a local file to a remote path, reporting (transferred, total) as it goes.
    /// </summary>
    Task UploadAsync(string local, string remote,
                     IProgress<(ulong Transferred, ulong? Total)>? progress = null,
                     CancellationToken token = default);

    /// <summary>
    /// Reads up to <paramref name="limit"/> bytes of a file into memory, with its attributes
    /// (mode, mtime).
    /// </summary>
    Task<(byte[] Content, SftpAttributes Attributes)> ReadFileAsync(string path, long limit,
                                                                     CancellationToken token = default);

    /// <summary>
    /// Writes a file.
    /// </summary>
    Task WriteFileAsync(string path, ReadOnlyMemory<byte> data, CancellationToken token = default);

    /// <summary>
    /// The URL under which the server publishes a path of the mounted tree, or null when
    /// the transport doesn't serve contents over the network or the path falls outside
    /// what it publishes.
    /// </summary>
    string? SourceUrl(string remotePath);

    /// <summary>
    /// How many transfers may run at once on this transport.
    /// </summary>
    int ParallelTransfers => 1;
}
