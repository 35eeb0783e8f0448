using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Priritro.Core.Import;
using Priritro.Core.Localization;
using Priritro.Core.Relay;
using Priritro.Core.Sessions;

namespace Priritro.Core.Team;

/// <summary>
/// Owns the team state on this machine: which teams, which folders, the keys of each,
/// and the invitations and requests to join. Fails closed.
/// 
/// Changing anything needs the licence. What has been set up is never <i>held against</i>
/// a person whose licence has lapsed (2.1): everything they have is drawn and can be
/// <i>left</i>.
/// </summary>
public sealed class TeamController
{
    /// <summary>
    /// This wraps a storage and records each name written through it, in write order, duplicates
    /// included. Every other call passes straight through unrecorded.
    /// </summary>
    private sealed class WrittenNames(ITeamStorage storage) : ITeamStorage
    {
        private readonly ITeamStorage _storage = storage;
        private readonly List<string> _names = [];
        public IReadOnlyList<string> Names => _names;

        public string DisplayName => _storage.DisplayName;

        public Task<IReadOnlyList<TeamRemoteFile>> ListFilesAsync() => _storage.ListFilesAsync();

        public Task<byte[]> ReadAsync(string name) => _storage.ReadAsync(name);

        public Task DeleteAsync(string name) => _storage.DeleteAsync(name);

        public Task MaintainAsync() => _storage.MaintainAsync();

        public async Task WriteAsync(byte[] data, string name)
        {
            await _storage.WriteAsync(data, name);

            // The name is added only after the write has completed. A write that throws leaves
            // nothing here for the cleanup in WriteAsync to delete.
            _names.Add(name);
        }
    }
    /// <summary>
    /// Raised synchronously on whichever thread made the change.
    /// </summary>
    public event System.Action Changed;

    /// <summary>
    /// A member has joined one of this machine's own folders. Raised once the answer has
    /// been written, off the interface's thread.
    /// </summary>
    public event System.Action<TeamArrival> MemberJoined;

    /// <summary>
    /// These are the storage keys and account names of existing data. Changing one leaves the data
    /// saved under the old name unread.
    /// </summary>
    public const string TeamsKey = "teamConfigsRelay";
    public const string LocalStateKey = "team-state";
    public const string InvitationsAccount = "invitations-equipe";
    public const string JoinsAccount = "demandes-equipe";

    /// <summary>
    /// A transient read failure stays hidden, only marking the snapshot Retrying, until the
    /// folder's backoff has counted this many failures.
    /// </summary>
    public const int VisibleAfterFailures = 2;

    public static readonly System.TimeSpan PollInterval = TeamBackoff.PollInterval;
    public static readonly System.TimeSpan InvitationPollInterval = System.TimeSpan.FromSeconds(5);

    private readonly ITeamSecrets _secrets;
    private readonly ITeamPreferences _prefs;
    private readonly System.Func<bool> _isLicensed;
    private readonly ITeamRelay _relay;
    private readonly System.TimeProvider _clock;
    private readonly System.Func<string> _defaultMemberName;
    private readonly string _platform;
    private readonly List<TeamConfig> _teams = [];
    private readonly Dictionary<System.Guid, TeamSnapshot> _snapshots = [];
    private readonly List<TeamInvitation> _invitations = [];
    private readonly List<TeamPendingJoin> _pendingJoins = [];
    private List<TeamIncomingRequest> _requests = [];
    private readonly List<TeamArrival> _arrivals = [];
    private readonly SemaphoreSlim _invitationGate = new(1, 1);
    private readonly List<TeamNotice> _notices = [];
    private Dictionary<string, TeamFolderLocal> _local = [];
    private readonly Dictionary<string, TeamBackoff> _backoff = [];
    private readonly Dictionary<string, byte[]> _relaySecrets = [];

    public System.Func<System.Exception, bool> IsTransient { get; set; } = TeamFailure.IsTransient;

    /// <summary>
    /// One failure, named once: nothing translates a misdelivery, a malformed body or a
    /// licence limit to text on its own, which is how a <i>read</i> answered to "Check your
    /// internet connection" (3.9.6).
    /// </summary>
    public static Priritro.Core.Relay.RelayFailure FailureFor(
        System.Exception error, System.TimeSpan? retryIn = null) =>
        TeamFailure.For(error, retryIn);

    public TeamController(
        ITeamSecrets secrets, ITeamPreferences prefs,
        System.Func<bool> isLicensed, ITeamRelay relay,
        System.TimeProvider clock = null,
        System.Func<string> defaultMemberName = null,
        string platform = "windows")
    {
        _secrets = secrets;
        _prefs = prefs;
        _isLicensed = isLicensed;
        _relay = relay;
        _clock = clock ?? System.TimeProvider.System;
        _defaultMemberName = defaultMemberName ?? DefaultMemberName;
        _platform = platform;

        // Decode gives null for both absent and malformed JSON, so damaged preferences start with
        // no teams instead of failing construction.
        IReadOnlyList<TeamConfig> teams = Decode<List<TeamConfig>>(prefs.Load(TeamsKey));
        if (teams is not null)
        {
            _teams.AddRange(teams);
        }

        _local = Decode<Dictionary<string, TeamFolderLocal>>(prefs.Load(LocalStateKey)) ?? [];

        // Entries whose code is not exactly 8 symbols are dropped on load and vanish from the
        // store at the next save.
        _invitations.AddRange((Decode<List<TeamInvitation>>(secrets.Secret(InvitationsAccount)) ?? [])
            .Where(i => i.Code.Length == TeamInviteCode.Length));
        _pendingJoins.AddRange((Decode<List<TeamPendingJoin>>(secrets.Secret(JoinsAccount)) ?? [])
            .Where(j => j.Code.Length == TeamInviteCode.Length));

        // This stays null until EnsureIdentity creates one; every write path checks for it.
        Identity = TeamIdentity.Load(secrets);
    }

    public IReadOnlyList<TeamConfig> Teams => _teams;

    public IReadOnlyDictionary<System.Guid, TeamSnapshot> Snapshots => _snapshots;

    public TeamIdentity Identity { get; private set; }

    public IReadOnlyList<TeamInvitation> Invitations => _invitations;

    public IReadOnlyList<TeamPendingJoin> PendingJoins => _pendingJoins;

    public IReadOnlyList<TeamIncomingRequest> Requests => _requests;

    public IReadOnlyList<TeamNotice> Notices => _notices;

    public IReadOnlyList<TeamArrival> Arrivals => _arrivals;

    /// <summary>
    /// The most recent welcome that concerns this invitation, <c>null</c> if there is
    /// none. Read as a state of an invitation rather than waited for as an event.
    /// </summary>
    public TeamArrival ArrivalFor(System.Guid invitation) =>
        _arrivals.LastOrDefault(a => a.Invitation == invitation);

    /// <summary>
    /// Whether this membership may be changed. Reading never depends on it: what has been
    /// set up must survive a licence that has lapsed (2.1).
    /// </summary>
    public bool IsAllowed => _isLicensed();
    public System.TimeProvider Clock => _clock;

    private System.DateTimeOffset Now => _clock.GetUtcNow();

    private void Notify() => Changed?.Invoke();

    // --- Reading the state ---

    public TeamSnapshot Snapshot(System.Guid team) =>
        _snapshots.TryGetValue(team, out TeamSnapshot snapshot) ? snapshot : new TeamSnapshot();

    /// <summary>
    /// Null when the team has no snapshot yet or the folder failed its first read.
    /// </summary>
    public TeamFolderState Folder(TeamSelection selection) =>
        _snapshots.TryGetValue(selection.Team, out TeamSnapshot snapshot)
            ? snapshot.Folders.FirstOrDefault(f => f.Id == selection.Folder)
            : null;

    public TeamConfig Team(System.Guid id) => _teams.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// The passwords the application must update on this machine after a member's
    /// departure from the folder.
    /// </summary>
    public List<TeamPasswordToChange> ToChange(string folderId) =>
        _local.TryGetValue(folderId, out TeamFolderLocal local)
            ? [.. local.ToChange]
            : [];

    /// <summary>
    /// Who is asking to join one of this machine's folders and is waiting for an answer.
    /// </summary>
    public List<TeamIncomingRequest> RequestsFor(string folderId) =>
        [.. _requests.Where(r => r.Folder == folderId)];

    public List<TeamInvitation> ActiveInvitations(string folderId) =>
        [.. _invitations.Where(i => i.Folder == folderId && i.IsActive(Now))];

    /// <summary>
    /// Re-reads the server. The ownership is never taken on the server's word: each folder is
    /// checked against what this machine already knew of it.
    /// 
    /// Informing is never behind the licence (2.1): restraining members is. Being told what
    /// was built, that someone was removed, and that a teammate changed a password still has
    /// to work for a user who can no longer be invited; withholding all three locks the rest
    /// of the team out for one user's expired licence.
    /// 
    /// A folder that fails is left showing what it showed before, for one failure: a gateway
    /// between here and the server cannot then empty the window.
    /// </summary>
    public async Task RefreshAsync(bool force = true)
    {
        // These are copies, because Absorb can drop a deleted folder and remove its emptied team
        // while the loop is running.
        foreach (TeamConfig team in _teams.ToList())
        {
            TeamSnapshot snapshot = new() { Refreshed = Now };
            _snapshots.TryGetValue(team.Id, out TeamSnapshot previous);

            foreach (string folderId in team.Folders.ToList())
            {
                // This is a value copy: every change must be written back to the dictionary or it
                // is lost. A folder with no entry starts from the default.
                TeamBackoff backoff = _backoff.GetValueOrDefault(folderId);

                // A folder skipped by its backoff keeps its previous state, plus the previous
                // error and retrying flag, so a non-forced refresh does not make it look healthy
                // or empty.
                if (!force && !backoff.CanTry(Now))
                {
                    TeamFolderState state = previous?.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (state is not null)
                    {
                        snapshot.Folders.Add(state);
                    }

                    // Only the first error of a team is kept; later folders' errors never
                    // overwrite it.
                    if (snapshot.Error is null && previous?.Error is not null)
                    {
                        snapshot.Error = previous.Error;
                        snapshot.Failure = previous.Failure;
                    }

                    snapshot.Retrying = snapshot.Retrying || (previous?.Retrying ?? false);
                    continue;
                }

                try
                {
                    TeamFolderOutcome outcome = await LoadFolderAsync(folderId, Identity);
                    backoff.Succeeded();
                    _backoff[folderId] = backoff;

                    Absorb(outcome, snapshot);
                }
                catch (System.Exception error) when (error is not System.OperationCanceledException)
                {
                    backoff.Failed(Now);
                    _backoff[folderId] = backoff;

                    TeamFolderState kept = previous?.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (kept is not null)
                    {
                        snapshot.Folders.Add(kept);
                    }

                    // retryIn is the time until the backoff allows the next attempt, and null when
                    // it gives no date.
                    RelayFailure failure = FailureFor(error, backoff.RetryAt is { } at ? at - Now : null);

                    // The reason belongs in the journal whatever is then decided about
                    // showing it (3.9.6). The counter is what tells "it goes away" from
                    // "it never will".
                    RelayLog.Record(failure, RelayContext.Team, backoff.Failures);

                    // A transient failure only marks the snapshot Retrying while the backoff's
                    // count, taken after this failure, is below VisibleAfterFailures. Past that,
                    // or for any other failure, it becomes the team's error if none is set yet.
                    if (IsTransient(error) && backoff.Failures < VisibleAfterFailures)
                    {
                        snapshot.Retrying = true;
                    }
                    else if (snapshot.Error is null)
                    {
                        snapshot.Error = error;
                        snapshot.Failure = failure;
                    }
                }
            }

            // Natural name order keeps the list stable whatever order the folders were read in.
            snapshot.Folders.Sort((a, b) => ImportNames.Natural.Compare(a.Meta.Name, b.Meta.Name));

            // A team removed during this pass, for example when its last folder was deleted, does
            // not get its snapshot back.
            if (_teams.Any(t => t.Id == team.Id))
            {
                _snapshots[team.Id] = snapshot;
            }
        }

        // This persists the version floors and journal counts that the reads just raised.
        PersistLocal();

        // 3.8.3: what the reads leave behind is settled here, off the interface's
        // thread. The reactions to it (asking for names, offering to reassign) run in
        // <see cref="Changed"/> and are told apart by <see cref="TeamSnapshot.Retrying"/>.
        if (IsAllowed)
        {
            await RemoveMembersWhoLeftAsync();
        }

        // A folder whose items disagree with what it signs is repaired by
        // its owner before anything below asks it a question.
        await RepairDamagedFoldersAsync();

        if (IsAllowed && Identity is not null)
        {
            await RefreshInvitationsAsync(Identity);
        }

        // Not gated on IsAllowed alone: a team that outlived its licence must still be
        // told about what was built on it (2.1).
        if (IsAllowed || _teams.Any(t => t.Folders.Count > 0))
        {
            await RefreshJoinsAsync();
        }

        Notify();
    }

    /// <summary>
    /// Someone asked to leave, and was the only one left to say so (3.8.3).
    /// </summary>
    private async Task RemoveMembersWhoLeftAsync()
    {
        // The first failed removal stops the rest of that folder's list for this refresh; other
        // folders are still processed.
        foreach (TeamConfig team in _teams.ToList())
        {
            foreach (string folderId in team.Folders.ToList())
            {
                TeamSelection selection = new(team.Id, folderId);

                // The folder is looked up again for each folder because every removal replaces the
                // folder's state in the snapshot.
                foreach (string member in LeavingMembers(Folder(selection)))
                {
                    try
                    {
                        await RemoveMemberOnceAsync(member, selection);
                    }
                    catch (System.Exception error) when (error is not System.OperationCanceledException)
                    {
                        // Tried again on the next refresh; until then they stay on the list.
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The members whose own exit is recorded and not yet carried out: a "leave" entry of
    /// theirs in the journal, dated no earlier than their membership. A member with no
    /// recorded membership is never taken as leaving.
    /// </summary>
    public static List<string> LeavingMembers(TeamFolderState state)
    {
        // An empty list comes back for a folder that is null, whose ownership is unconfirmed, or
        // whose role is Admin.
        if (state is not { OwnerConfirmed: true, Role: not TeamRole.Admin })
        {
            return [];
        }

        // A leave entry older than the current membership belongs to an earlier stay and is
        // ignored. For example, Mv 3 for a member who rejoined at 5. A member with no MemberSince
        // entry defaults to int.MaxValue.
        return state.Members
            .Where(m => TeamVault.CanRemove(state, m)
                && state.Journal.Any(e => e.Author == m.Id
                    && e.Payload.Action == "leave"
                    && e.Payload.Target == m.Id
                    && e.Payload.Mv >= state.MemberSince.GetValueOrDefault(m.Id, int.MaxValue)))
            .Select(m => m.Id)
            .ToList();
    }

    private async Task RepairDamagedFoldersAsync()
    {
        foreach (TeamConfig team in _teams.ToList())
        {
            foreach (string folderId in team.Folders.ToList())
            {
                TeamSelection selection = new(team.Id, folderId);

                // Only a folder this machine owns, with confirmed ownership and at least one
                // damaged entry, is repaired.
                if (Folder(selection) is not { IsOwner: true, OwnerConfirmed: true } folder
                    || folder.Damaged is not { Count: > 0 })
                {
                    continue;
                }

                try
                {
                    (TeamVault vault, _) = VaultFor(selection);
                    // VaultFor throws NeedsLicense without the licence and that is caught here, so
                    // an unlicensed owner's damage stays listed and nothing is written.
                    Replace(await vault.RepairAsync(folder), selection);
                }
                catch (System.Exception error) when (error is not System.OperationCanceledException)
                {
                    // Repaired on the next refresh. The damage stays listed until then.
                }
            }
        }
    }

    private async Task<TeamFolderOutcome> LoadFolderAsync(string folderId, TeamIdentity identity)
    {
        byte[] secret = RelaySecret(folderId)
            ?? throw new TeamException(TeamError.Unavailable);

        // The folder may have moved on to another box: its head names the box it lives
        // at now, which is followed, a few hops at most.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            TeamVault vault = MakeVault(secret, identity);

            TeamReader.Result result = await vault.LoadAsync(_local);

            TeamFolderOutcome outcome = result.Folders
                .FirstOrDefault(o => o.FolderId == folderId);

            if (outcome is not TeamFolderOutcome.Open open)
            {
                if (outcome is TeamFolderOutcome.Revoked)
                {
                    // A revoked folder's local copy is removed; Deleted and other outcomes are
                    // returned unchanged.
                    ForgetKeptCopy(secret);
                }

                return outcome;
            }

            // A head with no decodable relay, or one naming the current box, means the folder has
            // settled here.
            if (TeamHex.Decode(open.State.Head.Relay) is { } followed
                && !followed.AsSpan().SequenceEqual(secret))
            {
                // Following the move: the new box is recorded for the next read, which is
                // what keeps the folder reachable.
                Store(followed, folderId);
                // Store has already forgotten the previous box's kept copy and cleared its
                // restored mark before the loop reads the new box.
                secret = followed;
                continue;
            }

            NoteKeptCopyRestored(folderId, secret, open.State.Head.Version);

            // The box this settled on is the one worth keeping.
            await vault.Storage.MaintainAsync();

            return outcome;
        }

        return null;
    }

    private void NoteKeptCopyRestored(string folderId, byte[] secret, int version)
    {
        // The mark is taken, so one restoration raises RestoredAtVersion once and not on every
        // later read.
        if (KeptRoot is not { } root || !TeamKeptStorage.TakeRestoredMark(root, secret))
        {
            return;
        }

        if (!_local.TryGetValue(folderId, out TeamFolderLocal local))
        {
            _local[folderId] = local = new TeamFolderLocal();
        }

        // The highest restored version wins. For example, 7 recorded and 5 seen now leaves 7.
        local.RestoredAtVersion = System.Math.Max(local.RestoredAtVersion ?? 0, version);
        PersistLocal();
    }

    private bool IsRestoredCopy(TeamFolderState state)
    {
        if (_local.TryGetValue(state.Id, out TeamFolderLocal local) && local.RestoredAtVersion is { } at)
        {
            // The copy counts as restored until the owner publishes past it. Restored at 7,
            // OwnerVersion 7 is still restored; 8 clears the mark and persists.
            if (state.OwnerVersion <= at)
            {
                return true;
            }

            local.RestoredAtVersion = null;
            PersistLocal();
        }

        return false;
    }

    private void Absorb(TeamFolderOutcome outcome, TeamSnapshot snapshot)
    {
        switch (outcome)
        {
            case TeamFolderOutcome.Open open:
                TeamFolderState state = open.State;
                state.RestoredFromCopy = IsRestoredCopy(state);
                snapshot.Folders.Add(state);

                // What each folder has been seen to contain can only grow: the
                // version floor and the journal counts per author.
                RememberRead(state);

                snapshot.Issues.AddRange(state.Issues);
                break;

            case TeamFolderOutcome.Revoked revoked:
                snapshot.Revoked.Add((revoked.Id, revoked.Name));
                break;

            case TeamFolderOutcome.Deleted deleted:
                DropFolder(deleted.Id, keepEmptyTeam: false);
                _notices.Add(new TeamNotice(L.F("« %@ » a été supprimé par %@.", deleted.Name, deleted.By)));
                break;
        }
    }

    private void RememberRead(TeamFolderState state)
    {
        if (!_local.TryGetValue(state.Id, out TeamFolderLocal local))
        {
            _local[state.Id] = local = new TeamFolderLocal();
        }

        // The floors only rise. For example, MinVersion 12 and a read at version 10 leaves 12;
        // LoadFolderAsync hands these floors to the reader.
        local.MinVersion = System.Math.Max(local.MinVersion, state.Head.Version);

        foreach ((string author, int count) in state.JournalCounts)
        {
            local.JournalSeen[author] = System.Math.Max(local.JournalSeen.GetValueOrDefault(author), count);
        }
    }

    /// <summary>
    /// <paramref name="kept"/> is whether the copy is kept locally: without it the vault
    /// opens the relay's boxes directly.
    /// </summary>
    private TeamVault MakeVault(byte[] secret, TeamIdentity identity, bool kept = true)
    {
        if (!kept)
        {
            return new TeamVault(_relay.OpenBox(secret), identity)
            { OpenBox = _relay.OpenBox, Clock = _clock, Platform = _platform };
        }

        return new TeamVault(Box(secret), identity)
        {
            OpenBox = Box,
            Clock = _clock,
            Platform = _platform
        };
    }

    /// <summary>
    /// Where the kept copies of the folders live. Without one, nothing is kept.
    /// </summary>
    public string KeptRoot { get; init; }

    private ITeamStorage Box(byte[] secret) =>
        KeptRoot is { } root
            ? TeamKeptStorage.Wrap(_relay.OpenBox(secret), root, secret)
            : _relay.OpenBox(secret);

    private void ForgetKeptCopy(byte[] secret)
    {
        if (KeptRoot is { } root && secret is not null)
        {
            TeamKeptStorage.Forget(root, secret);
        }
    }

    private static string RelayAccount(string folderId) => "relais-" + folderId;

    private byte[] RelaySecret(string folderId)
    {
        // A missing or malformed secret (not 32 bytes) is not cached, so the store is asked again
        // on the next call.
        if (_relaySecrets.TryGetValue(folderId, out byte[] fromCache))
        {
            return fromCache;
        }

        string text = _secrets.Secret(RelayAccount(folderId));
        byte[] secret = text is null ? null : TeamHex.Decode(text);

        if (secret is not { Length: 32 })
        {
            return null;
        }

        _relaySecrets[folderId] = secret;
        return secret;
    }

    private void Store(byte[] relay, string folderId)
    {
        byte[] previous = RelaySecret(folderId);

        // The kept copy and restored mark are dropped only when a different key replaces an
        // existing one; a first store or the same key keeps them.
        if (previous is not null && !previous.AsSpan().SequenceEqual(relay))
        {
            ForgetKeptCopy(previous);

            // The restored mark belonged to the previous box's copy.
            if (_local.TryGetValue(folderId, out TeamFolderLocal local) && local.RestoredAtVersion is not null)
            {
                local.RestoredAtVersion = null;
                PersistLocal();
            }
        }

        _relaySecrets[folderId] = relay;

        // The secret store is written on every call, even when the key did not change.
        _secrets.Save(TeamHex.Encode(relay), RelayAccount(folderId));
    }

    // --- Identity, folders and invitations ---

    /// <summary>
    /// The identity of this machine, creating it if it does not exist yet. It is the only
    /// thing that ever signs anything: keeping it carefully is what keeping a team going
    /// means.
    /// </summary>
    public TeamIdentity EnsureIdentity(string name)
    {
        // CleanName may give null. An existing name is then kept, and a new identity falls back to
        // the default member name.
        string clean = TeamPublicIdentity.CleanName(name);

        if (Identity is { } existing)
        {
            if (clean is not null && clean != existing.Name)
            {
                existing.Name = clean;

                if (!existing.Save(_secrets))
                {
                    // Said, rather than the name silently changing here and not on the other
                    // machines any longer.
                    throw new TeamException(TeamError.Keychain);
                }
            }

            return existing;
        }

        TeamIdentity created = TeamIdentity.Generate(clean ?? _defaultMemberName());

        if (!created.Save(_secrets))
        {
            throw new TeamException(TeamError.Keychain);
        }

        Identity = created;
        return created;
    }

    /// <summary>The user's name on this machine: the name a new member is known by.</summary>
    public static string DefaultMemberName()
    {
        // The user's name as the system names it, cut to the 48 bytes a name may take.
        string userName = System.Environment.UserName;

        // The name is cut one UTF-16 unit at a time until its UTF-8 form fits 48 bytes. For
        // example, 20 three-byte characters (60 bytes) become 16 (48 bytes).
        while (Encoding.UTF8.GetByteCount(userName) > TeamPublicIdentity.MaximumNameBytes && userName.Length > 0)
        {
            userName = userName[..^1];
        }

        return TeamPublicIdentity.CleanName(userName) ?? "Moi";
    }

    /// <summary>
    /// Creates a team of one's own, with its first folder, ready to be shared.
    /// Requires the licence. The team's own relay is made by the vault itself.
    /// </summary>
    public async Task<TeamSelection> CreateTeamAsync(string name, string firstFolder = null)
    {
        if (!IsAllowed)
        {
            throw new TeamException(TeamError.NeedsLicense);
        }

        string clean = TeamPublicIdentity.CleanName(name);

        if (clean is null)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        TeamIdentity identity = EnsureIdentity(null);

        TeamVault vault = new(new UnavailableTeamStorage(), identity)
        {
            OpenBox = Box,
            Clock = _clock,
            Platform = _platform
        };

        TeamFolderState state = await vault.CreateFolderAsync(
            firstFolder ?? L.T("Sessions"),
            clean);

        TeamConfig team = new()
        {
            Name = clean,
            Folders = [state.Id]
        };

        Register(team, state);
        // The forced refresh reads the new folder, so its state exists when the selection is
        // returned.
        await RefreshAsync(force: true);

        return new TeamSelection(team.Id, state.Id);
    }

    private void Register(TeamConfig team, TeamFolderState state)
    {
        // From the folder itself, so that what is kept has every hop it holds (3.9.4).
        Store(TeamHex.Decode(state.Head.Relay) ?? [], state.Id);
        // Pinning this machine's own signing key is what later lets Replace confirm ownership of
        // the new folder.
        Pin(state.Me.Sign, state.Id);

        _teams.Add(team);
        PersistTeams();
    }

    /// <summary>
    /// Adds a folder that is shared with the whole team (the "shared folder" mode).
    /// Requires the licence and an identity.
    /// </summary>
    public async Task<TeamSelection> CreateSharedFolderAsync(System.Guid team, string name)
    {
        if (!IsAllowed)
        {
            throw new TeamException(TeamError.NeedsLicense);
        }

        if (Identity is null || Team(team) is not { } config)
        {
            throw new TeamException(TeamError.FolderUnreachable);
        }

        TeamVault vault = new(new UnavailableTeamStorage(), Identity)
        {
            OpenBox = Box,
            Clock = _clock,
            Platform = _platform
        };

        TeamFolderState state = await vault.CreateFolderAsync(name, SharedName(config));

        Store(TeamHex.Decode(state.Head.Relay) ?? [], state.Id);
        Pin(state.Me.Sign, state.Id);

        config.Folders.Add(state.Id);
        PersistTeams();
        await RefreshAsync(force: true);

        return new TeamSelection(team, state.Id);
    }

    public void Dismiss(TeamNotice notice)
    {
        _notices.RemoveAll(n => n.Id == notice.Id);
        Notify();
    }

    private void DropFolder(string folderId, bool keepEmptyTeam)
    {
        // RelaySecret is read before the account is deleted: the kept copy is found through that
        // secret and cannot be located afterwards.
        ForgetKeptCopy(RelaySecret(folderId));
        _secrets.Delete(RelayAccount(folderId));
        _relaySecrets.Remove(folderId);
        _backoff.Remove(folderId);
        _local.Remove(folderId);
        _invitations.RemoveAll(i => i.Folder == folderId);
        _requests.RemoveAll(r => r.Folder == folderId);
        PersistInvitations();

        foreach (TeamConfig team in _teams)
        {
            team.Folders.RemoveAll(f => f == folderId);
        }

        // With keepEmptyTeam, a team whose last folder went away stays listed with no folders, as
        // after an owner deletes a folder.
        if (!keepEmptyTeam)
        {
            foreach (TeamConfig team in _teams.Where(t => t.Folders.Count == 0))
            {
                _snapshots.Remove(team.Id);
            }

            _teams.RemoveAll(t => t.Folders.Count == 0);
        }

        foreach (TeamSnapshot snapshot in _snapshots.Values)
        {
            snapshot.Folders.RemoveAll(f => f.Id == folderId);
        }

        PersistTeams();
        PersistLocal();
    }

    /// <summary>
    /// Removes a team on this machine. What is forgotten is what cannot pretend to
    /// continue from here: the keys and the pending actions. The members keep the folder.
    /// </summary>
    public void Forget(System.Guid id)
    {
        TeamConfig team = Team(id);

        if (team is null)
        {
            return;
        }

        // Only keys, backoff and pending invitations and requests go. The per-folder local state
        // (pins, floors, passwords to change) is not removed here.
        foreach (string folderId in team.Folders)
        {
            ForgetKeptCopy(RelaySecret(folderId));
            _secrets.Delete(RelayAccount(folderId));
            _relaySecrets.Remove(folderId);
            _backoff.Remove(folderId);
        }

        _invitations.RemoveAll(i => team.Folders.Contains(i.Folder));
        _requests.RemoveAll(r => team.Folders.Contains(r.Folder));
        PersistInvitations();

        _teams.RemoveAll(t => t.Id == id);
        _snapshots.Remove(id);
        PersistTeams();
    }

    /// <summary>
    /// What the interface shows for a team: the name it has on this machine if it has one,
    /// else the one the team has chosen (the folders' metadata), else the one first known.
    /// </summary>
    public string DisplayName(TeamConfig team) => team.Alias ?? SharedName(team);

    public string SharedName(TeamConfig team)
    {
        // The shared name comes from the first folder in the snapshot's name order; with no
        // snapshot the stored name is used.
        if (_snapshots.TryGetValue(team.Id, out TeamSnapshot snapshot)
            && snapshot.Folders.FirstOrDefault() is { } folder)
        {
            return folder.Meta.Team;
        }

        return team.Name;
    }

    /// <summary>
    /// Renames the team <i>on this machine</i>. Nothing is shared and nobody else sees it.
    /// </summary>
    public void RenameTeam(System.Guid id, string name)
    {
        if (Team(id) is not { } team)
        {
            return;
        }

        string clean = TeamPublicIdentity.CleanName(name);
        // An invalid name or one equal to the shared name clears the alias, so the team then
        // follows the shared name.
        team.Alias = clean is null || clean == SharedName(team) ? null : clean;
        PersistTeams();
    }

    /// <summary>
    /// Remembers which identity a folder is attributed to. Being an owner is never decided
    /// from this alone: the folder is asked every time.
    /// </summary>
    public void Pin(string ownerSigningKey, string folder)
    {
        if (!_local.TryGetValue(folder, out TeamFolderLocal local))
        {
            _local[folder] = local = new TeamFolderLocal();
        }

        local.OwnerSigningKey = ownerSigningKey;
        PersistLocal();
    }

    /// <summary>
    /// What this machine last saw of a folder, for what a failed refresh decides with
    /// (3.9.8). Null on the machine that has never seen it.
    /// </summary>
    private TeamFolderState KnownFolder(string folderId) =>
        _snapshots.Values
            .Select(s => s.Folders.FirstOrDefault(f => f.Id == folderId))
            .FirstOrDefault(f => f is not null);

    // --- Invitations ---

    /// <summary>
    /// Creates the single invitation for a folder. It expires by itself, and a new one
    /// replaces it: two active invitations for the same folder are never offered.
    /// </summary>
    public TeamInvitation CreateInvitation(TeamSelection selection)
    {
        if (!IsAllowed)
        {
            throw new TeamException(TeamError.NeedsLicense);
        }

        TeamFolderState state = Folder(selection);

        if (state is not { OwnerConfirmed: true })
        {
            // Only on a folder that has been read, and whose ownership is confirmed.
            throw new TeamException(TeamError.FolderUnreachable);
        }

        // The invitation is signed by the person making it, who need not be the owner.
        if (!state.Can("invite"))
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        // Earlier active invitations are cancelled first, so at most one is active per folder.
        // Expired ones are left for the refresh to drop.
        foreach (TeamInvitation previous in _invitations
            .Where(i => i.Folder == state.Id && i.IsActive(Now))
            .ToList())
        {
            Cancel(previous);
        }

        TeamInvitation invitation = new()
        {
            Folder = state.Id,
            Code = TeamInviteCode.Generate().Symbols,
            Created = Now
        };

        // Stretched now, where the stretching is allowed to take the time it takes, so
        // that answering it never does (3.8.3).
        _ = invitation.InviteCode.Stretched;

        _invitations.Add(invitation);
        PersistInvitations();
        Notify();
        return invitation;
    }

    public TeamInvitation CurrentInvitation(string folderId) =>
        _invitations.LastOrDefault(i => i.Folder == folderId && i.IsActive(Now));

    public void Cancel(TeamInvitation invitation)
    {
        _invitations.RemoveAll(i => i.Id == invitation.Id);
        _requests.RemoveAll(r => r.Invitation == invitation.Id);
        PersistInvitations();

        // Handed over so that the relay stops watching its box.
        _relay.Forget(invitation.InviteCode);

        Notify();
    }

    /// <summary>
    /// One pass over the invitations of this machine: drops the expired ones and those
    /// whose publisher lost the right, and answers the requests found at their boxes.
    /// </summary>
    /// <remarks>
    /// One pass at a time: two passes opening the same boxes at once would answer the same
    /// request twice.
    /// </remarks>
    private async Task RefreshInvitationsAsync(TeamIdentity identity)
    {
        // WaitAsync(0) never waits: a pass already running makes this call return at once and do
        // nothing.
        if (!await _invitationGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            foreach (TeamInvitation invitation in _invitations.ToList())
            {
                // Between Expires and Expires plus 24 hours the invitation is kept but inactive.
                // Requests that arrive late in that window get a refusal below instead of no
                // answer.
                if (Now > invitation.Expires.AddHours(24))
                {
                    // A day past its expiry, the invitation is dropped.
                    Cancel(invitation);
                    continue;
                }

                // An invitation whose publisher lost the right behind it is taken back.
                TeamFolderState known = KnownFolder(invitation.Folder);

                // An invitation whose folder was never read is not taken back here.
                if (known is not null && !known.Can("invite"))
                {
                    Cancel(invitation);
                    continue;
                }

                ITeamStorage storage;
                IReadOnlyList<TeamRemoteFile> files;

                try
                {
                    storage = _relay.OpenInvitationBox(invitation.InviteCode);
                    files = await storage.ListFilesAsync();
                }
                catch (System.Exception error) when (error is not System.OperationCanceledException)
                {
                    // An unreachable box only skips this invitation for this pass.
                    continue;
                }

                // A request counts as answered when its answer file is already in the box, whether
                // or not the request file was deleted.
                HashSet<string> names = files.Select(f => f.Name).ToHashSet();

                // The requests not answered yet, by date, then name: the order has to be
                // total so that two machines going through them mean the same sequence.
                List<TeamJoinRequest> requests = [];

                foreach (TeamRemoteFile file in files)
                {
                    try
                    {
                        requests.Add(TeamInvitationFiles.OpenRequest(
                            await storage.ReadAsync(file.Name), file.Name, invitation.InviteCode));
                    }
                    catch (System.Exception error) when (error is not System.OperationCanceledException)
                    {
                    }
                }

                IEnumerable<TeamJoinRequest> fresh = requests
                    .Where(r => !names.Contains(TeamInvitationFiles.AnswerName(r.Hash)))
                    .OrderBy(r => r.Time)
                    .ThenBy(r => r.Name, System.StringComparer.Ordinal);

                foreach (TeamJoinRequest request in fresh)
                {
                    // This is checked for every request, not once per invitation, because
                    // accepting one marks the invitation used before the next request is looked
                    // at.
                    if (invitation.IsActive(Now))
                    {
                        // Accepting needs the folder read; until then the requests wait
                        // for a later pass.
                        if (known is null)
                        {
                            // This stops only this invitation's requests; the outer loop goes on
                            // to the next invitation.
                            break;
                        }

                        try
                        {
                            await AcceptCoreAsync(invitation, request, storage);
                        }
                        catch (System.Exception error) when (error is not System.OperationCanceledException)
                        {
                            // A failed acceptance leaves this request and the ones after it
                            // unanswered, to be tried on a later pass.
                            break;
                        }

                        continue;
                    }

                    // Refused right away rather than left to wait.
                    try
                    {
                        await AnswerRefusalAsync(request, storage, identity);
                    }
                    catch (System.Exception error) when (error is not System.OperationCanceledException)
                    {
                    }
                }
            }

            // The incoming list is emptied at the end of every pass.
            _requests = [];
        }
        finally
        {
            _invitationGate.Release();
        }
    }

    private static async Task AnswerRefusalAsync(
        TeamJoinRequest request, ITeamStorage storage, TeamIdentity identity)
    {
        (byte[] answer, string name) = TeamInvitationFiles.Answer(
            new TeamJoinAnswerBody { Refused = true },
            request.Hash, request.Person, identity);

        // The answer is written before the request is deleted. A failed delete is ignored because
        // the answer file already marks the request as handled.
        await storage.WriteAsync(answer, name);

        try
        {
            await storage.DeleteAsync(request.Name);
        }
        catch (System.Exception error) when (error is not System.OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Accepts a request: adds the member once and answers with what the
    /// folder needs. An invitation that is used or expired is refused before anything moves.
    /// </summary>
    public async Task AcceptAsync(TeamIncomingRequest incoming)
    {
        if (!IsAllowed)
        {
            // Doing what a licence lapsed now forbids: the invitation stays active and
            // nothing is cancelled or removed (2.1).
            throw new TeamException(TeamError.NeedsLicense);
        }

        if (_invitations.FirstOrDefault(i => i.Id == incoming.Invitation)
            is not { } invitation)
        {
            throw new TeamException(TeamError.InvitationUnknown);
        }

        if (invitation.Used)
        {
            throw new TeamException(TeamError.InvitationUsed);
        }

        // The expiry instant itself counts as expired.
        if (Now >= invitation.Expires)
        {
            throw new TeamException(TeamError.InvitationExpired);
        }

        await AcceptCoreAsync(invitation, incoming.Request, _relay.OpenInvitationBox(invitation.InviteCode));
    }

    private async Task AcceptCoreAsync(
        TeamInvitation invitation, TeamJoinRequest request, ITeamStorage storage)
    {
        TeamConfig team = _teams.FirstOrDefault(t => t.Folders.Contains(invitation.Folder))
            ?? throw new TeamException(TeamError.FolderUnreachable);

        TeamSelection selection = new(team.Id, invitation.Folder);
        (TeamVault vault, TeamFolderState folder) = VaultFor(selection);

        TeamIdentity admin = Identity
            ?? throw new TeamException(TeamError.NotAMember);

        TeamFolderState state = folder;

        // A member already in the head is not added twice. The answer is still written, so
        // retrying after a failed answer write is harmless.
        if (folder.Head.Member(request.Person.MemberIdHex) is null)
        {
            state = await vault.AddMemberAsync(request.Person, folder);
            Replace(state, selection);
        }

        string owner = state.FounderSign
            ?? throw new TeamException(TeamError.Unavailable);

        (byte[] answer, string name) = TeamInvitationFiles.Answer(new TeamJoinAnswerBody
        {
            Folder = state.Id,
            FolderName = state.Meta.Name,
            Team = state.Meta.Team,
            Relay = state.Head.Relay,
            Owner = owner,
            Role = TeamRoles.Raw(TeamRole.Member),
            Rights = TeamRights.Default.ToList()
        },
        request.Hash, request.Person, admin);

        await storage.WriteAsync(answer, name);

        try
        {
            await storage.DeleteAsync(request.Name);
        }
        catch (System.Exception error) when (error is not System.OperationCanceledException)
        {
        }

        // An invitation is for one person: whoever asks with it afterwards is refused.
        invitation.Used = true;
        PersistInvitations();
        _requests.RemoveAll(r => r.Invitation == invitation.Id);

        TeamArrival arrival = new(invitation.Id, state.Id, state.Meta.Name,
            request.Person.Name, request.Person.MemberIdHex, Now);
        _arrivals.Add(arrival);

        // Only the 20 most recent arrivals are kept; the oldest is dropped first.
        if (_arrivals.Count > 20)
        {
            _arrivals.RemoveAt(0);
        }

        Notify();
        MemberJoined?.Invoke(arrival);
    }

    public async Task DeclineAsync(TeamIncomingRequest incoming)
    {
        TeamIdentity identity = Identity;

        if (identity is null)
        {
            throw new TeamException(TeamError.InvitationUnknown);
        }

        TeamInvitation invitation = _invitations.FirstOrDefault(i => i.Id == incoming.Invitation)
            ?? throw new TeamException(TeamError.InvitationUnknown);

        // The refusal goes to the invitation's box, where the request is waiting.
        ITeamStorage storage = _relay.OpenInvitationBox(invitation.InviteCode);

        await AnswerRefusalAsync(incoming.Request, storage, identity);

        _requests.RemoveAll(r => r.Id == incoming.Id);
        Notify();
    }

    // --- The other side: joining a team ---

    /// <summary>
    /// Sends a request to join the team. The invitation is stretched <b>now</b>, where
    /// it may take the time it takes, so that the polling never pays for it (3.8.3).
    /// </summary>
    public async Task JoinTeamAsync(string codeText, string name)
    {
        if (!IsAllowed)
        {
            throw new TeamException(TeamError.NeedsLicense);
        }

        TeamInviteCode code;

        try
        {
            code = TeamInviteCode.Parse(codeText);
        }
        catch (TeamInviteCodeException error)
        {
            throw new TeamException(TeamError.InvitationCode, error.Error);
        }

        if (TeamPublicIdentity.CleanName(name) is null)
        {
            throw new TeamException(TeamError.InvalidName);
        }

        // A refused request does not block a new one with the same code.
        if (_pendingJoins.Any(j => j.Code == code.Symbols && !j.Refused))
        {
            throw new TeamException(TeamError.AlreadyRequested);
        }

        TeamIdentity me = EnsureIdentity(name);
        await System.Threading.Tasks.Task.Run(() => code.Stretched);

        (byte[] request, string requestName) = TeamInvitationFiles.Request(
            me, code, Now, _platform);

        // The request is written before the pending join is saved; if the write throws, nothing is
        // recorded locally.
        await _relay.OpenInvitationBox(code).WriteAsync(request, requestName);

        _pendingJoins.Add(new TeamPendingJoin
        {
            Code = code.Symbols,
            RequestName = requestName,
            RequestHash = TeamHex.Encode(TeamCrypto.Sha256(request)),
            MemberName = me.Name,
            Created = Now
        });

        PersistJoins();
        Notify();
    }

    public void Dismiss(TeamPendingJoin join)
    {
        _pendingJoins.RemoveAll(j => j.Id == join.Id);
        PersistJoins();
        Notify();
    }

    /// <summary>True while an invitation or a request to join is still awaiting its answer.</summary>
    public bool IsWaitingForInvitation =>
        IsAllowed
        && Identity is not null
        && (_invitations.Any(i => Now < i.Expires)
            || _pendingJoins.Any(j => !j.Refused && Now < j.Expires));

    /// <summary>
    /// The periodic pass over the answers to this machine's requests and over its own
    /// invitations. Nothing is done without the licence and an identity.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshInvitationsAsync()
    {
        if (!IsAllowed || Identity is not { } identity)
        {
            return;
        }

        // Counts are taken before the pass so their changes afterwards decide between a full
        // refresh, invitation handling and a notification.
        int folders = _teams.Sum(t => t.Folders.Count);
        int joins = _pendingJoins.Count(j => !j.Refused);
        int arrivals = _arrivals.Count;

        await RefreshJoinsAsync();

        // An answer added a folder: the full refresh reads it, and the invitations with it.
        if (_teams.Sum(t => t.Folders.Count) != folders)
        {
            await RefreshAsync(force: true);
            return;
        }

        if (_invitations.Count > 0)
        {
            await RefreshInvitationsAsync(identity);
        }

        if (_pendingJoins.Count(j => !j.Refused) != joins
            || _arrivals.Count != arrivals)
        {
            Notify();
        }
    }

    private async System.Threading.Tasks.Task RefreshJoinsAsync()
    {
        TeamIdentity identity = Identity;

        if (identity is null)
        {
            return;
        }

        foreach (TeamPendingJoin join in _pendingJoins.Where(j => !j.Refused).ToList())
        {
            // An expired join is skipped but stays listed until dismissed.
            if (Now >= join.Expires)
            {
                continue;
            }

            byte[] hash = TeamHex.Decode(join.RequestHash);

            if (hash is null)
            {
                continue;
            }

            TeamInviteCode code = new(join.Code);
            ITeamStorage storage;
            byte[] file;

            try
            {
                storage = _relay.OpenInvitationBox(code);
                // A missing answer file throws here, which is the normal state while waiting.
                file = await storage.ReadAsync(TeamInvitationFiles.AnswerName(hash));
            }
            catch (System.Exception error) when (error is not System.OperationCanceledException)
            {
                // No answer yet, or the box is out of reach: ordinary.
                continue;
            }

            try
            {
                TeamJoinAnswerBody answer = TeamInvitationFiles.OpenAnswer(file, hash, identity);

                // A second invitation for a folder already followed is not joined again.
                // Ignored, and nothing on this machine changes.
                if (!FinishJoin(join, answer))
                {
                    // It is marked refused so that this join is not polled again.
                    join.Refused = true;
                    PersistJoins();

                    _notices.Add(new TeamNotice(
                        L.T("Cette invitation vise un dossier que vous suivez déjà sur cet ordinateur : elle a été ignorée et rien n'a été modifié.")));
                }

                // The request and the answer are both deleted whether the folder was joined or
                // ignored.
                try
                {
                    await storage.DeleteAsync(join.RequestName);
                }
                catch (System.Exception error) when (error is not System.OperationCanceledException)
                {
                }

                // The invitation has been spent: the box would shelter the secrets
                // otherwise.
                try
                {
                    await storage.DeleteAsync(TeamInvitationFiles.AnswerName(hash));
                }
                catch (System.Exception error) when (error is not System.OperationCanceledException)
                {
                }
            }
            catch (TeamInvitationException error) when (error.Error == TeamInvitationError.Refused)
            {
                join.Refused = true;
                PersistJoins();
                // Nothing is told (3.9.9): the request simply ends.
            }
            catch (TeamInvitationException)
            {
                // Not authentic: ignored until a valid answer arrives.
            }
        }
    }

    /// <returns>
    /// <c>false</c>: the answer is malformed, or carries a folder this machine already
    /// follows.
    /// </returns>
    private bool FinishJoin(TeamPendingJoin join, TeamJoinAnswerBody answer)
    {
        // The sizes are fixed: a 16-byte folder id, a 32-byte relay key and a 32-byte owner key.
        // Anything else is treated as malformed and the join is ignored.
        if (TeamHex.Decode(answer.Folder) is not { Length: 16 } folderId
            || TeamHex.Decode(answer.Relay) is not { Length: 32 } relay
            || TeamHex.Decode(answer.Owner) is not { Length: 32 } owner
            || TeamPublicIdentity.CleanName(answer.Team) is not { } team)
        {
            return false;
        }

        // The values are re-encoded, so the stored ids take the encoder's form rather than the
        // answer's spelling.
        string folderHex = TeamHex.Encode(folderId);
        string ownerHex = TeamHex.Encode(owner);

        // A folder already in a team, with a stored relay key, or with a pinned owner is never
        // joined a second time.
        if (IsFollowed(folderHex))
        {
            return false;
        }

        Store(relay, folderHex);
        Pin(ownerHex, folderHex);

        // Team names match case-insensitively: a folder from a team with the same name joins the
        // existing team here.
        TeamConfig existing = _teams.FirstOrDefault(t =>
            string.Equals(t.Name, team, System.StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            if (!existing.Folders.Contains(folderHex))
            {
                existing.Folders.Add(folderHex);
            }
        }
        else
        {
            _teams.Add(new TeamConfig { Name = team, Folders = [folderHex] });
        }

        PersistTeams();
        _pendingJoins.RemoveAll(j => j.Id == join.Id);
        PersistJoins();

        return true;
    }

    /// <summary>
    /// True when this machine already follows the folder: it is in a team, its relay key
    /// is stored, or its owner is pinned.
    /// </summary>
    private bool IsFollowed(string folder) =>
        _teams.Any(t => t.Folders.Contains(folder))
        || RelaySecret(folder) is not null
        || _local.GetValueOrDefault(folder)?.OwnerSigningKey is not null;

    // --- Persistence ---

    private static T Decode<T>(string text) where T : class
    {
        if (text is null)
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void PersistTeams()
    {
        _prefs.Save(TeamsKey, System.Text.Json.JsonSerializer.Serialize(_teams));
        // Saving teams notifies; PersistLocal does not, so callers notify themselves.
        Notify();
    }

    private void PersistLocal() =>
        _prefs.Save(LocalStateKey, System.Text.Json.JsonSerializer.Serialize(_local));

    private void PersistInvitations() => Persist(_invitations, InvitationsAccount);

    private void PersistJoins() => Persist(_pendingJoins, JoinsAccount);

    private void Persist<T>(List<T> list, string account)
    {
        // An empty list removes the account rather than saving an empty array.
        if (list.Count == 0)
        {
            _secrets.Delete(account);
            return;
        }

        _secrets.Save(System.Text.Json.JsonSerializer.Serialize(list), account);
    }

    // --- Mutations of the teams ---

    private (TeamVault Vault, TeamFolderState State) VaultFor(TeamSelection selection)
    {
        if (!IsAllowed)
        {
            // Doing what a lapsed licence forbids (2.1): what is shown stays.
            throw new TeamException(TeamError.NeedsLicense);
        }

        // The relay comes from the folder's head, not from the stored secret.
        if (Identity is null
            || Folder(selection) is not { } folder
            || TeamHex.Decode(folder.Head.Relay) is not { } relay)
        {
            throw new TeamException(TeamError.FolderUnreachable);
        }

        // A folder whose ownership this machine has not confirmed is not acted upon.
        if (!folder.OwnerConfirmed)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        return (MakeVault(relay, Identity), folder);
    }

    /// <summary>
    /// Blocked for a restored copy (3.9.7): it cannot publish.
    /// </summary>
    private (TeamVault Vault, TeamFolderState State) WritableVaultFor(TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState folder) = VaultFor(selection);

        if (folder.RestoredFromCopy)
        {
            throw new TeamException(TeamError.RestoredCopy);
        }

        return (vault, folder);
    }

    /// <summary>
    /// Refreshes a folder's state in memory after it was re-read, so that the interface shows
    /// the new state right away instead of waiting for the next automatic pass.
    /// </summary>
    private void Replace(TeamFolderState fresh, TeamSelection selection)
    {
        TeamFolderState state = fresh;

        // Computed locally against the state just built: a default supplied by the reader
        // would make an owner's folder look members-only at this moment (3.9.7).
        state.OwnerConfirmed = _local.TryGetValue(state.Id, out TeamFolderLocal local)
            && local.OwnerSigningKey is not null
            && local.OwnerSigningKey == state.FounderSign;

        // From the folder itself, not only from the refresh's own key (3.9.4).
        state.RestoredFromCopy = IsRestoredCopy(state);

        // The relay the folder names is the one stored.
        if (TeamHex.Decode(state.Head.Relay) is { } relay
            && (RelaySecret(state.Id) is not { } current
                || !current.AsSpan().SequenceEqual(relay)))
        {
            Store(relay, state.Id);
        }

        // The relay key and restored mark above are updated even when the team has no snapshot or
        // the folder is not in it.
        if (!_snapshots.TryGetValue(selection.Team, out TeamSnapshot snapshot))
        {
            return;
        }

        int index = snapshot.Folders.FindIndex(f => f.Id == state.Id);

        if (index < 0)
        {
            return;
        }

        snapshot.Folders[index] = state;

        RememberRead(state);
        PersistLocal();
        Notify();
    }

    public async System.Threading.Tasks.Task RenameSharedFolderAsync(string name, TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState folder) = VaultFor(selection);

        Replace(await vault.RenameSharedFolderAsync(name, folder), selection);
    }

    /// <summary>
    /// Deleting belongs to the owners: the one place where a wrong initiator empties
    /// a folder for everybody.
    /// </summary>
    public async System.Threading.Tasks.Task DeleteSharedFolderAsync(TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState state) = VaultFor(selection);

        // VaultFor runs first, so the licence and ownership confirmation are checked before the
        // owner check.
        if (!state.IsOwner)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        await vault.DeleteSharedFolderAsync(state);
        DropFolder(state.Id, keepEmptyTeam: true);
        Notify();
    }

    /// <summary>
    /// Leaves a folder of the team. There is no receipt and no required wait; the
    /// others are informed in the journal.
    /// 
    /// Permitted without the licence (2.1): the folder is then only dropped on this machine,
    /// and nothing is recorded.
    /// 
    /// The folder is dropped here first; recording the exit is best effort.
    /// </summary>
    public async System.Threading.Tasks.Task LeaveFolderAsync(TeamSelection selection)
    {
        TeamFolderState state = Folder(selection);

        if (state is null)
        {
            return;
        }

        // The vault is built before DropFolder, which forgets the folder's kept copy and secret.
        // With kept false, no new local copy is started for a folder being left.
        TeamVault vault = null;

        // Made before the folder is dropped, which forgets its relay secret; nothing is
        // kept for a folder being left.
        if (IsAllowed && Identity is not null
            && TeamHex.Decode(state.Head.Relay) is { } relay)
        {
            vault = MakeVault(relay, Identity, kept: false);
        }

        DropFolder(selection.Folder, keepEmptyTeam: false);
        Notify();

        // No vault without the licence or an identity: the folder is dropped only here and nothing
        // is recorded.
        if (vault is null)
        {
            return;
        }

        try
        {
            await vault.RecordAsync(state, "leave", null, null,
                state.Me.Id, state.Me.Name, null, null);
        }
        catch (System.Exception error) when (error is not System.OperationCanceledException)
        {
            // Best effort: the folder is already dropped here.
        }
    }

    // --- Conduct carried out by this machine ---

    /// <summary>
    /// True when this machine is the only owner left: what has to be given up is
    /// administration first.
    /// </summary>
    public static bool IsLastOwner(TeamFolderState folder) =>
        folder.IsOwner && folder.Head.Owners.Count == 1;

    /// <summary>
    /// Makes a member an administrator.
    /// </summary>
    public async System.Threading.Tasks.Task MakeAdministratorAsync(string memberId, TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState state) = VaultFor(selection);

        Replace(await RereadOnConflictAsync(() => vault.MakeOwnerAsync(memberId, state)), selection);
    }

    /// <summary>
    /// Stops being an administrator.
    /// </summary>
    public async System.Threading.Tasks.Task StepDownAsync(TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState state) = VaultFor(selection);

        TeamFolderState back = await RereadOnConflictAsync(() => vault.StepDownAsync(state));
        Replace(back, selection);

        // Invitations are cancelled only if the invite right itself was lost, whatever the role
        // became.
        if (!back.Can("invite"))
        {
            // The invitations depended on <i>this</i> right, not on being an administrator.
            foreach (TeamInvitation invitation in _invitations
                .Where(i => i.Folder == state.Id).ToList())
            {
                Cancel(invitation);
            }
        }

        Notify();
    }

    /// <summary>
    /// Changes what a person <i>can do</i>. The role does not change.
    /// </summary>
    public async System.Threading.Tasks.Task SetRightsAsync(
        string memberId, IEnumerable<string> rights, TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState state) = VaultFor(selection);

        Replace(await RereadOnConflictAsync(() => vault.SetRightsAsync(memberId, rights, state)), selection);
    }

    /// <summary>
    /// A change that raced another machine's: the folders are read again and the
    /// conflict is handed back.
    /// </summary>
    private async Task<T> RereadOnConflictAsync<T>(Func<Task<T>> work)
    {
        try
        {
            return await work();
        }
        catch (TeamException error) when (error.Error == TeamError.Conflict)
        {
            await RefreshAsync();
            throw;
        }
    }

    /// <summary>
    /// Gives up administration and leaves the folder. The sole administrator must first
    /// name an administrator, or this is refused.
    /// </summary>
    public async System.Threading.Tasks.Task LeaveAsAdministratorAsync(string successorId, TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState state) = VaultFor(selection);

        if (!state.IsOwner)
        {
            throw new TeamException(TeamError.NotAllowed);
        }

        TeamFolderState current = state;

        // Only the existence of some successor is checked here; successorId itself is passed
        // straight to the vault.
        if (IsLastOwner(state))
        {
            if (TeamPresentation.Successors(state).Count == 0)
            {
                throw new TeamException(TeamError.NoSuccessor);
            }

            current = await vault.MakeOwnerAsync(successorId, state);
            Replace(current, selection);
        }

        // Unlike LeaveFolderAsync, a failed record throws before the drop, so the folder stays on
        // this machine.
        await vault.RecordAsync(current, "leave", null, null,
            current.Me.Id, current.Me.Name, null, null);

        DropFolder(state.Id, keepEmptyTeam: false);
        Notify();
    }

    /// <summary>
    /// The folders of a team whose administration this machine alone holds, with the member
    /// who would receive it by default on leaving.
    /// </summary>
    public IReadOnlyList<(TeamFolderState Folder, TeamMember Successor)> AdministeredFolders(System.Guid teamId)
    {
        if (!_snapshots.TryGetValue(teamId, out TeamSnapshot snapshot))
        {
            return [];
        }

        List<(TeamFolderState, TeamMember)> folders = [];

        folders.AddRange(snapshot.Folders
            .Where(IsLastOwner)
            .Select(f => (f, TeamPresentation.DefaultSuccessor(f))));

        return folders;
    }

    /// <summary>
    /// Gives up a team on this machine after passing on any administration that this machine
    /// holds. A folder without a successor is left as it stands (3.9.5).
    /// </summary>
    public async System.Threading.Tasks.Task LeaveTeamAsync(System.Guid teamId)
    {
        if (Team(teamId) is null)
        {
            return;
        }

        // The administration is passed on against the freshly read heads.
        await RefreshAsync(force: true);

        foreach ((TeamFolderState state, TeamMember successor) in AdministeredFolders(teamId))
        {
            // A folder with no default successor is skipped here and left as it stands; Forget
            // still removes it from this machine.
            if (successor is not null)
            {
                await LeaveAsAdministratorAsync(
                    successor.Id, new TeamSelection(teamId, state.Id));
            }
        }

        // What remains with other members is left the ordinary way, by recording the exit.
        if (_snapshots.TryGetValue(teamId, out TeamSnapshot snapshot))
        {
            // Only folders that still have other members get a recorded exit; a folder with one
            // member is simply forgotten. The list is copied because leaving removes folders from
            // the snapshot.
            foreach (TeamFolderState folder in snapshot.Folders.Where(f => f.Members.Count > 1).ToList())
            {
                await LeaveFolderAsync(new TeamSelection(teamId, folder.Id));
            }
        }

        Forget(teamId);
    }

    /// <summary>
    /// The credentials whose passwords the others must update once this member has left.
    /// 
    /// A query <i>before</i> writing, over the state as it currently is. <c>null</c> when
    /// the folder cannot be acted upon from here; a failure then is left to
    /// <see cref="RemoveMemberAsync"/>, which names it.
    /// </summary>
    public TeamDepartureReport DeparturePreview(string member, TeamSelection selection)
    {
        TeamFolderState state = Folder(selection);

        try
        {
            (TeamVault vault, _) = VaultFor(selection);
            return vault.PasswordsToChange(member, state);
        }
        catch (TeamException)
        {
            return null;
        }
    }

    public async System.Threading.Tasks.Task<TeamDepartureReport> RemoveMemberAsync(string member, TeamSelection selection)
    {
        return await RereadOnConflictAsync(() => RemoveMemberOnceAsync(member, selection));
    }

    private async System.Threading.Tasks.Task<TeamDepartureReport> RemoveMemberOnceAsync(
        string member, TeamSelection selection)
    {
        (TeamVault vault, TeamFolderState state) = VaultFor(selection);
        (TeamFolderState next, TeamDepartureReport report) = await vault.RemoveMemberAsync(member, state);

        Replace(next, selection);

        if (!_local.TryGetValue(state.Id, out TeamFolderLocal local))
        {
            _local[state.Id] = local = new TeamFolderLocal();
        }

        // Merged, not replaced: a password still to change from an earlier exit must not
        // be forgotten because a newer exit had nothing to add. A new entry takes
        // the place of the older one.
        HashSet<string> ids = report.Passwords.Select(p => p.CredentialId).ToHashSet();
        local.ToChange.RemoveAll(p => ids.Contains(p.CredentialId));
        local.ToChange.AddRange(report.Passwords);

        PersistLocal();
        Notify();
        return report;
    }

    /// <summary>Called by the application once the password is effectively updated.</summary>
    public void MarkChanged(string credentialId, TeamSelection selection)
    {
        if (_local.TryGetValue(selection.Folder, out TeamFolderLocal local))
        {
            local.ToChange.RemoveAll(p => p.CredentialId == credentialId);
        }

        // This is persisted and notified even when the folder has no local state.
        PersistLocal();
        Notify();
    }

    // --- Content changes ---

    /// <summary>
    /// Builds a <see cref="TeamItemData"/> for a session and writes it to the folder.
    /// </summary>
    public async System.Threading.Tasks.Task SaveSessionAsync(Session session, TeamSelection selection,
        string path = null)
    {
        await WriteAsync(selection, (vault, state) =>
            vault.PutAsync("session", session.Id, TeamItemData.ForSession(session), state,
                session.DisplayName, path));
    }

    /// <summary>
    /// Saves a credential of the folder. <paramref name="password"/> is the password entered
    /// by the member, <c>null</c> to keep the one the folder holds.
    /// </summary>
    public async System.Threading.Tasks.Task SaveCredentialAsync(Credential credential, string password,
        TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) =>
        {
            // A null password keeps the folder's current one, or an empty string when the folder
            // has none.
            string previous = state.Credentials.FirstOrDefault(c => c.Id == credential.Id)?.Password;
            System.Text.Json.JsonElement data = TeamItemData.ForCredential(credential, password ?? previous ?? "");
            return vault.PutAsync("credential", credential.Id, data, state, credential.Name);
        });

        // A password entered here is a changed one: it no longer waits to be changed after
        // a departure.
        if (password is not null)
        {
            // Credential ids are compared as "D"-formatted strings.
            MarkChanged(credential.Id.ToString("D"), selection);
        }
    }

    public async System.Threading.Tasks.Task DeleteSessionAsync(System.Guid sessionId, TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) =>
            vault.DeleteAsync("session", sessionId, state,
                state.Sessions.FirstOrDefault(s => s.Id == sessionId)?.Session.DisplayName ?? ""));
    }

    public async System.Threading.Tasks.Task DeleteCredentialAsync(System.Guid credentialId, TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) =>
            vault.DeleteAsync("credential", credentialId, state,
                state.Credentials.FirstOrDefault(c => c.Id == credentialId)?.Credential.Name ?? ""));
    }

    public async System.Threading.Tasks.Task CreateSubfolderAsync(string path, TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) => vault.CreateSubfolderAsync(path, state));
    }

    public async System.Threading.Tasks.Task RenameSubfolderAsync(string path, string name, TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) => vault.RenameSubfolderAsync(path, name, state));
    }

    public async System.Threading.Tasks.Task DeleteSubfolderAsync(string path, TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) => vault.DeleteSubfolderAsync(path, state));
    }

    public async System.Threading.Tasks.Task MoveAsync(IEnumerable<System.Guid> ids, string path, TeamSelection selection)
    {
        await WriteAsync(selection, (vault, state) => vault.MoveAsync(ids, path, state));
    }

    /// <summary>
    /// Records an action in the journal only, without altering the content. Signed in the
    /// name of this machine's identity.
    /// </summary>
    public async System.Threading.Tasks.Task RecordAsync(string action, System.Guid? item, string name,
        TeamSelection selection)
    {
        try
        {
            (TeamVault vault, TeamFolderState state) = WritableVaultFor(selection);

            await vault.RecordAsync(state, action, item?.ToString("D"), name);
        }
        catch (System.Exception error) when (error is not System.OperationCanceledException)
        {
            // A journal record is best effort.
        }
    }

    /// <summary>
    /// Resolves the credential of a session from the folder's credentials. Returns
    /// <c>null</c> when nothing usable is known (the interface suggests linking one).
    /// </summary>
    public (Credential Credential, string Password)? Login(TeamSessionItem item, TeamSelection selection)
    {
        TeamFolderState folder = Folder(selection);

        if (folder is null || item.Session.CredentialId is not { } id
            || folder.Credentials.FirstOrDefault(c => c.Id == id) is not { } credential)
        {
            return null;
        }

        // An empty password is read as none (6.0.6).
        return (credential.Credential, credential.Password.Length == 0 ? null : credential.Password);
    }

    /// <summary>
    /// The session to use for an open: the team's one, except that when the credential it
    /// refers to cannot be resolved, it is opened without one (6.0.6).
    /// </summary>
    public Session SessionToOpen(TeamSessionItem item, TeamSelection selection)
    {
        // The returned session is a clone with no credential; the item's own session is not
        // modified here.
        if (item.Session.CredentialId is not null && Login(item, selection) is null)
        {
            Session unsecured = item.Session.Clone();
            unsecured.CredentialId = null;
            return unsecured;
        }

        return item.Session;
    }

    /// <summary>
    /// Checks the folder's head first and refreshes when it moved. The mutation is then
    /// applied through a storage that records the names it writes. When the result names
    /// another relay, those files are removed, the folders are read again and the mutation
    /// is applied once more on the fresh state; if nothing moved meanwhile, the conflict is
    /// reported.
    /// </summary>
    private async System.Threading.Tasks.Task WriteAsync(TeamSelection selection,
        Func<TeamVault, TeamFolderState, System.Threading.Tasks.Task<TeamFolderState>> work)
    {
        (TeamVault vault, TeamFolderState state) = WritableVaultFor(selection);

        bool conflicted;

        try
        {
            // A relay read that fails counts as moved, the same as a different head relay. Either
            // way the folders are re-read before anything is written.
            conflicted = (await vault.StateOfAsync(state.Id)).Head.Relay != state.Head.Relay;
        }
        catch (TeamException)
        {
            conflicted = true;
        }

        if (conflicted)
        {
            await RefreshAsync();
            (vault, state) = WritableVaultFor(selection);
        }

        // The names written through this are what is removed if the write has to be redone.
        WrittenNames written = new(vault.Storage);

        // The mutation writes through this wrapper so the names it creates are known. If the
        // result has moved to another relay, those exact files are the ones deleted before the
        // mutation is replayed.
        TeamFolderState result = await work(vault.MovedTo(written), state);

        if (result.Head.Relay == state.Head.Relay)
        {
            Replace(result, selection);
            return;
        }

        foreach (string name in written.Names)
        {
            await vault.Storage.DeleteAsync(name);
        }

        await RefreshAsync();

        (TeamVault freshVault, TeamFolderState freshState) = WritableVaultFor(selection);

        // After the re-read the relay is still the one the first attempt started from. Replaying
        // would hit the same conflict, so the conflict is thrown.
        if (freshState.Head.Relay == state.Head.Relay)
        {
            // Nothing moved: the conflict is reported rather than retried.
            throw new TeamException(TeamError.Conflict);
        }

        // The replay runs once, on the fresh state, without the name tracking; its result is taken
        // as it comes.
        TeamFolderState replayed = await work(freshVault, freshState);

        Replace(replayed, selection);
    }
}
