using System.Security.Cryptography;
using Priritro.Core.Sync;

namespace Priritro.Core.Team;

// The vault's membership publishing: the members file, item files and the move to a new box
// on rotation.
public sealed partial record TeamVault
{
    private async Task<TeamFolderState> PublishMembersAsync(
        TeamFolderState state,
        List<TeamMember> members,
        List<TeamRemovedMember> removed,
        bool rotate,
        TeamFolderMeta? meta = null,
        IReadOnlyDictionary<string, TeamItemBody>? repaired = null
    )
    {
        // Rotating writes every item again, so it needs "create" whatever the caller's role.
        if (rotate && !state.Can("create"))
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        // On rotation the head is re-read and must not have moved; every item still there is
        // written again under the new key, with repaired items brought in unless a later
        // version exists.
        var current = state;
        var items = new Dictionary<string, TeamItemBody>(StringComparer.Ordinal);
        if (rotate)
        {
            current = await StateOfAsync(state.Id);

            // A head that changed since the caller read it would be overwritten; the rotation
            // stops instead.
            if (!current.HeadHash.AsSpan().SequenceEqual(state.HeadHash))
            {
                throw new TeamException(TeamError.Conflict);
            }

            items = new(current.ItemBodies, StringComparer.Ordinal);

            foreach (var (key, body) in repaired ?? new Dictionary<string, TeamItemBody>())
            {
                // A repaired item loses to a later stored version. On an equal time, the stored
                // version wins when its author sorts after the head's author.
                if (
                    current.ItemVersions.TryGetValue(key, out var versions)
                    && versions.Count > 0
                    && (
                        versions[^1].Modified > body.Modified
                        || (
                            versions[^1].Modified == body.Modified
                            && string.CompareOrdinal(versions[^1].Author, current.HeadAuthor) > 0
                        )
                    )
                )
                {
                    continue;
                }

                // A repaired deletion drops the item from the rewrite.
                if (body.Deleted)
                {
                    items.Remove(key);
                }
                else
                {
                    items[key] = body;
                }
            }
        }

        // Every publication advances the version by one; only rotation advances the epoch.
        var version = state.Head.Version + 1;
        var epoch = rotate ? state.Head.Epoch + 1 : state.Head.Epoch;
        var keys = new Dictionary<int, byte[]>(state.Keys);

        if (rotate)
        {
            keys[epoch] = TeamCrypto.RandomKey();
        }

        // every epoch from 1 on must have its key
        if (keys.Count != epoch || !Enumerable.Range(1, epoch).All(keys.ContainsKey))
        {
            throw new TeamException(TeamError.Unavailable);
        }

        var target = this;
        var relay = state.Head.Relay;

        if (rotate)
        {
            if (OpenBox is null)
            {
                throw new TeamException(TeamError.Unavailable);
            }

            // A new box under a new relay key.
            var key = TeamCrypto.RandomKey();
            relay = TeamHex.Encode(key);
            target = MovedTo(OpenBox(key));
        }

        var membersBody = new TeamMembersBody
        {
            Version = version,
            Epoch = epoch,
            EpochStart = rotate ? version : state.Head.EpochStart,
            Written = NowMs,
            Folder = meta ?? state.Meta,
            Members = members,
            Removed = removed,
            Relay = relay,
        };

        var folderId = TeamHex.Decode(state.Id) ?? [];

        if (rotate)
        {
            // The folder's membership and journal files are copied into the new box.
            foreach (var (name, bytes) in await ReadFilesAsync())
            {
                TeamParsedFile parsed;

                try
                {
                    parsed = TeamFileCodec.Parse(bytes);
                }
                catch (TeamFileException)
                {
                    continue;
                }

                if (!parsed.FolderId.AsSpan().SequenceEqual(folderId))
                {
                    continue;
                }

                // Membership history and journals are copied as they are. Items are rewritten
                // below under the new key, and deletion files are not carried over.
                if (parsed.Kind is TeamFileKind.Members or TeamFileKind.Journal)
                {
                    await target.Storage.WriteAsync(bytes, name);
                }
            }

            // Items are written in ordinal id order, so the write order does not depend on
            // dictionary order.
            foreach (var (itemId, body) in items.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                await target.WriteItemAsync(body, folderId, epoch, version, keys[epoch], itemId);
            }
        }

        // The membership file is written after the items, so it becomes the head only once the box
        // already holds them.
        var written = await target.WriteMembersAsync(membersBody, state.HeadHash, keys);

        // The old box gets the new membership file too, so it names the new box.
        if (rotate)
        {
            // Readers of the old box find the new membership file there and follow its relay.
            await Storage.WriteAsync(written.bytes, written.name);
        }

        var fresh = await StateOfAsync(state.Id);

        // A concurrent write won: the head is not the one just written.
        if (
            fresh.Head.Version != version
            || TeamHex.Encode(fresh.HeadHash[..16]) + ".eukteam" != written.name
        )
        {
            // What was just written to the new box is erased again as far as the storage allows.
            if (rotate)
            {
                await target.EmptyAsync();
            }
            throw new TeamException(TeamError.Conflict);
        }

        if (rotate)
        {
            // Only after the head: the old item files are deleted.
            foreach (var versions in current.ItemFiles.Values)
            {
                foreach (var file in versions)
                {
                    await TryDeleteAsync(file);
                }
            }

            foreach (var file in current.StaleNames)
            {
                await TryDeleteAsync(file);
            }
        }

        return fresh;
    }

    /// <summary>
    /// Deletion failures are ignored; cancellation still propagates.
    /// </summary>
    private async Task TryDeleteAsync(string name)
    {
        try
        {
            await Storage.DeleteAsync(name);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }
    }

    private async Task EmptyAsync()
    {
        IReadOnlyList<TeamRemoteFile> files;

        try
        {
            files = await Storage.ListFilesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A box that cannot be listed is left as it is.
            return;
        }
        foreach (var f in files)
        {
            await TryDeleteAsync(f.Name);
        }
    }

    // The membership body as a file on the folder's storage, named by its content; returns
    // the file name and the bytes.
    private async Task<(string name, byte[] bytes)> WriteMembersAsync(
        TeamMembersBody body,
        byte[] previous,
        Dictionary<int, byte[]> keys
    )
    {
        if (TeamHex.Decode(body.Folder.Id) is not { } folderId)
        {
            throw new TeamException(TeamError.Unavailable);
        }

        // The epoch keys are sealed for every member.
        var wrapped = new List<(byte[] memberId, byte[] sealed_)>();
        // Only listed members get the epoch keys; removed members are not in the list.
        foreach (var member in body.Members)
        {
            if (TeamHex.Decode(member.Id) is not { } id || TeamHex.Decode(member.Enc) is not { } recipient)
            {
                // One member with an undecodable id or key aborts the whole write.
                throw new TeamException(TeamError.UnknownMember);
            }
            wrapped.Add((id, TeamCrypto.Seal(keys, folderId, body.Epoch, id, recipient)));
        }

        // The extension chains to the previous head's hash and carries each member's sealed keys.
        var extension = TeamFileCodec.EncodeMembersExtension(new(previous, wrapped));

        var file = TeamFileCodec.Build(
            TeamFileKind.Members,
            folderId,
            body.Epoch,
            body.Version,
            Identity,
            extension,
            TeamFileCodec.ToJson(body),
            keys[body.Epoch]
        );
        // The name comes from the content, so a different body never overwrites an existing file.
        var name = TeamFileCodec.ContentName(file);
        await Storage.WriteAsync(file, name);
        return (name, file);
    }

    private async Task WriteItemAsync(
        TeamItemBody body,
        byte[] folderId,
        int epoch,
        int mv,
        byte[] key,
        string itemId
    )
    {
        // Item ids must be UUIDs, including the derived ids of folder declarations.
        if (TeamPath.UuidBytes(itemId) is not { } idBytes)
        {
            throw new TeamException(TeamError.InvalidItem, null, itemId);
        }

        var file = TeamFileCodec.Build(
            TeamFileKind.Item,
            folderId,
            epoch,
            mv,
            Identity,
            idBytes,
            TeamFileCodec.ToJson(body),
            key
        );
        await Storage.WriteAsync(file, TeamFileCodec.ContentName(file));
    }
}
