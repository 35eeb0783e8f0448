/*
 * Hosts a loopback WebSocket endpoint for a single browser page, runs the RFB opening against the
 * server connection supplied by the options, then copies bytes both ways until one side stops.
 * Start launches RunAsync, which waits for the page through AcceptLoopAsync and HandleAsync. Each
 * incoming connection sits in a bounded pending list while its upgrade request is read and
 * checked. The first valid request sets _claimed, stops the listener and completes the shared
 * TaskCompletionSource with its socket. Refusals are rate-limited under _gate, and CloseAsync runs
 * whenever RunAsync ends.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Priritro.Core.Localization;

namespace Priritro.Core.Vnc;

/// <summary>Relais local, hébergé dans le processus.
/// L'onglet ne parle qu'à 127.0.0.1:PORT/TOKEN par WebSocket, et le serveur
/// ne reçoit que des octets RFB. Un seul onglet possède le relais.
/// L'hôte et le port ne se choisissent jamais dans la requête HTTP.</summary>
public sealed class VncRelay : IAsyncDisposable
{
    public const string LoopbackHost = "127.0.0.1";
    /// <summary>
    /// Fixed WebSocket handshake GUID from RFC 6455, appended to the client key before SHA-1
    /// hashing to build Sec-WebSocket-Accept.
    /// </summary>
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly VncRelayOptions _options;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// 32 random bytes; in base64url without padding this gives the 43-character path token exposed
    /// as Token.
    /// </summary>
    private readonly byte[] _token;
    private readonly object _gate = new();
    /// <summary>
    /// Connections still reading their upgrade request, oldest first: Admit evicts from the head
    /// and Release removes by reference.
    /// </summary>
    private readonly LinkedList<Pending> _pending = new();
    /// <summary>
    /// Stopwatch timestamps of recent refusals, forming the sliding window in RegisterRefusal.
    /// </summary>
    private readonly Queue<long> _refusals = new();
    /// <summary>
    /// Stays 0 until a request passes Check; CompareExchange moves it to 1, so only one page is
    /// ever upgraded.
    /// </summary>
    private int _claimed;
    /// <summary>
    /// Stopwatch timestamp before which refusals are dropped without an HTTP answer.
    /// </summary>
    private long _quietUntil;
    private int _refused;
    private int _ignored;
    private int _evicted;
    private Task _run = Task.CompletedTask;
    private WebSocket? _socket;
    private Stream? _server;

    /// <summary>Connexion TCP locale en attente.</summary>
    private sealed class Pending(System.Net.Sockets.TcpClient tcp, CancellationTokenSource limit)
    {
        public System.Net.Sockets.TcpClient Tcp { get; } = tcp;
        public CancellationTokenSource Limit { get; } = limit;
    }

    private VncRelay(VncRelayOptions options)
    {
        _options = options;
        _token = RandomNumberGenerator.GetBytes(32);
        Token = Convert.ToBase64String(_token)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Port 0 lets the system pick a free port, which is read back below; binding to loopback
        // keeps other interfaces out.
        _listener = new TcpListener(IPAddress.Loopback, 0) { ExclusiveAddressUse = true };
        _listener.Start(backlog: 64);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public int Port { get; }
    public string Token { get; }
    public string Url => $"ws://{LoopbackHost}:{Port.ToString(CultureInfo.InvariantCulture)}/{Token}";
    public Task Completion => _run;
    public bool ClientConnected => Volatile.Read(ref _claimed) == 1;
    public VncRelayException? Failure { get; private set; }
    public bool EndedByServer { get; private set; }
    public bool Tls { get; private set; }
    public string? ServerVersion { get; private set; }
    /// <summary>Le serveur annonce une version Apple. Voir RfbHandshakeResult.</summary>
    public bool IsAppleServer => RfbHandshakeResult.IsAppleVersion(ServerVersion);
    public bool Relaying { get; private set; }
    public int RefusedCount => Volatile.Read(ref _refused);
    public int IgnoredCount => Volatile.Read(ref _ignored);
    public int EvictedCount => Volatile.Read(ref _evicted);

    /// <summary>Démarre l'écoute. Le serveur n'est touché qu'après la requête HTTP.</summary>
    public static VncRelay Start(VncRelayOptions options)
    {
        var relay = new VncRelay(options);
        // _run is assigned after construction, so Completion must be read after Start returns to
        // see the running task.
        relay._run = Task.Run(relay.RunAsync);
        return relay;
    }

    /// <summary>Connecteur TCP standard : délai d'établissement borné.</summary>
    public static Func<CancellationToken, Task<Stream>> TcpConnector(string host, int port, TimeSpan timeout)
        => async token =>
        {
            // The returned factory connects only when invoked, and the timeout is applied through
            // a linked source, so the caller's token still cancels the attempt.
            var client = new TcpClient { NoDelay = true };
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
            limit.CancelAfter(timeout);
            // A cancellation caused by the timeout rather than the caller becomes a Timeout
            // failure, while the caller's own cancellation propagates unchanged. The client is
            // disposed on every failure path, because only success hands out its stream.
            try
            {
                await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
                return client.GetStream();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                client.Dispose();
                throw VncRelayException.Timeout(host, port);
            }
            catch (SocketException ex)
            {
                client.Dispose();
                throw ex.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => VncRelayException.Refused(host, port, ex),
                    SocketError.TimedOut => VncRelayException.Timeout(host, port),
                    _ => VncRelayException.Unreachable(host, port, ex)
                };
            }
            catch
            {
                client.Dispose();
                throw;
            }
        };

    /// <summary>
    /// Runs in this order: wait for the page, perform the RFB opening, then pump. A null socket
    /// means the wait expired or was cancelled. A VncRelayException is kept in Failure, the listed
    /// I/O exceptions are only logged, and any other exception reaches Completion after CloseAsync
    /// has run.
    /// </summary>
    private async Task RunAsync()
    {
        var token = _cts.Token;
        try
        {
            _socket = await WaitForClientAsync(token).ConfigureAwait(false);
            if (_socket is null) return;
            var client = new WebSocketByteStream(_socket);
            // L'ouverture VNC n'est tentée qu'une fois la page connectée.
            var result = await RfbHandshake.RunAsync(
                client, _options.ConnectServer, _options.Handshake, token)
                .ConfigureAwait(false);
            _server = result.Server;
            Tls = result.Tls;
            ServerVersion = result.ServerVersion;
            Relaying = true;
            Log($"ouverture RFB terminée ({result.Summary})");
            await PumpAsync(client, _server, token).ConfigureAwait(false);
        }
        catch (VncRelayException ex)
        {
            Failure = ex;
            Log($"échec : {ex.Kind}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or SocketException
                                          or WebSocketException or ObjectDisposedException
                                          or InvalidOperationException)
        {
            Log("relais interrompu : " + ex.GetType().Name);
        }
        finally
        {
            await CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Attend la page, dans un délai borné.</summary>
    private async Task<WebSocket?> WaitForClientAsync(CancellationToken token)
    {
        // Asynchronous continuations keep RunAsync from resuming inline inside HandleAsync's
        // TrySetResult or inside the timer callback.
        var accepted = new TaskCompletionSource<WebSocket?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        wait.CancelAfter(_options.ClientWait);
        // Fires on ClientWait expiry or on outer cancellation. Only expiry records
        // ClientNeverConnected, and ??= keeps any earlier failure. Completing with null ends the
        // wait even while accepts continue.
        using var registration = wait.Token.Register(() =>
        {
            if (!token.IsCancellationRequested)
                Failure ??= new VncRelayException(VncFailure.ClientNeverConnected,
                    L.T("La page de l'onglet ne s'est pas connectée au relais VNC."));
            accepted.TrySetResult(null);
        });
        // Not awaited. The loop stops when its token is cancelled, when the accepted task
        // completes, or when the listener is stopped by a successful upgrade; its catch absorbs
        // the resulting error.
        _ = AcceptLoopAsync(accepted, wait.Token);
        return await accepted.Task.ConfigureAwait(false);
    }

    private async Task AcceptLoopAsync(TaskCompletionSource<WebSocket?> accepted,
        CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && !accepted.Task.IsCompleted)
            {
                var tcp = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                // Each connection is handled without awaiting, so a client that stays silent does
                // not block later accepts.
                _ = HandleAsync(tcp, accepted, token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                                        or SocketException)
        {
        }
    }

    private async Task HandleAsync(TcpClient tcp, TaskCompletionSource<WebSocket?> accepted,
        CancellationToken token)
    {
        // Becomes true only when this socket is the one handed to RunAsync; otherwise the finally
        // block disposes the TcpClient.
        var keep = false;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // UnauthenticatedTimeout bounds this connection's whole upgrade. Eviction cancels the same
        // source through Pending.Limit.
        limit.CancelAfter(_options.UnauthenticatedTimeout);
        var entry = new Pending(tcp, limit);
        // Entrée dans la file d'examen, le temps de lire la requête.
        Admit(entry);
        try
        {
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            // La requête HTTP de l'upgrade est courte.
            string? request;
            try
            {
                request = await ReadRequestAsync(stream,
                    Math.Max(256, _options.MaxRequestBytes), limit.Token).ConfigureAwait(false);
            }
            finally
            {
                // Releasing right after the read means a connection that has sent its request no
                // longer counts toward the pending cap. The second Release in finally covers
                // failures before this point; removing an absent entry does nothing.
                Release(entry);
            }
            // Null means the peer closed the connection before a blank line arrived, or the header
            // did not fit in the buffer.
            if (request is null)
            {
                Reject(tcp, 400);
                return;
            }
            var status = Check(request, out var key, out var subProtocol);
            if (status != 0)
            {
                Reject(tcp, status);
                return;
            }
            // The claim is taken only after full validation, so an invalid request can never
            // reserve the relay; a second valid page gets 403.
            if (Interlocked.CompareExchange(ref _claimed, 1, 0) != 0)
            {
                Reject(tcp, 403);
                return;
            }
            // Plus aucune connexion entrante : le relais est réservé
            // à la page authentifiée.
            _listener.Stop();
            var accept = Convert.ToBase64String(SHA1.HashData(
                Encoding.ASCII.GetBytes(key + WebSocketGuid)));
            var response =
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n" +
                (subProtocol is null ? "" : "Sec-WebSocket-Protocol: " + subProtocol + "\r\n") +
                "\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response), token).ConfigureAwait(false);
            var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
            {
                IsServer = true,
                SubProtocol = subProtocol,
                KeepAliveInterval = TimeSpan.FromSeconds(30)
            });
            // This returns false when the wait has already ended with null. In that case keep
            // stays false and the connection is disposed.
            keep = accepted.TrySetResult(socket);
            Log("page connectée au relais");
        }
        catch (Exception ex) when (ex is IOException or SocketException
                                        or ObjectDisposedException or OperationCanceledException
                                        or InvalidOperationException)
        {
        }
        finally
        {
            Release(entry);
            if (!keep) tcp.Dispose();
        }
    }

    /// <summary>Fait entrer une connexion dans la file d'examen. Si la file est
    /// pleine, la plus ancienne est évincée au profit de la nouvelle : un client
    /// qui se tait ne peut ni geler le lancement ni occuper le lanceur indéfiniment.</summary>
    private void Admit(Pending entry)
    {
        // The cap is at least 1. Example: with a cap of 2 and A and B pending, admitting C removes
        // A, cancels A's read, disposes its socket and increments EvictedCount. That eviction work
        // happens outside the lock.
        Pending? evicted = null;
        lock (_gate)
        {
            if (_pending.Count >= Math.Max(1, _options.MaxUnauthenticatedConnections))
            {
                evicted = _pending.First!.Value;
                _pending.RemoveFirst();
            }
            _pending.AddLast(entry);
        }
        if (evicted is null) return;
        Interlocked.Increment(ref _evicted);
        try
        {
            // ObjectDisposedException is expected if the evicted handler has already finished and
            // disposed its source.
            evicted.Limit.Cancel();
            evicted.Tcp.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Sort la connexion du suivi, si elle n'a pas déjà été évincée.</summary>
    private void Release(Pending entry)
    {
        lock (_gate) _pending.Remove(entry);
    }

    /// <summary>Refuse une demande, dans la limite d'un débit.
    /// Au-delà, les demandes suivantes sont abandonnées sans réponse pendant
    /// une pause.</summary>
    private void Reject(TcpClient tcp, int status)
    {
        // During the quiet period nothing is written. The caller's finally still disposes the
        // connection, so the client sees the connection drop without a status line.
        if (!RegisterRefusal())
        {
            Interlocked.Increment(ref _ignored);
            return;
        }
        Interlocked.Increment(ref _refused);
        Log($"demande refusée ({status})");
        try
        {
            var stream = tcp.GetStream();
            // Any status other than 400 or 404 (here, 403) is labelled Forbidden.
            var reason = status switch { 400 => "Bad Request", 404 => "Not Found", _ => "Forbidden" };
            stream.Write(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {reason}\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Returns whether to answer. Example: with a limit of 3 and a 10 s window, refusals at t=0, 1
    /// and 2 bring the count to 3. The queue is cleared and quiet lasts for the cooldown; the third
    /// refusal is still answered and later ones are ignored. The window is converted to ticks as
    /// seconds × Stopwatch.Frequency.
    /// </summary>
    private bool RegisterRefusal()
    {
        var now = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            if (now < _quietUntil) return false;
            var window = (long)(_options.RefusalWindow.TotalSeconds * Stopwatch.Frequency);
            while (_refusals.Count > 0 && now - _refusals.Peek() > window) _refusals.Dequeue();
            _refusals.Enqueue(now);
            if (_refusals.Count < Math.Max(1, _options.RefusalLimit)) return true;
            _refusals.Clear();
            _quietUntil = now + (long)(_options.RefusalCooldown.TotalSeconds * Stopwatch.Frequency);
        }
        Log($"trop de demandes refusées : les suivantes sont ignorées " +
            $"{_options.RefusalCooldown.TotalSeconds:0.#} s");
        return true;
    }

    /// <summary>Lit la requête HTTP jusqu'à la fin de l'en-tête, bornée en taille.</summary>
    private static async Task<string?> ReadRequestAsync(NetworkStream stream,
        int maxBytes, CancellationToken token)
    {
        // The search restarts 3 bytes back, so a terminator split across reads is still found.
        // Example: the first 50 bytes end in "\r\n\r" and the next read starts with "\n", so the
        // search begins at 47. Bytes after the terminator stay in the string; Check cuts at the
        // first terminator.
        var buffer = new byte[maxBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
            if (read == 0) return null;
            var searchFrom = Math.Max(0, length - 3);
            length += read;
            if (buffer.AsSpan(searchFrom, length - searchFrom)
                .IndexOf("\r\n\r\n"u8) >= 0)
            {
                // ASCII decoding turns any non-ASCII byte into '?'.
                return Encoding.ASCII.GetString(buffer, 0, length);
            }
        }
        return null; // en-tête trop grand : refus
    }

    /// <summary>
    /// Returns 0 for a valid upgrade, otherwise the HTTP status to send. Order matters: malformed
    /// request lines and headers give 400, a wrong token gives 404 before Host and Origin give 403,
    /// and the WebSocket headers come last.
    /// </summary>
    private int Check(string request, out string key, out string? subProtocol)
    {
        key = "";
        subProtocol = null;
        // The terminator is always present, because ReadRequestAsync only returns text that
        // contains it.
        var lines = request[..request.IndexOf("\r\n\r\n", StringComparison.Ordinal)].Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length != 3 || first[0] != "GET" || first[2] != "HTTP/1.1")
        {
            return 400;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) return 400;
            // If a header name repeats, the last value wins.
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        // A target without a leading slash compares as empty and fails. A query string becomes
        // part of the compared token and also fails.
        if (!TokenMatches(Token, first[1].StartsWith('/') ? first[1][1..] : ""))
            return 404;
        if (!headers.TryGetValue("Host", out var host)
            || host != LoopbackHost + ":" + Port.ToString(CultureInfo.InvariantCulture))
        {
            return 403;
        }
        // The Origin check is ordinal and exact, so a missing header or a different scheme or port
        // gives 403.
        if (!headers.TryGetValue("Origin", out var origin) || origin != _options.AllowedOrigin)
            return 403;
        if (!headers.TryGetValue("Upgrade", out var upgrade)
            || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
        {
            return 400;
        }
        if (!headers.TryGetValue("Connection", out var connection)
            || !connection.Split(',').Any(p => p.Trim().Equals("upgrade", StringComparison.OrdinalIgnoreCase)))
        {
            return 400;
        }
        if (!headers.TryGetValue("Sec-WebSocket-Version", out var version) || version != "13")
            return 400;
        if (!headers.TryGetValue("Sec-WebSocket-Key", out var clientKey))
            return 400;
        try
        {
            // A valid key decodes to exactly 16 bytes, that is, 24 base64 characters.
            if (Convert.FromBase64String(clientKey).Length != 16) return 400;
        }
        catch (FormatException) { return 400; }
        key = clientKey;

        // Only "binary" is echoed back. If other protocols are offered alone, no protocol header
        // is returned.
        if (headers.TryGetValue("Sec-WebSocket-Protocol", out var offered)
            && offered.Split(',').Any(p => p.Trim() == "binary"))
        {
            subProtocol = "binary";
        }
        return 0;
    }

    /// <summary>Jeton secret du chemin de l'URL, comparé en temps constant
    /// sur ses octets ASCII.</summary>
    public static bool TokenMatches(string expected, string given)
    {
        // FixedTimeEquals hides where contents differ but not their length, and the length check
        // returns early. Non-ASCII characters on either side become '?'.
        var a = Encoding.ASCII.GetBytes(expected);
        var b = Encoding.ASCII.GetBytes(given);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    private async Task PumpAsync(Stream client, Stream server, CancellationToken token)
    {
        // The first copy to finish decides EndedByServer: server-to-page ending without outer
        // cancellation. The other copy is then cancelled and awaited. CopyAsync absorbs its own
        // I/O errors, so WhenAll does not throw for them.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(token);
        var up = CopyAsync(client, server, both.Token);
        var down = CopyAsync(server, client, both.Token);
        var done = await Task.WhenAny(up, down).ConfigureAwait(false);
        EndedByServer = done == down && !token.IsCancellationRequested;
        await both.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(up, down).ConfigureAwait(false);
    }

    private static async Task CopyAsync(Stream from, Stream to, CancellationToken token)
    {
        // One 64 KiB buffer per direction. Flushing after every write pushes each chunk on before
        // the next read.
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var read = await from.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0) return;
                await to.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                await to.FlushAsync(token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException
                                        or ObjectDisposedException or OperationCanceledException
                                        or WebSocketException or InvalidOperationException)
        {
        }
    }

    private async Task CloseAsync()
    {
        // A close handshake is attempted only while the socket can still send, bounded to 2 s.
        // Both streams are then disposed.
        if (_socket is { State: WebSocketState.Open or WebSocketState.CloseReceived })
        {
            try
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "fermé",
                    limit.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException
                                            or ObjectDisposedException)
            {
            }
        }
        try
        {
            _socket?.Dispose();
            if (_server is not null) await _server.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
        Log("fermeture du relais");
    }

    private void Log(string line) => _options.Log?.Invoke(line);

    public async ValueTask DisposeAsync()
    {
        // Cancelling and stopping the listener unblocks any pending accept. Awaiting _run then
        // ensures CloseAsync has finished before the token source is disposed.
        if (!_cts.IsCancellationRequested) await _cts.CancelAsync().ConfigureAwait(false);
        try { _listener.Stop(); } catch (SocketException) { }
        try { await _run.ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        _cts.Dispose();
    }
}
