using System.Security.Cryptography;
using Priritro.Core.Sync;

namespace Priritro.Core.Team;

// The vault's journal surface: the append.
public sealed partial record TeamVault
{
    // Append one entry, signed with the identity's own key and chained to this identity's
    // previous entry (prev). The entry goes into the identity's latest segment, or a new one
    // once that segment holds JournalSegmentSize entries; the file is encrypted under the
    // head's epoch key.
    public async Task RecordAsync(
        TeamFolderState known,
        string action,
        string? item = null,
        string? name = null,
        string? target = null,
        string? targetName = null,
        string? role = null,
        IReadOnlyList<string>? rights = null
    )
    {
        // Re-read rather than taken from the caller.
        var state = await StateOfAsync(known.Id);

        var me = Identity.MemberIdHex;
        var folderId = TeamHex.Decode(state.Id);
        if (folderId is null || !state.Keys.TryGetValue(state.Head.Epoch, out var key))
        {
            throw new TeamException(TeamError.Unavailable);
        }

        // A member's own journal is a sequence of segments.
        var segments = state
            .OwnSegments.ToDictionary(p => p.Key, p => p.Value.ToList());

        // With no segment read, a first segment already in the box means a concurrent writer.
        if (segments.Count == 0)
        {
            // This listing reads this vault's storage, not the box a newer head may name.
            var existing = (await Storage.ListFilesAsync()).Select(f => f.Name);
            if (existing.Contains(TeamFileCodec.JournalName(folderId, Identity.MemberId, 0)))
            {
                throw new TeamException(TeamError.Conflict);
            }
        }

        // The latest segment is the highest number, 0 when there is none.
        var number = Math.Max(segments.Count > 0 ? segments.Keys.Max() : 0, 0);
        // Seq counts the identity's entries across all segments, so it keeps rising past segment
        // boundaries.
        var total = segments.Values.Sum(s => s.Count);

        // A segment that has reached the cap opens the next one.
        if ((segments.TryGetValue(number, out var full) ? full.Count : 0) >= JournalSegmentSize)
        {
            number += 1;
        }

        var previousHash = state.JournalHeads.TryGetValue(me, out var head)
            ? head.Hash
            : new string('0', 64);

        // The latest anchors of the other current members.
        var anchors = new Dictionary<string, TeamAnchor>();
        // Anchors are taken only from other authors who are still members.
        foreach (var (author, anchor) in state.JournalHeads)
        {
            if (author != me && state.Head.Member(author) is not null)
            {
                anchors[author] = anchor;
            }
        }

        var payload = new TeamJournalPayload
        {
            Seq = total + 1,
            Prev = previousHash,
            Time = NowMs,
            Action = action,
            Mv = state.Head.Version,
            Platform = Platform,
            Item = item,
            Name = name,
            Target = target,
            TargetName = targetName,
            Role = role,
            Rights = rights?.ToList(),
            Anchors = anchors.Count == 0 ? null : anchors,
        };
        var canonical = TeamFileCodec.ToJson(payload);

        // The signature covers the canonical JSON, so the payload must be stored exactly as
        // serialized.
        var signature = TeamCrypto.Sign(canonical, TeamCrypto.EntryContext, Identity.SigningSeed);

        // The whole segment is rewritten with the entry appended. The extension records its number
        // and new entry count.
        var collected = segments.TryGetValue(number, out var kept) ? kept : [];
        collected.Add((canonical, signature));
        segments[number] = collected;

        var extension = TeamCrypto.Concat([TeamCrypto.U32(number), TeamCrypto.U32(collected.Count)]);
        var file = TeamFileCodec.Build(
            TeamFileKind.Journal,
            folderId,
            state.Head.Epoch,
            state.Head.Version,
            Identity,
            extension,
            TeamFileCodec.EncodeJournalBody(collected),
            key
        );
        // A segment's name depends only on folder, member and number, so each append replaces the
        // same file.
        await Storage.WriteAsync(file, TeamFileCodec.JournalName(folderId, Identity.MemberId, number));
    }
}
