/*
 * Connects a serial port to the terminal control through the same ISessionTerminal surface used
 * for SSH sessions. Start launches RunAsync once on the thread pool. RunAsync opens the port,
 * starts a write loop that drains the _output channel, and runs a read loop that decodes, filters
 * and forwards text. Exit is the shutdown path: it completes the channel, cancels _stop, detaches
 * the port under _lock, disposes it off-thread and raises Exited. WriteInput and Paste only
 * enqueue bytes, so the write loop is the only code that writes to the port.
 */
using Priritro.Core;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;

namespace Priritro.App.Terminal;

public sealed class SerialTerminalConnection : ISessionTerminal
{
    readonly Core.Terminal.TerminalOutputFilter _filter = new();
    /// <summary>
    /// Cancelled by Close or Exit. Both loops observe it, and the read loop uses it to tell a
    /// requested close from a lost device.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// SingleReader matches the single WriteLoopAsync consumer, while WriteInput may enqueue from
    /// any thread.
    /// </summary>
    readonly System.Threading.Channels.Channel<byte[]> _output =
        System.Threading.Channels.Channel.CreateUnbounded<byte[]>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Guards the handoff of _port between RunAsync, Exit and WriteInput, so a newly opened port is
    /// either published or disposed by RunAsync, never left open.
    /// </summary>
    readonly object _lock = new();
    readonly Core.Terminal.BracketedPasteTracker _bracketed = new();
    readonly string _portName;
    readonly int _baudRate;
    System.IO.Ports.SerialPort? _port;
    /// <summary>
    /// Each flag goes from 0 to 1 through Interlocked.Exchange, so Start and Exit each run their
    /// body at most once.
    /// </summary>
    int _started;
    int _exited;

    public event EventHandler<Microsoft.Terminal.Wpf.TerminalOutputEventArgs>? TerminalOutput;
    public event Action<int>? Exited;
    public event Action<string>? RawOutput;
    public event Action<Core.Ssh.SshShellNotice, string>? Notice;

    public Func<string, bool>? InputFilter { get; set; }

    public bool HasExited => _exited != 0;
    public bool BracketedPaste { get; private set; }
    public string? Error { get; private set; }

    public SerialTerminalConnection(string portName, int baudRate)
    {
        // For example " com3 " becomes "COM3" before it is passed to SerialPort and shown in
        // messages.
        _portName = portName.Trim().ToUpperInvariant();
        _baudRate = baudRate;
    }

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(RunAsync);
    }

    async Task RunAsync()
    {
        System.IO.Ports.SerialPort port;
        try
        {
            // The port uses no parity, 8 data bits and one stop bit with no handshake. Reads wait
            // without a timeout until cancellation ends them, and a write gives up after 5000 ms.
            port = new System.IO.Ports.SerialPort(_portName, _baudRate,
                System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
            {
                Handshake = System.IO.Ports.Handshake.None,
                ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout,
                WriteTimeout = 5000,
                DtrEnable = true,
                RtsEnable = true,
            };
            port.Open();
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or
            UnauthorizedAccessException or InvalidOperationException)
        {
            // A failed open raises a Lost notice that names the port, the rate and the exception
            // text, then ends the session with code 1.
            Fail(L.F("Impossible d'ouvrir le port %@ à %@ bauds : %@",
                _portName, _baudRate.ToString(), ex.Message));
            return;
        }

        bool exited;
        // RunAsync checks _exited and publishes _port in one locked step, and Exit takes _port
        // under the same lock. Whichever runs second sees what the other did.
        lock (_lock) { exited = _exited != 0; if (!exited) _port = port; }
        if (exited)
        {
            // The session was closed while the port was opening, so Exit had nothing to dispose.
            try { port.Dispose(); } catch (Exception ex) when
                (ex is System.IO.IOException or UnauthorizedAccessException or
                    InvalidOperationException) { }
            return;
        }
        Notice?.Invoke(SshShellNotice.Info,
            L.F("%@ à %@ bauds", _portName, _baudRate.ToString()));

        try
        {
            // The write loop is not awaited. It ends when Exit completes the channel or cancels
            // _stop.
            _ = WriteLoopAsync(port.BaseStream);
            // The read loop returns 1 on every path, so that becomes the exit code. An unexpected
            // exception is stored in Error and also exits with 1.
            Exit(await ReadLoopAsync(port.BaseStream));
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Exit(1);
        }
    }

    void Fail(string message)
    {
        Error = message;
        Notice?.Invoke(SshShellNotice.Lost, message);
        Exit(1);
    }

    async Task<int> ReadLoopAsync(System.IO.Stream stream)
    {
        // The stateful decoder carries a partial multibyte sequence over to the next read. The
        // char buffer has four extra slots for characters completed from bytes held back last
        // time.
        var decoder = new System.Text.UTF8Encoding(false).GetDecoder();
        var bytes = new byte[4096];
        var chars = new char[bytes.Length + 4];
        try
        {
            for (;;)
            {
                var read = await stream.ReadAsync(bytes, _stop.Token);
                // A zero-length read means end of stream, which is reported as a closed port.
                if (read == 0) break;
                // GetChars avale un caractère multi-octet coupé à la frontière de deux lectures plutôt
                // que de l'abîmer, à l'inverse de Encoding.UTF8.GetString qui le remplacerait.
                var count = decoder.GetChars(bytes, 0, read, chars, 0, flush: false);
                // This happens when a read holds only the start of a character, such as the first
                // two bytes of a three-byte sequence.
                if (count == 0) continue;
                var received = new string(chars, 0, count);
                // RawOutput gets the decoded text before filtering. TerminalOutput gets only the
                // filtered text, and only when it is non-empty.
                RawOutput?.Invoke(received);
                var filtered = _filter.Filter(received);
                // BracketedPaste takes the tracker's state after every chunk, so Paste follows the
                // latest mode the device requested.
                BracketedPaste = _bracketed.Feed(filtered);
                if (filtered.Length > 0)
                    TerminalOutput?.Invoke(this, new Microsoft.Terminal.Wpf.TerminalOutputEventArgs(filtered));
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or OperationCanceledException or
            ObjectDisposedException or UnauthorizedAccessException or InvalidOperationException)
        {
            // USB débranché : l'appareil disparaît purement et simplement, ce n'est pas une erreur.
            if (_stop.IsCancellationRequested) return 1;
        }
        // This is reached on end of stream, or on a device error with no stop requested. After a
        // requested stop, the catch has already returned and this notice is skipped.
        Notice?.Invoke(SshShellNotice.Lost,
            L.F("Le port série %@ a été fermé (appareil débranché ?).", _portName));
        return 1;
    }

    async Task WriteLoopAsync(System.IO.Stream stream)
    {
        try
        {
            // Each queued buffer is written whole before the next one is taken. The loop ends when
            // the channel completes or _stop is cancelled.
            await foreach (var buffer in _output.Reader.ReadAllAsync(_stop.Token))
                await stream.WriteAsync(buffer, _stop.Token);
        }
        catch (Exception ex) when (ex is System.IO.IOException or OperationCanceledException or
            ObjectDisposedException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Le port disparaît (câble débranché) : le lecteur détecte le premier la fermeture
            // et prévient l'utilisatrice, rien d'utile à faire ici.
        }
    }

    void Exit(int code)
    {
        // Only the first caller continues, so later calls from Close, Fail or RunAsync return at
        // once and Exited fires once.
        if (Interlocked.Exchange(ref _exited, 1) != 0) return;
        // After completion, TryWrite in WriteInput fails and new input is dropped.
        _output.Writer.TryComplete();
        _stop.Cancel();
        System.IO.Ports.SerialPort? port;
        // Clearing _port under the lock makes a late-opening RunAsync dispose its own port, and
        // makes WriteInput drop input.
        lock (_lock) { port = _port; _port = null; }
        if (port != null)
            _ = Task.Run(() =>
            {
                try { port.Dispose(); } catch (Exception ex) when
                    (ex is System.IO.IOException or UnauthorizedAccessException or
                        InvalidOperationException) { }
            });
        Exited?.Invoke(code);
    }

    public void WriteInput(string data)
    {
        // A filter that returns true consumes the input. It is consulted even after exit.
        if (InputFilter?.Invoke(data) == true) return;
        if (HasExited) return;
        // Input typed before the port is open is dropped, not queued.
        lock (_lock) { if (_port == null) return; }
        _output.Writer.TryWrite(System.Text.Encoding.UTF8.GetBytes(data));
    }

    public void Paste(string text)
    {
        // Line breaks become CR, the byte Enter sends, so "a\r\nb\nc" becomes "a\rb\rc".
        var normalized = text.Replace("\r\n", "\r").Replace('\n', '\r');
        if (BracketedPaste)
            normalized = "\x1b[200~" + normalized.Replace("\x1b[201~", "") + "\x1b[201~";
        WriteInput(normalized);
    }

    /// <summary>
    /// A serial line carries no window size, so resizing does nothing.
    /// </summary>
    public void Resize(uint rows, uint columns) { }

    public void Close()
    {
        // Cancelling before Exit lets the read loop see a requested stop, so the Lost notice is
        // not shown.
        _stop.Cancel();
        Exit(1);
    }
}
