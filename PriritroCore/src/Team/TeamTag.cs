namespace Priritro.Core.Team;

/// <summary>
/// Tag given to an opened remote terminal. It is derived from the folder, subfolder or session it
/// belongs to and carries no secret.
/// <para/>
/// Every tag shares the "team:" prefix: "team:f:" with the folder identifier for a remote folder
/// opened wholesale, "team:d:" with the folder identifier and the subfolder path for a remote
/// subfolder, and "team:s:" with the folder and session identifiers for a remote session.
/// </summary>
public static class TeamTag
{
    /// <summary>Prefix common to every team tag.</summary>
    public const string Prefix = "team:";

    /// <summary>Tag of an opened remote folder: "team:f:" + identifier.</summary>
    public static string ForFolder(string id) => Prefix + "f:" + id;

    /// <summary>Tag of an opened remote subfolder: "team:d:" + folder identifier + ":" + path.</summary>
    public static string ForSubfolder(string folder, string path) => Prefix + "d:" + folder + ":" + path;

    /// <summary>Tag of an opened remote session: "team:s:" + folder identifier + ":" + session identifier.</summary>
    public static string ForSession(string folder, Guid id) => $"{Prefix}s:{folder}:{id:D}";

    /// <summary>True for any team tag.</summary>
    public static bool IsTeam(string tag) => tag.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Reverse of ForFolder/ForSubfolder/ForSession; null for any other tag.</summary>
    public static Kind? Parse(string tag)
    {
        if (!IsTeam(tag)) return null;
        // At most four parts, so a subfolder path containing ':' stays whole in the last part.
        var parts = tag.Split(':', 4);
        // "team:" or "team:x" alone has no kind and identifier.
        if (parts.Length < 3) return null;
        switch (parts[1])
        {
            case "f":
                // Anything after a third ':' is not part of the returned identifier.
                return new Kind.Folder(parts[2]);
            case "d" when parts.Length == 4:
                return new Kind.Subfolder(parts[2], parts[3]);
            // A session tag whose last part is not a GUID returns null instead of throwing.
            case "s" when parts.Length == 4 && Guid.TryParse(parts[3], out var sessionId):
                return new Kind.Session(parts[2], sessionId);
            default:
                return null;
        }
    }

    /// <summary>Element identifier of an opened remote folder or subfolder.</summary>
    public static string OpeningId(string folder, string path) =>
        path.Length == 0 ? folder : "teamsub:" + folder + ":" + path;

    /// <summary>Payload of a drag carrying a remote session of a folder.</summary>
    public static string DragPayload(string folder, Guid session) => $"eukteam:{folder}:{session:D}";

    /// <summary>Folder and session identifier carried by a drag; null for any other text.</summary>
    public static (string Folder, Guid Session)? ParseDragPayload(string payload)
    {
        var parts = payload.Split(':');
        // Splits on every ':', so the payload must have exactly three parts: the "eukteam" marker,
        // the folder and a GUID.
        if (parts.Length != 3 || parts[0] != "eukteam" || !Guid.TryParse(parts[2], out var id)) return null;
        return (parts[1], id);
    }

    /// <summary>Tag kind with the folder, subfolder or session it refers to.</summary>
    public abstract record Kind
    {
        /// <summary>The whole remote folder, with the folder identifier.</summary>
        public sealed record Folder(string Id) : Kind;

        /// <summary>A remote subfolder, with the folder identifier and the path inside it.</summary>
        public sealed record Subfolder(string FolderId, string Path) : Kind;

        /// <summary>A remote session: folder identifier and session identifier.</summary>
        public sealed record Session(string FolderId, Guid Id) : Kind;
    }
}
