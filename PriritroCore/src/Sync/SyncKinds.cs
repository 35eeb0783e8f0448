namespace Priritro.Core.Sync;

/// <summary>Why a typed sync key was refused.</summary>
public enum SyncKeyError
{
    InvalidCharacter,
    WrongLength,
    CheckMismatch,
}

/// <summary>Why a device or key management operation was refused.</summary>
public enum SyncManagementError
{
    ThisDevice,
    InvalidDevice,
    SameKey,
    NotWritten,
}

/// <summary>Why turning sync on failed.</summary>
public enum SyncSetupErrorKind
{
    PlusRequired,
    InvalidKey,
    BoxEmpty,
    RelayUnavailable,
    Vault,
    Rejected,
}

/// <summary>The published state of the sync.</summary>
/// <remarks>The settings page names some states differently: Idle is UpToDate, Pushing and Running are Syncing, Waiting is NeverSynced.</remarks>
public enum SyncStatusKind
{
    Off,
    NeverSynced,
    Syncing,
    UpToDate,
    Failed,
    Idle = UpToDate,
    Pushing = Syncing,
    Running = Syncing,
    Waiting = NeverSynced,
}

/// <summary>What went wrong with the sync storage.</summary>
public enum SyncStorageErrorKind
{
    NotReachable,
    TooLarge,
    UnsafeName,
}

/// <summary>What was wrong with a sync file.</summary>
public enum SyncFileErrorKind
{
    TooShort,
    TooLarge,
    NotASyncFile,
    NewerFormat,
    UnsupportedSuite,
    OtherKey,
    Damaged,
    InvalidContent,
}

/// <summary>What came of applying one remote item locally.</summary>
public enum SyncApplyKind
{
    Applied,
    Skipped,
    Proposed,
    Rejected,
    Held,
    HostKeyMismatch,
}

/// <summary>The relay's answers, as the sync storage classifies them.</summary>
/// <remarks><see cref="ServerError"/> is <see cref="Unavailable"/>: a 5xx status, kept as the detail.</remarks>
public enum RelayErrorKind
{
    NotConfigured,
    Offline,
    Unavailable,
    Server,
    InvalidResponse,
    Unauthorized,
    NotFound,
    Conflict,
    TooLarge,
    RateLimited,
    QuotaExceeded,
    TooManyDevices,
    PlusRequired,
    ServerError = Unavailable,
}
