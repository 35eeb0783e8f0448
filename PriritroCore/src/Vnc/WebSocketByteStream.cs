/*
 * Adapts a WebSocket to Stream so the RFB opening and the pump can treat the page as a plain byte
 * pipe. Only asynchronous reads and writes work; the synchronous and seeking members throw.
 */
using System.Net.WebSockets;

namespace Priritro.Core.Vnc;

/// <summary>WebSocket comme flux d'octets brut. Les écritures sont envoyées
/// telles quelles comme messages binaires ; les lectures retournent un lot de
/// message (ou moins si le tampon est petit : aucune garantie de remplissage).</summary>
internal sealed class WebSocketByteStream : Stream
{
    private readonly WebSocket _socket;

    public WebSocketByteStream(WebSocket socket) => _socket = socket;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // An empty buffer returns 0 immediately without touching the socket.
        if (buffer.Length == 0) return 0;
        while (true)
        {
            // Receiving is still allowed after CloseSent. Any other state reports end of stream as
            // 0.
            if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseSent))
                return 0;
            ValueWebSocketReceiveResult result;
            try
            {
                // A message larger than the buffer arrives over several reads, and message
                // boundaries are not preserved.
                result = await _socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                return 0;
            }
            if (result.MessageType == WebSocketMessageType.Close) return 0;
            // Empty data frames are skipped by looping, because returning 0 would read as end of
            // stream.
            if (result.Count > 0) return result.Count;
        }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0) return;
        try
        {
            await _socket.SendAsync(buffer, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (WebSocketException ex)
        {
            // Wrapping the error as IOException lets callers that filter on IOException, such as
            // CopyAsync, handle send failures.
            throw new IOException(ex.Message, ex);
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Flush() { }

    /// <summary>
    /// Nothing to flush, because each write sends a complete message.
    /// </summary>
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
