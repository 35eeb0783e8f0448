/*
 * Writes new item versions into the folder's storage and works out which right each write needs.
 * WriteVersionAsync is the shared path: it checks the right RequiredRight names, builds a
 * TeamItemBody whose Modified is above the previous one, writes it under the latest epoch key,
 * then tries to delete the older files Replaced lists. PutAsync and DeleteAsync wrap it with a
 * journal entry and a fresh read of the state. Subfolders are declared and undeclared as "folder"
 * items through the same path, keyed by FolderKey.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Priritro.Core.Team;

// The vault's writing surface: items and subfolders.
public sealed partial record TeamVault
{
    /// <summary>
    /// Deleting always needs "delete". Otherwise the write needs "edit" when the key's latest
    /// version exists and is not a deletion, and "create" when there is no version or the latest
    /// one deleted the item, so writing over a deleted item counts as creating it again.
    /// </summary>
    public static string RequiredRight(TeamFolderState state, string key, bool deleted)
    {
        if (deleted)
        {
            return "delete";
        }

        return state.ItemVersions.TryGetValue(key, out var versions)
            && versions.Count > 0
            && !versions[^1].Deleted
                ? "edit"
                : "create";
    }

    // The version files a later version of the same deleted state replaces.
    public static List<string> Replaced(IReadOnlyList<TeamItemVersion> versions)
    {
        var files = new List<string>();
        // Each version is compared with the one before it, and the later one's name is listed when
        // both have the same Deleted flag; for flags false, false, true, true the names at
        // positions 1 and 3 are returned.
        for (var index = 1; index < versions.Count; index++)
        {
            if (versions[index].Deleted == versions[index - 1].Deleted)
            {
                files.Add(versions[index].Name);
            }
        }

        return files;
    }

    private async Task WriteVersionAsync(
        TeamFolderState state,
        string type,
        string key,
        JsonElement? data,
        string? path,
        bool deleted
    )
    {
        if (!state.Can(RequiredRight(state, key, deleted)))
        {
            throw new TeamException(TeamError.ReadOnly);
        }

        if (state.LatestEpochKey is not { } epochKey || TeamHex.Decode(state.Id) is not { } folderId)
        {
            throw new TeamException(TeamError.Unavailable);
        }

        // a version above the previous one, even when the local clock reads earlier
        var previous = state.ItemModified.TryGetValue(key, out var modified)
            ? modified
            : state.ItemBodies.TryGetValue(key, out var storedBody)
                ? storedBody.Modified
                : 0L;

        // Previous comes from ItemModified, else from the stored body, else 0; with a previous of
        // 5000 and a clock reading 4990, Modified becomes 5001.
        var body = new TeamItemBody
        {
            Type = type,
            Id = key,
            Modified = Math.Max(NowMs, previous + 1),
            Deleted = deleted,

            // A version that deletes carries no data and no path.
            Data = deleted ? null : data,
            Path = deleted || string.IsNullOrEmpty(path) ? null : path,

            // Extra fields the item already carried are kept, except on deletion.
            Extra =
                deleted
                || !state.ItemBodies.TryGetValue(key, out var previousBody)
                || previousBody.Extra is not { } inherited
                    ? null
                    : new(inherited),
        };

        // The version takes the head's epoch and version, is encrypted under LatestEpochKey, and
        // is stored under a name derived from its content.
        await WriteItemAsync(body, folderId, state.Head.Epoch, state.Head.Version, epochKey, key);

        // Best-effort removal of the version files this one replaces.
        if (state.ItemVersions.GetValueOrDefault(key) is { } previousVersions)
        {
            // Replaced runs over the versions known before this write; a failed delete is
            // swallowed by TryDeleteAsync and the new version still stands.
            foreach (var name in Replaced(previousVersions))
            {
                await TryDeleteAsync(name);
            }
        }
    }

    public async Task<TeamFolderState> PutAsync(
        string type,
        Guid id,
        JsonElement data,
        TeamFolderState state,
        string? name,
        string? path = null
    )
    {
        var key = id.ToString("D");

        state.ItemBodies.TryGetValue(key, out var previous);

        // unprovided, an update keeps the item's path
        var itemPath = path ?? previous?.Path ?? "";
        // An empty path is the folder's root; it skips normalizing and WriteVersionAsync stores it
        // as no path.
        if (itemPath.Length > 0)
        {
            // a path with an invalid element is refused
            if (TeamPath.Normalize(itemPath) is not { } normalized)
            {
                throw new TeamException(TeamError.InvalidName);
            }

            itemPath = normalized;
        }

        // The version is written before the journal entry, and the action is "update" only when a
        // body for the key was already known.
        await WriteVersionAsync(state, type, key, data, itemPath, false);

        await RecordAsync(
            state,
            previous is null ? "create" : "update",
            item: key,
            name: name
        );

        return await StateOfAsync(state.Id);
    }

    public async Task<TeamFolderState> DeleteAsync(
        string type,
        Guid id,
        TeamFolderState state,
        string? name
    )
    {
        var key = id.ToString("D");
        await WriteVersionAsync(state, type, key, null, null, true);
        await RecordAsync(
            state,
            "delete",
            item: key,
            name: name
        );
        return await StateOfAsync(state.Id);
    }

    // Empty entries declaring subfolders, written as items like every other.
    private static string FolderKey(TeamFolderState state, string path) =>
        TeamPath.FolderItemId(TeamHex.Decode(state.Id) ?? [], path);

    /// <summary>
    /// Declaring writes the empty object at the path and undeclaring writes a deletion version
    /// under the same key, so undeclaring needs "delete" and declaring a path whose entry was
    /// deleted needs "create" again.
    /// </summary>
    private Task DeclareAsync(TeamFolderState state, string path) =>
        WriteVersionAsync(state, "folder", FolderKey(state, path), TeamItemData.EmptyObject, path, false);

    private Task UndeclareAsync(TeamFolderState state, string path) =>
        WriteVersionAsync(state, "folder", FolderKey(state, path), null, null, true);

    // The declared folders under a folder, the folder itself included, sorted.
    private static List<string> DeclaredUnder(TeamFolderState state, string path) =>
        state.Subfolders.Where(s => TeamPath.IsInside(s, path)).Distinct().Order(StringComparer.Ordinal).ToList();

    private static bool HasItemsUnder(TeamFolderState state, string path) =>
        state.Sessions.Any(s => TeamPath.IsInside(s.Path, path))
        || state.Credentials.Any(c => TeamPath.IsInside(c.Path, path));
}
