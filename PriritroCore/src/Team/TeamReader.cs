using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Priritro.Core.Team;

/// <summary>
/// The read pass: every trust decision the format promises, made in one place.
///
/// Loading resolves a team's own history version by version. A new version
/// replaces its predecessor only when a member of the version below, permitted
/// to make the change, signed it. Among the eligible candidates for one
/// version the owner's file wins, with a deterministic hash comparison only
/// after that. An authentic next matrix that removes the reader ends the
/// reader’s access to that folder.
/// Items are then taken against the resolved head, a signed deletion by an
/// administrator dissolves the folder, and journals are verified as
/// per-author hash chains that must reach every anchor other members and this
/// client have recorded.
/// </summary>
public sealed partial class TeamReader
{
    private readonly TeamIdentity identity;
    public TeamReader(TeamIdentity identity) { this.identity = identity; }

    // =========================================================================
    // Chain resolution
    // =========================================================================

    /// <summary>
    /// The outcome of every team folder found among the files, and the issues
    /// met on the way.
    /// </summary>
    public sealed class Result
    {
        public List<TeamFolderOutcome> Folders { get; } = new();
        public List<TeamIssue> Issues { get; } = new();
    }

    private sealed record ChainLink(TeamParsedFile File, TeamMembersBody Body, byte[] Hash, string Name);
    private sealed record Candidate(string Name, TeamParsedFile File, TeamFileCodec.MembersExtension Ext);
    private sealed record ItemCandidate(string Name, TeamParsedFile File, TeamItemBody Body, TeamMember Author);

    /// <summary>
    /// Groups the files by team folder and loads each folder: its newest
    /// authentic matrix, then its deletion, items and journals.
    /// </summary>
    public Result Load(
        IEnumerable<(string Name, byte[] Data)> files,
        IReadOnlyDictionary<string, TeamFolderLocal>? local = null)
    {
        var result = new Result();
        var filesByFolder = new Dictionary<string, List<(string, TeamParsedFile)>>();
        foreach (var (name, data) in files)
        {
            if (!TeamFileCodec.IsTeamFileName(name)) continue;
            try
            {
                var p = TeamFileCodec.Parse(data);
                if (!filesByFolder.TryGetValue(p.FolderIdHex, out var l)) filesByFolder[p.FolderIdHex] = l = new();
                l.Add((name, p));
            }
            catch (TeamFileException ex) when (ex.Kind == "newer-format")
            {
                // Files in a newer format are reported separately and left out of every folder.
                result.Issues.Add(new(TeamIssueCode.NewerFormat, name));
            }
            catch (TeamFileException) { result.Issues.Add(new(TeamIssueCode.Malformed, name)); }
        }

        // Folders are loaded in ordinal id order, so the output order depends only on the files
        // given.
        foreach (var folderId in filesByFolder.Keys.Order(StringComparer.Ordinal))
        {
            TeamFolderLocal folder;
            // A folder with no local record is read with a fresh TeamFolderLocal.
            if (local is not null && local.TryGetValue(folderId, out var l)) folder = l;
            else folder = new TeamFolderLocal();
            var outcome = LoadFolder(folderId, filesByFolder[folderId], folder);
            if (outcome is not null) result.Folders.Add(outcome);
        }
        return result;
    }

    /// <summary>
    /// Returns null when the files hold no usable chain for the reader.
    /// </summary>
    private TeamFolderOutcome? LoadFolder(
        string folderId,
        List<(string Name, TeamParsedFile File)> files,
        TeamFolderLocal local)
    {
        var issues = new List<TeamIssue>();
        var myId = identity.MemberIdHex;

        // ---------------------------------------------------------------
        // 1. Chain: walk version by version from the one every client
        //    starts from, and let authority move forward from there.
        // ---------------------------------------------------------------
        var matrices = files.Where(f => f.File.Kind == TeamFileKind.Members).ToList();
        // Returning null leaves the folder out of the result with no issue.
        if (matrices.Count == 0) return null;                   // no chain: incomplete sync

        var candidates = new List<Candidate>();
        var keyCandidates = new Dictionary<int, List<byte[]>>();
        var addressedToReader = new HashSet<string>();
        foreach (var (name, p) in matrices)
        {
            // The file name must be the name derived from the raw content. Otherwise the file is
            // reported as modified and left out.
            if (TeamFileCodec.ContentName(p.Raw) != name)
            {
                issues.Add(new(TeamIssueCode.Modified, name));
                continue;
            }
            TeamFileCodec.MembersExtension ext;
            try { ext = TeamFileCodec.ParseMembersExtension(p.Ext); }
            catch (TeamFileException) { issues.Add(new(TeamIssueCode.Malformed, name)); continue; }
            candidates.Add(new(name, p, ext));
            foreach (var (recipient, env) in ext.Envelopes)
            {
                if (TeamHex.Encode(recipient) != myId) continue;
                addressedToReader.Add(name);
                try
                {
                    // Open yields keys for possibly several epochs. Each epoch keeps every
                    // distinct key found across all candidates, since rival files for one version
                    // may carry different keys.
                    foreach (var (epoch, key) in TeamCrypto.Open(env, p.FolderId, p.Epoch, identity.MemberId,
                                 identity.EncryptionSecret))
                    {
                        if (!keyCandidates.TryGetValue(epoch, out var keys)) keyCandidates[epoch] = keys = new();
                        if (!keys.Any(k => k.AsSpan().SequenceEqual(key))) keys.Add(key);
                    }
                }
                catch (TeamCryptoException) { }
                // Only the first envelope naming the reader is opened.
                break;
            }
        }
        if (candidates.Count == 0) return null;
        // Tries every key gathered for the file's epoch. A body that decrypts but disagrees with
        // the header's version, epoch or folder id is skipped, never accepted.
        TeamMembersBody? ReadMatrix(TeamParsedFile file)
        {
            if (!keyCandidates.TryGetValue(file.Epoch, out var keys)) return null;
            foreach (var key in keys)
            {
                var plain = TeamCrypto.Decrypt(file.Cipher, key, file.Nonce, file.Aad);
                if (plain is null) continue;
                var decoded = TeamFileCodec.FromJson<TeamMembersBody>(plain);
                if (decoded is not null && decoded.Version == file.Mv
                    && decoded.Epoch == file.Epoch && decoded.Folder.Id == file.FolderIdHex) return decoded;
            }
            return null;
        }

        var chain = new List<ChainLink>();
        var rejected = new HashSet<string>();
        void Reject(string name, TeamIssueCode code, string detail = "")
        {
            if (rejected.Add(name)) issues.Add(new(code, name, detail));
        }

        // Version 1 must link to a previous hash of 32 zero bytes.
        var zeroHash = new byte[32];
        // Each pass either adds exactly one version to the chain or stops. So the chain holds
        // versions 1, 2, 3 and so on without gaps, and the loop ends once no version qualifies.
        while (true)
        {
            var nextVersion = chain.Count + 1;
            var previousHash = chain.Count > 0 ? chain[^1].Hash : zeroHash;
            var eligible = new List<ChainLink>();
            foreach (var candidate in candidates)
            {
                if (candidate.File.Mv != nextVersion) continue;
                if (!candidate.Ext.Previous.AsSpan().SequenceEqual(previousHash)) continue;
                if (rejected.Contains(candidate.Name)) continue;
                var matrix = ReadMatrix(candidate.File);
                // An unreadable matrix that addressed the reader is rejected as modified. One that
                // did not address the reader is passed over silently, because the reader may
                // simply hold no key for its epoch.
                if (matrix is null)
                {
                    if (addressedToReader.Contains(candidate.Name))
                        Reject(candidate.Name, TeamIssueCode.Modified);
                    continue;
                }
                var file = candidate.File;
                var recipients = candidate.Ext.Envelopes.Select(entry => TeamHex.Encode(entry.Recipient)).ToList();
                var previous = chain.Count > 0 ? chain[^1].Body : null;
                // The pinned owner key is consulted only for version 1, where there is no previous
                // body.
                if (Validate(file, matrix, recipients, previous, local.OwnerSigningKey) is { } fail)
                { Reject(candidate.Name, fail); continue; }
                eligible.Add(new(candidate.File, matrix, candidate.File.FileHash, candidate.Name));
            }
            if (eligible.Count == 0) break;
            // For version 1 there is no previous body, so every candidate sorts as a non-owner and
            // only the hash ordering decides. The lowest hash, compared as ordinal hex, wins.
            var previousBody = chain.Count > 0 ? chain[^1].Body : null;
            // Two permitted signers may write the same version while apart:
            // the owner's file wins, and the hash decides the rest.
            chain.Add(eligible
                .OrderBy(link => previousBody?.Member(link.File.AuthorHex)?.Role != TeamRole.Owner ? 1 : 0)
                .ThenBy(l => TeamHex.Encode(l.Hash), StringComparer.Ordinal).First());
        }
        // Without an authentic version 1, the folder counts as revoked only if some matrix had
        // addressed the reader. Otherwise it is left out of the result.
        if (chain.Count == 0)
            return addressedToReader.Count > 0 ? new TeamFolderOutcome.Revoked(folderId, null) : null;
        var headLink = chain[^1];

        // A next version that no longer addresses this reader may be its
        // removal: one that proves it ends access here, and any other
        // authentic one is reported as a transition.
        if (headLink.Body.Member(myId) is { } observedMember)
        {
            // Only a candidate for the very next version, linked to this head's hash and not
            // addressed to the reader, is examined. Candidates that addressed the reader were
            // already judged in the walk above.
            foreach (var candidate in candidates)
            {
                if (candidate.File.Mv != headLink.Body.Version + 1
                    || !candidate.Ext.Previous.AsSpan().SequenceEqual(headLink.Hash)
                    || addressedToReader.Contains(candidate.Name))
                    continue;
                var author = headLink.Body.Member(candidate.File.AuthorHex);
                if (author is null || !CanRemoveSomeone(author)) continue;
                var proposedRecipients = candidate.Ext.Envelopes
                    .Select(entry => TeamHex.Encode(entry.Recipient)).ToList();
                if (IsGenuineRemoval(candidate.File, proposedRecipients, observedMember, headLink.Body))
                    return new TeamFolderOutcome.Revoked(folderId, headLink.Body.Folder.Name);
                // A next version that is signed but proves no removal is reported once as a
                // transition. One whose signature fails is passed over without an issue.
                if (TeamHex.Decode(author.Sign) is { } authorKey
                    && TeamCrypto.Verify(candidate.File.Signature, candidate.File.Signed,
                        TeamCrypto.FileContext, authorKey))
                    Reject(candidate.Name, TeamIssueCode.Transition);
            }
        }

        // ---------------------------------------------------------------
        // 2. State under the final head: keyring, then items and tombstones.
        // ---------------------------------------------------------------
        if (headLink.Body.Member(myId) is not { } me)
            return new TeamFolderOutcome.Revoked(folderId, headLink.Body.Folder.Name);

        // Any failure to reparse or open leaves the keyring empty. Later deletions and journals
        // under an epoch without a key are then reported as modified.
        var keyring = new Dictionary<int, byte[]>();
        try
        {
            var ownEnvelope = TeamFileCodec.ParseMembersExtension(headLink.File.Ext).Envelopes
                .FirstOrDefault(e => TeamHex.Encode(e.Recipient) == myId);
            // A default tuple with a null envelope means the head carries no envelope for the
            // reader.
            if (ownEnvelope.Envelope != null)
                keyring = TeamCrypto.Open(ownEnvelope.Envelope, headLink.File.FolderId,
                    headLink.File.Epoch, identity.MemberId, identity.EncryptionSecret);
        }
        catch (Exception e) when (e is TeamFileException or TeamCryptoException) { }

        var body = headLink.Body;
        var founderSign = chain[0].Body.Owner?.Sign;
        // How long each member has been on the team, for anything deciding
        // trust by recency: version of the first matrix that lists them.
        var memberSince = new Dictionary<string, int>();
        // Re-joining resets the count. Example: a member listed in v1, dropped in v3 and re-added
        // in v5 ends with memberSince 5.
        for (var i = 0; i < chain.Count; i++)
        {
            foreach (var m in chain[i].Body.Members)
                if (i == 0 || chain[i - 1].Body.Member(m.Id) is null) memberSince[m.Id] = i + 1;
            foreach (var id in memberSince.Keys.Where(id => chain[i].Body.Member(id) is null).ToList())
                memberSince.Remove(id);
        }

        var state = new TeamFolderState
        {
            Meta = body.Folder,
            Head = body,
            HeadHash = headLink.Hash,
            Me = me,
            Keys = keyring,
            FounderSign = founderSign,
            MemberSince = memberSince,
            HeadAuthor = headLink.File.AuthorHex,
            OwnerConfirmed = local.OwnerSigningKey is not null && local.OwnerSigningKey == founderSign,
        };
        // The highest version whose author was owner in the version below. For version 1, the
        // founder is checked against version 1 itself, so this is at least 1.
        for (var i = 0; i < chain.Count; i++)
        {
            var before = i == 0 ? chain[i].Body : chain[i - 1].Body;
            if (before.Member(chain[i].File.AuthorHex)?.Role == TeamRole.Owner)
                state.OwnerVersion = Math.Max(state.OwnerVersion, chain[i].Body.Version);
        }

        // A head older than the version this client already recorded is reported, but the folder
        // still opens.
        if (local.MinVersion > body.Version)
            issues.Add(new(TeamIssueCode.Rollback, headLink.Name,
                $"{body.Version} < {local.MinVersion}"));

        // An honoured deletion ends the load, so items and journals are not read.
        if (ReadDeletion(files, chain, state, issues) is var deletion && deletion is not null)
            return new TeamFolderOutcome.Deleted(folderId, body.Folder.Name, deletion.Value.Item1, deletion.Value.Item2);
        ReadItems(files, chain, state, issues);
        ReadJournals(files, local, state, issues);
        state.Issues = issues;
        return new TeamFolderOutcome.Open(state);
    }

    /// <summary>
    /// Owners remove anyone. Admins remove only viewers and monitors. A member with remove may take
    /// out anyone but an owner or itself.
    /// </summary>
    private static bool CanRemove(TeamMember author, TeamMember target) => author.Role switch
    {
        TeamRole.Owner => true,
        TeamRole.Admin => target.Role is TeamRole.Viewer or TeamRole.Monitor,
        TeamRole.Member => author.Has("remove") && target.Role != TeamRole.Owner && target.Id != author.Id,
        _ => false,
    };

    private static bool CanRemoveSomeone(TeamMember author)
        => TeamRoles.IsAdministrative(author.Role)
            || (author.Role == TeamRole.Member && author.Has("remove"));

    /// <summary>
    /// Whether the next matrix proves the reader's removal: an authentic,
    /// epoch-turning version by a signer allowed to remove the reader, whose
    /// distinct recipients omit the reader and keep everyone the signer could
    /// not have removed.
    /// </summary>
    private static bool IsGenuineRemoval(
        TeamParsedFile file,
        List<string> recipients,
        TeamMember reader,
        TeamMembersBody head)
    {
        var author = head.Member(file.AuthorHex);
        if (author is null || !CanRemoveSomeone(author)) return false;
        var signature = TeamHex.Decode(author.Sign);
        if (signature is null
            || !TeamCrypto.Verify(file.Signature, file.Signed, TeamCrypto.FileContext, signature))
            return false;
        // A removal must turn the epoch and advance the version by exactly one.
        if (file.Epoch != head.Epoch + 1 || file.Mv != head.Version + 1) return false;
        // A recipient array with duplicates is not one the validator would
        // accept, so it proves nothing.
        var distinct = new HashSet<string>(recipients, StringComparer.Ordinal);
        if (distinct.Count == 0 || distinct.Count != recipients.Count) return false;
        if (distinct.Contains(reader.Id) || !CanRemove(author, reader)) return false;
        // Everyone the signer could not have removed must still be a recipient.
        return head.Members.All(member => distinct.Contains(member.Id) || CanRemove(author, member));
    }

    /// <summary>Only members carry rights, and those without duplicates.</summary>
    private static bool RightsWellFormed(TeamRole role, List<string>? rights)
        => role switch
        {
            TeamRole.Member => rights is not null
                && rights.Distinct(StringComparer.Ordinal).Count() == rights.Count,
            _ => rights is null,
        };

    /// <summary>The explicit permissions carried by a raw record.</summary>
    private static HashSet<string> RawRights(TeamMember member)
        => TeamRights.Of(member.Role, member.Rights).ToHashSet(StringComparer.Ordinal);

    // =========================================================================
    // Per-file validation against a fixed signer set
    // =========================================================================

    /// <summary>
    /// What a candidate version must prove about every field and every author:
    /// a well-formed roster addressed to exactly its members, a signer from
    /// the version below whose key verifies, and a change that signer's role
    /// and rights permit.
    /// </summary>
    private static TeamIssueCode? Validate(
        TeamParsedFile file, TeamMembersBody body, List<string> envelopes, TeamMembersBody? previous, string? pinnedOwner)
    {
        var ids = body.Members.Select(m => m.Id).ToList();
        // Envelopes must name each member exactly once. The relay must be 32 bytes and equal the
        // re-encoding of those bytes, so a relay has a single spelling.
        if (new HashSet<string>(ids).Count != ids.Count
            || !body.Members.All(m => m.HasConsistentId)
            || !body.Members.All(m => TeamPublicIdentity.CleanName(m.Name) is not null)
            || !body.Members.All(m => RightsWellFormed(m.Role, m.Rights))
            || !body.Removed.All(r => RightsWellFormed(r.Role, r.Rights))
            || !new HashSet<string>(envelopes).SetEquals(ids) || envelopes.Count != new HashSet<string>(envelopes).Count
            || TeamHex.Decode(body.Relay) is not { } relayBytes || relayBytes.Length != 32
            || TeamHex.Encode(relayBytes) != body.Relay)
            return TeamIssueCode.Malformed;
        var ownerCount = body.Members.Count(m => m.Role == TeamRole.Owner);
        if (ownerCount < 1) return TeamIssueCode.Malformed;

        // Checked only for version 1.
        if (previous is null)
        {
            // The first matrix holds the founder alone, who must be its author.
            if (body.Version != 1 || body.Epoch != 1 || body.EpochStart != 1
                || body.Members.Count != 1 || body.Removed.Count != 0
                || body.Owner is not { } first || first.Id != file.AuthorHex)
                return TeamIssueCode.Malformed;
            // A pinned owner key, where the caller has one, must be the
            // founder's.
            if (pinnedOwner is not null && pinnedOwner != first.Sign)
                return TeamIssueCode.OwnerMismatch;
            if (TeamHex.Decode(first.Sign) is not { } founderSign
                || !TeamCrypto.Verify(file.Signature, file.Signed, TeamCrypto.FileContext, founderSign))
                return TeamIssueCode.Signature;
            return null;
        }

        // Every bundle is signed by a member of the version below and has to
        // verify against that member's own key — which the same chain vouches
        // for. There is no way to appoint somebody by claim.
        if (previous.Member(file.AuthorHex) is not { } signer
            || signer.Role is TeamRole.Viewer or TeamRole.Monitor
            || signer.Role == TeamRole.Member
                && !signer.Has("invite") && !signer.Has("remove") && !signer.Has("rights"))
            return TeamIssueCode.AuthorUnauthorized;
        // The key comes from the version below, so a new body cannot replace its own signer's key.
        if (TeamHex.Decode(signer.Sign) is not { } signerKey
            || !TeamCrypto.Verify(file.Signature, file.Signed, TeamCrypto.FileContext, signerKey))
            return TeamIssueCode.Signature;

        // Version grows by one and the identity — folder id, team id, creation
        // time — is invariant for life. Every member name is the name the
        // adding matrix signed, byte for byte — nobody with power over
        // somebody else's entry gets to rewrite their peers — and every key
        // that somebody carries is the key that somebody enrolled with.
        if (body.Version != previous.Version + 1
            || body.Folder.Id != previous.Folder.Id
            || body.Folder.Team != previous.Folder.Team
            || body.Folder.Created != previous.Folder.Created)
            return TeamIssueCode.Transition;

        var before = previous.Members.ToDictionary(m => m.Id);
        var after = body.Members.ToDictionary(m => m.Id);
        var added = after.Keys.Where(id => !before.ContainsKey(id)).ToList();
        var removedNow = before.Keys.Where(id => !after.ContainsKey(id)).ToList();
        var changed = new List<(TeamMember Was, TeamMember Now)>();
        foreach (var (id, now) in after)
            if (before.TryGetValue(id, out var was))
            {
                // An existing member's keys and name never change while they stay on the roster.
                if (was.Enc != now.Enc || was.Sign != now.Sign || was.Name != now.Name) return TeamIssueCode.Transition;
                // A role and rights set equal to before, ignoring order, is not a change.
                if (was.Role == now.Role && ((was.Rights ?? new()).ToHashSet(StringComparer.Ordinal)
                        .SetEquals(now.Rights ?? new()))) continue;
                changed.Add((was, now));
            }
        // Every departure leaves a removed record copied from the member it
        // removes, nobody is added under a removed id, and an earlier record
        // stays unchanged until its member is back in the roster.
        var removedIds = new HashSet<string>(body.Removed.Select(r => r.Id));
        // Removed ids are unique, every departure has a record, and no one is added under a
        // removed id. An old record may be dropped only when its member is back on the roster.
        if (removedIds.Count != body.Removed.Count
            || removedNow.Any(id => !removedIds.Contains(id))
            || added.Any(id => removedIds.Contains(id))
            || previous.Removed.Select(r => r.Id).Any(id => !removedIds.Contains(id) && !after.ContainsKey(id)))
            return TeamIssueCode.Transition;
        var oldRemoved = new Dictionary<string, TeamRemovedMember>(StringComparer.Ordinal);
        // TryAdd keeps the first record if the previous body repeats an id.
        foreach (var removed in previous.Removed) oldRemoved.TryAdd(removed.Id, removed);
        foreach (var old in previous.Removed)
        {
            // A returned member's old record needs no match here.
            if (after.ContainsKey(old.Id))
                continue;
            var current = body.Removed.FirstOrDefault(r => r.Id == old.Id);
            if (current is null || !SameRecord(current, old)) return TeamIssueCode.Transition;
        }
        // A new record must copy the departing member's name, keys, role and rights in order. At
        // and Journal are not compared.
        foreach (var current in body.Removed)
        {
            if (oldRemoved.ContainsKey(current.Id))
                continue;
            if (!before.TryGetValue(current.Id, out var removed)
                || after.ContainsKey(current.Id)
                || current.Name != removed.Name
                || current.Enc != removed.Enc || current.Sign != removed.Sign
                || current.Role != removed.Role || !SameRights(current.Rights, removed.Rights))
                return TeamIssueCode.Transition;
        }
        var nameChanged = body.Folder.Name != previous.Folder.Name;
        var keysChanged = body.Epoch != previous.Epoch || body.EpochStart != previous.EpochStart
            || body.Relay != previous.Relay;
        // True when the only change is to epoch, epoch start or relay.
        var keysOnlyChange = added.Count == 0 && removedNow.Count == 0 && changed.Count == 0 && !nameChanged
            && keysChanged;
        // A single-owner team without rights-carrying members is judged by
        // the older rule, unless the change only turns its keys.
        var legacyAuthority = !body.Members.Any(m => m.Role == TeamRole.Member)
            && !previous.Members.Any(m => m.Role == TeamRole.Member)
            && ownerCount == 1 && previous.Members.Count(m => m.Role == TeamRole.Owner) == 1;
        if (legacyAuthority && !keysOnlyChange)
            return ValidateLegacy(signer, previous, body, before, after, added, removedNow, changed);
        // A key-only change by anyone but the owner fails in CheckEpoch: rotate comes out false
        // while the keys did change.
        if (signer.Role != TeamRole.Owner)
        {
            if (signer.Role == TeamRole.Admin)
            {
                // Administrators manage only the subordinate roles and never
                // rename the folder.
                if (nameChanged || !added.All(id => IsSubordinate(after[id].Role))
                    || !removedNow.All(id => IsSubordinate(before[id].Role))
                    || !changed.All(c => IsSubordinate(c.Was.Role) && IsSubordinate(c.Now.Role)))
                    return TeamIssueCode.Transition;
            }
            else
            {
                var signerRights = RawRights(signer);
                // A member may never rename the folder, remove itself, or alter its own role or
                // rights.
                if (nameChanged || removedNow.Contains(signer.Id)
                    || changed.Any(c => c.Was.Id == signer.Id)) return TeamIssueCode.Transition;
                foreach (var id in added)
                {
                    var member = after[id];
                    // With invite, a member may add only a Member whose rights are exactly
                    // ["connect"].
                    if (signer.Has("invite") && member.Role == TeamRole.Member
                        && member.Rights is { Count: 1 } rights && rights[0] == "connect") continue;
                    return TeamIssueCode.Transition; // not in the member's role
                }
                foreach (var id in removedNow)
                    if (!signer.Has("remove") || before[id].Role == TeamRole.Owner)
                        return TeamIssueCode.Transition;
                foreach (var (was, now) in changed)
                {
                    // A member with the rights right may change only non-owners, and only so that
                    // they end as Member.
                    if (!signer.Has("rights") || was.Role == TeamRole.Owner
                        || now.Role != TeamRole.Member) return TeamIssueCode.Transition;
                    var newRights = RawRights(now);
                    var oldRights = RawRights(was);
                    // Every right added or taken away must be one the signer holds. Example: a
                    // signer with {edit, rights} may turn {connect} into {connect, edit}, but not
                    // into {connect, delete}.
                    var changedRights = new HashSet<string>(newRights, StringComparer.Ordinal);
                    changedRights.SymmetricExceptWith(oldRights);
                    if (!changedRights.IsSubsetOf(signerRights)) return TeamIssueCode.Transition;
                }
            }
        }

        // A removal, a lost writing right, or the owner's turn of the keys
        // closes the epoch.
        bool closesEpoch = removedNow.Count > 0
            || changed.Any(c =>
            {
                // Effective rights are compared, so losing any writing right closes the epoch.
                var was = c.Was.EffectiveRights;
                var now = c.Now.EffectiveRights;
                return TeamRights.Writing.Any(r => was.Contains(r) && !now.Contains(r));
            })
            || (keysOnlyChange && signer.Role == TeamRole.Owner);
        return CheckEpoch(closesEpoch, body, previous);
    }

    /// <summary>
    /// The older amendment rule for single-owner teams without rights-carrying
    /// members: only administrators sign, an administrator leaves the
    /// administrative roles alone, and ownership moves only by the owner's hand.
    /// </summary>
    private static TeamIssueCode? ValidateLegacy(
        TeamMember signer, TeamMembersBody previous, TeamMembersBody body,
        Dictionary<string, TeamMember> before, Dictionary<string, TeamMember> after,
        List<string> added, List<string> removedNow, List<(TeamMember Was, TeamMember Now)> changed)
    {
        if (!TeamRoles.IsAdministrative(signer.Role)) return TeamIssueCode.AuthorUnauthorized;
        if (signer.Role == TeamRole.Admin)
        {
            if (added.Any(id => TeamRoles.IsAdministrative(after[id].Role))
                || removedNow.Any(id => TeamRoles.IsAdministrative(before[id].Role))
                || changed.Any(c => TeamRoles.IsAdministrative(c.Was.Role) || TeamRoles.IsAdministrative(c.Now.Role)))
                return TeamIssueCode.Transition;
        }
        // Ownership moves only when the owner signs it over to an existing
        // member, and the former owner stays on, if at all, as an administrator.
        var previousOwner = previous.Owner;
        var currentOwner = body.Owner;
        if (previousOwner is null || currentOwner is null) return TeamIssueCode.Malformed;
        if (currentOwner.Id == previousOwner.Id)
        {
            if (changed.Any(c => c.Now.Role == TeamRole.Owner || c.Was.Role == TeamRole.Owner))
                return TeamIssueCode.Transition;
        }
        else
        {
            // A transfer must be signed by the previous owner, and the new owner must already be a
            // member.
            if (signer.Id != previousOwner.Id || !before.ContainsKey(currentOwner.Id)) return TeamIssueCode.Transition;
            var expected = new HashSet<string> { currentOwner.Id };
            if (after.TryGetValue(previousOwner.Id, out var oldOwner))
            {
                if (oldOwner.Role != TeamRole.Admin) return TeamIssueCode.Transition;
                expected.Add(previousOwner.Id);
            }
            // During a transfer, no role may change except those of the new owner and, if still
            // present, the former owner.
            if (!changed.Select(c => c.Now.Id).ToHashSet().SetEquals(expected))
                return TeamIssueCode.Transition;
        }
        // Removals and administrators stepping down turn the epoch.
        return CheckEpoch(removedNow.Count > 0
            || changed.Any(c => TeamRoles.IsAdministrative(c.Was.Role) && !TeamRoles.IsAdministrative(c.Now.Role)),
            body, previous);
    }

    /// <summary>Whether two rights lists are equal, in order.</summary>
    private static bool SameRights(List<string>? a, List<string>? b)
        => a is null ? b is null : b is not null && a.SequenceEqual(b, StringComparer.Ordinal);

    /// <summary>
    /// Unlike the new-record check, At and Journal must match too. Rights are compared in order.
    /// </summary>
    private static bool SameRecord(TeamRemovedMember a, TeamRemovedMember b)
        => a.Id == b.Id && a.Name == b.Name && a.Enc == b.Enc && a.Sign == b.Sign
            && a.Role == b.Role && a.At == b.At && a.Journal == b.Journal && SameRights(a.Rights, b.Rights);

    /// <summary>
    /// A rotating change must turn epoch and relay together and start the new
    /// epoch at its own version; any other change must keep all three.
    /// </summary>
    private static TeamIssueCode? CheckEpoch(bool rotate, TeamMembersBody body, TeamMembersBody previous)
    {
        // Example: from epoch 3 at version 9, a rotating v10 needs epoch 4, epoch start 10 and a
        // different relay.
        if (rotate)
        {
            if (body.Epoch != previous.Epoch + 1 || body.EpochStart != body.Version
                || body.Relay == previous.Relay)
                return TeamIssueCode.Transition;
        }
        else if (body.Epoch != previous.Epoch || body.EpochStart != previous.EpochStart
            || body.Relay != previous.Relay)
            return TeamIssueCode.Transition;
        return null;
    }

    // =========================================================================
    // Items
    // =========================================================================

    /// <summary>
    /// Decrypts one item or tombstone and checks it: the id matches the file's
    /// extension, a live item carries data, and a folder item's id follows
    /// from its path.
    /// </summary>
    private static TeamItemBody? OpenItem(TeamParsedFile file, byte[] key, out bool decrypted)
    {
        // The decrypted flag lets the caller tell a wrong key apart from content that decrypts but
        // fails the checks.
        decrypted = false;
        var plain = TeamCrypto.Decrypt(file.Cipher, key, file.Nonce, file.Aad);
        if (plain is null) return null;
        decrypted = true;
        if (TeamFileCodec.FromJson<TeamItemBody>(plain) is not { } body
            || TeamPath.UuidBytes(body.Id) is not { } bytes || !bytes.SequenceEqual(file.Ext)
            || body.Type.Length == 0 || !(body.Deleted || body.Data is not null) || !TeamPath.IsValid(body.Path))
            return null;
        // A deleted folder item is exempt from the id-from-path rule.
        if (body.Type == "folder" && !body.Deleted
            && (string.IsNullOrEmpty(body.Path)
                || TeamPath.FolderItemId(file.FolderId, body.Path) != body.Id)) return null;
        return body;
    }

    /// <summary>Whether an item's author may make this change: owners and
    /// administrators always, a member by the delete, edit or create right the
    /// change calls for, anyone else never.</summary>
    private static bool Allowed(ItemCandidate candidate, ItemCandidate? previous) => candidate.Author.Role switch
    {
        TeamRole.Owner => true,
        TeamRole.Admin => true,
        TeamRole.Member => candidate.Body.Deleted
            ? candidate.Author.Has("delete")
            : previous is not null && !previous.Body.Deleted
                ? candidate.Author.Has("edit") : candidate.Author.Has("create"),
        _ => false,
    };

    // =========================================================================
    // Deletion: an authenticated request to dissolve the team
    // =========================================================================

    /// <summary>
    /// A deletion is honoured when an administrator of the matrix it names
    /// signed it within the current epoch and the reader can open it; the
    /// earliest such request decides. A request under a dead epoch is set
    /// aside as stale, one ahead of the head is ignored, and everything else
    /// wrong with one is an issue.
    /// </summary>
    private static (string Admin, long Time)? ReadDeletion(
        List<(string Name, TeamParsedFile File)> files,
        List<ChainLink> chain,
        TeamFolderState state,
        List<TeamIssue> issues)
    {
        var head = state.Head;
        (string, long)? result = null;
        foreach (var (name, file) in files)
        {
            if (file.Kind != TeamFileKind.Deletion) continue;
            if (TeamFileCodec.ContentName(file.Raw) != name) { issues.Add(new(TeamIssueCode.Modified, name)); continue; }
            if (file.Ext.Length != 0) { issues.Add(new(TeamIssueCode.Malformed, name)); continue; }
            // A request under an older epoch is only listed as stale and raises no issue.
            if (file.Epoch < head.Epoch) { state.StaleNames.Add(name); continue; }
            // A request naming a newer epoch or version than the head is ignored without an issue.
            if (file.Epoch > head.Epoch || file.Mv > head.Version) continue;
            if (file.Mv < head.EpochStart) { issues.Add(new(TeamIssueCode.StaleEpoch, name)); continue; }
            // Mv lies between epoch start (at least 1) and the head version here, so the index is
            // within the chain. The signer is looked up in the matrix the request names, not in
            // the head.
            var signer = chain[file.Mv - 1].Body.Member(file.AuthorHex);
            if (signer is null || TeamHex.Decode(signer.Sign) is not { } key)
            { issues.Add(new(TeamIssueCode.AuthorUnauthorized, name)); continue; }
            // The signature is checked before the role, so a forged request is reported as a
            // signature failure.
            if (!TeamCrypto.Verify(file.Signature, file.Signed, TeamCrypto.FileContext, key))
            { issues.Add(new(TeamIssueCode.Signature, name)); continue; }
            if (!TeamRoles.IsAdministrative(signer.Role))
            { issues.Add(new(TeamIssueCode.AuthorUnauthorized, name)); continue; }
            if (!state.Keys.TryGetValue(file.Epoch, out var tkey)
                || TeamCrypto.Decrypt(file.Cipher, tkey, file.Nonce, file.Aad) is not { } plain)
            { issues.Add(new(TeamIssueCode.Modified, name)); continue; }
            if (TeamFileCodec.FromJson<TeamDeletionBody>(plain) is not { V: 1 } body)
            { issues.Add(new(TeamIssueCode.Malformed, name)); continue; }
            // The earliest time wins, and on a tie the first file met is kept.
            if (result is null || body.Time < result.Value.Item2) result = (signer.Name, body.Time);
        }
        return result;
    }

    // =========================================================================
    // Checkout journals: who has what, and what they wrote
    // =========================================================================

    /// <summary>
    /// Reads the journal segments. Each is signed by its author's key in the
    /// head and opened under an epoch key the reader holds; an author's
    /// segments must number from zero and chain entry by entry, every entry
    /// signed. Anchors and locally seen counts that are no longer reached are
    /// reported as truncated history, and entries a removed member wrote past
    /// their departure are set aside.
    /// </summary>
    private void ReadJournals(
        List<(string Name, TeamParsedFile File)> files,
        TeamFolderLocal local,
        TeamFolderState state,
        List<TeamIssue> issues)
    {
        var head = state.Head;
        var segments = new Dictionary<string, List<Segment>>();
        foreach (var (name, file) in files)
        {
            if (file.Kind != TeamFileKind.Journal) continue;
            if (file.Ext.Length != 8) { issues.Add(new(TeamIssueCode.Malformed, name)); continue; }
            // The extension is two big-endian 32-bit values. Example: bytes 00 00 00 02 00 00 00
            // 05 give firstSeq 2 and count 5. firstSeq becomes the segment number, and a value
            // with the top bit set reads as negative and fails the numbering check.
            var firstSeq = (file.Ext[0] << 24) | (file.Ext[1] << 16) | (file.Ext[2] << 8) | file.Ext[3];
            var count = (file.Ext[4] << 24) | (file.Ext[5] << 16) | (file.Ext[6] << 8) | file.Ext[7];
            if (TeamFileCodec.JournalName(file.FolderId, file.Author, firstSeq) != name)
            { issues.Add(new(TeamIssueCode.Modified, name)); continue; }
            if (head.SigningKey(file.AuthorHex) is not { } key)
            { issues.Add(new(TeamIssueCode.AuthorUnauthorized, name)); continue; }
            if (!TeamCrypto.Verify(file.Signature, file.Signed, TeamCrypto.FileContext, key))
            { issues.Add(new(TeamIssueCode.Signature, name)); continue; }
            // A segment under a newer epoch than the head is skipped silently after its signature
            // checks.
            if (file.Epoch > head.Epoch) continue;
            List<(byte[] Payload, byte[] Sig)>? raw = null;
            if (state.Keys.TryGetValue(file.Epoch, out var skey)
                && TeamCrypto.Decrypt(file.Cipher, skey, file.Nonce, file.Aad) is { } plain)
            {
                try { raw = TeamFileCodec.ParseJournalBody(plain); }
                catch (TeamFileException) { }
            }
            // The decoded entry count must equal the count in the extension.
            if (raw is null || raw.Count != count) { issues.Add(new(TeamIssueCode.Modified, name)); continue; }
            if (!segments.TryGetValue(file.AuthorHex, out var segs)) segments[file.AuthorHex] = segs = new();
            segs.Add(new(firstSeq, name, raw));
        }

        // Verified entries, per author, in order. Every line's signature is
        // checked against that author's key in this matrix, and every line
        // must carry the next seq and the hash of the line before it.
        var entries = new Dictionary<string, List<(TeamJournalPayload P, string Hash)>>();
        foreach (var author in segments.Keys.Order(StringComparer.Ordinal))
        {
            if (head.SigningKey(author) is not { } key) continue;
            var segs = segments[author].OrderBy(s => s.Number).ToList();
            var name = segs[0].Name;
            var list = new List<(TeamJournalPayload P, string Hash)>();
            TeamIssueCode? fail = null;
            // Segment numbers must be exactly 0 to n−1. A gap or a repeated number fails the whole
            // author.
            if (!segs.Select(s => s.Number).SequenceEqual(Enumerable.Range(0, segs.Count)))
                fail = TeamIssueCode.JournalChain;
            // The first entry must carry a previous hash of 64 zero hex digits.
            var prev = new string('0', 64);
            if (fail is null) foreach (var seg in segs)
            {
                foreach (var (payload, sig) in seg.Entries)
                {
                    if (!TeamCrypto.Verify(sig, payload, TeamCrypto.EntryContext, key)) { fail = TeamIssueCode.Signature; break; }
                    var p = TeamFileCodec.FromJson<TeamJournalPayload>(payload);
                    // Seq runs from 1 without gaps across segments, and each entry's Mv must name
                    // a version from 1 to the head.
                    if (p is null || p.Seq != list.Count + 1 || p.Prev != prev || p.Mv < 1 || p.Mv > head.Version)
                    { fail = TeamIssueCode.JournalChain; break; }
                    // Each link is the hex SHA-256 of the raw payload bytes, not of the parsed
                    // entry.
                    prev = TeamHex.Encode(TeamCrypto.Sha256(payload));
                    list.Add((p, prev));
                }
                if (fail is not null) break;
            }
            // One bad entry discards that author's whole journal. The issue is filed once, under
            // the first segment's name.
            if (fail is not null) { issues.Add(new(fail.Value, name, author)); continue; }
            entries[author] = list;
            if (list.Count > 0) state.JournalHeads[author] = new() { Seq = list[^1].P.Seq, Hash = list[^1].Hash };
            if (author == identity.MemberIdHex)
                foreach (var seg in segs) state.OwnSegments[seg.Number] = seg.Entries;
        }

        // Every anchor another member recorded, and every count this client
        // has seen, must still be reached: anything shorter is truncated.
        var lost = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (author, list) in entries)
            foreach (var (p, _) in list)
                foreach (var (who, a) in p.Anchors ?? new())
                {
                    // An anchor past the verified count, or with a different hash at that seq,
                    // marks its author truncated. So does any anchor to an author with no segments
                    // at all.
                    if (entries.TryGetValue(who, out var theirs) && a.Seq >= 1)
                    { if (a.Seq > theirs.Count || theirs[a.Seq - 1].Hash != a.Hash) lost.Add(who); }
                    else if (!segments.ContainsKey(who)) lost.Add(who);
                }
        // Example: this client saw 7 entries but only 5 verify, so the author is truncated.
        foreach (var (who, seen) in local.JournalSeen)
            if ((entries.TryGetValue(who, out var l) ? l.Count : 0) < seen) lost.Add(who);
        foreach (var who in lost)
        {
            var seg = segments.TryGetValue(who, out var segs) && segs.Count > 0 ? segs[0].Name
                : TeamFileCodec.JournalName(TeamHex.Decode(state.Meta.Id) ?? Array.Empty<byte>(), TeamHex.Decode(who) ?? Array.Empty<byte>(), 0);
            // Reported under the author's first segment, or the name its first
            // segment would have.
            issues.Add(new(TeamIssueCode.JournalTruncated, seg, who));
        }
        foreach (var (author, list) in entries.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            state.JournalCounts[author] = list.Count;
            var removal = state.Head.Removed.FirstOrDefault(r => r.Id == author)?.Journal;
            foreach (var (p, hash) in list)
            {
                var removed = state.Head.Removed.FirstOrDefault(r => r.Id == author
                    && state.Head.Member(author) is null);
                if (removed is not null)
                {
                    // With no journal anchor recorded at removal, the end is 0 and every entry of
                    // the departed member is set aside.
                    int end = removal?.Seq ?? 0;
                    // Entries past the departure seq are set aside; the entry
                    // at it must match the hash recorded on removal.
                    if (p.Seq > end)
                    {
                        state.IgnoredAfterDeparture.Add($"{removed.Name}#{p.Seq}");
                        continue;
                    }
                    // A mismatch at the departure seq drops only that entry. Earlier entries are
                    // kept.
                    if (p.Seq == end && removal is not null && removal.Hash != hash)
                    {
                        issues.Add(new(TeamIssueCode.JournalChain, author));
                        continue;
                    }
                }
                state.Journal.Add(new()
                {
                    Author = author, AuthorName = Name(author),
                    Payload = p.Bounded(),
                });
            }
        }
        // Sorted by time, then author, then seq, so entries with equal times always come out in
        // the same order.
        state.Journal.Sort((a, b) => { int m = a.Payload.Time.CompareTo(b.Payload.Time); if (m != 0) return m;
            int c = string.CompareOrdinal(a.Author, b.Author); return c != 0 ? c : a.Payload.Seq.CompareTo(b.Payload.Seq); });
        // An id found neither on the roster nor among removed records is shown as "?".
        string Name(string id) => state.Head.Member(id)?.Name
            ?? state.Head.Removed.FirstOrDefault(r => r.Id == id)?.Name ?? "?";
    }

    internal static bool IsSubordinate(TeamRole role)
        => role is TeamRole.Viewer or TeamRole.Monitor;

    internal static bool IsAdministrativeAuthor(TeamRole role)
        => TeamRoles.IsAdministrative(role);

    private sealed record Segment(int Number, string Name, List<(byte[] Payload, byte[] Sig)> Entries);
}
