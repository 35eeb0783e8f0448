namespace Priritro.Core.Sftp;

/// <summary>
/// Block sizes and how many blocks may be in flight at once, for reads and for writes.
/// <see cref="Default"/> holds for any server; <see cref="From"/> raises the blocks to what a
/// server announces through <c>limits@openssh.com</c>.
/// </summary>
public sealed record SftpLimits(int ReadBlock, int ReadWindow, int WriteBlock, int WriteWindow)
{
    /// <summary>The block every SFTP server must accept (32 KiB), 64 at a time.</summary>
    public static SftpLimits Default { get; } = new(SftpClient.ChunkSize, 64, SftpClient.ChunkSize, 64);

    /// <summary>Bytes kept in flight per direction, whatever the block size.</summary>
    private const int WindowBytes = 64 * SftpClient.ChunkSize;

    /// <summary>
    /// Limits from the server's reply: maximum packet, read and write lengths (0 = not
    /// stated). A block stays below both the server's packet and this client's frame bound,
    /// and never under the default block.
    /// </summary>
    public static SftpLimits From(ulong maxPacket, ulong maxRead, ulong maxWrite)
    {
        // Room for the header of a Data or Write packet (type, id, handle, offset, length).
        ulong packet = Math.Min(maxPacket == 0 ? ulong.MaxValue : maxPacket, SftpClient.MaxPacket) - 1024;
        int read = Block(maxRead, packet), write = Block(maxWrite, packet);
        return new(read, Window(read), write, Window(write));

        static int Block(ulong stated, ulong packet) =>
            (int)Math.Max(SftpClient.ChunkSize, Math.Min(stated == 0 ? packet : stated, packet));

        static int Window(int block) => Math.Max(4, WindowBytes / block);
    }
}
