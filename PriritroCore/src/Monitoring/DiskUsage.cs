namespace Priritro.Core.Monitoring;

/// <summary>
/// Usage of one mounted filesystem/volume.
/// </summary>
/// <param name="Device">Backing device or pseudo filesystem (e.g. <c>/dev/sda1</c>, <c>tmpfs</c>).</param>
/// <param name="Mount">Mount point (<c>/</c>, <c>/home</c>…), or a volume name.</param>
/// <param name="SizeKB">Total size in KB.</param>
/// <param name="UsedKB">Used space in KB.</param>
/// <param name="AvailableKB">Space available to non-root users, in KB.</param>
public sealed record DiskUsage(string Device, string Mount, ulong SizeKB, ulong UsedKB, ulong AvailableKB)
{
    /// <summary>The filesystem is read-only (snaps, ISOs…) — not drive space.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>True for technical, non-drive filesystems (EFI/boot/recovery/tmpfs…).</summary>
    public bool Technical { get; init; }

    /// <summary>Used fraction 0..100, computed against space available to non-root (df Use%).</summary>
    public double Percent
    {
        get
        {
            // The denominator is used plus available, not SizeKB, so root-reserved blocks are left
            // out, as with df Use%. For example, Size 100, Used 40 and Available 40 gives 50 %.
            // Adding as doubles avoids ulong overflow, and a zero sum yields 0.
            var denom = (double)UsedKB + AvailableKB;
            return denom <= 0 ? 0 : UsedKB / denom * 100;
        }
    }
}
