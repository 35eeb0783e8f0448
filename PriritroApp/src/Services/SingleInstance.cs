using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Priritro.Core;

namespace Priritro.App.Services;

/// <summary>
/// Ensures a single running Priritro process. The first instance owns a session-local named mutex and
/// a reusable local wait-handle; a second launch exits and signals it instead, so the existing
/// instance restores/brings its main window forward. Names are derived from the Windows user SID and the
/// data-folder path, so per-user/per-folder instances remain independent.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>Cap on accepted pipe bytes; anything beyond is discarded, not parsed.</summary>
    private const int MaxMessageBytes = 65_536;

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly RegisteredWaitHandle? _wait;
    private readonly CancellationTokenSource _stop = new();
    private bool _owned;

    private SingleInstance(Mutex mutex, EventWaitHandle activate, bool owned, Action? onActivate, Action<string[]>? onOpen, string pipeName)
    {
        _mutex = mutex;
        _activate = activate;
        _owned = owned;
        // Only the owner listens. The event is auto-reset and the wait repeats, so every Set runs
        // onActivate once, on a thread-pool thread.
        if (owned && onActivate is not null)
            _wait = ThreadPool.RegisterWaitForSingleObject(activate, (_, _) => onActivate(), null, Timeout.Infinite, false);
        if (owned && onOpen is not null)
        {
            var token = _stop.Token;
            // The listener runs until Dispose cancels the token. onOpen is therefore called from a
            // pool thread, not the UI thread.
            _ = Task.Run(() => ListenAsync(pipeName, onOpen, token));
        }
    }

    private static (string Mutex, string Pipe) Names()
    {
        var user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // Upper-casing before hashing gives paths that differ only in case one shared instance.
        // The first 16 hex characters are 8 bytes of the hash.
        var data = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(AppPaths.DataDirectory.ToUpperInvariant()))).Substring(0, 16);
        // Local\ scopes the mutex and the event to the logon session. The pipe name takes no such
        // prefix.
        return ($@"Local\Priritro-{user}-{data}", $"Priritro-{user}-{data}-ouvrir");
    }

    /// <summary>Returns a handle if this is the first instance; otherwise forwards <paramref name="files"/>
    /// to it, signals it, and returns null (the caller then exits without opening UI).</summary>
    public static SingleInstance? TryStart(Action onActivate, Action<string[]>? onOpen = null,
        IReadOnlyCollection<string>? files = null)
    {
        var (baseName, pipeName) = Names();
        var mutex = new Mutex(false, baseName + "-instance");
        bool owned;
        // A zero timeout tests ownership without blocking.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, baseName + "-activer");
        if (owned)
            return new SingleInstance(mutex, activate, true, onActivate, onOpen, pipeName);

        // Files are sent first, so they are queued before the owner is told to come forward.
        if (files is { Count: > 0 })
            Send(pipeName, files);
        AllowSetForegroundWindow(ASFW_ANY); // let the owner take the foreground
        activate.Set(); // fallback for an instance started before pipe support
        activate.Dispose();
        mutex.Dispose();
        return null;
    }

    private static void Send(string pipe, IReadOnlyCollection<string> files)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits at most 2 seconds. The owner's pipe has a single instance, so a listener busy
            // with another client times out here.
            client.Connect(2000);
            var payload = Encoding.UTF8.GetBytes(string.Join("\n", files));
            // An oversized list is never written. The owner then reads zero bytes and opens
            // nothing.
            if (payload.Length > MaxMessageBytes) return; // a legitimate launch never gets near this
            client.Write(payload);
            client.Flush();
        }
        // "Already running" is recoverable: the activation event still gets signalled by the caller, the
        // main window comes forward, and the files can simply be reopened by the user.
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    private static async Task ListenAsync(string pipe, Action<string[]> onOpen, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(pipe, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(stop);
                using var buffer = new MemoryStream();
                var chunk = new byte[4 * 1024];
                // Each client gets 5 seconds to send. A timeout lands in the second catch, and the
                // loop then serves the next client.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                int n;
                while ((n = await server.ReadAsync(chunk, timeout.Token)) > 0)
                {
                    buffer.Write(chunk, 0, n);
                    if (buffer.Length > MaxMessageBytes) break; // already refused in Send; drop it
                }
                var total = buffer.Length;
                // A client that connected but wrote nothing, or that went over the cap, opens
                // nothing.
                if (total is > 0 and <= MaxMessageBytes)
                {
                    var files = Encoding.UTF8.GetString(buffer.ToArray())
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (files.Length > 0) onOpen(files);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException)
            {
                // A short pause so that repeated pipe failures do not spin.
                try { await Task.Delay(200, stop); } catch (OperationCanceledException) { break; }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _wait?.Unregister(null);
        if (_owned)
        {
            // ReleaseMutex must run on the thread that acquired the mutex in TryStart, or it
            // throws.
            _mutex.ReleaseMutex();
            _owned = false;
        }
        _mutex.Dispose();
        _activate.Dispose();
    }

    /// <summary>Lets any process (the one we are about to signal) take the foreground.</summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    private const int ASFW_ANY = -1;
}
