/*
 * Holds one raw host snapshot as produced by the monitoring command. ServerMonitor keeps each
 * snapshot and passes it as the previous one to ServerStats.From when the next arrives.
 */
using System;
using System.Collections.Generic;

namespace Priritro.Core.Monitoring;

/// <summary>Instantané brut d'un hôte, tel qu'émis par la commande de surveillance.</summary>
public sealed record RawSample
{
    public ulong CpuTotal { get; set; }
    public ulong CpuIdle { get; set; }
    public double? CpuPercent { get; set; }
    public ulong MemTotalKB { get; set; }
    public ulong MemAvailableKB { get; set; }
    public ulong SwapTotalKB { get; set; }
    public ulong SwapFreeKB { get; set; }
    public List<double> Load { get; set; } = new();
    public double Uptime { get; set; }
    public ulong RxBytes { get; set; }
    public ulong TxBytes { get; set; }
    public List<DiskUsage> Disks { get; set; } = new();
    public int Users { get; set; }
    public List<LoggedUser> LoggedUsers { get; set; } = new();
    /// <summary>
    /// Mount entries are keyed by string with ordinal, case-sensitive comparison.
    /// </summary>
    public Dictionary<string, MountInfo> Mounts { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Describes one mount by its type and whether it is read-only.
/// </summary>
public sealed record MountInfo(string Type, bool ReadOnly);
