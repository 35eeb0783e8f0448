/*
 * Holds one machine's sync bookkeeping and turns it to and from bytes. ToBytes builds a single
 * SyncValue object; FromBytes parses it back and fills a fresh state. Both directions use the same
 * MapValues, CounterValue and ReadCounter helpers, so counters are clamped on write and
 * range-checked on read in matching ways. The same file also holds small sync types: a remote file
 * record, an exception base, a storage exception tagged with a kind, and a dictionary-backed
 * ISyncPersistence.
 */
using System.Text.Json;

namespace Priritro.Core.Sync;

/// <summary>The content of the sync status file. <c>deviceID</c> is the machine's own
/// random identity, fresh on each machine. The two maps record what every device last
/// acknowledged reading, and every file's content digest at that point. The ledger,
/// pending approvals, declined marks, deletion log and retained secrets are kept
/// alongside them.</summary>
public sealed class SyncState
{
    /// <summary>
    /// FromBytes accepts this only if SyncFileCodec.IsDeviceId approves it. New fills it with the
    /// hex of 16 random bytes.
    /// </summary>
    public required string DeviceId { get; set; }
    public required string DeviceName { get; set; }
    public string? KeyId { get; set; }
    /// <summary>
    /// Stored as a signed integer through CounterValue, so values above long.MaxValue are saved as
    /// long.MaxValue.
    /// </summary>
    public ulong Counter { get; set; }
    public string? LastWrittenDigest { get; set; }
    public DateTimeOffset? LastSyncAt { get; set; }
    public string? HashScheme { get; set; }
    public string? HashKeyCheck { get; set; }

    /// <summary>
    /// Values are counters read through ReadCounter on load, so a negative or non-integer entry is
    /// dropped rather than rejecting the whole state.
    /// </summary>
    public Dictionary<string, ulong> LastSeen { get; set; } = new();
    public Dictionary<string, string> LastSeenFileHash { get; set; } = new();
    public Dictionary<string, SyncLedgerEntry> Ledger { get; set; } = new();
    public Dictionary<string, SyncPendingApproval> Pending { get; set; } = new();
    public Dictionary<string, SyncDeclinedMark> Declined { get; set; } = new();
    /// <summary>
    /// Holds integer values only; on load, array entries that are not integers are skipped one by
    /// one.
    /// </summary>
    public List<long> DeletionLog { get; set; } = new();
    public Dictionary<string, long> RetainedSecrets { get; set; } = new();

    public static SyncState New(string deviceName) => new()
    {
        DeviceId = SyncCrypto.Hex(SyncCrypto.RandomBytes(16)),
        DeviceName = deviceName,
    };

    /// <summary>
    /// The fixed fields are always written. The optional fields further down are appended only when
    /// set, so an unset value is absent from the output rather than written as null.
    /// </summary>
    public byte[] ToBytes()
    {
        var fields = new List<(string, SyncValue)>
        {
            ("deviceID", SyncValue.Of(DeviceId)),
            ("deviceName", SyncValue.Of(DeviceName)),
            ("counter", CounterValue(Counter)),
            ("lastSeen", MapValues(LastSeen, CounterValue)),
            ("lastSeenFileHash", MapValues(LastSeenFileHash, SyncValue.Of)),
            ("ledger", MapValues(Ledger, e => SyncValue.Object(
            [
                ("type", SyncValue.Of(e.Type)),
                ("modified", SyncValue.Of(e.Modified)),
                ("counter", CounterValue(e.Counter)),
                ("device", SyncValue.Of(e.Device)),
                ("deleted", SyncValue.Of(e.Deleted)),
                ("hash", e.Hash == null ? SyncValue.Null : SyncValue.Of(e.Hash)),
            ]))),
            ("pending", MapValues(Pending, p => SyncValue.Object(
            [
                ("id", SyncValue.Of(p.Id)),
                ("type", SyncValue.Of(p.Type)),
                ("title", SyncValue.Of(p.Title)),
                ("reasons", SyncValue.Of(p.Reasons.Select(SyncValue.Of))),
                ("item", SyncFileCodec.ItemToValue(p.Item)),
            ]))),
            ("declined", MapValues(Declined, d => SyncValue.Object(
            [
                ("modified", SyncValue.Of(d.Modified)),
                ("device", SyncValue.Of(d.Device)),
            ]))),
            ("deletionLog", SyncValue.Of(DeletionLog.Select(SyncValue.Of))),
            ("retainedSecrets", MapValues(RetainedSecrets, SyncValue.Of)),
        };
        // FromBytes reads a missing key back as null, so omitting an unset value round-trips to
        // the same state.
        if (KeyId != null) fields.Add(("keyID", SyncValue.Of(KeyId)));
        if (LastWrittenDigest != null) fields.Add(("lastWrittenDigest", SyncValue.Of(LastWrittenDigest)));
        // Written as Unix milliseconds, so any finer precision in the value is lost on the round
        // trip.
        if (LastSyncAt is { } lastSyncAt) fields.Add(("lastSyncAt", SyncValue.Of(lastSyncAt.ToUnixTimeMilliseconds())));
        if (HashScheme != null) fields.Add(("hashScheme", SyncValue.Of(HashScheme)));
        if (HashKeyCheck != null) fields.Add(("hashKeyCheck", SyncValue.Of(HashKeyCheck)));
        return SyncValue.Object(fields.ToArray()).ToBytes();
    }

    /// <summary>Reads a persisted state; null unless it is well-formed and carries a valid
    /// device id and a device name. Malformed entries inside the maps are skipped.</summary>
    public static SyncState? FromBytes(ReadOnlySpan<byte> bytes)
    {
        try
        {
            var root = SyncValue.Parse(bytes);
            // These two fields are the only ones whose absence or invalidity rejects the whole
            // input. Every other field falls back to empty, zero or null.
            if (root["deviceID"]?.AsString is not { } deviceId
                || !SyncFileCodec.IsDeviceId(deviceId)
                || root["deviceName"]?.AsString is not { } deviceName)
                return null;

            // Counter falls back to 0 when it is missing or when ReadCounter rejects it, for
            // example when it is negative.
            var state = new SyncState
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                KeyId = root["keyID"]?.AsString,
                Counter = ReadCounter(root["counter"]) ?? 0,
            };

            foreach (var (device, value) in root["lastSeen"]?.AsObject ?? new Dictionary<string, SyncValue>())
            {
                if (ReadCounter(value) is { } seen) state.LastSeen[device] = seen;
            }

            foreach (var (file, value) in root["lastSeenFileHash"]?.AsObject ?? new Dictionary<string, SyncValue>())
            {
                if (value.AsString is { } hash) state.LastSeenFileHash[file] = hash;
            }

            // Keys come straight from the stored object. Each entry is kept only if every field
            // except hash is present with the right type, so one bad field drops just that entry.
            foreach (var (id, entry) in root["ledger"]?.AsObject ?? new Dictionary<string, SyncValue>())
            {
                if (entry["type"]?.AsString is { } type
                    && entry["modified"]?.AsInt is { } modified
                    && ReadCounter(entry["counter"]) is { } counter
                    && entry["device"]?.AsString is { } device
                    && entry["deleted"]?.AsBool is { } deleted)
                    state.Ledger[id] = new SyncLedgerEntry(type, modified, counter, device, deleted, entry["hash"]?.AsString);
            }

            foreach (var (key, pending) in root["pending"]?.AsObject ?? new Dictionary<string, SyncValue>())
            {
                // The approval is skipped if ItemFromValue returns null. A reason that is not a
                // string becomes "", so such reasons do not cost the whole approval.
                if (pending["id"]?.AsString is { } id
                    && pending["type"]?.AsString is { } type
                    && pending["title"]?.AsString is { } title
                    && pending["reasons"]?.AsArray is { } reasons
                    && pending["item"] is { } itemValue
                    && SyncFileCodec.ItemFromValue(itemValue) is { } item)
                    state.Pending[key] = new SyncPendingApproval(id, type, title, [.. reasons.Select(r => r.AsString ?? "")], item);
            }

            foreach (var (id, mark) in root["declined"]?.AsObject ?? new Dictionary<string, SyncValue>())
            {
                // Both fields are required. A mark missing either one is silently left out of
                // Declined.
                if (mark["modified"]?.AsInt is { } modified && mark["device"]?.AsString is { } device)
                    state.Declined[id] = new SyncDeclinedMark(modified, device);
            }

            foreach (var entry in root["deletionLog"]?.AsArray ?? Array.Empty<SyncValue>())
            {
                if (entry.AsInt is { } at) state.DeletionLog.Add(at);
            }

            foreach (var (id, value) in root["retainedSecrets"]?.AsObject ?? new Dictionary<string, SyncValue>())
            {
                if (value.AsInt is { } at) state.RetainedSecrets[id] = at;
            }

            state.LastWrittenDigest = root["lastWrittenDigest"]?.AsString;
            // The clamp keeps any stored value inside the range FromUnixTimeMilliseconds accepts,
            // so an out-of-range number cannot make it throw an exception that the JsonException
            // handler would not catch. For example, -5 becomes 0, the Unix epoch.
            if (root["lastSyncAt"]?.AsInt is { } lastSyncAt)
                state.LastSyncAt = DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(lastSyncAt, 0L, 253402300799000L));
            state.HashScheme = root["hashScheme"]?.AsString;
            state.HashKeyCheck = root["hashKeyCheck"]?.AsString;
            return state;
        }
        catch (JsonException)
        {
            // Parse failures that surface as JsonException mean "no usable state", the same answer
            // as a missing device id or name.
            return null;
        }
    }

    /// <summary>
    /// Used by ToBytes for every map. It keeps each key and converts only its value, in the order
    /// the source enumerates them.
    /// </summary>
    internal static SyncValue MapValues<T>(IEnumerable<KeyValuePair<string, T>> source, Func<T, SyncValue> map) =>
        SyncValue.Of(source.Select(p => new KeyValuePair<string, SyncValue>(p.Key, map(p.Value))));

    /// <summary>
    /// Narrows to the signed range the value format stores. For example, 5 is stored as 5, while
    /// ulong.MaxValue is stored as long.MaxValue.
    /// </summary>
    internal static SyncValue CounterValue(ulong value) =>
        SyncValue.Of((long)Math.Min(value, (ulong)long.MaxValue));

    /// <summary>
    /// The inverse of CounterValue. A missing value, a non-integer or a negative number yields
    /// null; for example, -1 gives null and 7 gives 7. Callers then skip the entry or fall back to
    /// 0.
    /// </summary>
    internal static ulong? ReadCounter(SyncValue? value) =>
        value?.AsInt is long n && n >= 0 ? (ulong)n : null;
}

public sealed record SyncRemoteFile(string Name, long Size, DateTimeOffset? Modified);

/// <summary>Base for the sync exceptions the engine throws when the pass itself cannot
/// continue. Catching on this rather than on <see cref="Exception"/> is how a caller
/// tells "try again later" apart from a genuine fault.</summary>
public abstract class SyncPassAbortingException : Exception
{
    protected SyncPassAbortingException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>A storage fault seen while a sync pass worked on the sync folder;
/// <see cref="Kind"/> tells which kind.</summary>
public sealed class SyncStorageException(SyncStorageErrorKind kind) : Exception(kind.ToString())
{
    public SyncStorageErrorKind Kind { get; } = kind;
}

/// <summary>In-memory storage — for headless/test callers that don't want a vault.</summary>
public sealed class MemorySyncPersistence : ISyncPersistence
{
    /// <summary>
    /// One byte array per slot. A slot with no entry reads as null, the same as a slot that was
    /// written with null.
    /// </summary>
    private readonly Dictionary<SyncSlot, byte[]> _slots = new();

    /// <inheritdoc />
    public byte[]? Read(SyncSlot slot) => _slots.GetValueOrDefault(slot);

    /// <inheritdoc />
    public void Write(SyncSlot slot, byte[]? data)
    {
        // A null write removes the slot entirely, so a later Read returns null through
        // GetValueOrDefault.
        if (data == null) _slots.Remove(slot);
        else _slots[slot] = data;
    }
}
