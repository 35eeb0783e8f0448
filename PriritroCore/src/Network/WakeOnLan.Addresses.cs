using System.Text.RegularExpressions;

namespace Priritro.Core.Network;

public static partial class WakeOnLan
{
    [GeneratedRegex(@"^(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])){3}$", RegexOptions.CultureInvariant)]
    private static partial Regex IPv4Pattern();

    /// <summary>
    /// A dotted-quad IPv4 address, four decimal numbers 0 to 255 without leading zeros: unlike
    /// IPAddress.TryParse, "10.1" or "0x0a.0.0.1" are refused.
    /// </summary>
    public static bool IsIPv4(string text) => IPv4Pattern().IsMatch(text);
}
