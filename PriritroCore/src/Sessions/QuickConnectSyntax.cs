namespace Priritro.Core.Sessions;

/// The parts of the quick-connect syntax that <see cref="QuickConnect"/> and the palette share.
public static class QuickConnectSyntax
{
    /// <summary>
    /// Removes a leading <c>type://</c> whose type is known (<c>sftp://hôte</c>); unless a type
    /// word already set it, it also sets <paramref name="type"/>. Any other text is returned as is.
    /// </summary>
    public static string StripScheme(string text, ref SessionType type, ref bool explicitType)
    {
        var end = text.IndexOf("://", StringComparison.Ordinal);
        if (end <= 0) return text;
        var scheme = text[..end].ToLowerInvariant();
        foreach (var candidate in Enum.GetValues<SessionType>())
        {
            if (SessionTypeInfo.RawValue(candidate) != scheme) continue;
            if (!explicitType) { type = candidate; explicitType = true; }
            return text[(end + 3)..];
        }
        return text;
    }

    /// <summary>
    /// Reads <c>[hôte]</c> or <c>[hôte]:port</c> (an IPv6 address with a port). False when the text
    /// is not in that form, a port that is not a number included.
    /// </summary>
    public static bool TryBracketed(string text, out string host, out int? port)
    {
        host = "";
        port = null;
        var close = text.IndexOf(']');
        if (!text.StartsWith('[') || close < 0) return false;
        var rest = text[(close + 1)..];
        if (rest.Length > 0)
        {
            if (rest[0] != ':' || !int.TryParse(rest.AsSpan(1), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var p))
                return false;
            port = p;
        }
        host = text[1..close];
        return true;
    }
}
