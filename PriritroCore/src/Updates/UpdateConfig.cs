namespace Priritro.Core.Updates;

/// Update configuration. The verification key is not trusted from the outside:
/// it is how the application distinguishes a legitimate update from a forgery.
public static class UpdateConfig
{
    /// Base address of the release API. The scheme is HTTPS.
    internal static readonly Uri ConfiguredApiBase = new("https://updates.example/");

    /// Only absolute HTTPS addresses are accepted.
    public static bool IsAllowed(Uri url) =>
        url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps;

    public static Uri? ApiBaseUrl => ConfiguredApiBase;

    /// <summary>
    /// The base ends with a slash, so the relative path is appended to it instead of replacing its
    /// last segment.
    /// </summary>
    public static Uri? FeedUrl => ApiBaseUrl is null ? null : new Uri(ApiBaseUrl, "api/v1/updates?platform=windows");

    /// Ed25519 public key that verifies the signed update feed.
    public const string PublicKeyBase64 = "qGmHBB9jsH4+WYH6xvnw4npdzH8ujtiwFAq/KIxPimc=";

    /// Decoded key. An undecodable value yields an empty key, which verifies nothing.
    public static byte[]? PublicKey
    {
        get
        {
            try
            {
                // Decoded on every read, so each caller gets its own array.
                return Convert.FromBase64String(PublicKeyBase64);
            }
            catch (FormatException)
            {
                // An empty array fails the 32-byte length check in Ed25519Signature.Verify.
                return [];
            }
        }
    }
}
