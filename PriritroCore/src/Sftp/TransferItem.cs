using System;
using System.Threading;
using System.Threading.Tasks;

namespace Priritro.Core.Sftp;

/// <summary>
/// An item that lives in the transfer list: its progress, its state, and
/// the means to cancel it. Created by the <see cref="TransferQueue"/> and
/// observable from the outside through <see cref="Snapshot"/>.
/// </summary>
public sealed class TransferItem : ITransferObserver, IProgress<(ulong Done, ulong? Total)>
{
    // TransferItem keeps the precise class so the scheduler can time the sample.
    internal TransferSpeed Speed { get; } = new();

    internal TransferItem(
        TransferKind kind, string title, bool immediate,
        Func<TransferItem, CancellationToken, Task> work, long now)
    {
        Id = Guid.NewGuid();
        Kind = kind;
        Title = title;
        Immediate = immediate;
        Work = work;
        QueuedAt = now;
    }

    public Guid Id { get; }
    public TransferKind Kind { get; }

    /// <summary>May be changed before the item runs (update).</summary>
    public string Title { get; set; }

    /// <summary>Runs outside the slot limit.</summary>
    public bool Immediate { get; }

    /// <summary>The operation. Cleared when the item finishes, so captured
    /// operands are released.</summary>
    internal Func<TransferItem, CancellationToken, Task>? Work { get; set; }

    /// <summary>The item holds a slot (the scheduler uses it to free the slot with it).</summary>
    internal bool HoldsSlot { get; set; }

    internal long QueuedAt { get; }
    internal long StartedAt { get; set; }
    internal long FinishedAt { get; set; }

    /// <summary>The token of the operation; cancelled by <see cref="Cancel"/>.</summary>
    public CancellationToken Token => _cancel.Token;

    public TransferState State => _state;
    public string? Error { get; private set; }
    public Exception? Exception { get; private set; }
    public bool IsFinished => _state is TransferState.Done or TransferState.Failed or TransferState.Cancelled;
    public Task<TransferState> Completion => _completion.Task;

    public ulong Done { get { lock (_lock) return _done; } }

    public ulong? Total
    {
        get
        {
            lock (_lock)
                return _total > 0 || _totalPlanned ? _total : null;
        }
    }

    /// <summary>
    /// The file counters change through Interlocked outside the lock, so they are read with
    /// Volatile.
    /// </summary>
    public int FilesDone => Volatile.Read(ref _filesDone);
    public int FilesTotal => Volatile.Read(ref _filesTotal);

    public double BytesPerSecond => Speed.BytesPerSecond;

    public TimeSpan? Remaining
    {
        get
        {
            var total = Total;
            // Done can exceed Total, so the remainder is clamped to zero. There is no estimate
            // while the total is unknown or zero.
            return total is > 0 ? Speed.Remaining(total.Value > Done ? total.Value - Done : 0) : null;
        }
    }

    public void SetTotal(ulong bytes)
    {
        lock (_lock)
        {
            _total = bytes;
            _totalPlanned = true;
        }
    }

    public void Report((ulong Done, ulong? Total) value)
    {
        lock (_lock)
        {
            // A new file begins at zero.
            if (value.Done < _lastForFile)
                _lastForFile = 0;
            // A report below the previous one means a new file started at zero, so the delta
            // counts from zero. For example, last 900 and now 300 adds 300, not a wrapped value.
            var delta = value.Done - _lastForFile;
            // Saturates at ulong.MaxValue instead of wrapping.
            _done = _done > ulong.MaxValue - delta ? ulong.MaxValue : _done + delta;
            _lastForFile = value.Done;

            // A whole-file transfer obtains the total only now; plans that
            // were already fixed are not changed retroactively.
            if (!_totalPlanned && _fileIndex == 0 && value.Total is { } fileTotal && fileTotal > _total)
                _total = fileTotal;
        }
    }
    /// <summary>
    /// After the first BeginFile, per-file totals from Report no longer set the item total.
    /// </summary>
    public void BeginFile() { lock (_lock) { _lastForFile = 0; _fileIndex++; } }

    public void FilesPlanned(int files, ulong bytes)
    {
        lock (_lock)
        {
            _filesTotal += files;
            // Plans add up across calls, so several FilesPlanned calls accumulate. The sum
            // saturates rather than wraps.
            _total = _total > ulong.MaxValue - bytes ? ulong.MaxValue : _total + bytes;
            _totalPlanned = true;
        }
    }

    public void FileCompleted() => Interlocked.Increment(ref _filesDone);

    /// <summary>
    /// Cancels the operation. A running one stops at the next block
    /// boundary; a waiting one is removed from the queue. After success
    /// nothing happens.
    /// </summary>
    public void Cancel()
    {
        try
        {
            // Cancelling after completion only signals a token nobody observes any more.
            _cancel.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The scheduler has already disposed the token source.
        }
    }

    internal void MarkRunning(long now)
    {
        StartedAt = now;
        _state = TransferState.Running;
    }

    internal void MarkFinished(TransferState state, string? error, Exception? exception, long now)
    {
        Error = error;
        Exception = exception;
        FinishedAt = now;
        Work = null; // release captured operands immediately
        if (state == TransferState.Done)
        {
            // Completion is now objectively true; tree progress is derived
            // from the scan reports, so the bar must not wait for the last
            // of them. The file count completes the same way.
            lock (_lock)
                if (_totalPlanned && _done < _total)
                    _done = _total;
            // On success the file counter is raised to the planned count, even if some
            // FileCompleted calls never came.
            if (_filesTotal > _filesDone)
                Volatile.Write(ref _filesDone, _filesTotal);
        }
        // The volatile state write comes last, so a reader that sees a finished state also sees
        // the error, the time and the completed counters.
        _state = state; // last: readers observe the final, consistent values
        _completion.TrySetResult(state);
    }

    /// <summary>
    /// Feeds the cumulative byte count to the speed tracker at the scheduler's time.
    /// </summary>
    internal void Sample(long now) => Speed.Sample(Done, now);

    /// <summary>The fixed value for observers and the surface.</summary>
    public TransferSnapshot Snapshot() => new(
        Id, Kind, Title, _state, Done, Total,
        FilesDone, FilesTotal,
        BytesPerSecond: _state == TransferState.Running ? BytesPerSecond : 0,
        Remaining: _state == TransferState.Running ? Remaining : null,
        Error);

    private readonly object _lock = new();
    private readonly CancellationTokenSource _cancel = new();
    private readonly TaskCompletionSource<TransferState> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ulong _done;
    private ulong _lastForFile;
    private ulong _total;
    private bool _totalPlanned;
    private int _filesTotal;
    private int _filesDone;
    private int _fileIndex;
    private volatile TransferState _state;
}
