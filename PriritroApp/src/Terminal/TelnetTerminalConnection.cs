using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Priritro.Core.Telnet;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;
using Microsoft.Terminal.Wpf;

namespace Priritro.App.Terminal;

/// <summary>
/// Une session Telnet vers un hôte.
/// </summary>
/// <remarks>
/// Courte, parce qu'elle délègue la négociation à <see cref="TelnetProtocol"/> et ne connaît
/// que le TCP.
/// <para/>
/// L'écho local n'a lieu que si le serveur ne prend pas l'écho à son compte.
/// </remarks>
public sealed class TelnetTerminalConnection : ISessionTerminal, ITerminalConnection
{
    /// <summary>
    /// Passé ce délai, l'hôte est considéré comme ne répondant pas.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly string _host;
    private readonly int _port;
    private readonly TelnetProtocol _protocol;

    private TcpClient? _client;
    private int _started;
    private int _exited;
    private bool _connected;

    public event EventHandler<TerminalOutputEventArgs>? TerminalOutput;
    public event Action<int>? Exited;

    /// <inheritdoc/>
    public event Action<string>? RawOutput;

    /// <summary>
    /// <inheritdoc cref="ISessionTerminal.Connected"/>
    /// </summary>
    public event Action? Connected;

    /// <inheritdoc/>
    public event Action<SshShellNotice, string>? Notice;

    /// <inheritdoc/>
    public bool HasExited => _exited != 0;

    /// <summary>
    /// <inheritdoc cref="ISessionTerminal.Error"/>
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>
    /// <inheritdoc cref="ISessionTerminal.BracketedPaste"/>
    /// </summary>
    public bool BracketedPaste { get; private set; }

    private readonly TerminalOutputFilter _filter = new();

    /// <inheritdoc cref="ISessionTerminal.InputFilter"/>
    public Func<string, bool>? InputFilter { get; set; }

    private readonly CancellationTokenSource _stop = new();
    private readonly System.Threading.Channels.Channel<byte[]> _output =
        System.Threading.Channels.Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
    private readonly object _lock = new();
    private readonly BracketedPasteTracker _bracketed = new();

    public TelnetTerminalConnection(string host, int port, string user)
    {
        _host = host;
        _port = port;
        _protocol = new TelnetProtocol(user);
    }

    /// <inheritdoc/>
#pragma warning disable VSTHRD100
    public void Start()
    {
        // Start runs at most once. A second call returns here and never opens a second socket.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        // This task is not awaited. The caller learns the outcome only through Connected, Error
        // and Exited.
        _ = RunAsync();
    }
#pragma warning restore VSTHRD100

    private async Task RunAsync()
    {
        // Une « Notice » par état : l'annonce de connexion ne part qu'une fois, et sa fin
        // seulement si elle a été montrée.
        var progressLock = new object();
        // 0 means nothing shown, 1 means the Connecting notice was shown, 2 means connect
        // finished. Both the timer and endProgress change it under progressLock, so a notice and
        // its end can never cross.
        var progress = 0;

        // Une connexion rapide ne montre rien ; une connexion lente est annoncée.
        using var timer = new Timer(_ =>
        {
            lock (progressLock)
            {
                // If the connect finished within the first second, progress is already 2 and
                // nothing is announced.
                if (progress != 0) return;
                progress = 1;
                Notice?.Invoke(SshShellNotice.Progress, L.F("Connexion à %@…", $"{_host}:{_port}"));
            }
        }, null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);

        var endProgress = () =>
        {
            lock (progressLock)
            {
                // It is set to 2 whether or not the notice was shown, so a timer tick that fires
                // afterwards stays silent.
                var showed = progress == 1;
                progress = 2;
                if (showed) Notice?.Invoke(SshShellNotice.ProgressDone, string.Empty);
            }
        };

        var client = new TcpClient();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // The timeout is linked to _stop, so Close during connect also cancels it. Either
        // cancellation surfaces as OperationCanceledException, which Explain reports as "not
        // responding".
        deadline.CancelAfter(ConnectTimeout);
        try
        {
            await client.ConnectAsync(_host, _port, deadline.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or SocketException)
        {
            // The client was never stored in _client, so Exit cannot dispose it. It is disposed
            // here instead.
            client.Dispose();
            endProgress();
            Error = Explain(e);
            Exit(1);
            return;
        }

        endProgress();

        // Close may have run during the connect. The check uses the same lock as Exit, so the
        // client is either stored and later disposed by Exit, or disposed here.
        lock (_lock)
        {
            // Exit has already raised Exited once, so none is raised here.
            if (HasExited)
            {
                client.Dispose();
                return;
            }

            _client = client;
            // _connected is set only after _client is stored. Until then WriteInput and SendSecret
            // drop their input.
            _connected = true;
        }

        Connected?.Invoke();

        try
        {
            using var shell = client.GetStream();

            // The writer is not awaited. It ends when Exit completes the channel or cancels _stop.
            _ = WriteLoopAsync(shell);

            var code = await ReadLoopAsync(shell);

            // A read of 0 bytes means the server closed the stream, which gives exit code 0. Exit
            // runs only once, so a racing Close still yields a single Exited.
            Exit(code);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException
            or OperationCanceledException or ArgumentException or FormatException)
        {
            // Un flux qui tombe, ou un octet que le terminal ne comprend pas : on ferme
            // proprement plutôt que de tuer le processus.
            Exit(1);
        }
    }

    private string Explain(Exception e)
    {
        if (e is OperationCanceledException)
            return L.F("%@ ne répond pas.", _host);

        // The socket error can be wrapped, so inner exceptions are searched too.
        for (var inner = e; inner is not null; inner = inner.InnerException)
        {
            if (inner is not SocketException socket)
                continue;

            return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                    => L.F("Hôte introuvable : %@.", _host),
                SocketError.ConnectionRefused
                    => L.F("%@ refuse la connexion sur ce port.", _host),
                SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostUnreachable
                    => L.F("%@ ne répond pas.", _host),
                _ => socket.Message,
            };
        }

        // No SocketException was found, so the outer message is used.
        return e.Message;
    }

    /// <summary>
    /// Déchiffre ce que le serveur envoie, et lui répond quand il le faut.
    /// </summary>
    private async Task<int> ReadLoopAsync(NetworkStream stream)
    {
        var decoder = Encoding.UTF8.GetDecoder();
        // The buffer is reused for every read. Feed sees only the first `read` bytes.
        var chunk = new byte[8192];

        while (true)
        {
            var read = await stream.ReadAsync(chunk, _stop.Token);
            if (read == 0)
                return 0;

            List<byte> reply = [];
            List<byte> data = [];
            // Protocol state is shared with Send, SendSecret and Resize, which all use _lock.
            lock (_lock)
                _protocol.Receive(chunk.AsSpan(0, read), data, reply);

            if (reply.Count > 0)
                _output.Writer.TryWrite([.. reply]);

            if (data.Count == 0)
                continue;

            // Un texte ne se lit pas octet par octet : les caractères français (UTF-8 sur
            // 2 octets) comme les séquences ANSI doivent arriver entières à l'écran.
            // This is sized for the worst case. GetMaxCharCount gives n+1, for example 10 bytes
            // give 11 chars.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(data.Count)];
            // With flush set to false, the decoder holds a split sequence, such as the first byte
            // of a 2-byte "é", until the next read. `used` counts only completed chars.
            decoder.Convert([.. data], 0, data.Count, chars, 0, chars.Length, false,
                out _, out var used, out _);

            // Listeners of RawOutput get the text before filtering, as for the other connections.
            var received = new string(chars, 0, used);
            RawOutput?.Invoke(received);
            // The filter keeps a sequence split between two chunks for the next one, and can
            // remove every character of a chunk.
            var text = _filter.Filter(received);
            if (text.Length == 0)
                continue;

            BracketedPaste = _bracketed.Feed(text);
            TerminalOutput?.Invoke(this, new TerminalOutputEventArgs(text));
        }
    }

    private async Task WriteLoopAsync(NetworkStream stream)
    {
        try
        {
            await foreach (var data in _output.Reader.ReadAllAsync(_stop.Token))
                await stream.WriteAsync(data, _stop.Token);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException
            or ObjectDisposedException)
        {
            // La connexion est fermée : Exit s'en charge.
        }
    }

    private void Exit(int code)
    {
        // Exit can be called from the read loop, the catch block and Close; only the first call
        // continues.
        if (Interlocked.Exchange(ref _exited, 1) != 0)
            return;

        // Completing the channel ends the write loop. Later TryWrite calls return false and their
        // data is dropped.
        _output.Writer.TryComplete();
        // This wakes a pending ReadAsync, so the read loop ends.
        _stop.Cancel();

        lock (_lock)
        {
            // The lock keeps this from racing RunAsync while it stores the client.
            _client?.Dispose();
            _client = null;
        }

        Exited?.Invoke(code);
    }

    /// <summary>
    /// L'écho côté client, quand le serveur ne le fait pas.
    /// </summary>
    private void Echo(string text)
        => TerminalOutput?.Invoke(this, new TerminalOutputEventArgs(text));

    /// <inheritdoc/>
    public void WriteInput(string data)
    {
        // A filter that returns true consumes the input. It runs before the connection check, so
        // it sees keystrokes even before connect.
        if (InputFilter?.Invoke(data) == true)
            return;

        // Rien ne part avant la connexion, ni après la fin.
        if (HasExited || !_connected)
            return;

        Send(data, echo: true);
    }

    /// <inheritdoc/>
    public void SendSecret(SecretBuffer secret)
    {
        if (HasExited || !_connected)
            return;

        // Le mot de passe ne passe jamais par une `string` : il est encodé à partir des
        // octets du coffre, le « \r » compris, et les octets intermédiaires sont effacés. Il n'y
        // a pas d'écho local : un mot de passe ne se réaffiche pas.
        var bytes = new byte[secret.Length + 1];
        try
        {
            secret.ReadOnlySpan.CopyTo(bytes);
            bytes[^1] = (byte)'\r';

            byte[] encoded;
            lock (_lock)
                encoded = _protocol.Encode(bytes);

            _output.Writer.TryWrite(encoded);
        }
        finally
        {
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Encode <paramref name="data"/> (les octets <c>0xFF</c> <c>IAC</c>, doublés) ;
    /// <paramref name="echo"/> pour l'écho local du clavier, absent si le serveur prend cet
    /// écho à son compte.
    /// </summary>
    private void Send(string data, bool echo)
    {
        byte[] encoded;
        bool doEcho;
        lock (_lock)
        {
            encoded = _protocol.Encode(Encoding.UTF8.GetBytes(data));
            // The echo decision is read under the same lock as Encode, so it matches the
            // negotiation state at encode time.
            doEcho = echo && !_protocol.RemoteEcho;
        }

        _output.Writer.TryWrite(encoded);

        if (doEcho)
        {
            // Only non-empty echo text is shown.
            var local = TelnetProtocol.LocalEcho(data);
            if (local is { Length: > 0 })
                Echo(local);
        }
    }

    /// <inheritdoc/>
    public void Paste(string text)
    {
        // Les fins de ligne partent en CR, comme une frappe sur Entrée.
        var normalized = text.Replace("\r\n", "\r").Replace('\n', '\r');

        // En collage encadré, la séquence de fin est retirée du texte : il ne peut pas
        // refermer le cadre lui-même.
        if (BracketedPaste)
            normalized = "\x1B[200~" + normalized.Replace("\x1B[201~", string.Empty) + "\x1B[201~";

        // This goes through WriteInput, so the filter and connection checks apply and the text
        // echoes like typing. For example, "a\r\nb\nc" is sent as "a\rb\rc".
        WriteInput(normalized);
    }

    /// <inheritdoc/>
    public void Resize(uint rows, uint columns)
    {
        // L'écriture se fait hors du verrou ; rien ne part vers une session déjà fermée.
        byte[]? sb;
        // Sizes are clamped to 1..1000 before the int cast. For example, 0 becomes 1 and 5000
        // becomes 1000, so a large uint cannot wrap negative. The order is columns, then rows.
        lock (_lock)
            sb = _protocol.Resize((int)Math.Clamp(columns, 1, 1000), (int)Math.Clamp(rows, 1, 1000));

        // A null result means there is nothing to send.
        if (sb is not null && !HasExited)
            _output.Writer.TryWrite(sb);
    }

    /// <inheritdoc/>
    public void Close()
    {
        // Cancelling first aborts a pending connect. Exit then raises Exited only once.
        _stop.Cancel();
        Exit(1);
    }
}
