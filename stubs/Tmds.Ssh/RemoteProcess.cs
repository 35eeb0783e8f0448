// Stand-in for the Tmds.Ssh library (not served here): a process on the server (shell, command or
// subsystem) over an SSH.NET session channel, see ChannelBridge.cs.
using System.Text;
using System.Threading.Channels;

namespace Tmds.Ssh;

/// <summary>How a process is started.</summary>
public sealed class ExecuteOptions
{
    public bool AllocateTerminal { get; set; }
    public string TerminalType { get; set; } = "xterm-256color";
    public TerminalSize TerminalSize { get; set; } = new(80, 24, 0, 0);
    /// <summary>Agent forwarding is not done by this client: the connection refuses <c>ForwardAgent yes</c>.</summary>
    public ForwardMode ForwardAgent { get; set; }
    /// <summary>X11 forwarding is not done by this client: the connection refuses <c>ForwardX11 yes</c>.</summary>
    public ForwardMode ForwardX11 { get; set; }
    public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
    /// <summary>Receive window; SSH.NET keeps its own.</summary>
    public int WindowSize { get; set; }
}

/// <summary>The size of a terminal.</summary>
public readonly record struct TerminalSize(int Columns, int Rows, int PixelWidth, int PixelHeight);

public enum ForwardMode { None, ClientSession }

/// <summary>What a stream reading the output does with the error output.</summary>
public sealed class StderrHandler
{
    private StderrHandler() { }
    public static StderrHandler Ignore { get; } = new();
}

/// <summary>A process running on the server.</summary>
public sealed class RemoteProcess : IDisposable
{
    private readonly Channel<(bool IsError, byte[] Data)> _received = Channel.CreateUnbounded<(bool, byte[])>();
    private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _aborted = new();
    private SessionChannel? _channel;
    private (bool IsError, byte[] Data, int Offset)? _pending;
    private int? _exitStatus;
    private int _disposed;

    private RemoteProcess() { }

    internal static RemoteProcess Start(SessionBridge bridge, string kind, string? argument, ExecuteOptions options)
    {
        var process = new RemoteProcess();
        var channel = process._channel = bridge.OpenChannel(process.Subscribe);
        try
        {
            if (options.AllocateTerminal)
                channel.RequestTerminal(options.TerminalType, options.TerminalSize);
            // A variable the server does not accept is left out, as OpenSSH does.
            foreach (var (name, value) in options.EnvironmentVariables)
                channel.Request("SendEnvironmentVariableRequest", name, value);
            var accepted = kind switch
            {
                "shell" => channel.Request("SendShellRequest"),
                "exec" => channel.Request("SendExecRequest", argument!),
                _ => channel.Request("SendSubsystemRequest", argument!),
            };
            if (!accepted)
                throw new SshException($"The server refused to start the process ({argument ?? kind}).");
        }
        catch (Exception e)
        {
            process.Dispose();
            throw e as SshException ?? new SshException(e.Message, e);
        }
        return process;
    }

    private void Subscribe(SessionChannel channel)
    {
        channel.On("DataReceived", e => Received(false, e));
        channel.On("ExtendedDataReceived", e => Received(true, e));
        channel.On("EndOfData", _ => _received.Writer.TryComplete());
        channel.On("RequestReceived", e =>
        {
            var info = SessionChannel.Read(e, "Info");
            if (info?.GetType().Name == "ExitStatusRequestInfo")
                _exitStatus = (int)(uint)SessionChannel.Read(info, "ExitStatus")!;
        });
        channel.On("Closed", _ =>
        {
            _received.Writer.TryComplete();
            _exit.TrySetResult(_exitStatus ?? -1);
            _aborted.Cancel();
        });
    }

    private void Received(bool isError, EventArgs e)
    {
        // SSH.NET reuses its buffer once the handler returns: the bytes are copied.
        var data = (ArraySegment<byte>)SessionChannel.Read(e, "Data")!;
        _received.Writer.TryWrite((isError, data.ToArray()));
    }

    /// <summary>Cancelled once the process has ended or the channel closed.</summary>
    public CancellationToken ExecutionAborted
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            return _aborted.Token;
        }
    }

    /// <summary>Reads the next bytes of the output or of the error output; a count of 0 means the process ended.</summary>
    public async ValueTask<(bool isError, int bytesRead)> ReadAsync(Memory<byte> stdoutBuffer, Memory<byte> stderrBuffer,
        CancellationToken cancellationToken = default)
    {
        while (_pending == null)
        {
            if (!await _received.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                return (false, 0);
            if (_received.Reader.TryRead(out var item))
                _pending = (item.IsError, item.Data, 0);
        }
        var (isError, data, offset) = _pending.Value;
        var target = isError ? stderrBuffer : stdoutBuffer;
        var count = Math.Min(target.Length, data.Length - offset);
        data.AsSpan(offset, count).CopyTo(target.Span);
        _pending = offset + count == data.Length ? null : (isError, data, offset + count);
        return (isError, count);
    }

    /// <summary>Reads both outputs to their end.</summary>
    public async ValueTask<(string stdout, string stderr)> ReadToEndAsStringAsync(CancellationToken cancellationToken = default)
    {
        using var stdout = new MemoryStream();
        using var stderr = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var (isError, count) = await ReadAsync(buffer, buffer, cancellationToken).ConfigureAwait(false);
            if (count == 0) break;
            (isError ? stderr : stdout).Write(buffer, 0, count);
        }
        return (Encoding.UTF8.GetString(stdout.ToArray()), Encoding.UTF8.GetString(stderr.ToArray()));
    }

    /// <summary>The exit status, once the process has ended (-1 when the server sent none).</summary>
    public ValueTask<int> GetExitCodeAsync(CancellationToken cancellationToken = default)
        => new(_exit.Task.WaitAsync(cancellationToken));

    public ValueTask WriteAsync(string text, CancellationToken cancellationToken = default)
    {
        Send(Encoding.UTF8.GetBytes(text));
        return ValueTask.CompletedTask;
    }

    public ValueTask WriteLineAsync(string text, CancellationToken cancellationToken = default)
        => WriteAsync(text + "\n", cancellationToken);

    /// <summary>Tells the process its input has ended; a process that has already closed its channel has none left.</summary>
    public void WriteEof() => Guard(() =>
    {
        // SSH.NET refuses EOF on a channel the server has closed with an InvalidOperationException.
        try { _channel!.SendEof(); }
        catch (InvalidOperationException) when (!_channel!.IsOpen) { }
    });

    /// <summary>The input of the process, as a stream.</summary>
    public Stream StandardInputStream => field ??= new InputStream(this);

    /// <summary>The output of the process, as a stream; the error output goes to <paramref name="stderrHandler"/>.</summary>
    public Stream ReadAsStream(StderrHandler stderrHandler) => new OutputStream(this);

    private void Send(byte[] data, int offset = 0, int? count = null)
        => Guard(() => _channel!.SendData(data, offset, count ?? data.Length));

    private void Guard(Action action)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        try { action(); }
        catch (Exception e) when (e is not SshException and not ObjectDisposedException)
        {
            throw new SshException(e.Message, e);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _aborted.Cancel();
        _received.Writer.TryComplete();
        _exit.TrySetException(new ObjectDisposedException(nameof(RemoteProcess)));
        try { _channel?.Dispose(); }
        catch (Exception) { /* the connection may already be gone */ }
    }

    private sealed class InputStream(RemoteProcess process) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => process.Send(buffer, offset, count);
    }

    private sealed class OutputStream(RemoteProcess process) : Stream
    {
        private readonly byte[] _ignored = new byte[16 * 1024];
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                var (isError, count) = await process.ReadAsync(buffer, _ignored, cancellationToken).ConfigureAwait(false);
                if (!isError || count == 0) return count;
            }
        }
    }
}
