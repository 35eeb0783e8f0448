namespace Priritro.Core.Monitoring;

/// <summary>
/// Stability level of the server vs the thresholds defined in ADR 0015: &lt; 60 %
/// normal, 60–85 % warning, ≥ 85 % critical.
/// </summary>
public enum MonitorLevel
{
    /// <summary>
    /// Each boundary belongs to the higher level: in LevelFor exactly 60 is Warning and exactly 85
    /// is Critical. IsDiskCritical uses the same 85.
    /// </summary>
    Normal,
    Warning,
    Critical,
}

/// <summary>
/// Server snapshot derived from two raw reads: CPU %, memory/swap in KB,
/// uptime, network throughput and disks (ADR 0015). Values are never
/// negative: metrics whose read fails come in <c>null</c>.
/// </summary>
public sealed record ServerStats
{
    /// <summary>Usage 0..100, or <c>null</c> when it cannot be read.</summary>
    public double? CpuPercent { get; init; }

    /// <summary>Memory in use (total − available).</summary>
    public ulong MemUsedKB { get; init; }

    /// <summary>Installed memory.</summary>
    public ulong MemTotalKB { get; init; }

    /// <summary>Swap in use.</summary>
    public ulong SwapUsedKB { get; init; }

    /// <summary>Total swap (0 when there is no swap).</summary>
    public ulong SwapTotalKB { get; init; }

    /// <summary>1/5/15-minute load averages.</summary>
    public IReadOnlyList<double> Load { get; init; } = Array.Empty<double>();

    /// <summary>Uptime in seconds, ≥ 0.</summary>
    public double Uptime { get; init; }

    /// <summary>Inbound throughput in bytes/s; <c>null</c> without a valid delta.</summary>
    public double? RxPerSecond { get; init; }

    /// <summary>Outbound throughput in bytes/s; <c>null</c> without a valid delta.</summary>
    public double? TxPerSecond { get; init; }

    /// <summary>Mounts/volumes and their usage.</summary>
    public IReadOnlyList<DiskUsage> Disks { get; init; } = Array.Empty<DiskUsage>();

    /// <summary>Number of users reported by <c>who</c>.</summary>
    public int Users { get; init; }

    /// <summary>Interactive logged-in sessions (metadata from <c>who</c>/<c>lastlog</c>).</summary>
    public IReadOnlyList<LoggedUser> LoggedUsers { get; init; } = Array.Empty<LoggedUser>();

    /// <summary>Memory usage 0..100 derived from used/total.</summary>
    public double MemPercent => MemTotalKB > 0 ? (double)MemUsedKB / MemTotalKB * 100 : 0;

    /// <summary>
    /// Builds a snapshot by deriving CPU % and the network rates from two consecutive
    /// raw reads. With no previous one (or an invalid delta) those rates come in null
    /// until the next refresh.
    /// </summary>
    /// <param name="sample">Current raw read.</param>
    /// <param name="previous">Previous raw read, or <c>null</c>.</param>
    public static ServerStats From(RawSample sample, RawSample? previous)
    {
        // CPU: prefer the server-side figure so every client agrees with ps/htop;
        // without it, derive it from the delta between both /proc/stat reads.
        double? cpu = sample.CpuPercent is { } reported
            ? Math.Min(100, Math.Max(0, reported))
            : null;
        // Without a previous read, or with too short an interval, both rates stay null rather than
        // 0.
        double? rx = null, tx = null;
        if (previous is not null)
        {
            // Subtracting as doubles lets a counter that went down give a negative delta, which
            // the totalDelta > 0 check then rejects.
            var totalDelta = (double)sample.CpuTotal - previous.CpuTotal;
            var idleDelta = (double)sample.CpuIdle - previous.CpuIdle;
            if (cpu is null && totalDelta > 0)
            {
                // For example, a total delta of 400 with an idle delta of 300 gives 25 %. The
                // result is clamped to 0..100.
                cpu = Math.Min(100, Math.Max(0, (1 - idleDelta / totalDelta) * 100));
            }

            // Uptime serves as the clock, so dt is in seconds. A reboot between reads makes dt
            // non-positive and leaves the rates null.
            var dt = sample.Uptime - previous.Uptime;
            if (dt > 0.2) // too small a delta would produce absurd rates
            {
                // A byte counter that went backwards, such as after a reset, gives 0 instead of a
                // negative rate. For example, 5,000,000 more bytes over 2 s gives 2,500,000 B/s.
                rx = sample.RxBytes >= previous.RxBytes ? (sample.RxBytes - previous.RxBytes) / dt : 0;
                tx = sample.TxBytes >= previous.TxBytes ? (sample.TxBytes - previous.TxBytes) / dt : 0;
            }
        }

        // Used memory and used swap are clamped to 0 when the available or free figure exceeds the
        // total.
        return new ServerStats
        {
            CpuPercent = cpu,
            MemUsedKB = sample.MemTotalKB > sample.MemAvailableKB ? sample.MemTotalKB - sample.MemAvailableKB : 0,
            MemTotalKB = sample.MemTotalKB,
            SwapUsedKB = sample.SwapTotalKB > sample.SwapFreeKB ? sample.SwapTotalKB - sample.SwapFreeKB : 0,
            SwapTotalKB = sample.SwapTotalKB,
            Load = sample.Load,
            Uptime = sample.Uptime,
            RxPerSecond = rx,
            TxPerSecond = tx,
            Disks = sample.Disks,
            Users = sample.Users,
            LoggedUsers = sample.LoggedUsers,
        };
    }

    /// <summary>Level for a 0..100 reading under ADR 0015 thresholds.</summary>
    public static MonitorLevel LevelFor(double percent) =>
        percent < 60 ? MonitorLevel.Normal
        : percent < 85 ? MonitorLevel.Warning
        : MonitorLevel.Critical;

    /// <summary>Whether a disk usage percentage is critical (same ADR 0015 threshold as CPU/RAM).</summary>
    public static bool IsDiskCritical(double percent) => percent >= 85;

    /// <summary>
    /// Disks that count for the global disk % slot: excludes read-only filesystems (snaps,
    /// ISOs, e.g. /media/... iso9660) and technical filesystems (squashfs/tmpfs/EFI/boot/recovery)
    /// that have no real drive space. Falls back to the read-only filter alone if that
    /// leaves nothing. Ordered fullest first.
    /// </summary>
    public static IReadOnlyList<DiskUsage> CountedDisks(IReadOnlyList<DiskUsage> disks)
    {
        var drives = disks.Where(d => !d.ReadOnly && !d.Technical).ToList();
        // Degrade gracefully: if the technical filter left nothing, fall back to the read-only filter alone.
        if (drives.Count == 0)
        {
            // Read-only mounts stay excluded even here, so the result is empty when every disk is
            // read-only.
            drives = disks.Where(d => !d.ReadOnly).ToList();
        }

        var ordered = new List<DiskUsage>();
        ordered.AddRange(drives.OrderByDescending(d => d.Percent));
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// Disks shown in the details popup: the counted drives first, then the technical / read-only
    /// filesystems so they remain visible but clearly secondary.
    /// </summary>
    public static IReadOnlyList<DiskUsage> DisksForDetails(IReadOnlyList<DiskUsage> disks)
    {
        var counted = CountedDisks(disks);
        var ordered = new List<DiskUsage>();
        ordered.AddRange(counted);
        // Except compares by record value and returns distinct items, so a remaining entry equal
        // to a counted one, or a duplicate, appears only once.
        ordered.AddRange(disks.Except(counted).OrderByDescending(d => d.Percent));
        return ordered.AsReadOnly();
    }
}
