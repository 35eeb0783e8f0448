/*
 * Gives one shared folder's storage box its operations: reading the box's files, loading the
 * folder state through TeamReader, and the member, right, subfolder and folder-wide changes. Most
 * writers follow one order: check rights against the given state, publish a new members file or
 * item version, append a journal entry with RecordAsync, then read the state again with
 * StateOfAsync, so the caller gets what storage now holds rather than the state it passed in.
 * Changes that rotate the key move the folder to a new box, so their journal entries and final
 * read go through Following(next), which opens the box the new head's relay names.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Priritro.Core.Sync;

namespace Priritro.Core.Team;

// The folder as it lives in storage: the folder-scoped api over the team storage.
public sealed partial record TeamVault(ITeamStorage Storage, TeamIdentity Identity)
{
    // Listed files above 16 MiB are skipped; the whole box may not exceed MaximumBoxSize.

    public const int JournalSegmentSize = 200;

    /// The folder's whole storage, in bytes: 256 MiB.
    public const long MaximumBoxSize = 256 * 1024 * 1024L;

    /// <summary>
    /// Files above MaximumFileSize are dropped from the listing. The listed sizes, with negative
    /// sizes counted as 0, are summed and checked before anything is read, so two listed files of
    /// 200 MiB and 100 MiB fail at once with TooLarge. The loop then sums the lengths actually
    /// read, which can differ from the listed sizes.
    /// </summary>
    public async Task<List<(string Name, byte[] Bytes)>> ReadFilesAsync()
    {
        var listed = (await Storage.ListFilesAsync()).Where(f => f.Size <= TeamFileCodec.MaximumFileSize).ToList();
        if (listed.Sum(f => Math.Max(f.Size, 0)) > MaximumBoxSize)
        {
            throw new SyncStorageException(SyncStorageErrorKind.TooLarge);
        }

        // A name listed here is allowed to vanish before it is read.
        var all = new List<(string, byte[])>();
        long total = 0;

        foreach (var file in listed)
        {
            byte[] data;

            try
            {
                data = await Storage.ReadAsync(file.Name);
            }
            catch (TeamFileNotFoundException)
            {
                continue;
            }
            // A file that vanished was skipped above and adds nothing to the total.
            total += data.Length;
            if (total > MaximumBoxSize)
            {
                throw new SyncStorageException(SyncStorageErrorKind.TooLarge);
            }
            all.Add((file.Name, data));
        }

        return all;
    }

    /// <summary>
    /// NowMs reads this clock as Unix milliseconds for the timestamps the vault writes.
    /// </summary>
    public System.TimeProvider Clock { get; init; } = TimeProvider.System;
    public string Platform { get; init; } = "windows";
    private long NowMs => Clock.GetUtcNow().ToUnixTimeMilliseconds();

    // Opens the storage of a box from its relay key. 'null' keeps the box where it was.
    public Func<byte[], ITeamStorage>? OpenBox { get; init; }

    /// <summary>
    /// A with-expression on the record: Identity, Clock, Platform and OpenBox carry over and only
    /// Storage changes.
    /// </summary>
    public TeamVault MovedTo(ITeamStorage storage) => this with { Storage = storage };

    // The view of the folder, read from the box the head's relay names.
    public TeamVault Following(TeamFolderState state)
    {
        // Without OpenBox, or with a relay that is not valid hex, the vault stays on its current
        // box.
        return OpenBox is null || TeamHex.Decode(state.Head.Relay) is not { } key
            ? this
            : MovedTo(OpenBox(key));
    }

    public async Task<TeamReader.Result> LoadAsync(
        IReadOnlyDictionary<string, TeamFolderLocal>? local = null
    )
    {
        // The optional local data is handed to the reader unchanged, and Reader builds a new
        // TeamReader on each access.
        return Reader.Load(await ReadFilesAsync(), local);
    }

    private TeamReader Reader => new(Identity);

    // The state of one known folder, or the reason there is none.
    public async Task<TeamFolderState> StateOfAsync(
        string folderId,
        IReadOnlyDictionary<string, TeamFolderLocal>? local = null
    )
    {
        // The first outcome whose id matches decides: an open folder returns its state and a
        // deleted one throws FolderUnreachable; with no match the identity is treated as not a
        // member.
        foreach (var outcome in (await LoadAsync(local)).Folders)
        {
            switch (outcome)
            {
                case TeamFolderOutcome.Open open when open.State.Id == folderId:
                    return open.State;
                case TeamFolderOutcome.Deleted deleted when deleted.Id == folderId:
                    throw new TeamException(TeamError.FolderUnreachable);
            }
        }

        throw new TeamException(TeamError.NotAMember);
    }

    // A new folder: a key chosen here and the first file written - an epoch-1 membership
    // body listing only this identity.
    //
    // The name and the team are given as the user chose them; what is invalid is refused.
    public async Task<TeamFolderState> CreateFolderAsync(string name, string team)
    {
        // A new folder always lives in a new box, so OpenBox is required here.
        if (OpenBox is null)
        {
            throw new TeamException(TeamError.Unavailable);
        }

        if (TeamPublicIdentity.CleanName(name) is not { } folderName
            || TeamPublicIdentity.CleanName(team) is not { } teamName)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        // The key drawn here is the box's relay key and is stored as Relay; the epoch-1 content
        // key is drawn separately when the members file is written.
        var folderId = TeamCrypto.RandomBytes(16);
        var key = TeamCrypto.RandomKey();
        var me = Identity.PublicIdentity;
        var now = NowMs;

        // The creator is the sole owner and is recorded as having added themselves.
        var member = new TeamMember
        {
            Id = me.MemberIdHex,
            Name = me.Name,
            Enc = TeamHex.Encode(me.EncryptionKey),
            Sign = TeamHex.Encode(me.SigningKey),
            Role = TeamRole.Owner,
            Added = now,
            AddedBy = me.MemberIdHex,
        };

        var members = new TeamMembersBody
        {
            Version = 1,
            Epoch = 1,
            EpochStart = 1,
            Written = now,
            Folder = new TeamFolderMeta
            {
                Id = TeamHex.Encode(folderId),
                Name = folderName,
                Team = teamName,
                Created = now,
            },
            Members = [member],
            Removed = [],
            Relay = TeamHex.Encode(key),
        };

        // The first members file chains to 32 zero bytes as its previous hash, and the folder is
        // read back from the new box before the "folder-create" entry is recorded there.
        var box = MovedTo(OpenBox(key));
        await box.WriteMembersAsync(members, new byte[32], new() { [1] = TeamCrypto.RandomKey() });
        var created = await box.StateOfAsync(TeamHex.Encode(folderId));

        await box.RecordAsync(created, "folder-create", name: folderName);
        return await box.StateOfAsync(TeamHex.Encode(folderId));
    }

    public async Task<TeamFolderState> AddMemberAsync(
        TeamPublicIdentity person,
        TeamFolderState state
    )
    {
        // The inviter needs "invite"; an identity already listed is refused with AlreadyMember
        // rather than published a second time.
        if (!state.Can("invite"))
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        if (state.Head.Member(person.MemberIdHex) is not null)
        {
            throw new TeamException(TeamError.AlreadyMember);
        }

        // CleanName only validates here; the name stored for the member is person.Name as given.
        if (TeamPublicIdentity.CleanName(person.Name) is null)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        var member = new TeamMember
        {
            Id = person.MemberIdHex,
            Name = person.Name,
            Enc = TeamHex.Encode(person.EncryptionKey),
            Sign = TeamHex.Encode(person.SigningKey),
            Role = TeamRole.Member,
            Rights = TeamRights.Default.ToList(),
            Added = NowMs,
            AddedBy = Identity.MemberIdHex,
        };

        // A removed person who is added again is no longer listed as removed.
        var removed = state.Head.Removed.Where(r => r.Id != member.Id).ToList();
        // No rotation: the epoch stays, and WriteMembersAsync seals the key set for every listed
        // member, the new one included.
        var next = await PublishMembersAsync(state, [.. state.Head.Members, member], removed, false);
        await RecordAsync(next, "member-add", target: member.Id, targetName: member.Name, role: TeamRoles.Raw(TeamRole.Member), rights: member.Rights);
        return await StateOfAsync(state.Id);
    }

    // Whether this identity may grant or withdraw the given right on the target.
    public static bool CanChangeRight(
        TeamFolderState state,
        TeamMember target,
        string right
    ) =>
        target.Id != state.Me.Id
        && (
            state.IsOwner
            || (
                state.Role == TeamRole.Member
                && state.Can("rights")
                && target.Role != TeamRole.Owner
                && (state.Me.Rights ?? []).Contains(right)
                && (!TeamRights.Writing.Contains(right) || !target.Has(right) || state.Can("create"))
            )
        );

    // The rights a target holds once given these: in canonical order, keeping the rights this
    // client does not know that the target already held.
    private static List<string> RightsAfter(TeamMember target, IEnumerable<string> rights) =>
        TeamRights.Ordered(rights.Concat((target.Rights ?? []).Where(r => !TeamRights.All.Contains(r))));

    // Sets the target's rights; the target becomes a member. Withdrawing a writing right
    // rotates the key.
    public async Task<TeamFolderState> SetRightsAsync(
        string memberId,
        IEnumerable<string> rights,
        TeamFolderState state
    )
    {
        // Only a listed member can have rights set, and never the caller's own.
        if (state.Head.Member(memberId) is not { } target)
        {
            throw new TeamException(TeamError.UnknownMember);
        }

        if (memberId == Identity.MemberIdHex)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        // Wanted is the requested rights plus any rights this client does not know that the target
        // already held, in canonical order.
        var wanted = RightsAfter(target, rights);
        var current = new HashSet<string>(TeamRights.Of(target.Role, target.Rights), StringComparer.Ordinal);

        // Only a member whose rights are already exactly these is a no-op; an owner with the same
        // rights still goes on and is made a member.
        if (target.Role == TeamRole.Member && current.SetEquals(wanted))
        {
            return state;
        }

        // The symmetric difference is what is granted or withdrawn: current {a, b} and wanted {b,
        // c} give {a, c}, and each of these must pass CanChangeRight for a non-owner.
        var changed = new HashSet<string>(current, StringComparer.Ordinal);
        changed.SymmetricExceptWith(wanted);
        if (!state.IsOwner && (target.Role == TeamRole.Owner || !changed.All(r => CanChangeRight(state, target, r))))
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        // Rotation is needed when a writing right the target effectively held before is missing
        // from wanted.
        var effectiveBefore = TeamRights.Effective(target.Role, target.Rights);
        var rotate = TeamRights.Writing.Any(r => effectiveBefore.Contains(r) && !wanted.Contains(r));
        if (rotate && !state.Can("create"))
        {
            // Withdrawing a writing right rotates the key, which needs "create".
            throw new TeamException(TeamError.NotAllowed);
        }

        // The target is always rewritten as a member holding exactly the wanted rights.
        var members = state.Head.Members
            .Select(m => m.Id == memberId ? m with { Role = TeamRole.Member, Rights = wanted } : m)
            .ToList();

        var next = await PublishMembersAsync(state, members, state.Head.Removed, rotate);

        // The entries go to the box the new head names, which is the new box after a rotation.
        var after = Following(next);
        // A demoted owner is logged as a role change to member with its rights, anyone else as a
        // rights change; a rotation adds a separate "rotate" entry after it.
        if (target.Role == TeamRole.Owner)
        {
            await after.RecordAsync(next, "member-role", target: memberId, targetName: target.Name, role: TeamRoles.Raw(TeamRole.Member), rights: wanted);
        }
        else
        {
            await after.RecordAsync(next, "member-rights", target: memberId, targetName: target.Name, rights: wanted);
        }

        if (rotate)
        {
            await after.RecordAsync(next, "rotate");
        }
        return await after.StateOfAsync(state.Id);
    }

    // Only an owner may make another member an owner; an owner already is one.
    public async Task<TeamFolderState> MakeOwnerAsync(string memberId, TeamFolderState state)
    {
        // Only an owner may promote, and not themselves.
        if (!state.IsOwner || memberId == Identity.MemberIdHex)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        if (state.Head.Member(memberId) is not { } target)
        {
            throw new TeamException(TeamError.UnknownMember);
        }

        if (target.Role == TeamRole.Owner)
        {
            return state;
        }

        // Owners carry no rights list; the promotion keeps the key and the box.
        var members = state.Head.Members
            .Select(m => m.Id == memberId ? m with { Role = TeamRole.Owner, Rights = null } : m)
            .ToList();

        var next = await PublishMembersAsync(state, members, state.Head.Removed, false);
        await RecordAsync(next, "member-role", target: memberId, targetName: target.Name, role: TeamRoles.Raw(TeamRole.Owner));
        return await StateOfAsync(state.Id);
    }

    // An owner becomes a member with the content rights, as long as another owner remains.
    public async Task<TeamFolderState> StepDownAsync(TeamFolderState state)
    {
        var me = Identity.MemberIdHex;
        // Owners counts the caller, so at least one other owner must remain after stepping down.
        if (!state.IsOwner || state.Head.Owners.Count < 2)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        // The former owner keeps the content rights only.
        var rights = TeamRights.Content.ToList();
        var members = state.Head.Members
            .Select(m => m.Id == me ? m with { Role = TeamRole.Member, Rights = rights } : m)
            .ToList();

        var next = await PublishMembersAsync(state, members, state.Head.Removed, false);
        await RecordAsync(next, "member-role", target: me, targetName: state.Me.Name, role: TeamRoles.Raw(TeamRole.Member), rights: rights);
        return await StateOfAsync(state.Id);
    }

    // Republishes the members under a new key with the damaged items brought back in.
    public async Task<TeamFolderState> RepairAsync(TeamFolderState state)
    {
        if (!state.IsOwner)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        // With nothing damaged the state is returned without any write.
        if (state.Damaged.Count == 0)
        {
            return state;
        }

        // Rotation rewrites every item under a new key in a new box, bringing the damaged bodies
        // back unless storage already holds a later version of the same item.
        var next = await PublishMembersAsync(state, state.Head.Members, state.Head.Removed, true, null, state.Damaged);

        var following = Following(next);
        await following.RecordAsync(next, "rotate");
        return await following.StateOfAsync(state.Id);
    }

    // Removes a member, rotates the key and returns the passwords the departure report lists.
    public async Task<(TeamFolderState, TeamDepartureReport)> RemoveMemberAsync(string memberId, TeamFolderState state)
    {
        if (state.Head.Member(memberId) is not { } target)
        {
            throw new TeamException(TeamError.UnknownMember);
        }

        // Removing oneself is refused with the same error as changing an owner.
        if (memberId == Identity.MemberIdHex)
        {
            throw new TeamException(TeamError.CannotChangeOwner);
        }

        // An owner target that fails CanRemove reports CannotChangeOwner, any other target
        // NotAllowed.
        if (!CanRemove(state, target))
        {
            throw new TeamException(
                target.Role == TeamRole.Owner ? TeamError.CannotChangeOwner : TeamError.NotAllowed
            );
        }

        // The report is built from the state that still lists the member, before the membership
        // changes.
        if (this.PasswordsToChange(memberId, state) is not { } report)
        {
            throw new TeamException(TeamError.UnknownMember);
        }

        // The removed entry keeps the member's keys, role, rights and latest journal anchor.
        var removed = new TeamRemovedMember
        {
            Id = target.Id,
            Name = target.Name,
            Enc = target.Enc,
            Sign = target.Sign,
            Role = target.Role,
            Rights = target.Rights,
            At = NowMs,
            Journal = state.JournalHeads.GetValueOrDefault(memberId),
        };

        var members = state.Head.Members.Where(m => m.Id != memberId).ToList();
        // An earlier removal entry for the same id is replaced, so each id appears at most once in
        // the removed list.
        var allRemoved = new List<TeamRemovedMember>(state.Head.Removed.Where(r => r.Id != memberId)) { removed };
        // Removal always rotates, so the departed member holds no key for what is written
        // afterwards; both entries go to the new box.
        var next = await PublishMembersAsync(state, members, allRemoved, true);
        var after = Following(next);
        await after.RecordAsync(next, "member-remove", target: memberId, targetName: target.Name);

        await after.RecordAsync(next, "rotate");
        return (await after.StateOfAsync(state.Id), report);
    }

    // Whether the items and declared subfolders under a path may be moved.
    public static bool CanReorganize(TeamFolderState state, string path) =>
        (
            !HasItemsUnder(state, path)
            || state.Can("edit")
        ) && (
            DeclaredUnder(state, path).Count == 0
            || (state.Can("create") && state.Can("delete"))
        )
        && (HasItemsUnder(state, path) || DeclaredUnder(state, path).Count > 0);

    public static bool CanDeleteSubfolder(TeamFolderState state, string path)
    {
        var declared = DeclaredUnder(state, path);
        var hasItems = HasItemsUnder(state, path);
        // A path with neither items nor declared folders under it cannot be deleted.
        if (!hasItems && declared.Count == 0)
        {
            return false;
        }

        if (hasItems && !state.Can("edit"))
        {
            return false;
        }

        // Declared folders are undeclared, which needs "delete"; nested ones are also declared
        // again at the parent, which needs "create".
        if (declared.Count > 0 && !state.Can("delete"))
        {
            return false;
        }

        // nested folders are declared again one level up
        return declared.All(d => d == path) || state.Can("create");
    }

    public async Task<TeamFolderState> CreateSubfolderAsync(string path, TeamFolderState state)
    {
        var normalizedPath = TeamPath.Normalize(path);
        // An invalid path, or one that normalizes to the root, is refused.
        if (normalizedPath is null || normalizedPath.Length == 0)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        var clean = normalizedPath;
        // A path already known is returned as is, with no write and no journal entry.
        if (state.FolderPaths.Contains(clean))
        {
            return state;
        }

        await DeclareAsync(state, clean);
        await RecordAsync(state, "create", item: FolderKey(state, clean), name: clean);
        return await StateOfAsync(state.Id);
    }

    public async Task<TeamFolderState> RenameSubfolderAsync(string path, string newName, TeamFolderState state)
    {
        // An unknown path is refused with InvalidItem and "dossier" as its detail.
        if (!state.FolderPaths.Contains(path))
        {
            throw new TeamException(TeamError.InvalidItem, null, "dossier");
        }

        if (TeamPath.CleanName(newName) is not { } cleanName)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        // The new path is a sibling of the old one, and the joined result must already be in
        // normalized form.
        var target = TeamPath.Join(TeamPath.Parent(path), cleanName);
        if (TeamPath.Normalize(target) != target)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        if (target == path)
        {
            return state;
        }

        // Renaming to the same path returns early above, so this check only guards real moves.
        if (!CanReorganize(state, path))
        {
            throw new TeamException(TeamError.ReadOnly);
        }

        // a new version of each item under the folder, at its moved path
        foreach (var session in state.Sessions.Where(s => TeamPath.IsInside(s.Path, path)))
        {
            // Items whose body is not in ItemBodies are left where they are.
            if (state.ItemBodies.TryGetValue(session.Id.ToString("D"), out var body))
            {
                await WriteVersionAsync(state, body.Type, body.Id, body.Data, TeamPath.Moved(session.Path, path, target), false);
            }
        }
        foreach (var credential in state.Credentials.Where(c => TeamPath.IsInside(c.Path, path)))
        {
            if (state.ItemBodies.TryGetValue(credential.Credential.Id.ToString("D"), out var body))
            {
                await WriteVersionAsync(state, body.Type, body.Id, body.Data, TeamPath.Moved(credential.Path, path, target), false);
            }
        }

        // the declared folders under it: declared under the new name, then undeclared under the old one
        var declared = DeclaredUnder(state, path);
        // DeclaredUnder includes the folder itself. All new declarations are written before any
        // old one is removed, so a failure partway leaves the old declarations in place.
        foreach (var folder in declared)
        {
            await DeclareAsync(state, TeamPath.Moved(folder, path, target));
        }

        foreach (var folder in declared)
        {
            await UndeclareAsync(state, folder);
        }

        // The entry is filed under the new path's folder key.
        await RecordAsync(state, "update", item: FolderKey(state, target), name: target);
        return await StateOfAsync(state.Id);
    }

    public async Task<TeamFolderState> DeleteSubfolderAsync(string path, TeamFolderState state)
    {
        if (!state.FolderPaths.Contains(path))
        {
            throw new TeamException(TeamError.InvalidItem, null, "dossier");
        }

        if (!CanDeleteSubfolder(state, path))
        {
            throw new TeamException(TeamError.ReadOnly);
        }

        // what is in the folder moves one folder up
        var parent = TeamPath.Parent(path);
        // The folder itself maps to its parent; a path under it drops the folder and the following
        // separator character, so "a/b/c" under "a/b" becomes the parent joined with "c".
        string PathOver(string p) => TeamPath.Join(parent, p == path ? "" : p.Substring(path.Length + 1));

        foreach (var session in state.Sessions.Where(s => TeamPath.IsInside(s.Path, path)))
        {
            if (state.ItemBodies.TryGetValue(session.Id.ToString("D"), out var body))
            {
                await WriteVersionAsync(state, body.Type, body.Id, body.Data, PathOver(session.Path), false);
            }
        }
        foreach (var credential in state.Credentials.Where(c => TeamPath.IsInside(c.Path, path)))
        {
            if (state.ItemBodies.TryGetValue(credential.Credential.Id.ToString("D"), out var body))
            {
                await WriteVersionAsync(state, body.Type, body.Id, body.Data, PathOver(credential.Path), false);
            }
        }

        var declared = DeclaredUnder(state, path);
        // The deleted folder is not declared again; only the folders nested in it are, one level
        // up.
        foreach (var folder in declared.Where(f => f != path))
        {
            await DeclareAsync(state, PathOver(folder));
        }

        // Then every old declaration, the folder's own included, is withdrawn.
        foreach (var folder in declared)
        {
            await UndeclareAsync(state, folder);
        }

        await RecordAsync(state, "delete", item: FolderKey(state, path), name: path);
        return await StateOfAsync(state.Id);
    }

    public async Task<TeamFolderState> MoveAsync(
        IEnumerable<Guid> ids,
        string path,
        TeamFolderState state
    )
    {
        // "edit" is checked once up front; WriteVersionAsync checks each item's right again.
        if (!state.Can("edit"))
        {
            throw new TeamException(TeamError.ReadOnly);
        }

        if (TeamPath.Normalize(path) is not { } normalized)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        var target = normalized;
        var moved = new List<(string Id, string Name)>();

        foreach (var item in ids)
        {
            var key = item.ToString("D");
            // Unknown ids, other item types and items already at the target are skipped without
            // error.
            if (!state.ItemBodies.TryGetValue(key, out var body))
            {
                continue;
            }

            // sessions and credentials only
            if (body.Type is not ("session" or "credential"))
            {
                continue;
            }

            if ((body.Path ?? "") == target)
            {
                continue;
            }

            await WriteVersionAsync(state, body.Type, key, body.Data, target, false);
            moved.Add((key, ItemName(body)));
        }

        // When nothing moved, nothing is declared and no entry is recorded.
        if (moved.Count == 0)
        {
            return state;
        }

        // A target folder not yet declared is declared, where the right to write its entry is there.
        if (target.Length > 0
            && !state.FolderPaths.Contains(target)
            && state.Can(RequiredRight(state, FolderKey(state, target), false)))
        {
            await DeclareAsync(state, target);
        }

        // One entry covers the batch and names the first item; three items give the name "3 → "
        // followed by the target.
        await RecordAsync(state, "update", item: moved[0].Id,
            name: moved.Count == 1 ? moved[0].Name : $"{moved.Count} → {target}");
        return await StateOfAsync(state.Id);
    }

    // The name a batch's journal entry is filed under: the body's name or host, else its id.
    private static string ItemName(TeamItemBody body)
    {
        // A string "name" wins over a string "host"; data that is not an object, or holds neither,
        // falls back to the item id.
        if (body.Data is { ValueKind: JsonValueKind.Object } data)
        {
            if (data.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
            {
                return name.GetString()!;
            }

            if (data.TryGetProperty("host", out var host) && host.ValueKind == JsonValueKind.String)
            {
                return host.GetString()!;
            }
        }

        return body.Id;
    }

    // Only the owner may rename the shared folder.
    public async Task<TeamFolderState> RenameSharedFolderAsync(
        string newName,
        TeamFolderState state
    )
    {
        if (!state.IsOwner)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        if (TeamPublicIdentity.CleanName(newName) is not { } name)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        // An unchanged cleaned name returns without publishing.
        if (name == state.Meta.Name)
        {
            return state;
        }

        var meta = state.Meta with { Name = name };
        // The new metadata is published without rotation, and the entry's item is the folder's id.
        var next = await PublishMembersAsync(state, state.Head.Members, state.Head.Removed, false, meta);
        await RecordAsync(next, "update", item: state.Id, name: name);
        return await StateOfAsync(state.Id);
    }

    // Only the owner: writes the deletion marker, then deletes the folder's item and journal
    // files. Returns how many deletions failed.
    public async Task<int> DeleteSharedFolderAsync(TeamFolderState state)
    {
        if (!state.IsOwner)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        if (state.LatestEpochKey is not { } key || TeamHex.Decode(state.Id) is not { } folderId)
        {
            throw new TeamException(TeamError.Unavailable);
        }

        // The marker carries an empty extension and is written, named by its content, before any
        // deletion.
        var deletion = TeamFileCodec.Build(
            TeamFileKind.Deletion,
            folderId,
            state.Head.Epoch,
            state.Head.Version,
            Identity,
            [],
            TeamFileCodec.ToJson(new TeamDeletionBody { Time = NowMs }),
            key
        );
        await Storage.WriteAsync(deletion, TeamFileCodec.ContentName(deletion));

        var failed = 0;
        // Only parseable item and journal files of this folder are deleted; members files, the
        // marker and other folders' files stay.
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

            if (parsed.Kind is TeamFileKind.Item or TeamFileKind.Journal)
            {
                try
                {
                    await Storage.DeleteAsync(name);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A failed delete is counted and the loop goes on; cancellation still
                    // propagates.
                    failed++;
                }
            }
        }

        return failed;
    }
}
