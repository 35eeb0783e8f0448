namespace Priritro.Core.Ssh;

/// <summary>
/// Watches a live SSH connection and invokes the lost callback once it is judged dead.
/// <para>
/// A network change (<see cref="INetworkEvents"/>) starts an immediate probe cycle, and an
/// optional periodic heartbeat probes on a fixed interval. The connection is declared lost
/// once the tracker counts too many consecutive unanswered probes.
/// </para>
/// <para>
/// The callback runs at most once per watchdog.
/// </para>
/// </summary>
public sealed class ConnectionWatchdog : IDisposable
{
    /// <summary>
    /// Answers whether the remote is reachable within <paramref name="timeout"/>. Implementations
    /// must return <see langword="false"/> rather than throw for "no answer"; cancellation is the
    /// only thing they report by throwing.
    /// </summary>
    public delegate Task<bool> Probe(TimeSpan timeout, CancellationToken token);

    private readonly Probe _probe;
    private readonly Action _lost;
    private readonly KeepAliveSettings _settings;
    private readonly INetworkEvents? _network;
    private readonly Action<string>? _log;
    private readonly Action<bool>? _silence;
    private readonly TimeProvider _time;
    private readonly LivenessTracker _tracker;
    private IDisposable? _subscription;
    /// <summary>
    /// These flags are ints so Interlocked and Volatile can operate on them. Zero means not set.
    /// </summary>
    private int _started;
    private int _disposed;
    private int _lostRaised;
    private int _eventCycle;
    private readonly CancellationTokenSource _stop = new();

    public ConnectionWatchdog(
        Probe probe, Action lost, KeepAliveSettings settings, INetworkEvents? network = null,
        Action<string>? log = null, TimeProvider? time = null, Action<bool>? silence = null)
    {
        _silence = silence;
        _probe = probe;
        _lost = lost;
        _settings = settings;
        _network = network;
        _log = log;
        _time = time ?? TimeProvider.System;
        _tracker = new LivenessTracker(settings.MaxMissed);
    }

    /// <summary>Count of consecutive missed liveness cycles, visible before <see cref="IsLost"/>.</summary>
    public LivenessTracker Tracker => _tracker;

    public bool IsLost => Volatile.Read(ref _lostRaised) != 0;

    /// <summary>
    /// Subscribes to network changes and starts the periodic heartbeat. Only the first call has an effect.
    /// </summary>
    public void Start()
    {
        // A disposed watchdog never starts. The exchange makes concurrent calls start only once.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        if (_network != null)
        {
            _subscription = _network.Subscribe(OnNetworkChanged);
        }

        // Dispose() can win the race between the two checks above, in which case the
        // subscription just taken belongs to no one and would keep the network provider rooted.
        if (Volatile.Read(ref _disposed) != 0)
        {
            // Start and Dispose both swap the field to null, so only one of them gets the
            // subscription and disposes it exactly once.
            Interlocked.Exchange(ref _subscription, null)?.Dispose();
        }

        // A null or non-positive interval disables the heartbeat, while network events still
        // probe.
        if (_settings.Interval is { } interval && interval > TimeSpan.Zero)
        {
            // Fire-and-forget is deliberate: the loop owns its own lifetime and ends when
            // Dispose() cancels the source, so no caller-visible handle is needed.
            _ = PeriodicAsync(interval, _stop.Token);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        Interlocked.Exchange(ref _subscription, null)?.Dispose();
        try
        {
            // Cancellation ends the heartbeat loop and any event cycle at their next check.
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnNetworkChanged()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _ = RunEventCycleAsync();
    }

    /// <summary>
    /// Probes right after a network change until the remote answers or the connection is
    /// declared lost. Only one such cycle runs at a time.
    /// </summary>
    internal async Task RunEventCycleAsync()
    {
        // A network change that arrives while a cycle is running is dropped, not queued.
        if (Interlocked.Exchange(ref _eventCycle, 1) != 0)
        {
            return;
        }
        try
        {
            _log?.Invoke("événement réseau : test de vie immédiat");
            var token = _stop.Token;
            while (!token.IsCancellationRequested)
            {
                var result = await ProbeOnceAsync(KeepAlivePolicy.EventProbeTimeout, token).ConfigureAwait(false);
                // Only a miss that has not yet reached the limit (false) continues the loop. An
                // answer (true) or cancellation or loss (null) ends it.
                if (result is not false) return;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Reset in finally so the next network change can start a new cycle.
            Volatile.Write(ref _eventCycle, 0);
        }
    }

    private async Task PeriodicAsync(TimeSpan interval, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Uses the injected TimeProvider, so a fake clock controls the wait.
                await Task.Delay(interval, _time, token).ConfigureAwait(false);
                // Chaining does not impose a timed silence between confirmations.
                bool? result;
                // Each probe's timeout equals the interval. After a miss, probes follow back to
                // back until one is answered or the connection is lost.
                do
                {
                    result = await ProbeOnceAsync(interval, token).ConfigureAwait(false);
                } while (result is false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // True when answered, false when missed but not yet lost, null when cancelled or lost.
    private async Task<bool?> ProbeOnceAsync(TimeSpan timeout, CancellationToken token)
    {
        bool answered;
        try
        {
            answered = await _probe(timeout, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception e)
        {
            _log?.Invoke("test de vie en échec : " + e.GetType().Name);
            answered = false;
        }

        // An answer arriving after cancellation is discarded, so neither the tracker nor the
        // callbacks change after Dispose.
        if (token.IsCancellationRequested)
        {
            return null;
        }

        if (answered)
        {
            // Silence(false) fires only when an answer ends a run of misses, pairing with the
            // silence(true) from that run's first miss.
            var wasMissing = _tracker.Missed > 0;
            _tracker.Answered();
            if (wasMissing)
            {
                _silence?.Invoke(false);
            }
            return true;
        }

        var exhausted = _tracker.NoAnswer();
        _log?.Invoke($"test de vie sans réponse ({_tracker.Missed}/{_tracker.MaxMissed})");
        if (!exhausted)
        {
            if (_tracker.Missed == 1)
            {
                _silence?.Invoke(true);
            }
            return false;
        }

        RaiseLost();
        return null;
    }

    private void RaiseLost()
    {
        // Concurrent cycles may both reach the limit, but only the first reaches the callback.
        if (Interlocked.Exchange(ref _lostRaised, 1) != 0)
        {
            return;
        }
        _log?.Invoke("connexion déclarée perdue");
        // Disposing first unsubscribes and cancels pending probes before the callback runs.
        Dispose();
        _lost();
    }
}
