using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Priritro.Core.Updates;

namespace Priritro.Core.Plus;

/// <summary>
/// A verified Priritro Plus license.
/// </summary>
public sealed class PlusLicense
{
    /// <summary>The literal which opens every Priritro Plus license.</summary>
    public const string Prefix = "EUKPLUS1";

    /// <summary>The upper limit on the length of a license text, checked before parsing.</summary>
    public const int MaximumLength = 2000;

    /// <summary>
    /// Only Verify calls this, so every instance has passed the size, format, signature, version
    /// and revocation checks, plus the device and nonce checks when those were given.
    /// </summary>
    private PlusLicense(PlusPayload payload, string key)
    {
        Payload = payload;
        Key = key;
    }

    /// <summary>The decoded payload inside the license.</summary>
    public PlusPayload Payload { get; }

    /// <summary>The license text with all whitespace removed.</summary>
    public string Key { get; }

    /// <summary>The id of the license.</summary>
    public string Id => Payload.Id;

    /// <summary>The name of the licensee.</summary>
    public string Name => Payload.Name;

    /// <summary>The issue stamp of the license.</summary>
    public string Issued => Payload.Issued;

    /// <summary>True if the license is bound to a device.</summary>
    public bool IsActivatedOnline => Payload.Device != null;

    // =====================================================================
    // Verification
    // =====================================================================

    /// <summary>
    /// Verifies a license text and decodes it.
    ///
    /// Without <paramref name="publicKey" /> and <paramref name="revoked" /> the built-in key and revocation list are used.
    /// <paramref name="device" /> and <paramref name="nonce" /> are only checked when they are given.
    /// </summary>
    /// <exception cref="PlusLicenseException">
    /// <see cref="PlusLicenseErrorKind.Malformed" /> if the text is not a well-formed license. <see cref="PlusLicenseErrorKind.BadSignature" /> if the signature
    /// does not match. <see cref="PlusLicenseErrorKind.Unsupported" /> for an unknown payload version. <see cref="PlusLicenseErrorKind.Revoked" /> if the id has
    /// been revoked. <see cref="PlusLicenseErrorKind.WrongDevice" /> if the license is bound to another device. <see cref="PlusLicenseErrorKind.Replayed" /> if
    /// the nonce does not match.
    /// </exception>
    public static PlusLicense Verify(
        string text,
        byte[]? publicKey = null,
        IReadOnlySet<string>? revoked = null,
        string? device = null,
        string? nonce = null)
    {
        string cleaned = RemoveWhitespace(text);
        // The limit applies to UTF-8 bytes after whitespace is stripped. Line breaks don't count,
        // but a non-ASCII character counts as two to four bytes.
        if (Encoding.UTF8.GetByteCount(cleaned) > MaximumLength)
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.Malformed);
        }

        // A stray dot gives four parts and a trailing dot gives an empty part; both are rejected
        // as malformed.
        string[] parts = cleaned.Split('.');
        if (parts.Length != 3
            || parts[0] != Prefix
            || parts[1].Length == 0
            || parts[2].Length == 0)
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.Malformed);
        }

        byte[]? payloadBytes = FromBase64Url(parts[1]);
        byte[]? signatureBytes = FromBase64Url(parts[2]);
        if (payloadBytes == null || signatureBytes == null)
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.Malformed);
        }

        // The signature covers only the decoded payload bytes, not the prefix. It is checked
        // before any JSON parsing, so unsigned data never reaches the parser.
        if (!Ed25519Signature.Verify(publicKey ?? UpdateConfig.PublicKey, payloadBytes, signatureBytes))
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.BadSignature);
        }

        PlusPayload payload = Decode(payloadBytes)
            ?? throw new PlusLicenseException(PlusLicenseErrorKind.Malformed);

        if (payload.V != 1)
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.Unsupported);
        }

        if ((revoked ?? LicenseConfig.RevokedIds).Contains(payload.Id))
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.Revoked);
        }

        // A license with no device passes on any device, and a caller that passes no device skips
        // this check.
        string? bound = payload.Device;
        if (bound != null && device != null && bound != device)
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.WrongDevice);
        }

        // If the payload has no nonce but the caller passes one, the values differ and the license
        // counts as replayed.
        if (nonce != null && payload.Nonce != nonce)
        {
            throw new PlusLicenseException(PlusLicenseErrorKind.Replayed);
        }

        // The stored key has no whitespace, so the same license wrapped over different lines gives
        // the same Key.
        return new PlusLicense(payload, cleaned);
    }

    /// <summary>The text with all whitespace removed, including line breaks.</summary>
    private static string RemoveWhitespace(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>Reads the JSON payload. Returns <c>null</c> if it is not a valid license payload.</summary>
    private static PlusPayload? Decode(byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!root.TryGetProperty("v", out JsonElement vElement)
                || vElement.ValueKind != JsonValueKind.Number
                || !vElement.TryGetInt32(out int v))
            {
                return null;
            }

            string? id = RequiredString(root, "id");
            string? name = RequiredString(root, "name");
            string? issued = RequiredString(root, "issued");
            if (id == null || name == null || issued == null)
            {
                return null;
            }

            // Optional fields must be a string, null or absent; any other type rejects the payload.
            if (!OptionalString(root, "device", out string? device)
                || !OptionalString(root, "nonce", out string? nonce)
                || !OptionalString(root, "checkAfter", out string? checkAfter))
                return null;

            return new PlusPayload(v, id, name, issued, device, nonce, checkAfter);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return el.GetString();
    }

    /// <summary>Treats a missing field and an explicit <c>null</c> alike.</summary>
    private static bool OptionalString(JsonElement root, string name, out string? value)
    {
        value = null;
        if (!root.TryGetProperty(name, out JsonElement el) || el.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (el.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = el.GetString();
        return true;
    }

    // =====================================================================
    // Base64URL
    // =====================================================================

    internal static byte[]? FromBase64Url(string text)
    {
        // At most three padding characters are ever appended.
        var sb = new StringBuilder(text.Length + 3);
        foreach (char c in text)
        {
            // '+' and '/' pass through unchanged, so standard Base64 input is accepted too.
            sb.Append(c switch
            {
                '-' => '+',
                '_' => '/',
                _ => c,
            });
        }

        // Restores the padding ToBase64Url strips: a length of 6 gets "==" to reach 8. A length of
        // 5 gets "===", which FromBase64String rejects, so the result is null.
        while (sb.Length % 4 != 0)
        {
            sb.Append('=');
        }

        try
        {
            return Convert.FromBase64String(sb.ToString());
        }
        catch (FormatException)
        {
            return null;
        }
    }

    internal static string ToBase64Url(ReadOnlySpan<byte> data)
    {
        // One byte encodes as "AA==" and is returned as "AA"; FromBase64Url adds the padding back.
        return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
