using Priritro.Core.Ssh;
using Tmds.Ssh;

namespace Priritro.Core.Monitoring;

/// <summary>
/// The live SSH shell a monitor runs its scripts in: bytes out, bytes in, and the status code
/// when the shell ends.
/// </summary>
/// <remarks>
/// Opened as a command, <c>sh -s</c>, rather than as an interactive shell: commands are
/// piped in, no prompt or line editor gets in the way, and the shell's exit status is
/// the collector's.
/// </remarks>
public interface IMonitorChannel : IDisposable
{
    /// <summary>Feeds the shell more commands.</summary>
    ValueTask SendAsync(string text, CancellationToken token);

    /// <summary>Reads whatever came back.</summary>
    ValueTask<(bool IsError, int Count)> ReadAsync(Memory<byte> stdout, Memory<byte> stderr, CancellationToken token);

    /// <summary>The shell's status once it has gone; <c>null</c> before that.</summary>
    int? ExitCode { get; }
}

/// <summary>
/// An <c>sh -s</c> process on a live session, the production <see cref="IMonitorChannel"/>.
/// </summary>
public sealed class SshMonitorChannel : IMonitorChannel
{
    private readonly RemoteProcess _process;
    /// <summary>
    /// An int so that Dispose can flip it with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    private SshMonitorChannel(RemoteProcess process) => _process = process;

    /// <summary>Opens <c>sh -s</c> on <paramref name="connection"/>.</summary>
    public static async Task<IMonitorChannel> OpenAsync(SessionConnection connection, CancellationToken token)
        => new SshMonitorChannel(await connection.OpenCommandAsync("sh -s", token).ConfigureAwait(false));

    /// <inheritdoc/>
    public ValueTask SendAsync(string text, CancellationToken token) => _process.WriteAsync(text, token);

    /// <inheritdoc/>
    public ValueTask<(bool IsError, int Count)> ReadAsync(Memory<byte> stdout, Memory<byte> stderr, CancellationToken token)
        => _process.ReadAsync(stdout, stderr, token);

    /// <summary>
    /// The status, once the shell has gone and the result has been read; <c>null</c> before
    /// that or when it cannot be had.
    /// </summary>
    public int? ExitCode
    {
        get
        {
            try
            {
                // The property is synchronous, so it only looks at whether the exit code is
                // already known and never waits for it.
                var t = _process.GetExitCodeAsync().AsTask();
                // A task still running, faulted or cancelled reads as null, and so does any
                // exception from the call itself.
                return t.IsCompletedSuccessfully ? t.Result : null;
            }
            catch (Exception) { return null; }
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only the first call, from any thread, disposes the process; later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _process.Dispose();
    }
}
