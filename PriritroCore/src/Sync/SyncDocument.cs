namespace Priritro.Core.Sync;

/// <summary>
/// One device's sync file: the device that wrote it, its counter and write time,
/// what it has seen of other devices, and the items.
/// </summary>
public sealed record SyncDocument
{
    /// <summary>The format name of the sync file.</summary>
    public const string FormatName = "priritro-sync";

    /// <summary>The format version of the sync file.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The device that wrote the file.</summary>
    public required SyncDeviceInfo Device { get; init; }

    /// <summary>The file's counter.</summary>
    public required ulong Counter { get; init; }

    /// <summary>Unix seconds when the file was written.</summary>
    public required long Written { get; init; }

    /// <summary>
    /// What the device had seen when it wrote the file: for each other device, the
    /// highest counter it knows of.
    /// </summary>
    public IReadOnlyDictionary<string, ulong> Seen { get; init; } = new Dictionary<string, ulong>();

    /// <summary>Every item, live and tombstoned.</summary>
    public required IReadOnlyList<SyncItem> Items { get; init; }
}

/// <summary>
/// The fault when a sync file cannot be read.
/// </summary>
public sealed class SyncFileException(SyncFileErrorKind kind, string detail = "", int version = 0)
    : Exception(new SyncIssue("", null, ReasonOf(kind)).Message)
{
    /// <summary>What was wrong with the file.</summary>
    public SyncFileErrorKind Kind { get; } = kind;

    /// <summary>Extra detail where the kind alone does not say enough.</summary>
    public string Detail { get; } = detail;

    /// <summary>The file's version.</summary>
    public int Version { get; } = version;

    /// <summary>The issue a pass reports for the file; its sentence is the message.</summary>
    public SyncIssue.IssueKind Reason => ReasonOf(Kind);

    private static SyncIssue.IssueKind ReasonOf(SyncFileErrorKind kind) => kind switch
    {
        SyncFileErrorKind.OtherKey => SyncIssue.IssueKind.OtherKey,
        SyncFileErrorKind.Damaged => SyncIssue.IssueKind.Damaged,
        SyncFileErrorKind.NewerFormat => SyncIssue.IssueKind.NewerFormat,
        SyncFileErrorKind.TooLarge => SyncIssue.IssueKind.TooLarge,
        SyncFileErrorKind.InvalidContent => SyncIssue.IssueKind.Invalid,
        _ => SyncIssue.IssueKind.Unreadable,
    };
}
