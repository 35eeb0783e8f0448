using System.Text.Json;
using Priritro.Core.Import;
using Priritro.Core.Sessions;

namespace Priritro.Core.Team;

// The read pass over items: every version of every item, taken against the matrix it names.
public sealed partial class TeamReader
{
    /// <summary>
    /// Reads the item files. A version counts when its name is its content, a member of the
    /// matrix it names signed it, it opens under the epoch key and its author's role and rights
    /// allow the change over the version before it. Versions are taken in time order, then
    /// author, then file name; the last one decides the item. A version under an older epoch is
    /// stale: its file is listed for removal, and when it is newer than every current version it
    /// is kept as damaged, for the owner to write it again under the current key.
    /// </summary>
    private static void ReadItems(
        List<(string Name, TeamParsedFile File)> files,
        List<ChainLink> chain,
        TeamFolderState state,
        List<TeamIssue> issues)
    {
        var head = state.Head;
        var current = new Dictionary<string, List<ItemCandidate>>(StringComparer.Ordinal);
        var stale = new Dictionary<string, ItemCandidate>(StringComparer.Ordinal);
        foreach (var (name, file) in files)
        {
            if (file.Kind != TeamFileKind.Item) continue;
            if (TeamFileCodec.ContentName(file.Raw) != name) { issues.Add(new(TeamIssueCode.Modified, name)); continue; }
            // A version naming a newer epoch or matrix than the head is ignored without an issue.
            if (file.Epoch > head.Epoch || file.Mv > head.Version) continue;
            var author = chain[file.Mv - 1].Body.Member(file.AuthorHex);
            if (author is null || TeamHex.Decode(author.Sign) is not { } key)
            { issues.Add(new(TeamIssueCode.AuthorUnauthorized, name)); continue; }
            if (!TeamCrypto.Verify(file.Signature, file.Signed, TeamCrypto.FileContext, key))
            { issues.Add(new(TeamIssueCode.Signature, name)); continue; }
            if (!state.Keys.TryGetValue(file.Epoch, out var itemKey)
                || OpenItem(file, itemKey, out _) is not { } body)
            { issues.Add(new(TeamIssueCode.Modified, name)); continue; }
            var candidate = new ItemCandidate(name, file, body, author);
            if (file.Epoch < head.Epoch)
            {
                state.StaleNames.Add(name);
                if (!stale.TryGetValue(body.Id, out var known) || Later(candidate, known)) stale[body.Id] = candidate;
                continue;
            }
            if (!current.TryGetValue(body.Id, out var list)) current[body.Id] = list = new();
            list.Add(candidate);
        }

        foreach (var (id, list) in current.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            ItemCandidate? accepted = null;
            var versions = new List<TeamItemVersion>();
            foreach (var candidate in list.OrderBy(c => c.Body.Modified).ThenBy(c => c.Author.Id, StringComparer.Ordinal)
                         .ThenBy(c => c.Name, StringComparer.Ordinal))
            {
                if (!Allowed(candidate, accepted)) { issues.Add(new(TeamIssueCode.AuthorUnauthorized, candidate.Name)); continue; }
                accepted = candidate;
                versions.Add(new(candidate.Name, candidate.Body.Modified, candidate.Author.Id, candidate.Body.Deleted));
            }
            state.ItemFiles[id] = list.Select(c => c.Name).ToList();
            if (accepted is null) continue;
            state.ItemVersions[id] = versions;
            state.ItemBodies[id] = accepted.Body;
            state.ItemModified[id] = accepted.Body.Modified;
            if (accepted.Body.Deleted) { state.DeletedItems.Add(id); continue; }
            Apply(accepted, state, issues);
        }

        foreach (var (id, candidate) in stale)
        {
            var latest = state.ItemBodies.GetValueOrDefault(id);
            if ((latest is null || latest.Modified < candidate.Body.Modified)
                && Allowed(candidate, latest is null ? null : current[id].First(c => c.Body == latest)))
                state.Damaged[id] = candidate.Body;
        }
    }

    private static bool Later(ItemCandidate a, ItemCandidate b)
        => a.Body.Modified > b.Body.Modified
            || a.Body.Modified == b.Body.Modified && string.CompareOrdinal(a.Author.Id, b.Author.Id) > 0;

    /// <summary>
    /// Turns a live version into the row the folder shows: a subfolder, a session made safe the
    /// way an import is, or a credential with its password. Content that does not read, or a
    /// session an import would refuse, is reported and left out.
    /// </summary>
    private static void Apply(ItemCandidate item, TeamFolderState state, List<TeamIssue> issues)
    {
        var body = item.Body;
        var path = body.Path ?? "";
        if (body.Type == "folder")
        {
            if (path.Length > 0) state.Subfolders.Add(path);
            return;
        }
        if (!Guid.TryParseExact(body.Id, "D", out var guid) || body.Data is not { ValueKind: JsonValueKind.Object } data)
        {
            issues.Add(new(TeamIssueCode.UnsafeContent, item.Name));
            return;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data);
        try
        {
            switch (body.Type)
            {
                case "session":
                    var session = Session.FromJson(bytes);
                    session.Id = guid;
                    if (!ImportSafety.IsImportable(session)) { issues.Add(new(TeamIssueCode.UnsafeContent, item.Name)); return; }
                    state.Sessions.Add(new()
                    {
                        Session = ImportSafety.Neutralized(session),
                        Path = path,
                        Author = item.Author.Id,
                        Modified = body.Modified,
                        IgnoredOptions = ImportSafety.RiskyOptions(session),
                    });
                    break;
                case "credential":
                    var credential = JsonSerializer.Deserialize<Credential>(bytes, Session.Json) ?? throw new JsonException();
                    credential.Id = guid;
                    // The password travels inside the item; it is kept beside the credential, not in it.
                    credential.Extra?.Remove("password");
                    state.Credentials.Add(new()
                    {
                        Credential = credential,
                        Password = data.TryGetProperty("password", out var password)
                            && password.ValueKind == JsonValueKind.String ? password.GetString()! : "",
                        Path = path,
                        Author = item.Author.Id,
                        Modified = body.Modified,
                    });
                    break;
            }
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or InvalidOperationException)
        {
            issues.Add(new(TeamIssueCode.UnsafeContent, item.Name));
        }
    }
}
