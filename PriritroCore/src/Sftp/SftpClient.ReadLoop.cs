using System.Buffers;
using System.Buffers.Binary;

namespace Priritro.Core.Sftp;

public sealed partial class SftpClient
{
    /// <summary>
    /// Reads the server's packets one after the other and hands each to <see cref="Dispatch"/>
    /// until the stream ends or breaks; the client is then closed for every waiting request.
    /// </summary>
    private async Task ReadLoop()
    {
        var header = new byte[4];
        try
        {
            while (true)
            {
                await _fromServer.ReadExactlyAsync(header);
                var length = BinaryPrimitives.ReadUInt32BigEndian(header);
                if (length > MaxPacket) throw new SftpProtocolException(Localization.L.T("paquet trop grand"));
                // Large frames (file blocks) come from the pool and go back once consumed.
                var pooled = length >= PooledFrameMinimum;
                var frame = pooled ? ArrayPool<byte>.Shared.Rent((int)length) : new byte[length];
                try { await _fromServer.ReadExactlyAsync(frame.AsMemory(0, (int)length)); }
                catch { if (pooled) ArrayPool<byte>.Shared.Return(frame); throw; }
                Dispatch(frame, (int)length, pooled);
            }
        }
        catch (EndOfStreamException) { Fail(new SftpClosedException("", true)); }
        catch (SftpException error) { Fail(error); }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { Fail(new SftpClosedException(error.Message, true)); }
    }
}
