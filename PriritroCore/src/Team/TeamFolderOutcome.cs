namespace Priritro.Core.Team;

/// <summary>
/// What <see cref="TeamFolderReader.Open"/> can determine about a folder.
/// One of three mutually exclusive outcomes.
/// </summary>
public abstract record TeamFolderOutcome(string FolderId)
{
    /// <summary>
    /// Good case. Everything known about the folder is in <see cref="State"/>.
    /// </summary>
    public sealed record Open(TeamFolderState State) : TeamFolderOutcome(State.Id);

    /// <summary>
    /// This machine's key is not among the folder's current members.
    /// </summary>
    public sealed record Revoked(string Id, string Name) : TeamFolderOutcome(Id);

    /// <summary>
    /// The folder was deleted, by <c>By</c> at <c>At</c>.
    /// </summary>
    public sealed record Deleted(string Id, string Name, string By, long At) : TeamFolderOutcome(Id);
}
