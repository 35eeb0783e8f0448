using System.Globalization;
using Priritro.Core.Localization;
using TextL = Priritro.Core.Localization.L;

namespace Priritro.Core.Monitoring;

/// <summary>
/// The human form of a monitor reading.
/// </summary>
public static class StatsFormat
{
    /// <summary>The value with exactly <paramref name="digits"/> decimals, in <paramref name="culture"/>.</summary>
    private static string Decimal(double value, int digits, CultureInfo culture)
        => value.ToString(digits == 0 ? "0" : "0." + new string('0', digits), culture);

    /// <summary>
    /// Gigabytes with two decimals from one gigabyte up, whole megabytes below:
    /// <c>980 MB</c>, <c>1.36 GB</c>.
    /// </summary>
    public static string Memory(ulong kilobytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // 1048576 is 1024 × 1024 kilobytes to the gigabyte: 1,426,063 KB is 1.36 GB, and 1,003,520
        // KB is 980 MB.
        var gb = kilobytes / 1048576.0;
        // Just under a gigabyte, rounding can show 1024 MB: 1,048,570 KB stays below 1 GB but
        // rounds to 1024 MB.
        return gb >= 1
            ? $"{Decimal(gb, 2, culture)} GB"
            : $"{Decimal(Math.Round(kilobytes / 1024.0, MidpointRounding.AwayFromZero), 0, culture)} MB";
    }

    /// <summary>
    /// Link rate as megabits per second; <c>null</c> or non-finite draws the measurement as
    /// unavailable rather than inventing a figure.
    /// </summary>
    public static string Megabits(double? bytesPerSecond, CultureInfo? culture = null)
    {
        if (bytesPerSecond is not { } v || !double.IsFinite(v)) return "…";

        culture ??= CultureInfo.CurrentCulture;
        // Bytes to megabits: 125,000 B/s is 1.00 Mb/s, while 150,000,000 B/s is 1200 Mb and shows
        // as 1.20 Gb/s.
        var bits = v * 8 / 1e6;
        return bits >= 1e3 ? $"{Decimal(bits / 1e3, 2, culture)} Gb/s" : $"{Decimal(bits, 2, culture)} Mb/s";
    }

    /// <summary>Whole units only, at the largest the count serves: <c>3 jours</c>, <c>2 h 5 min</c> or <c>42 min</c>.</summary>
    public static string Uptime(double seconds)
    {
        // Non-finite and negative count as 0; the count stops at a hundred years.
        var total = double.IsFinite(seconds) ? (long)Math.Min(Math.Max(seconds, 0), 3.1536e9) : 0L;
        // 3.1536e9 s is a hundred years of 365 days. For example, 7500 s gives 0 days, 2 hours and
        // 5 minutes, so "2 h 5 min".
        var days = total / 86400;
        var hours = (total % 86400) / 3600;
        var minutes = (total % 3600) / 60;

        // Once there is a whole day, hours and minutes are left out.
        if (days > 0)
            return days == 1 ? TextL.T("1 jour") : TextL.F("%lld jours", days);
        if (hours > 0)
            return $"{hours} h {minutes} min";
        return $"{minutes} min";
    }

    /// <summary>A whole percentage, rounded half to even; a non-finite value shows as 0%.</summary>
    public static string Percent(double value)
        => (double.IsFinite(value) ? Math.Round(value, MidpointRounding.ToEven) : 0)
            .ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>The three figures the kernel prints with two decimals, fixed by format rather than culture — a decimal comma would read as three readings.</summary>
    public static string LoadAverage(IEnumerable<double> load)
        => string.Join("  ", load.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)));
}
