namespace Priritro.Core.Sftp;

/// <summary>The answer to an <see cref="UploadConflict"/>.</summary>
public enum UploadConflictChoice
{
    /// <summary>Upload under a numbered free name.</summary>
    KeepBoth,
    /// <summary>Overwrite the remote file (only between two files).</summary>
    Replace,
    /// <summary>Stop the whole upload.</summary>
    Cancel,
}

/// <summary>Asks what to do when an uploaded name already exists in the remote directory.</summary>
public delegate Task<UploadConflictChoice> UploadConflictResolver(UploadConflict conflict, CancellationToken token);

/// <summary>
/// A client that removes a whole remote tree itself (S3 deletes by prefix), instead of the
/// walk that empties each directory first.
/// </summary>
public interface ITreeDeleting
{
    Task DeleteTreeAsync(string path, CancellationToken token);
}
