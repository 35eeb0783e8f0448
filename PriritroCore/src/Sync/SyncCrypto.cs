using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace Priritro.Core.Sync;

/// <summary>
/// Cryptographie de la synchronisation : XChaCha20-Poly1305 (AEAD), HKDF-SHA256 et
/// comparaisons à temps constant. Les primitives sont fournies par libsodium via
/// NSec ; l'application ne porte aucun chiffrement maison.
/// </summary>
/// <remarks>
/// Contrat de rejet d'<see cref="Decrypt(ReadOnlySpan{byte}, ReadOnlySpan{byte}, ReadOnlySpan{byte}, ReadOnlySpan{byte})"/> :
/// toute entrée qui ne se déchiffre pas (texte chiffré altéré, données associées
/// différentes, clé ou nonce de mauvaise longueur, texte trop court pour contenir
/// une étiquette) renvoie <c>null</c> sans exception. La preuve de possession de
/// la clé est ainsi traitée comme une valeur, pas comme un échec exceptionnel.
/// </remarks>
public static class SyncCrypto
{
    /// <summary>
    /// Lengths in bytes: 256-bit key, 192-bit XChaCha20 nonce, 128-bit Poly1305 tag.
    /// </summary>
    public const int KeyLength = 32;
    public const int NonceLength = 24;
    public const int TagLength = 16;

    private static readonly AeadAlgorithm Aead = AeadAlgorithm.XChaCha20Poly1305;

    public static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

    public static byte[] Encrypt(ReadOnlySpan<byte> plain, ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associated)
    {
        if (key.Length != KeyLength || nonce.Length != NonceLength)
            throw new ArgumentException("Clé de 32 octets et nonce de 24 octets.");
        // The key is imported as non-exportable and disposed when the call ends, so nothing is
        // kept between calls.
        using var k = Key.Import(Aead, key, KeyBlobFormat.RawSymmetricKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.None });
        // The output is the ciphertext followed by the tag, so 100 plain bytes give 116 bytes.
        var output = new byte[plain.Length + TagLength];
        Aead.Encrypt(k, nonce, associated, plain, output);
        return output;
    }

    /// <returns>Le texte clair, ou <c>null</c> si l'étiquette ne vérifie pas.</returns>
    public static byte[]? Decrypt(ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associated)
    {
        // Wrong lengths return null instead of throwing, which keeps the rejection contract. Input
        // shorter than a tag can never verify.
        if (key.Length != KeyLength || nonce.Length != NonceLength || cipher.Length < TagLength)
            return null;
        using var k = Key.Import(Aead, key, KeyBlobFormat.RawSymmetricKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.None });
        var output = new byte[cipher.Length - TagLength];
        if (Aead.Decrypt(k, nonce, associated, cipher, output)) return output;
        // The buffer is wiped before null is returned, so no partial plaintext outlives a failed
        // check.
        CryptographicOperations.ZeroMemory(output);
        return null;
    }

    /// <summary>Dérive une sous-clé (RFC 5869). Les étiquettes sont de simples identifiants, rien de secret.</summary>
    public static byte[] Hkdf(ReadOnlySpan<byte> key, string info, int length)
    {
        // RFC 5869 caps output at 255 hash lengths, which is 8160 bytes for SHA-256. The salt is
        // always empty.
        if (key.IsEmpty || length is < 1 or > 255 * 32)
            throw new ArgumentException("Matériau d'entrée ou longueur invalide.");
        var output = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, output, ReadOnlySpan<byte>.Empty, Encoding.ASCII.GetBytes(info));
        return output;
    }

    public static byte[] Sha256(ReadOnlySpan<byte> data) => SHA256.HashData(data);

    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(data).ToLowerInvariant();

    /// <summary>
    /// URL-safe alphabet with the padding removed: 32 bytes give 43 characters.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
