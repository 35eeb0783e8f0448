using Priritro.Core.Monitoring;

namespace Priritro.Core.Network;

/// <summary>Text that came off the network, made safe to show or store.</summary>
public static class NetworkText
{
    /// <summary>
    /// Control and format characters removed, trimmed, at most <paramref name="max"/> characters:
    /// the same cleaning the server monitor applies to what a server reports.
    /// </summary>
    public static string Clean(string text, int max) => ServerStatsParser.Clean(text, max);
}
