using NSec.Cryptography;

namespace Priritro.Core.Updates;

/// Verification of an Ed25519 signature.
/// It is a verification key: there is no private key here to protect.
public static class Ed25519Signature
{
    /// Whether the signature is valid for this key, for exactly these
    /// bytes. No exception on malformed signature or key: a forgery is not
    /// a programming error.
    public static bool Verify(byte[] publicKey, ReadOnlySpan<byte> data, string? signatureBase64)
    {
        // A null signature or a key that is not 32 bytes is rejected before any decoding.
        if (signatureBase64 is null || publicKey.Length != 32)
        {
            return false;
        }
        byte[] signature;
        try
        {
            // Trim tolerates whitespace around the header value.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        return Verify(publicKey, data, signature);
    }

    public static bool Verify(byte[] publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // Ed25519 uses 32-byte public keys and 64-byte signatures; any other length is rejected up
        // front.
        if (publicKey.Length != 32 || signature.Length != 64)
        {
            return false;
        }
        var algorithm = SignatureAlgorithm.Ed25519;
        // Key bytes the library refuses to import give false rather than an exception.
        if (!PublicKey.TryImport(algorithm, publicKey, KeyBlobFormat.RawPublicKey, out var key)
            || key is null)
        {
            return false;
        }
        return algorithm.Verify(key, data, signature);
    }
}
