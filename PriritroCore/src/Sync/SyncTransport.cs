namespace Priritro.Core.Sync;

/// <summary>
/// Carries the version fields merge orders by, with Hash in place of the data.
/// </summary>
public sealed record SyncLedgerEntry(
    string Type, long Modified, ulong Counter, string Device, bool Deleted, string Hash);

// marque de déclinaison d'un appareil
public sealed record SyncDeclinedMark(long Modified, string Device);

// item tiers en attente de validation humaine
public sealed record SyncPendingApproval(
    string Id,
    string Type,
    string Title,
    IReadOnlyList<string> Reasons,
    SyncItem Item);
