using System;

namespace Priritro.Core.Sftp;

/// <summary>
/// A value view of one operation for observers and the surface; does not trigger
/// lifecycle work.
/// </summary>
public sealed record TransferSnapshot(
    Guid Id,
    TransferKind Kind,
    string Title,
    TransferState State,
    ulong Done,
    ulong? Total,
    int FilesDone,
    int FilesTotal,
    double BytesPerSecond,
    TimeSpan? Remaining,
    string? Error)
{
    /// <summary>Progress share 0..1; <c>null</c> when the total is unknown (trees in progress).</summary>
    public double? Fraction =>
        State == TransferState.Done ? 1 : Total is > 0 and var t ? Math.Min(1, (double)Done / t) : null;

    /// <summary>
    /// Only Waiting and Running count as active. Done, Failed and Cancelled items leave the
    /// overview's counts and rate, though Failed is still counted separately.
    /// </summary>
    public bool IsActive => State is TransferState.Waiting or TransferState.Running;

    /// <summary>Tree transfer (displays the file count, not the byte rate).</summary>
    public bool IsTree => FilesTotal > 1;
}
