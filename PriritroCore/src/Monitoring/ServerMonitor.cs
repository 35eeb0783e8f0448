/*
 * Opens a channel through the supplied factory, sends the monitoring script, splits stdout into
 * lines, parses them into events and applies those events to the public properties, raising
 * Changed. Start and Stop share a generation counter. Every posted action checks the captured
 * generation and that a run is active, so output from a stopped or replaced run is dropped. With a
 * SynchronizationContext, updates are marshalled there and coalesced by event type. Without one,
 * they run inline under a lock on the history list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;

namespace Priritro.Core.Monitoring;

/// <summary>
/// Surveillance temps réel d'un serveur, par une commande SSH dédiée.
/// </summary>
public sealed class ServerMonitor : IDisposable
{
    /// <summary>
    /// Caps the CPU history: once a 61st value is added, RemoveRange(0, 1) drops the oldest.
    /// </summary>
    public const int HistoryLength = 60;

    private readonly Func<CancellationToken, Task<IMonitorChannel>> _open;
    private readonly SynchronizationContext? _context;
    private CancellationTokenSource? _run;
    /// <summary>
    /// Previous sample given to ServerStats.From. It is cleared by Stop so a new run never compares
    /// against an old one.
    /// </summary>
    private RawSample? _lastSample;
    /// <summary>
    /// Incremented by both Stop and Start. For example, 3 becomes 4 in Stop and 5 for the new run.
    /// </summary>
    private int _generation;
    private readonly List<double> _history = new();

    public ServerMonitor(Func<CancellationToken, Task<IMonitorChannel>> open, bool startedAutomatically,
        SynchronizationContext? context = null)
    {
        _open = open;
        StartedAutomatically = startedAutomatically;
        _context = context;
    }

    public bool StartedAutomatically { get; }
    public Phase State { get; private set; } = Phase.Starting;
    public string Detail { get; private set; } = "";

    public string OsId { get; private set; } = "";
    public string OsLike { get; private set; } = "";
    public string OsName { get; private set; } = "";

    public ServerStats? Stats { get; private set; }
    public string? Hostname { get; private set; }
    public string? RemoteUser { get; private set; }

    public IReadOnlyList<double> CpuHistory => _history;

    public event Action? Changed;

    public bool IsActive => _run is not null;

    /// <summary>Démarre le polling. Un démarrage encore en cours est remplacé : c'est ce qui
    /// evite qu'une tempete de redemarrages (reprise d'un onglet, panne reseau) empile des
    /// sessions SSH ou qu'une sortie tardive reecrase celle d'un demarrage plus recent.</summary>
    public void Start()
    {
        Stop();
        var generation = ++_generation;
        var run = _run = new CancellationTokenSource();
        State = Phase.Starting;
        Detail = "";
        Stats = null;
        Raise();
        // Fire-and-forget: RunAsync reports every outcome itself through Post.
        _ = RunAsync(generation, run.Token);
    }

    private async Task RunAsync(int generation, CancellationToken token)
    {
        IMonitorChannel channel;
        try
        {
            channel = await _open(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancelled open returns without touching state; Stop or a newer Start already owns
            // it.
            return;
        }
        catch (Exception e)
        {
            // Only SshConnectException messages are shown; any other failure gets the generic
            // text.
            Post(generation, () => Fail(e is SshConnectException ? e.Message : L.T("La connexion SSH a été interrompue.")));
            return;
        }

        // Cancelling disposes the channel, which ends a pending read. The using removes the
        // registration when the method exits.
        using var registration = token.Register(channel.Dispose);

        // `Stop` a pu déclencher `token` entre l'ouverture et l'enregistrement.
        if (token.IsCancellationRequested)
        {
            channel.Dispose();
            return;
        }

        var reader = new MonitorLineReader();
        var parser = new ServerStatsParser();
        var batch = new EventBatch();
        var stderr = new StringBuilder();
        var buffer = new byte[16 * 1024];
        var errBuffer = new byte[4 * 1024];
        int? exit;
        string message;

        try
        {
            await channel.SendAsync(MonitorScript.ToSend(), token).ConfigureAwait(false);

            while (true)
            {
                var (isStderr, count) = await channel.ReadAsync(buffer, errBuffer, token).ConfigureAwait(false);
                if (count == 0)
                    break; // la commande a quitté

                if (isStderr)
                {
                    stderr.Append(Encoding.UTF8.GetString(errBuffer, 0, count));
                    // Keeps only the last 2000 characters of stderr.
                    if (stderr.Length > 2000)
                        stderr.Remove(0, stderr.Length - 2000);
                    continue;
                }

                // The reader can return zero or several lines per chunk, depending on where
                // newlines fall.
                foreach (var line in reader.Append(buffer.AsSpan(0, count)))
                {
                    var ev = parser.Feed(line);
                    if (ev is not null)
                        Deliver(generation, batch, ev);
                }
            }

            // The exit code is read only after the command ends normally.
            exit = channel.ExitCode;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // A read failure leaves exit null, so Ended reports the stderr text rather than the
            // exit-0 message.
            exit = null;
        }
        finally
        {
            channel.Dispose();
        }

        // Newlines are flattened to spaces so the message fits on one line.
        message = ServerStatsParser.Clean(stderr.ToString().Replace('\n', ' ').Replace('\r', ' '), 2000);
        Post(generation, () => Ended(exit, message));
    }

    private sealed class EventBatch
    {
        public readonly List<MonitorEvent> Pending = new();
        public bool Posted;
    }

    private void Deliver(int generation, EventBatch batch, MonitorEvent e)
    {
        if (_context is null)
        {
            Post(generation, () => Handle(e));
            return;
        }

        lock (batch)
        {
            // Only the latest event of each type is kept. Two Samples queued before the context
            // runs yield one Stats update and one history point.
            var existing = batch.Pending.FindIndex(p => p.GetType() == e.GetType());
            if (existing >= 0)
                batch.Pending.RemoveAt(existing);
            batch.Pending.Add(e);
            // One posted callback drains the whole batch, so later events only join the pending
            // list.
            if (batch.Posted)
                return;
            batch.Posted = true;
        }

        Post(generation, () =>
        {
            MonitorEvent[] events;
            lock (batch)
            {
                events = batch.Pending.ToArray();
                batch.Pending.Clear();
                // Posted is reset under the lock, so the next Deliver posts a fresh callback.
                batch.Posted = false;
            }

            foreach (var e in events)
                Handle(e);
        });
    }

    private void Handle(MonitorEvent e)
    {
        switch (e)
        {
            case MonitorEvent.Host h:
                Hostname = h.Name;
                break;

            case MonitorEvent.User u:
                RemoteUser = u.Name;
                break;

            case MonitorEvent.Os os:
                OsId   = os.Id;
                OsLike = os.Like;
                OsName = os.Pretty;
                break;

            case MonitorEvent.Sample s:
                var snapshot = ServerStats.From(s.Value, _lastSample);
                Stats = snapshot;
                _lastSample = s.Value;
                // A sample without a CPU percentage updates Stats but adds nothing to the history.
                if (snapshot.CpuPercent is { } cpu)
                {
                    _history.Add(cpu);
                    if (_history.Count > HistoryLength)
                        _history.RemoveRange(0, _history.Count - HistoryLength);
                }
                State = Phase.Running;
                break;

            case MonitorEvent.Unsupported u:
                State = Phase.Unsupported;
                Detail = u.System;
                break;
        }

        Changed?.Invoke();
    }

    private void Ended(int? status, string message)
    {
        // An Unsupported result is kept as is; the command ending only triggers a notification.
        if (State == Phase.Unsupported)
        {
            Changed?.Invoke();
            return;
        }

        var reason = message.Length == 0
            ? L.T("La connexion SSH a été interrompue.")
            : message[Math.Max(0, message.Length - 200)..];
        // Exit code 0 means the server ended monitoring itself; any other or missing code shows
        // the reason.
        Fail(status == 0 ? L.T("Le serveur a arrêté la surveillance.") : reason);
    }

    private void Fail(string reason)
    {
        State = Phase.Failed;
        Detail = reason;
        Changed?.Invoke();
    }

    private void Post(int generation, Action action)
    {
        if (_context is null)
        {
            // The lock on the history list serialises inline actions coming from the read loop.
            lock (_history)
                if (generation == _generation && _run is not null)
                    action();
            return;
        }

        _context.Post(_ =>
        {
            // The generation is checked when the callback runs on the context, not when it is
            // posted.
            if (generation == _generation && _run is not null)
                action();
        }, null);
    }

    private void Raise() => Changed?.Invoke();

    public void Stop()
    {
        // Bumping the generation first makes already posted callbacks no-ops.
        _generation++;
        _run?.Cancel();
        _run?.Dispose();
        _run = null;
        _lastSample = null;
        _history.Clear();
    }

    /// <summary>
    /// Disposing just stops the current run.
    /// </summary>
    public void Dispose() => Stop();

    public enum Phase { Starting, Running, Unsupported, Failed }
}
