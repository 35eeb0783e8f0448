using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Priritro.Core.Localization;
using Priritro.Core.Sftp;

namespace Priritro.Core.S3;

/// <summary>Place du bucket dans l'URL</summary>
public enum S3Addressing
{
    /// <summary>Style virtuel sur les hotes AWS, chemin ailleurs</summary>
    Auto,
    /// <summary>Bucket dans le chemin</summary>
    Path,
    /// <summary>Sous-domaine du bucket sur le nom de domaine du serveur</summary>
    VirtualHosted,
}

/// <summary>Extremite d'un serveur S3</summary>
public sealed record S3Endpoint(string Host, int Port, bool Secure, S3Addressing Addressing)
{
    public int DefaultPort => Secure ? 443 : 80;
    public int EffectivePort => Port <= 0 ? DefaultPort : Port;

    /// <summary>Point d'entree global d'AWS</summary>
    public bool IsGlobalAws => Host.Equals("s3.amazonaws.com", StringComparison.OrdinalIgnoreCase);

    public bool IsAws => Host.EndsWith(".amazonaws.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The global AWS host is rewritten to the regional host unless the region is us-east-1. The
    /// region is checked first so an invalid value cannot alter the host name.
    /// </summary>
    public string HostName(string region) => IsGlobalAws && region != "us-east-1" && S3Options.IsValidRegion(region) ? $"s3.{region}.amazonaws.com" : Host;

    /// <summary>Nom utilisable comme sous-domaine</summary>
    public static bool IsDnsCompatible(string bucket) => bucket.Length is >= 3 and <= 63
        && IsLabelChar(bucket[0]) && IsLabelChar(bucket[^1])
        && bucket.All(c => IsLabelChar(c) || c == '-');

    /// <summary>
    /// A null bucket never uses a virtual host. Auto uses one only on AWS hosts, and only when the
    /// bucket is DNS compatible.
    /// </summary>
    public bool UsesVirtualHost(string bucket) => bucket != null && Addressing switch
    {
        S3Addressing.Path => false,
        S3Addressing.VirtualHosted => IsDnsCompatible(bucket),
        _ => IsAws && IsDnsCompatible(bucket),
    };

    public S3Target Target(string? bucket, string? key, string region, IReadOnlyList<(string Name, string Value)>? query = null)
    {
        query ??= [];
        var hostHeader = HostName(region);
        var encodedPath = "/";
        // With no bucket the path stays "/", which addresses the account.
        if (bucket != null)
        {
            if (UsesVirtualHost(bucket))
                hostHeader = bucket + '.' + hostHeader;
            else
                encodedPath += S3Signer.Encode(bucket, false);
        }
        if (key != null)
            encodedPath += (encodedPath == "/" ? "" : "/") + S3Signer.Encode(key, true);
        // A colon without brackets means an IPv6 literal, which needs brackets inside a URL
        // authority.
        var authorityHost = hostHeader.Contains(':') && !hostHeader.StartsWith('[') ? $"[{hostHeader}]" : hostHeader;
        // The default port is left out, so the authority used as the signed Host header matches
        // the one the client sends.
        var authority = Port > 0 && Port != DefaultPort ? $"{authorityHost}:{Port}" : authorityHost;
        var url = $"{(Secure ? "https" : "http")}://{authority}{encodedPath}";
        if (query.Count > 0)
            url += '?' + S3Signer.CanonicalQuery(query);
        // Canonicalization is disabled so the path and query reach the wire exactly as encoded and
        // signed.
        if (!Uri.TryCreate(url,
            new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true },
            out var uri) || uri.Scheme is not ("http" or "https"))
            throw new SftpStatusException(SftpStatus.Failure, L.T("adresse invalide"), key);
        return new S3Target(uri, authority, encodedPath, query);
    }

    /// <summary>Boucles locales et adresses privees pour les serveurs S3 auto-heberges</summary>
    public static bool IsLocalAddress(string host)
    {
        // Brackets, a trailing root dot and letter case are removed, so "[::1]" and "Host.local."
        // are both recognised.
        var bare = host.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (bare.Length == 0)
            return false;
        if (bare == "localhost" || bare.EndsWith(".localhost", StringComparison.Ordinal)
            || bare.EndsWith(".local", StringComparison.Ordinal))
            return true;
        if (!IPAddress.TryParse(bare, out var address))
            return false;
        if (IPAddress.IsLoopback(address))
            return true;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var o = address.GetAddressBytes();
            return o[0] == 10 || (o[0] == 172 && o[1] is >= 16 and <= 31) || (o[0] == 192 && o[1] == 168);
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var o = address.GetAddressBytes();
            // Unique local fc00::/7 or link local fe80::/10.
            return (o[0] & 0xFE) == 0xFC || (o[0] == 0xFE && (o[1] & 0xC0) == 0x80);
        }
        return false;
    }

    internal static bool IsLabelChar(char c) => c is (>= 'a' and <= 'z') or (>= '0' and <= '9');
}

/// <summary>Bucket et cle extraits d'un chemin</summary>
public readonly record struct S3Path(string Bucket, string Key)
{
    public static S3Path Parse(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return new S3Path(segments.FirstOrDefault()!,
            string.Join('/', segments.Skip(1)));
    }

    public bool IsRoot => Bucket == null;
    public bool IsBucket => Bucket != null && Key.Length == 0;
    /// <summary>
    /// A key "a/b" gives the listing prefix "a/b/". An empty key gives "".
    /// </summary>
    public string Prefix => Key.Length == 0 ? "" : Key + '/';
}

/// <summary>Adresse d'une requete HTTP</summary>
public sealed record S3Target(Uri Url, string HostHeader, string EncodedPath,
    IReadOnlyList<(string Name, string Value)> Query);

/// <summary>Identifiants SigV4 ; le secret reste dans un tampon protege.</summary>
public sealed class S3Credentials : IDisposable
{
    public string AccessKey { get; }
    private readonly Vault.SecretBuffer? _secret;
    public bool IsAnonymous => AccessKey.Length == 0;

    public S3Credentials(string accessKey, ReadOnlySpan<byte> secretUtf8)
    {
        AccessKey = accessKey;
        // Anonymous credentials hold no buffer, so no secret is copied.
        _secret = accessKey.Length == 0 ? null : Vault.SecretBuffer.CopyOf(secretUtf8);
    }

    public static S3Credentials Anonymous() => new("", default);

    /// <summary>
    /// Chain: HMAC("AWS4"+secret, day), then region, "s3", "aws4_request". Intermediate keys are
    /// zeroed. The caller owns the returned key and should clear it.
    /// </summary>
    internal byte[] SigningKey(string day, string region)
    {
        var kSecret = "AWS4"u8;
        ReadOnlySpan<byte> secret = _secret != null ? _secret.ReadOnlySpan : default;
        var prefix = new byte[kSecret.Length + secret.Length];
        try
        {
            kSecret.CopyTo(prefix);
            secret.CopyTo(prefix.AsSpan(kSecret.Length));
            var kDate = HMACSHA256.HashData(prefix, Encoding.UTF8.GetBytes(day));
            var kRegion = HMACSHA256.HashData(kDate, Encoding.UTF8.GetBytes(region));
            var kService = HMACSHA256.HashData(kRegion, "s3"u8);
            var key = HMACSHA256.HashData(kService, "aws4_request"u8);
            CryptographicOperations.ZeroMemory(kDate);
            CryptographicOperations.ZeroMemory(kRegion);
            CryptographicOperations.ZeroMemory(kService);
            return key;
        }
        finally { CryptographicOperations.ZeroMemory(prefix); }
    }
    public void Dispose() => _secret?.Dispose();
}
