using System.Buffers.Binary;

namespace Priritro.Core.Capture;

/// <summary>
/// Writes packets back as a pcapng file (little-endian, one section): one interface per link
/// type, nanosecond timestamps, each packet's bytes taken from the buffer it was read from.
/// </summary>
public static class PcapWriter
{
    /// <summary>
    /// Records whose link is unsupported or whose range falls outside <paramref name="data"/> are
    /// left out; <paramref name="count"/> is how many were written.
    /// </summary>
    public static byte[] Write(byte[] data, IReadOnlyList<PacketRecord> records, out int count)
    {
        using var output = new MemoryStream();
        // Section Header Block: magic, byte-order magic, version 1.0, section length unknown (-1).
        var header = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 0x1A2B3C4D);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), 1);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(16), -1);
        Block(output, 0x0A0D0D0A, header);

        var interfaces = new Dictionary<LinkType, int>();
        count = 0;
        foreach (var record in records)
        {
            if (record.Link == LinkType.Unsupported || record.Offset < 0 || record.CapturedLength < 0
                || (long)record.Offset + record.CapturedLength > data.Length)
                continue;
            if (!interfaces.TryGetValue(record.Link, out var index))
            {
                interfaces[record.Link] = index = interfaces.Count;
                // Interface Description Block: link type, snap length 0 (none), option
                // if_tsresol = 9 (nanoseconds), end of options.
                var description = new byte[20];
                BinaryPrimitives.WriteUInt16LittleEndian(description.AsSpan(8), LinkCode(record.Link));
                BinaryPrimitives.WriteUInt16LittleEndian(description.AsSpan(16), 9);
                BinaryPrimitives.WriteUInt16LittleEndian(description.AsSpan(18), 1);
                Block(output, 0x00000001, [.. description, 9, 0, 0, 0, 0, 0, 0, 0]);
            }
            // Enhanced Packet Block: interface, 64-bit nanosecond timestamp, lengths, padded data.
            var padded = (record.CapturedLength + 3) & ~3;
            var body = new byte[28 + padded];
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(8), (uint)index);
            var ticks = (ulong)record.Seconds * 1_000_000_000UL + (ulong)record.Nanoseconds;
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(12), (uint)(ticks >> 32));
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(16), (uint)ticks);
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(20), (uint)record.CapturedLength);
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(24), (uint)record.OriginalLength);
            data.AsSpan(record.Offset, record.CapturedLength).CopyTo(body.AsSpan(28));
            Block(output, 0x00000006, body);
            count++;
        }
        return output.ToArray();
    }

    /// <summary>The first 8 bytes of <paramref name="body"/> are room for the type and length.</summary>
    private static void Block(Stream output, uint type, byte[] body)
    {
        var length = body.Length + 4;
        BinaryPrimitives.WriteUInt32LittleEndian(body, type);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), (uint)length);
        output.Write(body);
        Span<byte> trailer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(trailer, (uint)length);
        output.Write(trailer);
    }

    /// <summary>The LINKTYPE_* code <see cref="LinkTypes.From"/> reads back as the same link.</summary>
    private static ushort LinkCode(LinkType link) => link switch
    {
        LinkType.Ethernet => 1,
        LinkType.Loopback => 0,
        _ => 101,
    };
}
