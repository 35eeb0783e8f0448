namespace Priritro.Core.Sync;

/// <summary>
/// What a local row looks like from the sync layer: its canonical data plus
/// the fingerprint a peer will later compare against.
/// </summary>
public sealed record SyncLocalEntry(string Type, SyncValue Data, string Hash);

/// <summary>What came of applying one remote item locally.</summary>
public sealed record SyncApplyResult(SyncApplyKind Kind, string? Text = null, SyncPendingApproval? Approval = null)
{
    /// <summary>
    /// Results with no text or approval share one instance each.
    /// </summary>
    public static readonly SyncApplyResult Applied = new(SyncApplyKind.Applied);
    public static readonly SyncApplyResult Skipped = new(SyncApplyKind.Skipped);
    public static readonly SyncApplyResult Proposed = new(SyncApplyKind.Proposed);
    /// <summary>
    /// Each rejection is a new result because it carries its own reason.
    /// </summary>
    public static SyncApplyResult Rejected(string why) => new(SyncApplyKind.Rejected, why);
}
