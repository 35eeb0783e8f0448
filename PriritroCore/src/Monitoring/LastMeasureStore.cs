using System.IO;
using System.Text.Json;
using Priritro.Core.Sessions;
using Priritro.Core.Vault;

namespace Priritro.Core.Monitoring;

/// <summary>
/// Last measurements per connexion. Stays from one start to another: connecting again displays the
/// last result immediately, until the recording delivers the next one.
///
/// We keep the date, the first counted disk and its percentage, and the memory percentage.
///
/// The persistence failure doesn't stop the monitoring: the measure remains in memory.
/// </summary>
public sealed class LastMeasureStore
{
    public const string FileName = "dernieres-mesures.json";

    public const int MaximumCount = 5000;


    readonly string _file;

    public event Action? Changed;


    readonly object _gate = new();

    Dictionary<Guid, LastMeasure> _measures = new();

    readonly Dictionary<Guid, DateTimeOffset> _recordedAt = new();


    public LastMeasureStore(string? file = null)
    {
        _file = file;

        // With a null path the store lives in memory only, and Save returns at once.
        if (file == null || !File.Exists(file))
        {
            return;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, LastMeasure>>(
                File.ReadAllBytes(file), Session.Json);

            // Key from name: one broken line, doesn't cost the others.
            if (stored != null)
            {
                // Take applies after filtering, so at most MaximumCount valid entries load. Which
                // ones depends on the file order.
                _measures = stored
                    .Where(static p => Guid.TryParse(p.Key, out _) && p.Value != null)
                    .Take(MaximumCount)
                    .ToDictionary(static p => Guid.Parse(p.Key), static p => p.Value);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt file: we start empty.
        }
    }


    public static LastMeasureStore ForApp() => new(Path.Combine(AppPaths.DataDirectory, FileName));


    /// <summary>Copy of the measurements, for the dashboard. By identifier.</summary>
    public IReadOnlyDictionary<Guid, LastMeasure> Measures
    {
        // A copy taken under the lock, so the dashboard can enumerate while Record and Prune
        // change the store.
        get { lock (_gate) { return new Dictionary<Guid, LastMeasure>(_measures); } }
    }


    /// <summary>Record the measurement of a connexion. <paramref name="at"/>: the read date itself.
    /// <paramref name="minimumInterval"/>: per-connexion throttling.</summary>
    public void Record(
        ServerStats stats, Guid id, DateTimeOffset? at = null, TimeSpan? minimumInterval = null)
    {
        var date = at ?? DateTimeOffset.UtcNow;

        lock (_gate)
        {
            // Throttling compares read dates, not the clock. With a 30 s interval, reads at 0 s
            // and 20 s keep only the first, and one at 35 s is recorded. A date earlier than the
            // previous one gives a negative difference, so it is dropped too.
            if (minimumInterval is { } interval
                && _recordedAt.TryGetValue(id, out var previous)
                && date - previous < interval)
            {
                return;
            }

            // This map is never loaded from the file, so the first read of a connexion after a
            // start always passes the throttle.
            _recordedAt[id] = date;
            _measures[id] = LastMeasure.From(stats, date);
            // Saving under the lock serializes the dictionary while no other thread changes it,
            // and keeps two writes from crossing.
            Save();
        }

        // Raised outside the lock, so handlers don't hold up other threads that are recording.
        Changed?.Invoke();
    }

    /// <summary>Remove the measurements of the connexions deleted in a reconciliation.</summary>
    public void Prune(IReadOnlySet<Guid> keeping)
    {
        lock (_gate)
        {
            var remaining = _measures
                .Where(p => keeping.Contains(p.Key))
                .ToDictionary(static p => p.Key, static p => p.Value);

            // Remaining is a subset, so equal counts mean nothing was removed: skip the write and
            // the event.
            if (remaining.Count == _measures.Count)
            {
                return;
            }

            _measures = remaining;
            Save();
        }

        Changed?.Invoke();
    }


    void Save()
    {
        if (_file == null)
        {
            return;
        }

        try
        {
            // Sorting by identifier gives a stable file order, so the same measurements always
            // write the same bytes.
            var ordered = _measures.OrderBy(static p => p.Key)
                .ToDictionary(static p => FavoriteSessions.Key(p.Key), static p => p.Value);

            AtomicFile.Write(_file, JsonSerializer.SerializeToUtf8Bytes(ordered, Session.Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The measurements remain in memory, the next save will correct the situation.
        }
    }
}
