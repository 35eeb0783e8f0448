using System.Buffers.Binary;
using System.Security.Cryptography;
using Priritro.Core.Localization;
using NSec.Cryptography;

namespace Priritro.Core.Vault;

/// <summary>
/// Les opérations cryptographiques du coffre : dériver une clé de
/// chiffrement, sceller, ouvrir. Chiffrement authentifié sur
/// <c>XChaCha20-Poly1305</c> (libsodium derrière NSec) ; dérivation depuis un
/// mot de passe sur <em>Argon2id</em>, depuis la clé de secours sur HKDF-SHA256.
/// Aucun code écrit à la main pour le chiffrement lui-même.
/// </summary>
public static class VaultCrypto
{
    private static readonly AeadAlgorithm Aead = AeadAlgorithm.XChaCha20Poly1305;

    /// <summary>Libellé d'emballage de la clé de secours (HKDF).</summary>
    public static ReadOnlySpan<byte> RecoveryInfo => "priritro/coffre/v1/cle-de-secours"u8;

    /// <summary>
    /// Dérive une clé de chiffrement du mot de passe avec Argon2id. Lente et
    /// gourmande en mémoire par conception : c'est l'effort qu'on impose à qui
    /// devine. Le caller libère le <see cref="SecretBuffer"/>.
    /// </summary>
    /// <exception cref="ArgumentException">Le sel ne fait pas
    /// <see cref="VaultFormat.SaltLength"/> octets.</exception>
    public static SecretBuffer DeriveFromPassword(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, Argon2Settings settings)
    {
        // The envelope header keeps the salt in a fixed 16-byte slot, so a salt of any other
        // length could not be stored and derived again the same way.
        if (salt.Length != VaultFormat.SaltLength)
        {
            throw new ArgumentException(L.T("Le sel fait 16 octets."));
        }

        // 32 bytes, the key size XChaCha20-Poly1305 takes.
        var key = SecretBuffer.Allocate(VaultFormat.KeyLength);
        // The settings come from the envelope, not from Default, so an existing vault keeps
        // deriving with the cost it was written with.
        var kdf = PasswordBasedKeyDerivationAlgorithm.Argon2id(new()
        {
            DegreeOfParallelism = settings.Parallelism,
            MemorySize = settings.MemoryKiB,
            NumberOfPasses = settings.Passes,
        });

        kdf.DeriveBytes(password, salt, key.Span);
        return key;
    }

    /// <summary>
    /// Dérive la clé d'emballage de la clé de secours (HKDF-SHA256).
    /// </summary>
    public static SecretBuffer DeriveFromRecoveryKey(ReadOnlySpan<byte> recoveryKey)
    {
        if (recoveryKey.Length != VaultFormat.KeyLength)
        {
            throw new ArgumentException("La clé de secours fait 32 octets.");
        }

        var key = SecretBuffer.Allocate(VaultFormat.KeyLength);
        // No salt is used; the RecoveryInfo label keeps this output distinct from any other key
        // HKDF derives from the same recovery key.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, recoveryKey, key.Span, ReadOnlySpan<byte>.Empty, RecoveryInfo);
        return key;
    }

    /// <summary>Libellé de dérivation du sceau de l'en-tête (HKDF depuis la clé de chiffrement des données).</summary>
    public static ReadOnlySpan<byte> HeaderInfo => "priritro/coffre/v1/sceau-en-tete"u8;

    /// <summary>
    /// Sceau de l'en-tête du coffre : HMAC-SHA256, clé dérivée de la clé de
    /// chiffrement des données avec le libellé dédié — jamais la clé elle-même.
    /// </summary>
    public static byte[] HeaderTag(ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> sealedHeader)
    {
        // On the stack and zeroed in finally, so the derived HMAC key does not outlive the call,
        // even when hashing throws.
        Span<byte> key = stackalloc byte[VaultFormat.KeyLength];
        try
        {
            // A separate label keeps the data key itself used only for AEAD, never as an HMAC key.
            HKDF.DeriveKey(HashAlgorithmName.SHA256, dataKey, key, ReadOnlySpan<byte>.Empty, HeaderInfo);
            return HMACSHA256.HashData(key, sealedHeader);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Compare <paramref name="tag"/> au sceau de l'en-tête scellé, en temps constant.</summary>
    public static bool CheckHeaderTag(ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> sealedHeader, ReadOnlySpan<byte> tag)
        => CryptographicOperations.FixedTimeEquals(HeaderTag(dataKey, sealedHeader), tag);

    /// <summary>
    /// Chiffre <paramref name="plaintext"/> : retourne le texte chiffré suivi
    /// de l'étiquette d'authentification (<see cref="AeadAlgorithm.TagSize"/>,
    /// 16 octets), soit <em>longueur + 16</em> octets. La donnée associée
    /// ajoute l'authenticité d'un fragment sans le chiffrer.
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData, ReadOnlySpan<byte> plaintext)
    {
        using var k = ImportKey(key);
        // Ciphertext plus the 16-byte tag: wrapping a 32-byte data key gives 48 bytes, which is
        // VaultFormat.WrappedKeyLength.
        var output = new byte[plaintext.Length + Aead.TagSize];
        Aead.Encrypt(k, nonce, associatedData, plaintext, output);
        return output;
    }

    /// <summary>
    /// Ouvre <paramref name="ciphertext"/>. Retourne le texte clair
    /// (<see cref="AeadAlgorithm.TagSize"/> octets de moins), ou null si
    /// l'étiquette ne correspond pas (mauvaise clé ou données altérées).
    /// Le caller libère le tampon.
    /// </summary>
    public static SecretBuffer? Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData, ReadOnlySpan<byte> ciphertext)
    {
        // Input shorter than the tag cannot authenticate, and the plaintext length below would go
        // negative.
        if (ciphertext.Length < Aead.TagSize)
        {
            return null;
        }

        using var k = ImportKey(key);
        var plaintext = SecretBuffer.Allocate(ciphertext.Length - Aead.TagSize);
        if (Aead.Decrypt(k, nonce, associatedData, ciphertext, plaintext.Span))
        {
            return plaintext;
        }

        // The caller only receives null, so the buffer is released here.
        plaintext.Dispose();
        return null;
    }

    /// <summary>
    /// Octets aléatoires cryptographiques (sels, nonces, clé de secours).
    /// </summary>
    public static byte[] RandomBytes(int length)
        => RandomNumberGenerator.GetBytes(length);

    /// <summary>
    /// Importe la clé brute sans autoriser son export.
    /// </summary>
    private static Key ImportKey(ReadOnlySpan<byte> raw)
        => Key.Import(Aead, raw, KeyBlobFormat.RawSymmetricKey, new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.None,
        });
}
