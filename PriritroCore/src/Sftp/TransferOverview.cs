using System;
using System.Collections.Generic;

namespace Priritro.Core.Sftp;

/// <summary>
/// Counts of active and failed actions, with the overall progress and the aggregated
/// transfer rate. This is what the surface shows permanently, regardless of
/// how many actions there are.
/// </summary>
public readonly record struct TransferOverview(
    int Active,
    int Failed,
    double? Fraction,
    double BytesPerSecond)
{
    public static TransferOverview Of(IEnumerable<TransferSnapshot> items)
    {
        var active = 0;
        var failed = 0;
        var bytesPerSecond = 0d;
        var done = 0UL;
        var total = 0UL;
        var allMeasured = true;

        foreach (var item in items)
        {
            if (item.State == TransferState.Failed)
                failed++;
            if (!item.IsActive)
                continue;

            active++;
            bytesPerSecond += item.BytesPerSecond;
            // Each item's done is capped at its total, so one overshooting item cannot push the
            // sum past 1. For example, 50/100 and 150/100 give 150/200 = 0.75.
            if (item.Total is > 0 and var t)
            {
                done += Math.Min(item.Done, t);
                total += t;
            }
            else if (item.Kind is TransferKind.Upload or TransferKind.Download)
                allMeasured = false;
        }

        // The fraction is null with no active items, no known bytes, or an unmeasured transfer.
        var fraction = active > 0 && total > 0 && allMeasured ? (double)done / total : (double?)null;
        return new TransferOverview(active, failed, fraction, bytesPerSecond);
    }
}
