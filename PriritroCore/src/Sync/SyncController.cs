using System.Text;
using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Relay;

namespace Priritro.Core.Sync;

/// <summary>
/// The single coordinator of the synchronized account in the application: the
/// configuration, the published status, the key stored in the vault,
/// the pass scheduler and the connection to the data sets.
/// </summary>
public sealed class SyncController : IDisposable
{
    /// <summary>Refresh interval of this device's file on the relay, in milliseconds (7 days).</summary>
    public const long RelayRefreshInterval = 604800000L;

    private readonly SyncLocalData _data;
    private readonly ISyncPersistence _persistence;
    private readonly Func<string?> _licenseToken;
    private readonly Func<SyncKeyMaterial, ISyncStorage> _relayStorage;
    private readonly string _backupDirectory;
    private readonly string _deviceName;
    private readonly TimeProvider _clock;
    private string? _licenseForRelay;
    private SyncEngine? _engine;

    /// <summary>
    /// Name under which the relay storage appears.
    /// </summary>
    public static string StorageName => "Relais Priritro (relais.example)";

    /// <summary>Other machines of the account, as last seen at the last pass.</summary>
    public IReadOnlyList<SyncDeviceSummary> Devices { get; private set; } = Array.Empty<SyncDeviceSummary>();

    /// <summary>Anomalies set aside during the last pass.</summary>
    public IReadOnlyList<SyncIssue> Issues { get; private set; } = Array.Empty<SyncIssue>();

    /// <summary>Report of the last completed pass.</summary>
    public SyncReport LastReport { get; private set; } = new();

    /// <summary>
    /// The pending approvals of the whole account (all devices together),
    /// sorted deterministically — exposed as data only: the approval dialogs themselves
    /// belong to the interface, which looks them up by their stable identifier.
    /// </summary>
    public IReadOnlyList<SyncPendingApproval> PendingApprovals { get; private set; } = Array.Empty<SyncPendingApproval>();

    public SyncController(SyncLocalData data, ISyncPersistence persistence, Func<string?> licenseToken,
                          string backupDirectory, string? deviceName = null,
                          Func<SyncKeyMaterial, ISyncStorage>? relayStorage = null, TimeProvider? clock = null)
    {
        _data = data; _persistence = persistence; _licenseToken = licenseToken;
        _backupDirectory = backupDirectory; _deviceName = deviceName ?? Environment.MachineName;
        _clock = clock ?? TimeProvider.System;
        // The default storage reads _licenseForRelay each time it needs the token, not once at
        // construction. Every path that reaches the relay therefore refreshes that field first.
        _relayStorage = relayStorage ?? (key => new RelaySyncStorage(
            key, () => _licenseForRelay, null, null, null));

        Categories = LoadCategories();
        Enabled = LoadEnabled();
    }

    /// <summary>Whether synchronization is wanted on this device.</summary>
    public bool Enabled { get; private set; }

    /// <summary>The categories synchronized.</summary>
    public SyncCategories Categories { get; private set; }

    /// <summary>Current status.</summary>
    public SyncStatusKind Status { get; private set; }

    /// <summary>Failure behind the current status, or null when there is none.</summary>
    public RelayFailure? Failure { get; private set; }

    /// <summary>Moment of the last completed pass, or null if none has run.</summary>
    public DateTimeOffset? LastSync { get; private set; }

    /// <summary>Background retirement of this device's file under a previous key, if one was started.</summary>
    public Task? Retiring { get; private set; }

    /// <summary>Name of this device.</summary>
    public string DeviceName => _deviceName;

    /// <summary>Raised whenever the state changes — the interface is rebuilt each time.</summary>
    public event Action? Changed;

    /// <summary>
    /// Whether the license enables sync: only the presence of a token counts (signature
    /// and validity are the licensed client's business, not ours). Read on every call,
    /// never cached.
    /// </summary>
    public bool IsLicensed
    {
        // An empty token counts as no license.
        get { var token = _licenseToken(); return token is not null && token.Length > 0; }
    }

    public static RelayFailure PlusRequiredFailure => new(RelayProblem.PlusRequired,
        RelayFailure.MessageFor(RelayProblem.PlusRequired, RelayContext.Sync),
        RelayAction.OpenPlus, IsTransient: false, DebugCode: "plus_required");

    private void Raise() => Changed?.Invoke();

    /// <summary>Starts (or restarts) the synchronization if it is wanted and the key is there.</summary>
    public void Start()
    {
        // A running engine makes this a no-op. Restarting requires Stop first.
        if (!Enabled || _engine is not null) return;
        if (!IsLicensed) { SetStatus(SyncStatusKind.Failed, PlusRequiredFailure); return; }
        var key = StoredKey();
        if (key is null) { SetStatus(SyncStatusKind.Failed, RelayFailure.Plain(L.T("La clé de synchronisation n'est plus dans le coffre de ce PC. Saisissez-la de nouveau."), "vault:missing_key")); return; }
        Launch(key);
    }

    private void SetStatus(SyncStatusKind status, RelayFailure? failure = null)
    {
        Status = status;
        Failure = failure;
        Raise();
    }

    /// <summary>Creates a new key from cryptographic entropy.</summary>
    /// <param name="cancel">Cancels the key check on the box.</param>
    public async Task<SyncKeyMaterial> MakeNewKeyAsync(CancellationToken cancel = default)
    {
        if (!IsLicensed) throw new SyncSetupException(SyncSetupErrorKind.PlusRequired);
        var key = SyncKeyMaterial.Generate();
        _licenseForRelay = _licenseToken();
        // Listing files only checks that the relay accepts this key and license. The result is
        // ignored, and the new key is not stored here.
        try { await RelayOf(key).ListFilesAsync(cancel); }
        catch (Exception ex) when (ex is RelayException or HttpRequestException)
        { throw new SyncSetupException(SyncSetupErrorKind.RelayUnavailable, Fault: FailureFor(ex)); }
        return key;
    }

    private ISyncStorage RelayOf(SyncKeyMaterial key) => _relayStorage(key);

    /// <summary>
    /// Turns sync on with this key: the key is stored and sync starts.
    /// </summary>
    public void Activate(SyncKeyMaterial key)
    {
        if (!IsLicensed) throw new SyncSetupException(SyncSetupErrorKind.PlusRequired);
        // The previous key and device id must be read before SaveKey overwrites the vault and
        // before Stop clears _engine. Both are needed to retire the old file.
        var previous = StoredKey();
        var previousDevice = CurrentDeviceId();
        if (!SaveKey(key)) throw new SyncSetupException(SyncSetupErrorKind.Vault);
        RetireOwnFile(previous, previousDevice, key);
        Enabled = true;
        SaveConfig();
        Stop();
        Launch(key);
    }

    private static SyncKeyMaterial ParseKey(string keyText)
    {
        try { return new SyncKeyMaterial(SyncKeyCode.Parse(keyText)); }
        catch (SyncKeyFormatException ex) { throw new SyncSetupException(SyncSetupErrorKind.InvalidKey, ex.Error); }
    }

    /// <summary>
    /// Starts synchronization with the key of an existing account: the key is tested on its box
    /// before being adopted, with no local import in between.
    /// </summary>
    public async Task JoinAsync(string keyText, CancellationToken cancel = default)
    {
        if (!IsLicensed) throw new SyncSetupException(SyncSetupErrorKind.PlusRequired);
        var key = ParseKey(keyText);
        _licenseForRelay = _licenseToken();
        IReadOnlyList<SyncRemoteFile> files;
        try { files = await RelayOf(key).ListFilesAsync(cancel); }
        catch (Exception ex) when (ex is RelayException or HttpRequestException)
        { throw new SyncSetupException(SyncSetupErrorKind.RelayUnavailable, Fault: FailureFor(ex)); }
        // A key whose box holds no file is refused rather than adopted.
        if (files.Count == 0) throw new SyncSetupException(SyncSetupErrorKind.BoxEmpty);
        Activate(key);
    }

    /// <summary>
    /// Replaces the key: stored and syncing again, same categories.
    /// </summary>
    public void EnterNewKey(string keyText)
    {
        var key = ParseKey(keyText);
        // The key is parsed first, so a malformed key is rejected even while sync is off.
        if (!Enabled) return; // sync off: nothing is stored
        var previous = StoredKey();
        var previousDevice = CurrentDeviceId();
        if (!SaveKey(key)) throw new SyncSetupException(SyncSetupErrorKind.Vault);
        RetireOwnFile(previous, previousDevice, key);
        Stop();
        Launch(key);
    }

    /// <summary>This device within the account: the running engine's, otherwise the stored state's.</summary>
    private string? CurrentDeviceId() => _engine?.DeviceId
        ?? (_persistence.Read(SyncSlot.State) is { } bytes ? SyncState.FromBytes(bytes)?.DeviceId : null);

    /// <summary>
    /// Retires this device's file under the old key after a change of key, in the background.
    /// Skipped if the key does not change or if the license or the device is missing.
    /// </summary>
    private void RetireOwnFile(SyncKeyMaterial? previous, string? deviceId, SyncKeyMaterial replacement)
    {
        // Retiring is skipped when the key id does not change, because the file to delete would be
        // the one the new key still uses.
        if (previous is null || deviceId is null
            || previous.KeyId.AsSpan().SequenceEqual(replacement.KeyId.AsSpan())) return;
        var license = _licenseToken();
        if (license is null || license.Length == 0) return;
        _licenseForRelay = license;
        // This task is not awaited here. It keeps running after Stop and is exposed through
        // Retiring for whoever needs to wait on it.
        Retiring = SyncEngine.RetireOwnFileAsync(deviceId, RelayOf(previous));
    }

    /// <summary>
    /// SSH host keys proposed by the other devices of the account, not yet accepted here —
    /// exposed as data only: the decision belongs to the dialog and to the caller.
    /// </summary>
    public IReadOnlyList<SyncKnownHosts.Entry> SshHostKeyProposals { get; private set; } = Array.Empty<SyncKnownHosts.Entry>();

    /// <summary>Recomputes the visible proposals from the shared vault and the local known_hosts.</summary>
    public void RefreshSshHostKeyProposals(bool raise = true)
    {
        var path = _data.KnownHostsFile;
        // With no known_hosts path or no shared proposals, the list is empty.
        SshHostKeyProposals = path is not null && _data.SshProposals is { } proposals
            ? proposals.Pending(path)
            : new List<SyncKnownHosts.Entry>();
        if (raise) Raise();
    }

    /// <summary>Accepts one proposal: written into known_hosts, removed from the shared vault.</summary>
    public void AcceptSshHostKey(SyncKnownHosts.Entry entry)
    {
        var path = _data.KnownHostsFile;
        if (path is null || _data.SshProposals is not { } proposals) return;
        proposals.Accept(entry, path);
        RefreshSshHostKeyProposals();
    }

    /// <summary>Dismisses one proposal without accepting it here.</summary>
    public void DismissSshHostKey(SyncKnownHosts.Entry entry)
    {
        _data.SshProposals?.Dismiss(entry);
        RefreshSshHostKeyProposals();
    }

    /// <summary>One-shot device flag: the next pass republishes everything.</summary>
    public void RepublishHere()
    {
        _engine?.AllowRepublish();
        RequestSync(TimeSpan.Zero, manual: true);
    }

    /// <summary>Disables synchronization on this device and forgets what is stored locally.</summary>
    public void Disable()
    {
        // Before the state is erased: purge the secrets kept for the account.
        if (_engine is { } engine)
            foreach (var secret in engine.State.RetainedSecrets.Keys)
                if (Guid.TryParse(secret, out var id)) _data.Credentials.PurgeSecret(id);
        Stop();
        // The secrets slot holds both the sync key and the local hash key. Both are forgotten.
        _persistence.Write(SyncSlot.Secrets, null);
        _persistence.Write(SyncSlot.State, null);
        Enabled = false;
        SaveConfig();
        _failures = 0;
        Devices = Array.Empty<SyncDeviceSummary>();
        Issues = Array.Empty<SyncIssue>();
        LastSync = null;
        LastReport = new SyncReport();
        PendingApprovals = Array.Empty<SyncPendingApproval>();
        SshHostKeyProposals = Array.Empty<SyncKnownHosts.Entry>();
        SetStatus(SyncStatusKind.Off);
    }

    /// <summary>Modifies which categories are synchronized.</summary>
    public void SetCategories(SyncCategories categories)
    {
        Categories = categories;
        SaveConfig();
        if (_engine is not null) _engine.Categories = categories;
        // This is an automatic request, so the minimum interval can lengthen the 0.5 s delay. It
        // does nothing when no engine is running.
        RequestSync(TimeSpan.FromSeconds(0.5));
        Raise();
    }

    /// <summary>Requests an immediate pass (manual, Synchroniser now menu).</summary>
    public void SyncNow() => RequestSync(TimeSpan.Zero, manual: true);

    /// <summary>Confirms the pending deletions and runs a pass with the mass-deletion safeguard disabled.</summary>
    public void ConfirmPendingDeletions() => RequestSync(TimeSpan.Zero, allowMassDeletion: true, manual: true);

    /// <summary>Warns that the local data has changed (debounced).</summary>
    public void NotifyLocalChange()
    {
        // Each change cancels the pending request. A burst of changes yields one pass 3 s after
        // the last one, or later under the minimum interval.
        if (_engine is not null) RequestSync(ChangeDelay);
    }

    /// <summary>
    /// Runs a pass now and returns when it ends (used by the GUI to await completion
    /// and by the tests), ignoring the minimum interval.
    /// </summary>
    public Task PassAsync(bool allowMassDeletion = false, CancellationToken cancel = default)
        => RunSyncAsync(allowMassDeletion, cancel);

    // ------------------------------------------------------------------
    //  Key access
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the key from the vault once the caller has authorized it.
    /// </summary>
    public async Task<SyncKeyReveal> RevealKeyAsync(Func<Task<bool>> authorize)
    {
        // The authorize callback runs only when sync is enabled. Denied covers both "disabled" and
        // "refused".
        if (!Enabled || !await authorize()) return new(SyncKeyReveal.Outcome.Denied, null);
        var key = StoredKey();
        return key is null ? new(SyncKeyReveal.Outcome.Missing, null) : new(SyncKeyReveal.Outcome.Key, key);
    }

    /// <summary>
    /// Ordinal ordering by type, then title, then id gives the same order on every machine and
    /// every run, since id breaks all ties.
    /// </summary>
    private void RefreshApprovals() => PendingApprovals = _engine is { } engine
        ? new List<SyncPendingApproval>(engine.State.Pending.Values)
            .OrderBy(p => p.Type, StringComparer.Ordinal)
            .ThenBy(p => p.Title, StringComparer.Ordinal)
            .ThenBy(p => p.Id, StringComparer.Ordinal).ToList()
        : Array.Empty<SyncPendingApproval>();

    // ------------------------------------------------------------------
    //  Pending approvals
    // ------------------------------------------------------------------

    /// <summary>
    /// Validates pending approvals and propagates them to the other devices at the next pass.
    /// </summary>
    public async Task ApproveAsync(IEnumerable<string> ids)
    {
        if (_engine is not { } engine) return;
        await ExclusiveAsync(() =>
        {
            try { engine.Approve(ids); SetStatus(SyncStatusKind.UpToDate); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus(SyncStatusKind.Failed, FailureFor(ex)); }
            return Task.CompletedTask;
        });
        RefreshApprovals();
        Raise();
        // Approvals trigger a pass so that the other devices receive them. Dismissals below stay
        // local and trigger none.
        RequestSync(TimeSpan.Zero, manual: true);
    }

    /// <summary>Drops pending approvals without propagating them elsewhere.</summary>
    public async Task DismissAsync(IEnumerable<string> ids)
    {
        if (_engine is not { } engine) return;
        await ExclusiveAsync(() =>
        {
            try { engine.Dismiss(ids); SetStatus(SyncStatusKind.UpToDate); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus(SyncStatusKind.Failed, FailureFor(ex)); }
            return Task.CompletedTask;
        });
        RefreshApprovals();
        Raise();
    }

    // ------------------------------------------------------------------
    //  Scheduler
    // ------------------------------------------------------------------

    /// <summary>Minimum interval between two automatic passes of this device.</summary>
    public static readonly TimeSpan AutomaticMinimumInterval = TimeSpan.FromSeconds(5);

    /// <summary>Delay between a local change and the pass that it triggers.</summary>
    public static readonly TimeSpan ChangeDelay = TimeSpan.FromSeconds(3);

    private CancellationTokenSource? _pending;   // pass upon request
    private CancellationTokenSource? _poll;      // periodic recheck
    private int _failures;
    private DateTimeOffset? _lastPassEnd;
    private bool _isRunning;
    private bool _runAgain;

    private void RequestSync(TimeSpan wanted, bool allowMassDeletion = false, bool manual = false)
    {
        if (_engine is null) return;
        var delay = wanted;
        if (!manual && _lastPassEnd is { } ended)
        {
            // An automatic request waits at least until five seconds after the previous pass
            // ended. Example: a pass ended at 10:00:00 and a change is noticed at 10:00:04 with
            // wanted = 3 s. The remaining time is 1 s, which is under 3 s, so the delay stays 3 s.
            // Manual requests skip this.
            var remaining = ended + AutomaticMinimumInterval - _clock.GetUtcNow();
            if (remaining > delay) delay = remaining;
        }
        // Only the latest request survives. Any earlier waiting request is cancelled, along with
        // its allowMassDeletion flag, and the new one sets its own.
        _pending?.Cancel();
        var token = (_pending = new CancellationTokenSource()).Token;
        RunLaterAsync(delay, allowMassDeletion, token);
    }

    private async Task RunLaterAsync(TimeSpan delay, bool allowMassDeletion, CancellationToken token)
    {
        try
        {
            if (delay > TimeSpan.Zero) await Task.Delay(delay, _clock, token);
            if (token.IsCancellationRequested) return;
            // Once a delayed pass starts, it runs with no token. A later RequestSync cancels only
            // passes still waiting, never one in progress.
            await RunSyncAsync(allowMassDeletion, CancellationToken.None);
        }
        catch (OperationCanceledException) { }
    }

    private async Task RunSyncAsync(bool allowMassDeletion, CancellationToken cancel)
    {
        if (_engine is not { } engine) return;
        // A request that arrives during a pass is not dropped or run in parallel. It sets
        // _runAgain, and the finally block below turns any number of such requests into one
        // follow-up pass.
        if (_isRunning) { _runAgain = true; return; }
        _licenseForRelay = _licenseToken();
        // The license is checked on every pass. Without it, the status turns Failed and a poll is
        // still scheduled, so passes resume once a token reappears.
        if (_licenseForRelay is not { Length: > 0 })
        {
            SetStatus(SyncStatusKind.Failed, PlusRequiredFailure);
            SchedulePoll();
            return;
        }
        // The flag is set only after the license check, so that early return cannot leave it set.
        _isRunning = true;
        SetStatus(SyncStatusKind.Syncing);
        try
        {
            var report = await engine.SyncAsync(allowMassDeletion, cancel);
            LastReport = report;
            Devices = report.Devices;
            Issues = report.Issues;
            LastSync = engine.State.LastSyncAt;
            RefreshApprovals();
            RefreshSshHostKeyProposals(raise: false);
            _failures = 0;
            SetStatus(SyncStatusKind.UpToDate);
        }
        catch (OperationCanceledException) { SetStatus(LastSync is null ? SyncStatusKind.NeverSynced : SyncStatusKind.UpToDate); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // _failures counts consecutive failed passes. It is reset by any successful pass or
            // relaunch, and it drives both the poll delay and what the status shows.
            _failures++;
            ShowPassFailure(ex);
            // The remote file was modified between download and upload: just one more pass and it does not happen again.
            if (ex is RelayException { Kind: RelayErrorKind.Conflict } && _failures <= 2) _runAgain = true;
        }
        finally
        {
            _isRunning = false;
            // The end time is recorded after failures too. The minimum interval therefore also
            // spaces out retries.
            _lastPassEnd = _clock.GetUtcNow();
            SchedulePoll();
            // The follow-up is an automatic request of 1 s. The five-second minimum still applies,
            // so it runs about 5 s after this pass ended.
            if (_runAgain) { _runAgain = false; RequestSync(TimeSpan.FromSeconds(1)); }
        }
    }

    /// <summary>
    /// Turns a failure of the pass into what the interface shows.
    /// </summary>
    public static RelayFailure FailureFor(Exception error, TimeSpan? retryIn = null)
        => RelayFailure.Make(error, RelayContext.Sync, retryIn);

    private void ShowPassFailure(Exception error)
    {
        // The retry time shown is the delay of the next poll. Example: after the first failure
        // _failures = 1, so it shows 240 s.
        var fault = FailureFor(error, PollDelay(_failures));
        RelayLog.Record(fault, RelayContext.Sync, _failures);
        // A transient failure on the first try is not shown. The status falls back to never-synced
        // or up-to-date, and Failed appears only from the second consecutive failure.
        if (fault.IsTransient && _failures < 2)
            SetStatus(LastSync is null ? SyncStatusKind.NeverSynced : SyncStatusKind.UpToDate);
        else
            SetStatus(SyncStatusKind.Failed, fault);
    }

    /// <summary>
    /// Manual action refused by the box (removing a device, changing the key):
    /// failure and status updated, and the error is logged rather than lost.
    /// </summary>
    private void ShowActionFailure(Exception error)
    {
        var fault = FailureFor(error);
        RelayLog.Record(fault, RelayContext.Sync, consecutive: 1);
        if (fault.IsTransient)
            SetStatus(LastSync is null ? SyncStatusKind.NeverSynced : SyncStatusKind.UpToDate);
        else
            SetStatus(SyncStatusKind.Failed, fault);
    }

    /// <summary>Increasing delay of the automatic pass after failures.</summary>
    public static TimeSpan PollDelay(int failures) => failures switch
    {
        <= 0 => TimeSpan.FromSeconds(30), 1 => TimeSpan.FromSeconds(240),
        2 => TimeSpan.FromSeconds(480), 3 => TimeSpan.FromSeconds(900), _ => TimeSpan.FromSeconds(1800),
    };

    private void SchedulePoll()
    {
        // Only one poll is ever waiting, since the previous one is cancelled first.
        _poll?.Cancel();
        if (_engine is null) return;
        var token = (_poll = new CancellationTokenSource()).Token;
        PollLaterAsync(PollDelay(_failures), token);
    }

    private async Task PollLaterAsync(TimeSpan delay, CancellationToken token)
    {
        // The poll issues an automatic request, so the minimum interval still applies.
        try { await Task.Delay(delay, _clock, token); RequestSync(TimeSpan.Zero); }
        catch (OperationCanceledException) { }
    }

    private async Task<T> ExclusiveAsync<T>(Func<Task<T>> body)
    {
        while (_isRunning) await Task.Delay(50);
        _isRunning = true;
        // Bodies set the final status themselves. This only marks the work in progress.
        SetStatus(SyncStatusKind.Syncing);
        try { return await body(); }
        finally { _isRunning = false; _lastPassEnd = _clock.GetUtcNow(); SchedulePoll(); }
    }

    private async Task ExclusiveAsync(Func<Task> body)
    {
        await ExclusiveAsync(async () => { await body(); return 0; });
    }

    /// <summary>Deletes a device of the account from the box and from the state. No-op if the sync is off.</summary>
    public async Task RemoveDeviceAsync(string id, CancellationToken cancel = default)
    {
        if (_engine is not { } engine) return;
        try
        {
            _licenseForRelay = _licenseToken();
            await ExclusiveAsync(() => engine.RemoveDeviceAsync(id, cancel));
            // The removed device disappears from the list at once, without waiting for the next
            // pass.
            Devices = new List<SyncDeviceSummary>(Devices.Where(d => d.Id != id));
            SetStatus(SyncStatusKind.UpToDate);
            RequestSync(TimeSpan.Zero, manual: true);
        }
        catch (Exception ex) when (ex is RelayException or SyncManagementException or HttpRequestException)
        {
            ShowActionFailure(ex);
            // The failure is shown and also rethrown, so the caller sees it too.
            throw;
        }
    }

    /// <summary>
    /// Changes the key of the account: the key is stored and the change run
    /// (upload of the new file, delete of the old one, counter to zero).
    /// </summary>
    public async Task<int> ChangeKeyAsync(SyncKeyMaterial newKey, CancellationToken cancel = default)
    {
        if (_engine is not { } engine) return 0;
        // A pass under way saves the vault too: the key is written once it has ended.
        while (_isRunning) await Task.Delay(50);
        // The raw vault bytes are kept so that a failure can restore the whole slot, hash key
        // included. If the slot was empty, nothing is restored and the new key stays in the vault.
        var stored = _persistence.Read(SyncSlot.Secrets);
        var previous = stored is not null ? Encoding.UTF8.GetString(stored) : null;
        if (!SaveKey(newKey)) throw new SyncSetupException(SyncSetupErrorKind.Vault);
        try
        {
            _licenseForRelay = _licenseToken();
            var newStorage = RelayOf(newKey);
            // _engine is replaced only after the change succeeds. On failure the old engine and
            // its storage remain in use.
            var (newEngine, retiredOldFiles) = await ExclusiveAsync(() => engine.ChangeKeyAsync(newKey, newStorage, cancel));
            _engine = newEngine;
            _failures = 0;
            SetStatus(SyncStatusKind.UpToDate);
            RequestSync(TimeSpan.Zero, manual: true);
            return retiredOldFiles;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The change failed: the vault goes back to the key still in use.
            if (previous is not null) _persistence.Write(SyncSlot.Secrets, Encoding.UTF8.GetBytes(previous));
            // Only relay, management and file errors update the status. Other exceptions are
            // rethrown as they are.
            if (ex is RelayException or SyncManagementException or HttpRequestException
                or SyncFileException or SyncCounterExhaustedException) ShowActionFailure(ex);
            throw;
        }
    }

    // ------------------------------------------------------------------
    //  Assembly of the engine
    // ------------------------------------------------------------------

    /// <summary>Starts the sync once the key is known (activate/join/start).</summary>
    private void Launch(SyncKeyMaterial key)
    {
        var hashKey = LocalHashKey();
        if (hashKey is null)
        { SetStatus(SyncStatusKind.Failed, RelayFailure.Plain(L.T("Le coffre de ce PC est inaccessible : la synchronisation ne peut pas démarrer."), "vault:hash_key")); return; }
        var engine = new SyncEngine(key, RelayOf(key), _data, Categories,
                                    _persistence, hashKey, _deviceName, _backupDirectory, _clock, null, "windows", null)
        {
            RefreshInterval = RelayRefreshInterval,
            HoldsBackWhenBoxEmptied = true,
        };
        _engine = engine;
        _failures = 0;
        // With no previous end recorded, the first pass of a new engine is not delayed by the
        // minimum interval.
        _lastPassEnd = null;
        // The _subscribed flag keeps relaunches from registering the change handlers twice.
        Subscribe();
        RequestSync(TimeSpan.Zero, manual: true);
    }

    private bool _subscribed;

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        _data.Sessions.Changed += NotifyLocalChange;
        _data.Credentials.Changed += NotifyLocalChange;
        _data.Macros.Changed += NotifyLocalChange;
        _data.Tunnels.Changed += NotifyLocalChange;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        _data.Sessions.Changed -= NotifyLocalChange;
        _data.Credentials.Changed -= NotifyLocalChange;
        _data.Macros.Changed -= NotifyLocalChange;
        _data.Tunnels.Changed -= NotifyLocalChange;
    }

    private void Stop()
    {
        _pending?.Cancel(); _poll?.Cancel();
        _pending = null; _poll = null;
        Unsubscribe();
        _engine = null;
        PendingApprovals = Array.Empty<SyncPendingApproval>();
    }

    public void Dispose() => Stop();

    // ------------------------------------------------------------------
    //  Vault storage
    // ------------------------------------------------------------------

    private SyncValue? ReadSecrets()
    {
        var bytes = _persistence.Read(SyncSlot.Secrets);
        if (bytes is null) return null;
        // Unreadable JSON is treated like an absent slot.
        return TryParse(bytes);
    }

    private static SyncValue? TryParse(byte[] bytes)
    {
        try { return SyncValue.Parse(bytes); }
        catch (JsonException) { return null; }
    }

    private SyncKeyMaterial? StoredKey()
    {
        // A missing or unparseable key reads as null, which Start reports as a key missing from
        // the vault.
        var text = ReadSecrets()?["key"]?.AsString;
        if (text is null) return null;
        try { return new SyncKeyMaterial(SyncKeyCode.Parse(text)); }
        catch (SyncKeyFormatException) { return null; }
    }

    private bool SaveKey(SyncKeyMaterial key)
    {
        try
        {
            // The whole slot is rewritten with only "key" and "hashKey". Keeping the hash key
            // keeps local session hashes valid across key changes.
            var existing = ReadSecrets()?["hashKey"]?.AsString;
            var values = new List<(string Key, SyncValue Value)> { ("key", SyncValue.Of(SyncKeyCode.CompactString(key.Secret))) };
            if (existing is not null) values.Add(("hashKey", SyncValue.Of(existing)));
            _persistence.Write(SyncSlot.Secrets, SyncValue.Object(values.ToArray()).ToBytes());
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return false; }
    }

    /// <summary>
    /// HMAC key of the local sessions (<see cref="SyncLocalSessions"/>), stored in the vault beside the sync key.
    /// Created at the first use; <c>null</c> when it cannot be stored.
    /// </summary>
    private byte[]? LocalHashKey()
    {
        var current = ReadSecrets();
        var stored = current?["hashKey"]?.AsString;
        if (stored is not null)
        {
            try
            {
                var hashKey = Convert.FromHexString(stored);
                // A stored hash key is used only if it decodes to exactly 32 bytes. Otherwise a
                // fresh one replaces it below.
                if (hashKey.Length == 32) return hashKey;
            }
            catch (FormatException) { }
        }
        var fresh = SyncCrypto.RandomBytes(32);
        try
        {
            var values = new List<(string Key, SyncValue Value)> { ("hashKey", SyncValue.Of(SyncCrypto.Hex(fresh))) };
            var existing = current?["key"]?.AsString;
            // The sync key already in the slot is carried over, since the write replaces the whole
            // slot.
            if (existing is not null) values.Add(("key", SyncValue.Of(existing)));
            _persistence.Write(SyncSlot.Secrets, SyncValue.Object(values.ToArray()).ToBytes());
            return fresh;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return null; }
    }

    // ------------------------------------------------------------------
    //  Local configuration
    // ------------------------------------------------------------------

    private SyncCategories LoadCategories()
    {
        var bytes = _persistence.Read(SyncSlot.Config);
        var value = bytes is null ? null : TryParse(bytes);
        // A missing or unreadable config gives the default categories.
        return value is not null ? SyncCategories.FromValue(value["categories"]) : new SyncCategories();
    }

    private bool LoadEnabled()
    {
        var bytes = _persistence.Read(SyncSlot.Config);
        var value = bytes is null ? null : TryParse(bytes);
        // Sync is on only when the config explicitly stores "enabled" as true.
        return value is not null && (value["enabled"]?.AsBool ?? false);
    }

    private void SaveConfig()
    {
        try
        {
            _persistence.Write(SyncSlot.Config, SyncValue.Object(
                ("enabled", SyncValue.Of(Enabled)), ("categories", Categories.ToValue())).ToBytes());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Raise();
    }

    // ------------------------------------------------------------------
    //  Display helpers
    // ------------------------------------------------------------------

    /// <summary>Readable time since the last sync ("à l'instant", "il y a 2 heures"…).</summary>
    public static string AgoText(DateTimeOffset when, DateTimeOffset now)
    {
        var elapsed = now - when;
        // Anything under 45 s, including a future time, reads as "just now". Math.Round rounds
        // halves to even. Example: 90 s is 1.5 minutes, which shows 2 minutes, and 2.5 days shows
        // 2 days.
        if (elapsed < TimeSpan.FromSeconds(45)) return L.T("à l'instant");
        if (elapsed < TimeSpan.FromHours(1))
        {
            var minutes = Math.Max(1, (long)Math.Round(elapsed.TotalMinutes));
            return minutes == 1 ? L.T("il y a 1 minute") : L.F("il y a %lld minutes", minutes);
        }
        if (elapsed < TimeSpan.FromDays(1))
        {
            var hours = Math.Max(1, (long)Math.Round(elapsed.TotalHours));
            return hours == 1 ? L.T("il y a 1 heure") : L.F("il y a %lld heures", hours);
        }
        var days = Math.Max(1, (long)Math.Round(elapsed.TotalDays));
        return days == 1 ? L.T("il y a 1 jour") : L.F("il y a %lld jours", days);
    }

    /// <summary>
    /// Invariant culture keeps digits and signs the same whatever the user's regional settings.
    /// </summary>
    internal static string Number(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
