namespace Priritro.Core.Editor;

/// <summary>
/// A remote editor file whose connection is resolved on first use, not when it is opened.
/// The question about a file with no known application must show the file name, not stall
/// for the whole connection delay on something it will only read once the answer is known.
/// </summary>
public sealed class LateBoundRemoteFile : IEditorFileIO
{
    private System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Core.Sftp.IRemoteFileClient?>> _resolve;
    private string _remotePath, _missing;

    /// <summary>
    /// Nothing connects here; the resolver runs only when a read, write or date query arrives.
    /// </summary>
    public LateBoundRemoteFile(System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Core.Sftp.IRemoteFileClient?>> resolve,
        string remotePath, string missing) => (_resolve, _remotePath, _missing) = (resolve, remotePath, missing);

    /// <summary>
    /// The resolver is called again on every operation; nothing caches the client between calls.
    /// </summary>
    private async System.Threading.Tasks.Task<SftpEditorFile> InnerAsync(System.Threading.CancellationToken token)
    {
        var client = await _resolve(token);
        // A null or closed client throws with the caller-supplied message, which is what the user
        // is shown.
        if (client is not { IsOpen: true }) throw new System.InvalidOperationException(_missing);
        return new SftpEditorFile(() => client, _remotePath);
    }

    /// <summary>
    /// The same token bounds both the connection wait and the read itself.
    /// </summary>
    public async System.Threading.Tasks.Task<(byte[]? Data, System.DateTimeOffset? Modified)> ReadAsync(
        long limit, System.Threading.CancellationToken token = default) =>
        await (await InnerAsync(token)).ReadAsync(limit, token);

    public async System.Threading.Tasks.Task<System.DateTimeOffset?> WriteAsync(byte[] data, System.Threading.CancellationToken token = default) =>
        await (await InnerAsync(token)).WriteAsync(data, token);

    public async System.Threading.Tasks.Task<System.DateTimeOffset?> ModifiedAsync(System.Threading.CancellationToken token = default) =>
        await (await InnerAsync(token)).ModifiedAsync(token);
}
