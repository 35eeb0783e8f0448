using System.Reflection;

namespace Priritro.Core.Updates;

/// Local test site used by the Windows client during development.
/// Both values are embedded in the assembly metadata. The record does not read
/// process variables: a normal user cannot disable an integrity control by
/// defining an environment variable.
public sealed record SiteEssai(Uri BaseUrl, byte[] PublicKey)
{
    public const string UrlMetadataKey = "PriritroSiteEssai";
    public const string KeyMetadataKey = "PriritroCleEssai";

    public static SiteEssai? TryCreate(string? url, string? keyBase64)
    {
        // Both values must be present; a URL without a key enables nothing.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(keyBase64))
        {
            return null;
        }
        // Only a loopback HTTP root is accepted, with no path, query or fragment.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed) || !IsLocalSite(parsed)
            || parsed.AbsolutePath != "/" || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
        {
            return null;
        }
        // Reduced to scheme, host and port with a trailing slash, whatever form the input had.
        var baseUrl = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");

        byte[] key;
        try
        {
            key = Convert.FromBase64String(keyBase64.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
        // A key that is not exactly 32 bytes disables the test site.
        return key.Length != 32 ? null : new SiteEssai(baseUrl, key);
    }

    public static SiteEssai? FromAssembly(Assembly assembly)
    {
        string? url = null;
        string? key = null;
        foreach (var metadata in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // If a key is repeated, the last value read wins.
            if (metadata.Key == UrlMetadataKey) url = metadata.Value;
            else if (metadata.Key == KeyMetadataKey) key = metadata.Value;
        }
        return TryCreate(url, key);
    }

    /// Direct HTTP is accepted only on the local loopback address, without
    /// credentials in the address.
    public static bool IsLocalSite(Uri url) =>
        url.IsAbsoluteUri
        && url.Scheme == Uri.UriSchemeHttp
        && url.UserInfo.Length == 0
        && url.Host is "127.0.0.1" or "localhost";

    /// <summary>
    /// Either loopback host name matches, but only on the configured port.
    /// </summary>
    public bool Allows(Uri url) => IsLocalSite(url) && url.Port == BaseUrl.Port;
}
