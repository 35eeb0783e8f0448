namespace Priritro.Core.Capture;

/// <summary>
/// A captured packet as a byte range of the source buffer: the reader never copies the data and does
/// not allocate per packet.
/// </summary>
public readonly record struct PacketRecord(
    long Seconds, int Nanoseconds, int OriginalLength, int CapturedLength, int Offset, LinkType Link)
{
    public double Timestamp => Seconds + Nanoseconds / 1e9;

    public static PacketRecord At(double timestamp, int originalLength, int capturedLength, int offset,
        LinkType link = LinkType.Ethernet)
    {
        // Floor keeps nanoseconds non-negative for negative timestamps: -0.5 gives -1 s and
        // 500,000,000 ns.
        var seconds = (long)Math.Floor(timestamp);
        var nanos = (int)Math.Round((timestamp - seconds) * 1e9);
        // Rounding can reach a full second: 1.9999999999 gives 999,999,999.9 ns, which rounds to
        // 1e9 and is carried into seconds.
        if (nanos >= 1_000_000_000)
        {
            seconds++;
            nanos -= 1_000_000_000;
        }
        return new PacketRecord(seconds, nanos, originalLength, capturedLength, offset, link);
    }
}
