using System.Buffers.Binary;

namespace Priritro.Core.Capture;

/// <summary>
/// Reads classic pcap and pcapng packets from buffers that keep growing (live captures).
/// Only the headers are read: payloads stay in place in the source buffer.
/// </summary>
public sealed class PcapReader
{
    public enum FileFormat { Unknown, Pcap, PcapNg }

    // Wireshark's limit.
    public const int MaxRecordLength = 262_144;
    /// <summary>
    /// Lengths are checked before waiting for the bytes, so a damaged length fails at once instead
    /// of waiting forever for data.
    /// </summary>
    public const int MaxBlockLength = 16_777_216;
    public const int MaxInterfaces = 4096;
    public const int DefaultMaxRecords = 500_000;   // session memory cap (beyond that, set LimitReached and stop)

    private const uint SectionHeader = 0x0A0D0D0A;
    private const uint InterfaceDescription = 0x00000001;
    private const uint SimplePacket = 0x00000003;
    private const uint EnhancedPacket = 0x00000006;

    private readonly int _maxRecords;
    private readonly List<InterfaceInfo> _interfaces = [];
    private bool _bigEndian;
    private bool _nanoseconds;
    /// <summary>
    /// Offset, in the full buffer, of the next unread record or block. It only moves past complete
    /// ones, so the caller must pass the same growing buffer from its start each time.
    /// </summary>
    private int _position;
    private int _recordCount;
    private long _lastSeconds;     // pcapng Simple Packet Blocks carry no timestamp: it is borrowed from the last EPB
    private int _lastNanos;

    public PcapReader(int maxRecords = DefaultMaxRecords)
    {
        // A cap of zero or less is raised to one packet.
        _maxRecords = Math.Max(1, maxRecords);
    }

    public FileFormat Format { get; private set; }
    public LinkType Link { get; private set; }
    public bool IsReady { get; private set; }      // file or section header read
    public bool LimitReached { get; private set; } // memory cap reached, the reader stopped: the caller stops the file
    public int SkippedRecords { get; private set; }
    public uint FirstSkippedLinkCode { get; private set; }

    /// <summary>
    /// Counts a packet whose link type is not decoded; the first such link code is kept for the message.
    /// </summary>
    private void SkipUnsupported(InterfaceInfo info)
    {
        if (SkippedRecords == 0)
        {
            FirstSkippedLinkCode = info.LinkCode;
        }
        SkippedRecords++;
    }

    public int InterfaceCount => _interfaces.Count;

    /// <summary>
    /// Records added by this call, offsets expressed in the full buffer. Call again with more data:
    /// the last record may still be flushed to disk.
    /// </summary>
    public List<PacketRecord> ReadNewRecords(ReadOnlySpan<byte> data)
    {
        var records = new List<PacketRecord>();
        if (LimitReached)
        {
            return records;
        }
        if (Format == FileFormat.Unknown)
        {
            // Too short to identify: Format stays Unknown until a later call.
            if (data.Length < 4)
            {
                return records;
            }
            // The pcap magics are listed in both byte orders. The section header bytes read the
            // same in either order, so little-endian works before the order is known.
            var magic = BinaryPrimitives.ReadUInt32LittleEndian(data);
            if (magic == SectionHeader)
            {
                Format = FileFormat.PcapNg;
            }
            else if (magic is 0xA1B2C3D4 or 0xA1B23C4D or 0xD4C3B2A1 or 0x4D3CB2A1)
            {
                Format = FileFormat.Pcap;
            }
            else
            {
                throw new PcapReadException(PcapErrorKind.NotPcap);
            }
        }

        if (Format == FileFormat.Pcap)
        {
            ReadPcap(data, records);
        }
        else
        {
            ReadPcapNg(data, records);
        }
        return records;
    }

    private void ReadPcap(ReadOnlySpan<byte> data, List<PacketRecord> records)
    {
        if (!IsReady)
        {
            if (data.Length < 24)
            {
                return;
            }
            var magic = BinaryPrimitives.ReadUInt32LittleEndian(data);
            _bigEndian = magic is 0xD4C3B2A1 or 0x4D3CB2A1;
            _nanoseconds = magic is 0xA1B23C4D or 0x4D3CB2A1;
            if (!_bigEndian && !_nanoseconds && magic != 0xA1B2C3D4)
            {
                throw new PcapReadException(PcapErrorKind.NotPcap);
            }
            // The link code is the last field of the 24-byte file header, read in the file's byte
            // order.
            var network = U32(data, 20);
            Link = LinkTypes.From(network);
            if (Link == LinkType.Unsupported)
            {
                throw new PcapReadException(PcapErrorKind.UnsupportedLink, network);
            }
            _position = 24;
            IsReady = true;
        }

        while (_position + 16 <= data.Length)
        {
            var seconds = U32(data, _position);
            var fraction = U32(data, _position + 4);
            var included = U32(data, _position + 8);
            var original = U32(data, _position + 12);
            if (included > MaxRecordLength)
            {
                // pktmon, tcpmon and friends sometimes write a truncated file: we read back the
                // writer's length fields. Record boundaries are no longer trustworthy.
                throw new PcapReadException(PcapErrorKind.Corrupt);
            }
            // included is at most MaxRecordLength here, so this sum cannot overflow.
            if (_position + 16 + included > data.Length)
            {
                // Last record, still being flushed to disk: read it again on the next call.
                break;
            }
            // The cap is checked only once a full record is present. _position stays on that
            // record, and later calls return nothing.
            if (_recordCount >= _maxRecords)
            {
                // Session memory cap reached: keep the packets already read (the caller stops the file).
                LimitReached = true;
                return;
            }

            // Microsecond fractions are scaled by 1000. A fraction of a second or more carries
            // over: 1,500,000 µs gives +1 s and 500,000,000 ns.
            var nanos = _nanoseconds ? fraction : fraction * 1000UL;
            var extraSeconds = nanos / 1_000_000_000UL;
            records.Add(new PacketRecord(seconds + (long)extraSeconds, (int)(nanos % 1_000_000_000UL),
                ClampLength(original), (int)included, _position + 16, Link));
            _recordCount++;
            _position += 16 + (int)included;
        }
    }

    private void ReadPcapNg(ReadOnlySpan<byte> data, List<PacketRecord> records)
    {
        // 12 bytes is the smallest block: type, length and trailing length.
        while (_position + 12 <= data.Length && !LimitReached)
        {
            var start = _position;
            var isHeader = BinaryPrimitives.ReadUInt32LittleEndian(data[start..]) == SectionHeader;
            uint type;
            int length;
            if (isHeader)
            {
                // A Section Header announces a new section: its byte order changes everything that follows.
                var order = BinaryPrimitives.ReadUInt32LittleEndian(data[(start + 8)..]);
                if (order == 0x1A2B3C4D)
                {
                    _bigEndian = false;
                }
                else if (order == 0x4D3C2B1A)
                {
                    _bigEndian = true;
                }
                else
                {
                    throw new PcapReadException(PcapErrorKind.NotPcap);
                }
            }
            else if (!IsReady)
            {
                // The first block must be a Section Header.
                throw new PcapReadException(PcapErrorKind.NotPcap); // not a pcapng file at all
            }

            type = isHeader ? SectionHeader : U32(data, start);
            length = (int)U32(data, start + 4);
            // Until the first section is accepted, a bad header means "not a capture" rather than
            // "damaged".
            if (length < 12 || length % 4 != 0 || length > MaxBlockLength)
            {
                throw new PcapReadException(isHeader && !IsReady ? PcapErrorKind.NotPcap : PcapErrorKind.Corrupt);
            }
            if (start + length > data.Length)
            {
                break; // block still being flushed to disk: read it again on the next call
            }
            // The trailing copy of the length must match the leading one, or block boundaries
            // cannot be trusted.
            if (U32(data, start + length - 4) != (uint)length)
            {
                throw new PcapReadException(isHeader && !IsReady ? PcapErrorKind.NotPcap : PcapErrorKind.Corrupt);
            }
            var blockEnd = start + length;
            // Unknown block types are skipped whole.
            switch (type)
            {
                case SectionHeader:
                    // 28 bytes covers the fields up to the section length, plus the trailing
                    // length.
                    if (length < 28)
                    {
                        throw new PcapReadException(PcapErrorKind.Corrupt);
                    }
                    // Only major version 1 is read.
                    if (U16(data, start + 12) != 1)
                    {
                        throw new PcapReadException(PcapErrorKind.NotPcap);
                    }
                    // Interface indices are per section, so a new section restarts them at 0.
                    _interfaces.Clear();
                    IsReady = true;
                    break;

                case InterfaceDescription:
                    AddInterface(data, start, blockEnd);
                    break;

                case EnhancedPacket:
                    ReadEnhancedPacket(data, start, blockEnd, records);
                    break;

                case SimplePacket:
                    ReadSimplePacket(data, start, blockEnd, records);
                    break;
            }
            // If the cap is reached, the block was not consumed and _position stays on it.
            if (!LimitReached)
            {
                // The whole block has been consumed: advance.
                _position = blockEnd;
            }
        }
    }

    private void AddInterface(ReadOnlySpan<byte> data, int start, int blockEnd)
    {
        // 20 bytes covers link type, reserved field, snap length and both length fields.
        if (blockEnd - start < 20)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }
        // Bounds the list so a damaged file cannot grow it without limit.
        if (_interfaces.Count >= MaxInterfaces)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }
        var network = U16(data, start + 8);
        var snapLength = U32(data, start + 12);
        var exponent = 6;          // default resolution: microseconds
        var tickSeconds = 1e-6;
        var power = true;
        long offset = 0;

        // Options: code:2, len:2, value:len padded to a 4-byte boundary, stop with opt_endofopt.
        var position = start + 16;
        var optionsEnd = blockEnd - 4;
        while (position + 4 <= optionsEnd)
        {
            var code = U16(data, position);
            var length = U16(data, position + 2);
            var value = position + 4;
            // Code 0 ends the options. An option that overruns the block also ends parsing and
            // keeps what was already read.
            if (code == 0 || value + length > optionsEnd)
            {
                break;
            }
            // If the high bit is clear, b is a power-of-ten exponent (9 means 1e-9 s ticks).
            // Otherwise the low 7 bits are a power-of-two exponent.
            if (code == 9 && length == 1)
            {
                var b = data[value];
                if ((b & 0x80) == 0)
                {
                    exponent = b;
                    tickSeconds = Math.Pow(10, -b);
                    power = true;
                }
                else
                {
                    tickSeconds = Math.Pow(2, -(b & 0x7F));
                    power = false;
                }
            }
            else if (code == 14 && length == 8)
            {
                var raw = U64(data, value);
                // uint64 in the file; overflow would wrap to negative and corrupt every timestamp of this interface.
                offset = raw > (ulong)(long.MaxValue / 2) ? 0 : (long)raw;
            }
            // Values are padded to 4 bytes: length 5 advances 4 + 8.
            position = value + ((length + 3) & ~3);
        }

        var link = LinkTypes.From(network);
        _interfaces.Add(new InterfaceInfo(link, network, snapLength,
            power && exponent <= 18 ? exponent : -1, tickSeconds, offset));
        if (_interfaces.Count == 1)
        {
            // After a new section clears the list, its first interface sets Link again.
            Link = link; // displayed link type: the first interface wins
        }
    }

    private void ReadEnhancedPacket(ReadOnlySpan<byte> data, int start, int blockEnd, List<PacketRecord> records)
    {
        if (blockEnd - start < 32)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }
        var interfaceIndex = U32(data, start + 8);
        var tsHigh = U32(data, start + 12);
        var tsLow = U32(data, start + 16);
        var included = U32(data, start + 20);
        var original = U32(data, start + 24);
        // Computed in long so a huge included value cannot wrap. 28 header bytes plus the 4-byte
        // trailer must fit.
        if (included > MaxRecordLength || start + 28L + included + 4 > blockEnd)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt); // implausible or overflowing lengths
        }
        if (interfaceIndex >= _interfaces.Count)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }

        var info = _interfaces[(int)interfaceIndex];
        // The cap counts only decodable packets; skipped ones never trigger it.
        if (info.Link != LinkType.Unsupported && _recordCount >= _maxRecords)
        {
            LimitReached = true;
            return;
        }

        // Remember the timestamp: the following Simple Packet Blocks use it.
        (long Seconds, int Nanos) stamp = Timestamp(info, (ulong)tsHigh << 32 | tsLow);
        _lastSeconds = stamp.Seconds;
        _lastNanos = stamp.Nanos;

        if (info.Link == LinkType.Unsupported)
        {
            SkipUnsupported(info);
            return;
        }
        records.Add(new PacketRecord(stamp.Seconds, stamp.Nanos, ClampLength(original), (int)included,
            start + 28, info.Link));
        _recordCount++;
    }

    private void ReadSimplePacket(ReadOnlySpan<byte> data, int start, int blockEnd, List<PacketRecord> records)
    {
        if (blockEnd - start < 16)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }
        if (_interfaces.Count == 0)
        {
            // Simple Packet Blocks always belong to the first interface.
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }
        var info = _interfaces[0];
        var original = U32(data, start + 8);
        // Data extends to the end of the block: the last 4 bytes are the repeated length, not data.
        long available = blockEnd - start - 16;
        // These blocks store no captured length. With original 1500, 64 bytes available and snap
        // length 0, included is 64.
        long included = Math.Min(original, available);
        if (info.SnapLength > 0)
        {
            included = Math.Min(included, info.SnapLength);
        }
        if (included > MaxRecordLength)
        {
            throw new PcapReadException(PcapErrorKind.Corrupt);
        }
        if (info.Link == LinkType.Unsupported)
        {
            SkipUnsupported(info);
            return;
        }
        if (_recordCount >= _maxRecords)
        {
            LimitReached = true;
            return;
        }

        // If no Enhanced Packet Block has been read yet, the timestamp is 0 s, 0 ns.
        records.Add(new PacketRecord(_lastSeconds, _lastNanos, ClampLength(original),
            (int)included, start + 12, info.Link));
        _recordCount++;
    }

    /// <summary>Timestamp of a pcapng packet, in the resolution and offset of its interface.</summary>
    private static (long Seconds, int Nanos) Timestamp(InterfaceInfo info, ulong ticks)
    {
        if (info.TicksPerSecondExponent >= 0)
        {
            // unit = 10^exponent. Exponent is at most 18, so it fits.
            UInt128 unit = 1;
            for (var i = 0; i < info.TicksPerSecondExponent; i++)
            {
                unit *= 10;
            }
            var seconds = (ulong)(ticks / unit);   // 128 bits: the remainder times 10^9 overflows ulong at fine resolutions
            // With exponent 6, ticks 1,500,000 give 1 s and 500,000,000 ns.
            var nanos = (int)(ticks % unit * 1_000_000_000u / unit);
            return (info.OffsetSeconds + (long)Math.Min(seconds, (ulong)long.MaxValue / 4), nanos);
        }
        var value = ticks * info.TickSeconds;
        var floor = Math.Floor(value);
        // Past the cap, whole seconds are dropped to 0 so adding the offset cannot overflow.
        if (floor > 2305843009213693951.0) // (2^63-1) / 4 whole seconds at the latest
        {
            floor = 0;
        }
        // Min keeps rounding below a full second; nothing is carried here.
        return (info.OffsetSeconds + (long)floor, (int)Math.Min(999_999_999, Math.Round((value - floor) * 1e9)));
    }

    private static int ClampLength(uint value) => value > int.MaxValue ? int.MaxValue : (int)value;

    /// <summary>
    /// Uses the byte order of the current section or file.
    /// </summary>
    private uint U32(ReadOnlySpan<byte> data, int offset) =>
        _bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(data[offset..]) : BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    private ushort U16(ReadOnlySpan<byte> data, int offset) =>
        _bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(data[offset..]) : BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);

    private ulong U64(ReadOnlySpan<byte> data, int offset) =>
        _bigEndian ? BinaryPrimitives.ReadUInt64BigEndian(data[offset..]) : BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);

    private sealed record InterfaceInfo(LinkType Link, uint LinkCode, uint SnapLength,
        int TicksPerSecondExponent, double TickSeconds, long OffsetSeconds);
}
