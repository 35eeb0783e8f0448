using System.Text.Json.Serialization;

namespace Priritro.Core.Monitoring;

/// <summary>
/// Last measurement kept for a connexion: its date, the first counted disk with its percentage, and the
/// memory percentage.
/// </summary>
public sealed record LastMeasure
{
    [JsonPropertyName("date")]
    public DateTimeOffset Date { get; init; }

    [JsonPropertyName("diskMount")]
    public string? DiskMount { get; init; }

    [JsonPropertyName("diskPercent")]
    public double? DiskPercent { get; init; }

    [JsonPropertyName("memoryPercent")]
    public double? MemoryPercent { get; init; }


    /// <summary>
    /// System.Text.Json uses this public parameterless constructor, then fills the init properties.
    /// </summary>
    public LastMeasure()
    {
    }

    public LastMeasure(
        DateTimeOffset date, string? diskMount = null, double? diskPercent = null, double? memoryPercent = null)
    {
        Date = date;
        DiskMount = diskMount;
        DiskPercent = diskPercent;
        MemoryPercent = memoryPercent;
    }


    /// <summary>Builds the kept measurement from a read. The mount point is cut to 120 characters; no
    /// memory percentage when the total memory is unknown.</summary>
    public static LastMeasure From(ServerStats stats, DateTimeOffset at)
    {
        // First disk in the order CountedDisks returns; when none is counted, the mount and disk
        // percentage stay null.
        var disk = ServerStats.CountedDisks(stats.Disks).FirstOrDefault();

        // Math.Min keeps the range valid for short mounts: a 200-character mount keeps its first
        // 120, a 10-character one is kept whole.
        var mount = disk == null ? null : disk.Mount[..Math.Min(120, disk.Mount.Length)];

        return new LastMeasure(
            at,
            mount,
            disk?.Percent,
            stats.MemTotalKB > 0 ? stats.MemPercent : null);
    }
}
