using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Priritro.Core.Sync;

/// <summary>
/// One device's Cloud Sync: reads every peer file, merges, and publishes this device's file.
/// Construction signs nothing; <see cref="SyncAsync"/> does.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// Dropped at any later point while a tombstone is newer than this many milliseconds, which is
    /// 365 days, the entry stays in the ledger and in published files.
    /// </summary>
    public const ulong ClaimSlack = 16UL;
    public const long TombstoneRetention = 31536000000L;
    /// <summary>
    /// One day in milliseconds. It is both the allowed lead of a file's date over now and the span
    /// of the deletion log.
    /// </summary>
    public const long DeletionWindow = 86400000L;

    /// <summary>
    /// More than ten deletions at once, or more than three that are also more than a tenth of
    /// what the ledger knows, is a mass deletion: held back.
    /// </summary>
    public const int DeletionBudget = 10;

    public const int DeletionBudgetFloor = 3;
    public const int DeletionBudgetPercent = 10;
    public const long SecretRetention = 2592000000L;

    /// <summary>
    /// Example: 2 recent plus 3 new gives 5, which is over the floor of 3. With 40 known items, 500
    /// &gt; 400 and the deletions are held back. With 60 known items, 500 &gt; 600 is false. Any
    /// count of 11 or more is always held back.
    /// </summary>
    public static bool ExceedsDeletionBudget(int recent, int added, int total)
    {
        int count = recent + added;
        return count > DeletionBudget || (count > DeletionBudgetFloor && count * 100 > total * DeletionBudgetPercent);
    }

    public SyncKeyMaterial Key { get; }
    public SyncCategories Categories { get; set; }
    public long? RefreshInterval { get; set; }
    public bool HoldsBackWhenBoxEmptied { get; set; }
    public SyncState State { get; private set; }
    public SyncHasher Hasher { get; }

    private readonly ISyncStorage _storage;
    private readonly SyncLocalData _data;
    private readonly ISyncPersistence _persistence;
    private bool _republishAllowed;
    private readonly string _platform;
    private readonly string _appLabel;
    private readonly TimeProvider _clock;

    /// <summary>
    /// <paramref name="initialState"/> lets the change-key flow build a fresh engine around the
    /// key it is about to switch to. Normal startup omits it and reads the slot.
    /// </summary>
    public SyncEngine(SyncKeyMaterial key, ISyncStorage storage, SyncLocalData data,
        SyncCategories categories, ISyncPersistence persistence, byte[] hashKey, string deviceName,
        string backupDirectory, TimeProvider? clock = null, SyncState? initialState = null,
        string platform = "windows", string? appLabel = null)
    {
        Key = key;
        _storage = storage;
        _data = data;
        Categories = categories;
        _persistence = persistence;
        BackupDirectory = backupDirectory;
        _platform = platform;
        _appLabel = appLabel ?? "Priritro " + Plus.LicenseConfig.AppVersion;
        _clock = clock ?? TimeProvider.System;
        Hasher = new SyncHasher(hashKey);

        SyncState state;
        if (initialState != null)
            state = initialState;
        else
        {
            byte[]? stored = persistence.Read(SyncSlot.State);
            state = (stored != null ? SyncState.FromBytes(stored) : null) ?? SyncState.New(deviceName);
        }
        // A state recorded under another key keeps only the device id. Its counters, ledger,
        // last-seen values and pending items are all discarded.
        if (state.KeyId != null && state.KeyId != SyncCrypto.Hex(key.KeyId))
            state = new SyncState { DeviceId = state.DeviceId, DeviceName = deviceName };
        state.KeyId = SyncCrypto.Hex(key.KeyId);
        state.DeviceName = deviceName;
        Sanitize(state, NowMs);
        // A ledger hashed under another key no longer matches anything this hasher produces.
        if (state.HashScheme == "hmac-sha256-v1" && state.HashKeyCheck != Hasher.Check)
        {
            state.Ledger = [];
            state.LastWrittenDigest = null;
        }
        State = state;
    }

    public string DeviceId => State.DeviceId;

    private long NowMs => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Clamps what <c>state.bin</c> was allowed to say: future dates and burnt counters are dropped.
    /// </summary>
    public static void Sanitize(SyncState state, long nowMs)
    {
        // Values above this cap are treated as corrupt. NextCounter refuses to go past it.
        const ulong cap = SyncFileCodec.MaximumCounter; // 2^53 - 1
        if (state.Counter > cap)
            state.Counter = 0;
        state.LastSeen = state.LastSeen.Where(p => p.Value <= cap)
            .ToDictionary(p => p.Key, p => p.Value);
        // Ledger dates and deletion timestamps may run up to one day ahead of now. Anything later
        // is dropped.
        long latest = nowMs + DeletionWindow;
        state.Ledger = state.Ledger.Where(p => p.Value.Counter <= cap &&
                p.Value.Modified >= 0 && p.Value.Modified <= latest)
            .ToDictionary(p => p.Key, p => p.Value);
        state.DeletionLog = state.DeletionLog.Where(d => d <= latest).ToList();
    }

    public string BackupDirectory { get; }

    /// <summary>Modified-date assignment: now unless the displayed value would go backwards.</summary>
    public static long NextModified(long now, long? previous) =>
        previous is { } prev ? Math.Max(now, prev == long.MaxValue ? prev : prev + 1) : now;

    public static ulong NextCounter(ulong current)
    {
        // Throwing here happens before anything is encoded or written.
        if (current >= SyncFileCodec.MaximumCounter)
            throw new SyncCounterExhaustedException();
        return current + 1;
    }

    /// <summary>One pass over all devices' files.</summary>
    public async Task<SyncReport> SyncAsync(bool allowMassDeletion = false, CancellationToken cancel = default)
    {
        long nowMs = NowMs;
        long latest = nowMs + DeletionWindow;
        var report = new SyncReport();
        string ownName = SyncFileCodec.FileName(State.DeviceId);

        // --- read every peer, check counters, merge --------------------------------
        IReadOnlyList<SyncRemoteFile> listed = await _storage.ListFilesAsync(cancel);
        var decoded = new List<Decoded>();
        foreach (SyncRemoteFile file in listed)
        {
            // Files over 64 MiB are reported but never downloaded.
            if (file.Size > SyncFileCodec.MaximumFileSize)
            {
                report.Issues.Add(new SyncIssue(file.Name, "", SyncIssue.IssueKind.TooLarge, "", (int)Math.Min(file.Size, int.MaxValue)));
                continue;
            }
            // Files whose names do not map to a device id are skipped without an issue.
            if (SyncFileCodec.DeviceIdFromFileName(file.Name) == null)
                continue; // anything else in the folder
            byte[] bytes;
            try
            {
                bytes = await _storage.ReadAsync(file.Name, cancel);
            }
            catch (Exception ex) when (ex is SyncStorageException or IOException or HttpRequestException)
            {
                // No issue is recorded for a read failure. LastSeen for that device is left as it
                // was, so the file is judged afresh next pass.
                continue; // one unreadable file does not stop a pass
            }
            SyncFileCodec.Header header;
            SyncDocument document;
            try
            {
                (header, document) = SyncFileCodec.Decode(bytes, Key, file.Name);
            }
            catch (SyncFileException ex)
            {
                report.Issues.Add(new SyncIssue(file.Name, "", ex.Reason, "", 0));
                continue;
            }
            // The hash covers the raw bytes as stored. It is compared against LastSeenFileHash to
            // catch two different files that share one counter.
            decoded.Add(new Decoded(file.Name, SyncCrypto.Hex(SyncCrypto.Sha256(bytes)), header, document));
        }

        // Never a file from the future.
        decoded = decoded.Where(d =>
        {
            // Headers dated up to one day past now are accepted.
            if (d.Header.WrittenAt <= latest)
                return true;
            report.Issues.Add(new SyncIssue(d.Name, d.Document.Device.Name,
                SyncIssue.IssueKind.Invalid, "date dans le futur", 0));
            return false;
        }).ToList();

        // Never a counter going below the one already seen, and never different content under
        // the same counter.
        decoded = decoded.Where(d =>
        {
            string device = d.Header.DeviceHex;
            if (State.LastSeen.TryGetValue(device, out ulong seen))
            {
                if (d.Header.Counter < seen)
                {
                    report.Issues.Add(new SyncIssue(d.Name, d.Document.Device.Name,
                        SyncIssue.IssueKind.Rollback, "", 0));
                    return false;
                }
                // An equal counter is accepted when no hash was recorded or the hash matches. This
                // lets an unchanged peer file pass every time.
                if (d.Header.Counter == seen && State.LastSeenFileHash.TryGetValue(device, out string? hash)
                    && hash != d.Hash)
                {
                    report.Issues.Add(new SyncIssue(d.Name, d.Document.Device.Name,
                        SyncIssue.IssueKind.DuplicateDeviceId, "", 0));
                    return false;
                }
            }
            return true;
        }).ToList();

        // Of several files carrying the same device, only the furthest along counts.
        var claimed = new Dictionary<string, ulong>();
        // This includes this device's own file. Files that tie on the highest counter both survive
        // this filter.
        foreach (Decoded d in decoded)
            claimed[d.Header.DeviceHex] = Math.Max(claimed.GetValueOrDefault(d.Header.DeviceHex), d.Header.Counter);
        decoded = decoded.Where(d =>
        {
            if (claimed.TryGetValue(d.Header.DeviceHex, out ulong seen) && d.Header.Counter < seen)
            {
                report.Issues.Add(new SyncIssue(d.Name, d.Document.Device.Name,
                    SyncIssue.IssueKind.Rollback, "", 0));
                return false;
            }
            return true;
        }).ToList();

        // The counter comes from the files' headers as well as from state.bin, and from the items
        // of this device the box still holds: a state started afresh under a new key must not
        // publish a file below its own items' counters.
        State.Counter = Math.Max(State.Counter,
            decoded.Where(d => d.Header.DeviceHex == State.DeviceId).Select(d => d.Header.Counter)
                .Concat(decoded.SelectMany(d => d.Document.Items).Where(i => i.Device == State.DeviceId).Select(i => i.Counter))
                .Append(0UL).Max());

        // This device's own file takes part in the merge like any peer's file.
        List<SyncItem> candidates = decoded.SelectMany(d => d.Document.Items).ToList();
        IReadOnlyDictionary<string, SyncItem> remote = SyncMerge.Merge(candidates).Winners;
        // --- local changes since the ledger become this device's candidates ---------
        ulong next = NextCounter(State.Counter);
        IReadOnlyDictionary<string, SyncLocalEntry> locals = _data.Collect(Categories, Hasher);
        foreach ((string id, SyncLocalEntry local) in locals)
        {
            SyncLedgerEntry? known = State.Ledger.GetValueOrDefault(id);
            SyncItem? previous = remote.GetValueOrDefault(id);
            // Held for approval, or unknown to the ledger but already in the box: the box's
            // version is taken, as on a device that just joined.
            if (State.Pending.ContainsKey(id) || (known == null && previous != null))
                continue;
            if (known is { Deleted: false } && known.Hash == local.Hash)
            {
                // Unchanged here: sent again as it was only when the box no longer holds it
                // (a new key, or a box emptied and republished).
                if (previous == null)
                    candidates.Add(new SyncItem(id, local.Type, known.Modified, known.Counter, known.Device, false, local.Data));
                continue;
            }
            long? before = Math.Max(known?.Modified ?? 0L, previous?.Modified ?? 0L);
            candidates.Add(new SyncItem(id, local.Type, NextModified(nowMs, before), next, State.DeviceId, false,
                PreservingUnknownFields(local.Data, local.Type, previous?.Data)));
        }
        // What the ledger holds as here and is gone from the local data was deleted here.
        foreach ((string id, SyncLedgerEntry known) in State.Ledger)
            if (!known.Deleted && known.Hash != null && !locals.ContainsKey(id) && Categories.Includes(known.Type))
                candidates.Add(new SyncItem(id, known.Type, NextModified(nowMs, known.Modified), next, State.DeviceId, true));
        SyncMerge.Result merged = SyncMerge.Merge(candidates);

        // Dismissals and pending repairs only live as long as the value they were recorded against.
        State.Declined = State.Declined
            .Where(p => merged.Winners.TryGetValue(p.Key, out SyncItem? winner)
                && winner.Modified == p.Value.Modified && winner.Device == p.Value.Device)
            .ToDictionary(p => p.Key, p => p.Value);
        // The log holds one timestamp per published deletion. Only the last day counts toward the
        // budget.
        State.DeletionLog = State.DeletionLog.Where(d => d > nowMs - DeletionWindow).ToList();
        State.Pending = State.Pending
            .Where(p => merged.Winners.TryGetValue(p.Key, out SyncItem? winner)
                && winner.Modified == p.Value.Item.Modified && winner.Device == p.Value.Item.Device
                && !winner.Deleted)
            .ToDictionary(p => p.Key, p => p.Value);
        State.Ledger = State.Ledger
            .Where(p => !p.Value.Deleted || !(p.Value.Modified < nowMs - TombstoneRetention))
            .ToDictionary(p => p.Key, p => p.Value);

        // Only deletions of items the ledger still holds as live count. Deletions of unknown ids
        // never count against the budget.
        int added = merged.Winners.Values.Count(i => i.Deleted
            && State.Ledger.TryGetValue(i.Id, out SyncLedgerEntry? known) && !known.Deleted);
        // When held back, the pruned state is saved but nothing is written and LastSeen is not
        // advanced. The same files are judged again next pass. A pass that deletes nothing is not
        // held back by deletions already published.
        if (!allowMassDeletion && added > 0 && ExceedsDeletionBudget(State.DeletionLog.Count, added, State.Ledger.Count))
        {
            report.WithheldDeletions = true;
            report.PendingDeletions = added;
            SaveState();
            return report;
        }
        // Only a device that has published in this box can find it emptied.
        if (!allowMassDeletion && HoldsBackWhenBoxEmptied && !_republishAllowed && State.Counter > 0
            && SyncCategories.BoxIsEmpty(merged.Winners.Values.Where(i => !i.Deleted), decoded.Count))
        {
            report.Issues.Add(new SyncIssue("", null, SyncIssue.IssueKind.BoxEmptied));
            report.WithheldContent = true;
            SaveState();
            return report;
        }

        // --- publish ----------------------------------------------------------------
        List<SyncItem> items = merged.Winners.Values
            .Where(i => !i.Deleted || !(i.Modified < nowMs - TombstoneRetention))
            .OrderBy(i => i.Id, StringComparer.Ordinal).ToList();
        ulong counter = next;
        // The own file is rewritten when its content changed, or when it is older than the
        // refresh interval.
        string digest = Hasher.Digest(items);
        Decoded? own = decoded.FirstOrDefault(d => d.Header.DeviceHex == State.DeviceId);
        bool current = own != null && digest == State.LastWrittenDigest
            && (RefreshInterval is not { } refresh || nowMs - own.Header.WrittenAt < refresh);
        if (!current)
        {
            byte[] written = SyncFileCodec.Encode(new SyncDocument
            {
                Device = new SyncDeviceInfo(State.DeviceId, State.DeviceName, _platform, _appLabel),
                Counter = counter,
                Written = nowMs,
                Seen = new Dictionary<string, ulong>(State.LastSeen),
                Items = items,
            }, Key);
            // The write comes before any state change. If it throws, nothing is saved and the next
            // pass reuses the same counter.
            await _storage.WriteAsync(written, ownName, cancel);
            State.Counter = counter;
            State.LastWrittenDigest = digest;
            report.Published = true;
        }
        _republishAllowed = false;
        ApplyWinners(merged, locals, nowMs, report);
        State.DeletionLog.AddRange(Enumerable.Repeat(nowMs, added));
        // This device's own id never enters LastSeen, so its own older file is never rejected as a
        // rollback.
        foreach (Decoded d in decoded.Where(d => d.Header.DeviceHex != State.DeviceId))
        {
            State.LastSeen[d.Header.DeviceHex] = d.Header.Counter;
            State.LastSeenFileHash[d.Header.DeviceHex] = d.Hash;
        }
        State.LastSyncAt = DateTimeOffset.FromUnixTimeMilliseconds(nowMs);
        report.Conflicts = [.. merged.Conflicts];
        report.Devices = decoded
            .Select(d => new SyncDeviceSummary(d.Document.Device.Id, d.Document.Device.Name,
                d.Document.Device.Platform, d.Document.Device.App, d.Header.Counter,
                DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(d.Header.WrittenAt, 253402300799000L)),
                d.Header.DeviceHex == State.DeviceId))
            .OrderBy(d => d.IsThisDevice ? 0 : 1)
            .ThenBy(d => d.Name)
            .ToList();
        SaveState();
        return report;
    }

    /// <summary>Removes cleared entries from <see cref="SyncState.Pending"/> and adopts the winning value.</summary>
    public void Approve(IEnumerable<string> ids)
    {
        // Ids not in Pending are ignored.
        var approved = ids.Select(id => State.Pending.GetValueOrDefault(id)).OfType<SyncPendingApproval>().ToList();
        if (approved.Count == 0)
            return;
        IReadOnlyDictionary<string, SyncApplyResult> result = _data.Apply([.. approved.Select(a => a.Item)], [], Categories, approved.Select(a => a.Id).ToHashSet(), false);
        IReadOnlyDictionary<string, SyncLocalEntry> locals = _data.Collect(Categories, Hasher);
        foreach (SyncPendingApproval approval in approved)
        {
            if (result.TryGetValue(approval.Id, out SyncApplyResult r) && r.Kind == SyncApplyKind.Applied)
            {
                State.Pending.Remove(approval.Id);
                // The ledger takes the hash the local data now reports. If the item is absent
                // locally after applying, no ledger entry is written.
                if (locals.TryGetValue(approval.Id, out SyncLocalEntry? local))
                    State.Ledger[approval.Id] = new SyncLedgerEntry(approval.Item.Type, approval.Item.Modified,
                        approval.Item.Counter, approval.Item.Device, false, local.Hash);
            }
            else
                State.Pending.Remove(approval.Id);
        }
        SaveState();
    }

    /// <summary>Marks conflicts as settled under the kept value.</summary>
    public void Dismiss(IEnumerable<string> ids)
    {
        foreach (string id in ids)
            if (State.Pending.Remove(id, out SyncPendingApproval? approval))
                State.Declined[id] = new SyncDeclinedMark(approval.Item.Modified, approval.Item.Device);
        SaveState();
    }

    public void AllowRepublish() => _republishAllowed = true;

    /// <summary>Deletes this device's own file; best-effort, and disposes the storage either way.</summary>
    public static async Task<bool> RetireOwnFileAsync(string deviceId, ISyncStorage storage, CancellationToken cancel = default)
    {
        try
        {
            await storage.DeleteAsync(SyncFileCodec.FileName(deviceId), cancel);
            return true;
        }
        catch (Exception ex) when (ex is SyncPassAbortingException or SyncStorageException or IOException
            or HttpRequestException or OperationCanceledException)
        {
            // Failures outside this list propagate, but the storage is still disposed.
            return false;
        }
        finally
        {
            (storage as IDisposable)?.Dispose();
        }
    }

    /// <summary>Deletes another device's file.</summary>
    public async Task RemoveDeviceAsync(string id, CancellationToken cancel = default)
    {
        if (id == State.DeviceId)
            throw new SyncManagementException(SyncManagementError.ThisDevice);
        string name = SyncFileCodec.FileName(id);
        // An id whose file name does not map back to a device id is rejected before anything is
        // deleted.
        if (SyncFileCodec.DeviceIdFromFileName(name) == null)
            throw new SyncManagementException(SyncManagementError.InvalidDevice);
        await _storage.DeleteAsync(name, cancel);
    }

    /// <summary>
    /// The change-key flow: a last pass under the old key, a fresh engine that publishes under the
    /// new one, then the old-key files that have not changed since they were read are retired.
    /// Returns the fresh engine and the number of old files retired.
    /// </summary>
    public async Task<(SyncEngine Engine, int RetiredOldFiles)> ChangeKeyAsync(
        SyncKeyMaterial newKey, ISyncStorage? newStorage = null, CancellationToken cancel = default)
    {
        if (newKey.Equals(Key) || newKey.KeyId.AsSpan().SequenceEqual(Key.KeyId))
            throw new SyncManagementException(SyncManagementError.SameKey);
        await SyncAsync(cancel: cancel);
        string ownName = SyncFileCodec.FileName(State.DeviceId);
        var oldFiles = new List<(string Name, string Hash)>();
        foreach (SyncRemoteFile file in await _storage.ListFilesAsync(cancel))
        {
            // This device's own file is left out; it is replaced by the publish under the new key.
            if (file.Name == ownName || file.Size > SyncFileCodec.MaximumFileSize || SyncFileCodec.DeviceIdFromFileName(file.Name) == null)
                continue;
            try
            {
                byte[] bytes = await _storage.ReadAsync(file.Name, cancel);
                // Files that fail to decode under the old key stay in place, whether they belong
                // to other keys or are corrupt.
                SyncFileCodec.Decode(bytes, Key, file.Name); // only files of the old key are retired
                oldFiles.Add((file.Name, SyncCrypto.Hex(SyncCrypto.Sha256(bytes))));
            }
            catch (SyncPassAbortingException)
            {
                // This rethrow aborts before the fresh engine exists or anything is deleted.
                throw;
            }
            catch (Exception ex) when (ex is SyncFileException or SyncStorageException or IOException or HttpRequestException)
            {
            }
        }

        // Collections are copied so the two engines do not share mutable state. LastSeen is not
        // carried over, so peer counters start unseen under the new key.
        var restart = new SyncState
        {
            DeviceId = State.DeviceId,
            DeviceName = State.DeviceName,
            KeyId = SyncCrypto.Hex(newKey.KeyId),
            Counter = State.Counter,
            Ledger = new Dictionary<string, SyncLedgerEntry>(State.Ledger),
            LastSyncAt = State.LastSyncAt,
            Pending = new Dictionary<string, SyncPendingApproval>(State.Pending),
            Declined = new Dictionary<string, SyncDeclinedMark>(State.Declined),
            DeletionLog = State.DeletionLog.ToList(),
            RetainedSecrets = new Dictionary<string, long>(State.RetainedSecrets),
            HashScheme = State.HashScheme,
            HashKeyCheck = State.HashKeyCheck,
        };
        // Reusing the hash key keeps HashKeyCheck valid, so the ledger survives the constructor.
        var fresh = new SyncEngine(newKey, newStorage ?? _storage, _data, Categories,
            _persistence, Hasher.KeyData, State.DeviceName, BackupDirectory, _clock,
            restart, _platform, _appLabel)
        { RefreshInterval = RefreshInterval, HoldsBackWhenBoxEmptied = HoldsBackWhenBoxEmptied };

        // Mass-deletion checks are skipped for this publish. If it does not publish, no old file
        // is retired.
        if (!(await fresh.SyncAsync(allowMassDeletion: true, cancel: cancel)).Published)
            throw new SyncManagementException(SyncManagementError.NotWritten);

        int retired = 0;
        foreach ((string Name, string Hash) old in oldFiles)
        {
            try
            {
                // A file rewritten since it was read belongs to a device that has moved on.
                if (SyncCrypto.Hex(SyncCrypto.Sha256(await _storage.ReadAsync(old.Name, cancel))) != old.Hash)
                    continue;
                await _storage.DeleteAsync(old.Name, cancel);
                retired++;
            }
            catch (Exception ex) when (ex is SyncPassAbortingException or SyncStorageException or IOException or HttpRequestException)
            {
            }
        }
        // With the same storage, the fresh publish has already overwritten this device's own file
        // under the same name.
        if (newStorage != null)
        {
            try
            {
                await _storage.DeleteAsync(ownName, cancel);
            }
            catch (Exception ex) when (ex is SyncPassAbortingException or SyncStorageException or IOException or HttpRequestException)
            {
            }
        }

        return (fresh, retired);
    }

    private void SaveState() => _persistence.Write(SyncSlot.State, State.ToBytes());

    /// <summary>
    /// When the merge winner of a known type lacks fields that the previous version carried and
    /// that this build does not model, those fields are copied over unchanged.
    /// </summary>
    public static SyncValue PreservingUnknownFields(SyncValue data, string type, SyncValue? previous)
    {
        // Types missing from KnownKeys, such as folders, and values that are not objects are
        // returned unchanged.
        if (!KnownKeys.TryGetValue(type, out HashSet<string>? known)
            || data.AsObject is not { } incoming
            || previous?.AsObject is not { } lost)
            return data;
        Dictionary<string, SyncValue>? kept = null;
        // Only fields this build does not model are carried over. A known field absent from the
        // winner stays absent, and any field the winner carries wins.
        foreach ((string field, SyncValue value) in lost)
            if (!known.Contains(field) && !incoming.ContainsKey(field))
                (kept ??= new Dictionary<string, SyncValue>(incoming, StringComparer.Ordinal))[field] = value;
        return kept != null ? SyncValue.Of(kept) : data;
    }

    private static readonly string[] BackedUpTypes = ["session", "folder", "credential", "macro", "tunnel"];

    /// <summary>The fields each known type is written with.</summary>
    private static readonly Dictionary<string, HashSet<string>> KnownKeys = new(StringComparer.Ordinal)
    {
        ["session"] = ["id", "name", "type", "folder", "host", "port", "username", "ssh", "rdp",
            "terminal", "notes", "lastUsed", "credentialID", "ftpSecure", "s3", "startupMacroID",
            "startupMacroDelay", "icon", "iconTint"],
        ["macro"] = ["id", "name", "steps"],
        ["tunnel"] = ["id", "name", "kind", "listenHost", "listenPort", "destinationHost",
            "destinationPort", "sshHost", "sshPort", "sshUser", "privateKeyPath"],
        ["credential"] = ["id", "name", "username", "domain", "notes", "password"],
    };

    // --- merge and decode helpers -----------------------------------------------------

    /// <summary>
    /// Brings the local data to the merge winners, after a backup when sessions, folders,
    /// credentials, macros or tunnels change, and records in the ledger what is now here.
    /// </summary>
    private void ApplyWinners(SyncMerge.Result merged, IReadOnlyDictionary<string, SyncLocalEntry> locals,
        long nowMs, SyncReport report)
    {
        var changes = new List<SyncItem>();
        var removals = new List<SyncItem>();
        foreach (SyncItem winner in merged.Winners.Values)
        {
            SyncLocalEntry? local = locals.GetValueOrDefault(winner.Id);
            SyncLedgerEntry? known = State.Ledger.GetValueOrDefault(winner.Id);
            // A dismissed value, one held for approval, and a version already dealt with here
            // (applied, refused or skipped) stay as they are.
            if (State.Declined.ContainsKey(winner.Id) || State.Pending.ContainsKey(winner.Id)
                || (known != null && known.Modified == winner.Modified && known.Device == winner.Device
                    && known.Deleted == winner.Deleted && known.Hash == local?.Hash))
                continue;
            if (winner.Deleted)
            {
                if (local != null) removals.Add(winner);
            }
            else if (winner.Data is { } data && local?.Hash != Hasher.Hash(data))
                changes.Add(winner);
        }
        IReadOnlyDictionary<string, SyncApplyResult> outcomes = new Dictionary<string, SyncApplyResult>();
        if (changes.Count + removals.Count > 0)
        {
            if (changes.Concat(removals).Any(i => BackedUpTypes.Contains(i.Type)))
            {
                try { SyncBackup.Write(_data, BackupDirectory, DateTimeOffset.FromUnixTimeMilliseconds(nowMs), Hasher.KeyData); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { report.BackupFailed = true; }
            }
            // A credential deleted elsewhere keeps its secret here for SecretRetention.
            outcomes = _data.Apply(changes, removals, Categories, null, retainSecrets: true);
            locals = _data.Collect(Categories, Hasher);
        }
        foreach ((string id, SyncApplyResult result) in outcomes)
        {
            bool removal = removals.Any(r => r.Id == id);
            switch (result.Kind)
            {
                case SyncApplyKind.Applied when removal:
                    report.Removed++;
                    if (merged.Winners[id].Type == "credential") State.RetainedSecrets[id] = nowMs;
                    break;
                case SyncApplyKind.Applied: report.Applied++; break;
                case SyncApplyKind.Held when result.Approval is { } approval: State.Pending[id] = approval; break;
                case SyncApplyKind.Proposed: report.ProposedHostKeys++; break;
                case SyncApplyKind.HostKeyMismatch: report.HostKeyMismatches.Add(result.Text ?? id); break;
            }
        }
        foreach ((string id, long at) in State.RetainedSecrets.ToList())
            if (at < nowMs - SecretRetention && Guid.TryParse(id, out Guid credential))
            {
                _data.Credentials.PurgeSecret(credential);
                State.RetainedSecrets.Remove(id);
            }
        // The ledger takes every winner with the hash of what is here now; a held value keeps
        // its entry until it is approved.
        foreach (SyncItem winner in merged.Winners.Values)
            if (!State.Pending.ContainsKey(winner.Id))
                State.Ledger[winner.Id] = new SyncLedgerEntry(winner.Type, winner.Modified, winner.Counter,
                    winner.Device, winner.Deleted, locals.GetValueOrDefault(winner.Id)?.Hash);
    }

    private sealed record Decoded(
        string Name, string Hash, SyncFileCodec.Header Header, SyncDocument Document);
}
