using Priritro.Core.Sftp;

namespace Priritro.Core.Tests.Sftp;

public class TransferQueueTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task RunsWithinItsSlotsAndEndsEachItemInItsState()
    {
        using var queue = new TransferQueue(maxConcurrent: 1, autoTick: false);
        var release = new TaskCompletionSource();
        var first = queue.Enqueue(TransferKind.Upload, "a", async (item, token) =>
        {
            item.Report((5, 10));
            await release.Task.WaitAsync(token);
        });
        var second = queue.Enqueue(TransferKind.Download, "b", (_, _) => throw new IOException("disque plein"));
        var third = queue.Enqueue(TransferKind.Download, "c", (_, _) => Task.CompletedTask);

        // One slot: the first runs, the others wait their turn in order.
        Assert.Equal(TransferState.Running, first.State);
        Assert.Equal(TransferState.Queued, second.State);
        Assert.True(queue.Cancel(third.Id));
        Assert.Equal(TransferState.Cancelled, third.State);

        release.SetResult();
        Assert.Equal(TransferState.Done, await first.Completion.WaitAsync(Wait));
        Assert.Equal(TransferState.Failed, await second.Completion.WaitAsync(Wait));
        Assert.Equal("disque plein", second.Error);
        Assert.Equal(1.0, first.Snapshot().Fraction);
        Assert.Equal(new TransferOverview(0, 1, null, 0), TransferOverview.Of(queue.Snapshot()));
    }

    [Fact]
    public async Task CancellingAllStopsTheRunningItemThroughItsToken()
    {
        using var queue = new TransferQueue(maxConcurrent: 1, autoTick: false);
        var running = queue.Enqueue(TransferKind.Upload, "a", (_, token) => Task.Delay(Timeout.Infinite, token));
        var next = queue.Enqueue(TransferKind.Upload, "b", (_, _) => Task.CompletedTask);

        queue.CancelAll();

        Assert.Equal(TransferState.Cancelled, await running.Completion.WaitAsync(Wait));
        Assert.Equal(TransferState.Cancelled, next.State);
        Assert.False(queue.IsBusy);
    }
}
