namespace Priritro.Core.Sftp;

/// <summary>What a queued operation does; decides its label and whether its bytes are measured.</summary>
public enum TransferKind
{
    Download,
    Upload,
    Copy,
    RemoteCopy,
    Move,
    Delete,
    TrashFile,
    Permissions,
}

/// <summary>Where a queued operation stands. A new item is <see cref="Queued"/>.</summary>
public enum TransferState
{
    Queued,
    Waiting,
    Running,
    Done,
    Failed,
    Cancelled,
    /// <summary>The name the panel uses for <see cref="Done"/>.</summary>
    Succeeded = Done,
}

/// <summary>
/// A progress sink that also follows a tree transfer file by file: the walk tells it how many
/// files and bytes it planned, when a file begins and when one completes.
/// </summary>
public interface ITransferObserver
{
    void FilesPlanned(int files, ulong bytes);

    void BeginFile();

    void FileCompleted();
}
