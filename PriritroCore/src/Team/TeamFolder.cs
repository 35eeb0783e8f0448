namespace Priritro.Core.Team;

/// <summary>
/// A brief record of one version of an item: its name at the time, when its state
/// changed, who authored it and whether that state was a deletion.
/// </summary>
/// <param name="Name">The item's name at the time.</param>
/// <param name="Modified">When its state changed, as Unix milliseconds.</param>
/// <param name="Author">The id of the member whose state that was.</param>
/// <param name="Deleted">True when that state was a deletion.</param>
public sealed record TeamItemVersion(string Name, long Modified, string Author, bool Deleted);

/// <summary>
/// One journal entry of a team folder.
/// </summary>
public sealed class TeamJournalEntry
{
    /// <summary>
    /// Id of the entry: the author's id and its sequence number, <c>"{Author}#{Seq}"</c>.
    /// </summary>
    public string Id => Author + "#" + Payload.Seq;
    /// <summary>
    /// Id of the member who wrote the entry.
    /// </summary>
    public required string Author { get; init; }
    /// <summary>
    /// The author's display name at the time the entry was written.
    /// </summary>
    public required string AuthorName { get; init; }
    /// <summary>
    /// The change itself.
    /// </summary>
    public required TeamJournalPayload Payload { get; init; }
    /// <summary>
    /// When the entry was made, taken from <c>Payload.Time</c> (Unix milliseconds) and
    /// clamped to the range from the Unix epoch to the end of year 9999.
    /// </summary>
    public DateTimeOffset Date
    {
        get
        {
            // DateTimeOffset.FromUnixTimeMilliseconds throws ArgumentOutOfRangeException outside
            // its supported range, so an unusual Time in a payload would make this getter throw.
            // Clamping keeps it from throwing. 253402300799000 is 9999-12-31 23:59:59 UTC in
            // milliseconds, so for example long.MaxValue reads as that moment. The lower bound is
            // the epoch rather than year 1, so any negative Time, such as -5, reads as 1970-01-01
            // 00:00:00 UTC.
            return DateTimeOffset.FromUnixTimeMilliseconds(
                Math.Clamp(Payload.Time, 0L, 253402300799000L));
        }
    }
}

/// <summary>
/// Everything known about one team folder: its meta data, the current members body,
/// the local member, the epoch keys, the decrypted items, the journal and the issues
/// found while reading it.
/// </summary>
public sealed class TeamFolderState
{
    /// <summary>
    /// Identity and description of the folder.
    /// </summary>
    public required TeamFolderMeta Meta { get; set; }
    /// <summary>
    /// The current members body; the members list behind <see cref="Members"/>.
    /// </summary>
    public required TeamMembersBody Head { get; set; }
    /// <summary>
    /// Hash of the body in <see cref="Head"/>.
    /// </summary>
    public required byte[] HeadHash { get; set; }
    /// <summary>
    /// The local member of the folder.
    /// </summary>
    public required TeamMember Me { get; set; }
    /// <summary>
    /// Names of the files the signature check rejected.
    /// </summary>
    public List<string> StaleNames { get; set; } = [];
    /// <summary>
    /// The number of files the signature check rejected.
    /// </summary>
    public int StaleFiles => StaleNames.Count;
    /// <summary>
    /// True when a key copy was restored for this folder.
    /// </summary>
    public bool RestoredFromCopy { get; set; }
    /// <summary>
    /// The owner version marker of the folder; zero for a folder that never changed owner.
    /// </summary>
    public int OwnerVersion { get; set; }
    /// <summary>
    /// True when the owner change was confirmed.
    /// </summary>
    public bool OwnerConfirmed { get; set; }
    /// <summary>
    /// The founder signature, <c>null</c> when there is none.
    /// </summary>
    public string? FounderSign { get; set; }

    /// <summary>
    /// The whole relative-path list of the folder: subfolders, sessions and credentials.
    /// </summary>
    public List<string> FolderPaths => TeamPath.AllPaths(Subfolders,
        Sessions.Select(s => s.Path).Concat(
        Credentials.Select(c => c.Path)));
    /// <summary>
    /// The number of items and of subfolders inside <paramref name="path"/>.
    /// </summary>
    public (int Items, int Subfolders) ContentCount(string path)
    {
        // Every entry in Sessions and Credentials is counted, and DeletedItems is not consulted
        // here. Whether an item directly in a nested subfolder also counts for this path is
        // decided by TeamPath.IsInside alone.
        int items = Sessions.Count(s => TeamPath.IsInside(s.Path, path))
            + Credentials.Count(c => TeamPath.IsInside(c.Path, path));
        // FolderPaths is rebuilt from Subfolders and the item paths on each access, so it is read
        // once here rather than inside a loop. The folder's own path is excluded by the
        // comparison, so for an empty folder the result is zero subfolders, not one. Paths that
        // turn up only through item paths can be counted here as well, not just those listed in
        // Subfolders.
        int subs = FolderPaths.Count(p => p != path && TeamPath.IsInside(p, path));
        return (items, subs);
    }

    /// <summary>
    /// The local member's role in this folder.
    /// </summary>
    public TeamRole Role => Me.Role;
    /// <summary>
    /// True when the local member holds the owner role.
    /// </summary>
    public bool IsOwner => Me.Role == TeamRole.Owner;
    /// <summary>
    /// True when the local member has <paramref name="right"/>.
    /// </summary>
    public bool Can(string right) => Me.Has(right);

    /// <summary>The folder's id, taken from <see cref="Meta"/>.</summary>
    public string Id => Meta.Id;
    /// <summary>The member list of <see cref="Head"/>.</summary>
    public List<TeamMember> Members => Head.Members;
    /// <summary>
    /// The key of the current epoch of <see cref="Head"/>, when held in <see cref="Keys"/>.
    /// </summary>
    public byte[]? LatestEpochKey => Keys.GetValueOrDefault(Head.Epoch);
    /// <summary>
    /// Every epoch key held, by epoch.
    /// </summary>
    public Dictionary<int, byte[]> Keys { get; set; } = [];
    /// <summary>
    /// The session items of the folder.
    /// </summary>
    public List<TeamSessionItem> Sessions { get; set; } = [];
    /// <summary>
    /// The credential items of the folder.
    /// </summary>
    public List<TeamCredentialItem> Credentials { get; set; } = [];
    /// <summary>
    /// The journal entries of the folder.
    /// </summary>
    public List<TeamJournalEntry> Journal { get; set; } = [];
    /// <summary>
    /// The health findings of the folder.
    /// </summary>
    public List<TeamIssue> Issues { get; set; } = [];
    /// <summary>
    /// Entries ignored after their author's departure.
    /// </summary>
    public List<string> IgnoredAfterDeparture { get; set; } = [];
    /// <summary>
    /// Number of journal entries per author.
    /// </summary>
    public Dictionary<string, int> JournalCounts { get; set; } = [];
    /// <summary>
    /// The files belonging to each item.
    /// </summary>
    public Dictionary<string, List<string>> ItemFiles { get; set; } = [];
    /// <summary>
    /// Since when each member belongs to the folder.
    /// </summary>
    public Dictionary<string, int> MemberSince { get; set; } = [];
    /// <summary>
    /// The deleted items.
    /// </summary>
    public HashSet<string> DeletedItems { get; set; } = [];
    /// <summary>
    /// When each item was last modified (Unix milliseconds).
    /// </summary>
    public Dictionary<string, long> ItemModified { get; set; } = [];
    /// <summary>
    /// The subfolder paths of the folder.
    /// </summary>
    public List<string> Subfolders { get; set; } = [];
    /// <summary>
    /// The decrypted item bodies.
    /// </summary>
    public Dictionary<string, TeamItemBody> ItemBodies { get; set; } = [];
    /// <summary>The newest journal entry per author.</summary>
    public Dictionary<string, TeamAnchor> JournalHeads { get; set; } = [];
    /// <summary>The items that could not be opened or verified.</summary>
    public Dictionary<string, TeamItemBody> Damaged { get; set; } = [];
    /// <summary>The local member's own journal segments with their blob keys.</summary>
    public Dictionary<int, List<(byte[] Segment, byte[] BlobKey)>> OwnSegments { get; set; } = [];
    /// <summary>The author of the head body.</summary>
    public string HeadAuthor { get; set; } = "";
    /// <summary>Every version of each item.</summary>
    public Dictionary<string, List<TeamItemVersion>> ItemVersions { get; set; } = [];
}
