/*
 * Sends S3 requests through a dedicated handler with redirects, cookies and decompression turned
 * off, validating certificates through CertificateTrust with pins and a prompt callback. SendAsync
 * links the caller's token with an idle timer that each downloaded block and each ProgressContent
 * upload block re-arms. Successful bodies either stream into a download stream or are buffered up
 * to a limit, and error bodies are truncated. CertificateRefused is cleared before each send and
 * set by the validation callback, so callers read it after a failed send.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Priritro.Core.Localization;
using Priritro.Core.Net;
using Priritro.Core.Sftp;

namespace Priritro.Core.S3;

/// <summary>Auth-v4 transport for the native connection: a client kept apart because <c>HttpClient</c> cookies and redirects
/// would break signed requests.</summary>
public sealed class S3Transport : IDisposable
{
    /// <summary>
    /// Default cap, 16 MiB, for a buffered successful body.
    /// </summary>
    public const int MaximumReply = 16 * 1024 * 1024;

    readonly HttpClient _http;
    readonly SocketsHttpHandler _handler;

    /// <summary>
    /// Written by the validation callback on handshake threads and read by callers, hence volatile.
    /// </summary>
    volatile bool _certificateRefused;

    public bool CertificateRefused => _certificateRefused;

    /// <summary>An endpoint that does not answer for this long is reported rather than left to rot: the caps are re-read on every
    /// read, so a transfer that is still moving bytes is never cut, whatever its size.</summary>
    public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public S3Transport(int port, ICertificatePins pins, Func<CertificatePrompt, bool> askCertificate)
    {
        // ConnectTimeout bounds only the connection attempt; MaxResponseHeadersLength is counted
        // in kilobytes.
        _handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(15), MaxConnectionsPerServer = 8,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60), MaxResponseHeadersLength = 64
        };
        _handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
        {
            // The callback sender may be an SslStream or the request message; without a host name
            // only the platform's own policy result decides.
            var host = (sender as SslStream)?.TargetHostName ?? (sender as HttpRequestMessage)?.RequestUri?.IdnHost;
            if (string.IsNullOrEmpty(host))
                return errors == SslPolicyErrors.None;

            // The port comes from the constructor, so one transport serves one port.
            var accepted = CertificateTrust.Validate(certificate, errors, host, port, pins, askCertificate);
            _certificateRefused = !accepted;
            return accepted;
        };

        // No overall timeout, since the idle token governs time and a fixed total would cut long
        // transfers.
        _http = new HttpClient(_handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Priritro");
    }

    /// <summary>One cancellation serves both the caller's token and <see cref="IdleTimeout"/>, renewed on every read and every
    /// uploaded block, so an endpoint that goes silent mid-response does not block us indefinitely.</summary>
    public async Task<Reply> SendAsync(
        HttpRequestMessage request, int limit = MaximumReply, Stream? download = null,
        IProgress<(ulong Done, ulong? Total)>? progress = null, CancellationToken token = default)
    {
        // Cancelled by the caller's token or when IdleTimeout passes without a CancelAfter
        // re-arming it.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(IdleTimeout);
        if (request.Content is ProgressContent upload)
            upload.Activity = () => idle.CancelAfter(IdleTimeout);

        // Cleared so the flag reflects only a handshake made for this send; a reused connection
        // leaves it false.
        _certificateRefused = false;
        // Returns once headers arrive, so the body is streamed below instead of buffered by the
        // client.
        using var response = await Task.Run(
            () => _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token), idle.Token);

        var status = (int)response.StatusCode;
        var success = status is >= 200 and <= 299;
        await using var body = await response.Content.ReadAsStreamAsync(idle.Token);
        var buffer = new byte[64 * 1024];

        // Only 2xx replies go to download; error bodies take the buffered path so their text stays
        // available.
        if (success && download is not null)
        {
            ulong done = 0;
            // Total stays null when the server gives no Content-Length.
            ulong? total = response.Content.Headers.ContentLength is >= 0 ? (ulong)response.Content.Headers.ContentLength.Value : null;
            for (int read; (read = await body.ReadAsync(buffer, idle.Token)) > 0;)
            {
                idle.CancelAfter(IdleTimeout);
                await download.WriteAsync(buffer.AsMemory(0, read), idle.Token);
                done += (ulong)read;
                progress?.Report((done, total));
            }
            // Body is empty because the bytes went to download.
            return new Reply(response.StatusCode, response.Headers, response.Content.Headers, []);
        }

        // Errors are capped at 64 KiB and truncated: with 61440 bytes held and 8192 read, only
        // 4096 more are kept. A successful body over limit throws instead.
        var max = success ? limit : 64 * 1024;
        using var memory = new MemoryStream();
        for (int read; (read = await body.ReadAsync(buffer, idle.Token)) > 0;)
        {
            idle.CancelAfter(IdleTimeout);
            if (memory.Length + read > max)
            {
                if (!success)
                {
                    memory.Write(buffer, 0, (int)(max - memory.Length));
                    break;
                }
                throw new SftpProtocolException(L.T("réponse du serveur S3 trop volumineuse"));
            }
            memory.Write(buffer, 0, read);
        }
        return new Reply(response.StatusCode, response.Headers, response.Content.Headers, memory.ToArray());
    }

    public sealed record Reply(HttpStatusCode Status, HttpResponseHeaders Headers, HttpContentHeaders? ContentHeaders, byte[] Body)
    {
        public int StatusCode => (int)Status;

        /// <summary>The first value of a header, searching both the response and the content headers.</summary>
        public string? Header(string name) => Headers.TryGetValues(name, out var values)
            ? values.FirstOrDefault()
            : ContentHeaders is not null && ContentHeaders.TryGetValues(name, out var more) ? more.FirstOrDefault() : null;
    }

    /// <summary>
    /// Also disposes the handler, because the client was built with disposeHandler set.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>Uploads a file or a buffer with its known length, without decoding it, and reports the advance.</summary>
public sealed class ProgressContent : HttpContent
{
    /// <summary>
    /// Called on every serialization, so each send opens a fresh stream.
    /// </summary>
    readonly Func<Stream> _open;
    readonly long _length;
    readonly IProgress<(ulong Done, ulong? Total)>? _progress;

    internal Action? Activity { get; set; }

    public ProgressContent(Func<Stream> open, long length, IProgress<(ulong Done, ulong? Total)>? progress)
    {
        _open = open;
        _length = length;
        _progress = progress;
        // A known length lets the request carry Content-Length rather than chunked encoding.
        Headers.ContentLength = length;
    }

    public static ProgressContent FromBytes(ReadOnlyMemory<byte> data, IProgress<(ulong Done, ulong? Total)>? progress = null)
        => new(() => new MemoryStream(data.ToArray(), writable: false), data.Length, progress);

    public static ProgressContent FromFile(string path, long offset, long length, IProgress<(ulong Done, ulong? Total)>? progress = null)
        => new(() =>
        {
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            file.Seek(offset, SeekOrigin.Begin);
            return file;
        }, length, progress);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
    {
        await using var source = _open();
        var buffer = new byte[64 * 1024];
        var remaining = _length;
        ulong done = 0;
        while (remaining > 0)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token);
            // A source shorter than the declared length throws rather than sending a body that
            // falls short of Content-Length.
            if (read == 0)
                throw new IOException(L.T("le fichier a changé pendant l'envoi"));
            await stream.WriteAsync(buffer.AsMemory(0, read), token);
            remaining -= read;
            done += (ulong)read;
            // Re-arms SendAsync's idle timer after each written block.
            Activity?.Invoke();
            _progress?.Report((done, (ulong)_length));
        }
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }
}
