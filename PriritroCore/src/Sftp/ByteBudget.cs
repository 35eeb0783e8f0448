using System.Threading.Tasks;

namespace Priritro.Core.Sftp;

/// Bounds the bytes in flight across a whole transfer, wherever in it they wait, so a
/// transfer between mismatched links holds a few buffers of memory. Waiters are granted
/// in the order they asked: without that, whichever stream re-asks first is served first,
/// and the slow side of a transfer starves.
/// Asking for more than the capacity still asks for the capacity — one grant never waits
/// forever — and the peak shows when a transfer has kept every buffer busy.
public sealed class ByteBudget
{
	private readonly object _lock = new();
	private readonly LinkedList<Waiter> _waiting = new();
	private long _available;
	private long _peak;

	/// <summary>
	/// Capacity must not be negative, or Math.Clamp in Clamp throws on every acquire and release.
	/// </summary>
	public ByteBudget(long capacity) { _available = capacity; Capacity = capacity; }

	public long Capacity { get; }

	/// Bytes granted out and not handed back yet.
	public long InUse { get { lock (_lock) return Capacity - _available; } }

	/// The most in use at once over the budget's whole life.
	public long Peak { get { lock (_lock) return _peak; } }

	/// <summary>
	/// Asks above Capacity become Capacity, so releasing the amount that was asked hands back
	/// exactly what was granted.
	/// </summary>
	private long Clamp(long bytes) => Math.Clamp(bytes, 0, Capacity);

	/// Returns once the bytes are in hand (or the token is cancelled first).
	public Task AcquireAsync(long bytes, CancellationToken token = default)
	{
		bytes = Clamp(bytes);
		if (token.IsCancellationRequested) return Task.FromCanceled(token);
		Waiter waiter;
		LinkedListNode<Waiter> node;
		lock (_lock)
		{
			// This path is taken only when nobody is queued, so a small request never overtakes a
			// waiter.
			if (_waiting.Count == 0 && _available >= bytes) { Take(bytes); return Task.CompletedTask; }
			waiter = new Waiter(bytes);
			node = _waiting.AddLast(waiter);
		}
		if (token.CanBeCanceled)
		{
			var registration = token.Register(() =>
			{
				bool removed;
				lock (_lock)
				{
					// The node is gone already if the grant won the race; then the
					// bytes are ours and the cancelled waiter is a no-op below.
					removed = node.List != null;
					if (removed) _waiting.Remove(node);
				}
				if (removed) waiter.Source.TrySetCanceled(token);
				Pump();   // a cancelled waiter in front was holding back the ones behind it
			});
			waiter.Source.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
		}
		return waiter.Source.Task;
	}

	/// Hands granted bytes back; the freed budget goes to the waiters, in order.
	public void Release(long bytes)
	{
		bytes = Clamp(bytes);
		// The cap at Capacity means releasing more than was taken never grows the budget.
		lock (_lock) _available = Math.Min(Capacity, _available + bytes);
		Pump();
	}

	private void Take(long bytes)
	{
		_available -= bytes;
		var inUse = Capacity - _available;
		if (inUse > _peak) _peak = inUse;
	}

	private void Pump()
	{
		List<Waiter>? granted = null;
		lock (_lock)
		{
			// First come, first served: the head waits for its whole grant rather than
			// being skipped by a smaller request behind it — that is what bounds delay.
			while (_waiting.First is { } node && node.Value.Bytes <= _available)
			{
				_waiting.RemoveFirst();
				Take(node.Value.Bytes);
				(granted ??= new List<Waiter>()).Add(node.Value);
			}
		}
		if (granted == null) return;
		foreach (var waiter in granted)
			if (!waiter.Source.TrySetResult())
				Release(waiter.Bytes);   // it stopped waiting already; the bytes go back
	}

	private sealed class Waiter
	{
		public readonly long Bytes;
		/// <summary>
		/// Continuations run asynchronously, so awaiting code does not run inside Pump on the
		/// releasing thread.
		/// </summary>
		public readonly TaskCompletionSource Source = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public Waiter(long bytes) => Bytes = bytes;
	}
}
