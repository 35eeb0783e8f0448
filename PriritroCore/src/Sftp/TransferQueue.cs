using System.Collections.Generic;
using System.Linq;

namespace Priritro.Core.Sftp;

/// <summary>
/// <para>File de transferts : au plus <see cref="MaxConcurrent"/> transferts
/// concurrents, le reste en attente, FIFO. Écoute un tic (~100 ms) à partir de la
/// première opération, puis s'arrête d'elle-même quand il n'y a plus rien à suivre.
/// L'état est lu sur un verrou court ; les transferts s'exécutent sur le pool de threads.</para>
/// </summary>
public sealed class TransferQueue : System.IDisposable
{
    /// <summary>
    /// Every field below is read and written only under this lock. Events are raised after it is
    /// released, so handlers never run while other threads wait on it.
    /// </summary>
    private readonly object _lock = new();
    private readonly System.Func<long> _clock;
    private readonly List<TransferItem> _items = [];
    private readonly bool _autoTick;
    private readonly System.Func<System.Exception, string> _describe;

    private int _running;
    private bool _ticking;
    private bool _disposed;
    private int _maxConcurrent;

    /// <summary>Intervalle d'un tic : vitesse et compteurs se rafraîchissent à cette cadence.</summary>
    public const int TickMilliseconds = 100;

    /// <summary>
    /// A clock is injected so tests can drive time. By default it is Environment.TickCount64, in
    /// milliseconds, which is the unit compared against KeepFinished.
    /// </summary>
    public TransferQueue(
        int maxConcurrent = 4,
        System.Func<long>? clock = null,
        bool autoTick = true,
        System.Func<System.Exception, string>? describe = null)
    {
        // A limit of zero or below becomes 1, so at least one transfer can always run.
        _maxConcurrent = System.Math.Max(1, maxConcurrent);
        _clock = clock ?? (() => System.Environment.TickCount64);
        _autoTick = autoTick;
        _describe = describe ?? (e => e.Message);
    }

    /// <summary>Concurrence visée (>= 1).</summary>
    public int MaxConcurrent
    {
        get { lock (_lock) { return _maxConcurrent; } }
        set
        {
            lock (_lock) { _maxConcurrent = System.Math.Max(1, value); }
            // Pump runs outside the lock. Raising the limit starts waiting items at once. Lowering
            // it stops nothing: running transfers finish and the new limit applies to later
            // starts.
            Pump();
        }
    }

    /// <summary>Durée d'affichage d'un transfert terminé avant retrait de la liste.</summary>
    public System.TimeSpan KeepFinished { get; set; } = System.TimeSpan.FromSeconds(4);

    /// <summary>La composition ou l'état de la file a changé.</summary>
    public event System.Action? Changed;

    /// <summary>Un tic vient d'être appliqué (vitesses, compteurs) : rafraîchir l'affichage.</summary>
    public event System.Action? Ticked;

    /// <summary>Des opérations restent (en attente ou en cours).</summary>
    public bool IsBusy { get { lock (_lock) return _items.Any(i => !i.IsFinished); } }

    /// <summary>Nombre de transferts en cours.</summary>
    public int RunningCount { get { lock (_lock) return _items.Count(i => i.State == TransferState.Running); } }

    /// <summary>Nombre de transferts en attente.</summary>
    public int QueuedCount { get { lock (_lock) return _items.Count(i => i.State == TransferState.Queued); } }

    /// <summary>Photographie de la file, dans l'ordre d'ajout.</summary>
    public IReadOnlyList<TransferSnapshot> Snapshot()
    {
        lock (_lock)
        {
            return [.. _items.Select(i => i.Snapshot())];
        }
    }

    /// <summary>Éléments vivants de la file, pour le panneau qui les suit (speed sampling).</summary>
    public IReadOnlyList<TransferItem> Items
    {
        get { lock (_lock) return [.. _items]; }
    }

    /// <summary>
    /// Met un transfert en file. <paramref name="work"/> reçoit l'élément (cadence et
    /// avancement) et le jeton d'annulation ; lever <see cref="System.OperationCanceledException"/>
    /// produit l'état <see cref="TransferState.Cancelled"/>, toute autre exception
    /// l'état <see cref="TransferState.Failed"/>.
    /// </summary>
    public TransferItem Enqueue(
        TransferKind kind,
        string title,
        System.Func<TransferItem, System.Threading.CancellationToken, System.Threading.Tasks.Task> work,
        bool immediate = false,
        ulong? total = null)
    {
        // The item is built outside the lock. Only the list insertion has to be guarded.
        var item = new TransferItem(kind, title, immediate, work, _clock());
        if (total is { } t) item.SetTotal(t);

        lock (_lock) { _items.Add(item); }
        // Changed fires with the item still queued. Pump may then fire it again if the item
        // starts.
        Changed?.Invoke();
        Pump();
        EnsureTicking();
        return item;
    }

    /// <summary>Annule un transfert par son identifiant. <see langword="false"/> s'il est terminé ou inconnu.</summary>
    public bool Cancel(System.Guid id)
    {
        TransferItem? item;
        // Only the lookup is locked. The finished check and the cancellation work on the item
        // after the lock is released.
        lock (_lock) { item = _items.FirstOrDefault(i => i.Id == id); }
        if (item is null || item.IsFinished) return false;

        CancelItem(item);
        return true;
    }

    /// <summary>Annule toutes les opérations en cours et en attente.</summary>
    public void CancelAll()
    {
        // ReSharper disable once InconsistentlySynchronizedField
        foreach (var item in Items)
            if (!item.IsFinished)
                CancelItem(item);
    }

    private void CancelItem(TransferItem item)
    {
        bool queued;
        lock (_lock)
        {
            queued = item.State == TransferState.Queued;
            // A queued item is finished under the lock, so a concurrent Pump can no longer start
            // it. A running item only gets its token cancelled, and RunAsync records the outcome.
            if (queued) item.MarkFinished(TransferState.Cancelled, null, null, _clock());
        }
        item.Cancel();
        // Running items raise Changed themselves when RunAsync ends, so only the queued case
        // raises it here.
        if (queued) Changed?.Invoke();
    }

    /// <summary>Retire de la file un transfert terminé par son identifiant.</summary>
    public bool Dismiss(System.Guid id)
    {
        bool removed;
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            // Unfinished items are never removed. Dismiss returns false for them as well as for
            // unknown ids.
            removed = item is not null && item.IsFinished && _items.Remove(item);
        }
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>Retire toutes les entrées terminées.</summary>
    public void ClearFinished()
    {
        int removed;
        lock (_lock) { removed = _items.RemoveAll(i => i.IsFinished); }
        if (removed > 0) Changed?.Invoke();
    }

    /// <summary>Attend que toutes les opérations actuellement en cours et en attente se terminent.</summary>
    public async System.Threading.Tasks.Task WaitIdleAsync(System.Threading.CancellationToken token = default)
    {
        while (true)
        {
            System.Threading.Tasks.Task[] all;
            lock (_lock) { all = _items.Where(i => !i.IsFinished).Select(i => i.Completion).ToArray(); }
            if (all.Length == 0) return;

            // Des transferts peuvent être ajoutés pendant l'attente : on reboucle tant qu'il reste des
            // éléments non terminés au moment où les transferts connus tombent.
            await System.Threading.Tasks.Task.WhenAny(
                System.Threading.Tasks.Task.WhenAll(all),
                System.Threading.Tasks.Task.Delay(-1, token));
            token.ThrowIfCancellationRequested();
        }
    }

    // ---- Pilotage du pool ------------------------------------------------------------

    private void Pump()
    {
        List<TransferItem>? started = null;
        lock (_lock)
        {
            foreach (var item in _items)
            {
                if (item.State != TransferState.Queued) continue;

                // Items are examined in insertion order, which gives FIFO starts.
                var freeSlot = _running < _maxConcurrent;
                // An immediate item bypasses the limit and takes no slot. With a limit of 1 it
                // waits like any other. Example: limit 4 with 4 running, and an immediate item
                // starts as a fifth.
                var immediate = item.Immediate && _maxConcurrent > 1;
                if (!freeSlot && !immediate) continue;

                // HoldsSlot records whether this item counted toward _running, so RunAsync
                // decrements only what Pump incremented.
                item.HoldsSlot = !immediate;
                if (item.HoldsSlot) _running++;
                item.MarkRunning(_clock());
                (started ??= []).Add(item);
            }
        }
        if (started is null) return;

        Changed?.Invoke();
        foreach (var item in started)
            System.Threading.Tasks.Task.Run(() => RunAsync(item));
    }

    private async System.Threading.Tasks.Task RunAsync(TransferItem item)
    {
        var outcome = TransferState.Done;
        string? error = null;
        System.Exception? exception = null;
        try
        {
            await item.Work(item, item.Token).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            outcome = TransferState.Cancelled;
        }
        catch (System.Exception ex)
        {
            exception = ex;
            // Any exception thrown after cancellation was requested counts as Cancelled, not
            // Failed. Error text is produced only for failures.
            outcome = item.Token.IsCancellationRequested ? TransferState.Cancelled : TransferState.Failed;
            if (outcome == TransferState.Failed) error = _describe(ex);
        }

        lock (_lock)
        {
            if (item.HoldsSlot) _running--;
            item.MarkFinished(outcome, error, exception, _clock());
        }
        Changed?.Invoke();
        // Each finished item frees its slot and then lets the next waiting item start.
        Pump();
    }

    // ---- Tic -------------------------------------------------------------------------

    private void EnsureTicking()
    {
        if (!_autoTick) return;

        lock (_lock)
        {
            // The flag guarantees a single tick loop. After Dispose, no new loop starts.
            if (_ticking || _disposed) return;
            _ticking = true;
        }
        System.Threading.Tasks.Task.Run(TickLoop);
    }

    private async System.Threading.Tasks.Task TickLoop()
    {
        using var timer = new System.Threading.PeriodicTimer(
            System.TimeSpan.FromMilliseconds(TickMilliseconds));
        try
        {
            while (await timer.WaitForNextTickAsync())
            {
                Tick();
                lock (_lock)
                {
                    // The loop keeps running while Done or Cancelled entries remain, so they can
                    // expire. Failed entries stay until they are dismissed and do not keep the
                    // timer alive.
                    if (_disposed || !_items.Any(i =>
                            !i.IsFinished || i.State is TransferState.Done or TransferState.Cancelled))
                    {
                        _ticking = false;
                        return;
                    }
                }
            }
        }
        catch (System.ObjectDisposedException) { }

        // Reached when the timer stops without the early return. Resetting the flag lets a later
        // Enqueue start a new loop.
        lock (_lock) { _ticking = false; }
    }

    /// <summary>Applique un tic : échantillonnage des vitesses et retrait des entrées expirées.</summary>
    public void Tick()
    {
        var now = _clock();
        TransferItem[] running;
        long keep;
        bool expired;
        lock (_lock)
        {
            // Running items are copied under the lock and sampled after it is released.
            running = _items.Where(i => i.State == TransferState.Running).ToArray();
            keep = (long)KeepFinished.TotalMilliseconds;
            // Only Done and Cancelled entries expire after KeepFinished. Failed entries stay
            // visible until Dismiss or ClearFinished.
            expired = _items.RemoveAll(i =>
                i.State is TransferState.Done or TransferState.Cancelled &&
                now - i.FinishedAt >= keep) > 0;
        }

        foreach (var item in running) item.Sample(now);
        if (expired) Changed?.Invoke();
        Ticked?.Invoke();
    }

    public void Dispose()
    {
        // The flag is set before cancelling, so the tick loop stops at its next check.
        lock (_lock) { _disposed = true; }
        CancelAll();
    }
}
