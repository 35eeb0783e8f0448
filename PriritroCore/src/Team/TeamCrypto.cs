using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace Priritro.Core.Team;

/// <summary>Ce qui peut échouer en construisant ou en ouvrant un secret d'équipe.</summary>
public enum TeamCryptoError
{
    /// <summary>Une clé, une graine ou une clé publique de mauvaise longueur ou illisible.</summary>
    InvalidKey,
    /// <summary>Une enveloppe de clés qui ne s'ouvre pas ou dont le contenu ne tient pas.</summary>
    InvalidEnvelope,
}

/// <summary>
/// Cryptographie des équipes : XChaCha20-Poly1305 (AEAD), Ed25519 (signatures), X25519 (accord de
/// clés) et HKDF-SHA256. Les primitives sont celles de libsodium via NSec ; aucun chiffrement maison.
/// </summary>
/// <remarks>
/// <see cref="Decrypt"/> et <see cref="Verify"/> rendent une valeur (null, false) pour toute entrée
/// qui ne vérifie pas ; une clé illisible passée aux autres opérations lève
/// <see cref="TeamCryptoException"/>.
/// </remarks>
public static class TeamCrypto
{
    public const int KeyLength = 32;
    public const int NonceLength = 24;
    public const int TagLength = 16;
    public const int SignatureLength = 64;

    /// <summary>Libellés de signature : un fichier et une entrée de journal ne s'échangent jamais.</summary>
    public const string FileContext = "priritro-team/v1/file";
    public const string EntryContext = "priritro-team/v1/entry";

    /// <summary>Libellé de l'enveloppe qui scelle les clés d'époque pour un membre.</summary>
    public const string EnvelopeInfo = "priritro-team/v1/envelope";

    private static readonly AeadAlgorithm Aead = AeadAlgorithm.XChaCha20Poly1305;
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;
    private static readonly KeyAgreementAlgorithm X25519 = KeyAgreementAlgorithm.X25519;

    /// <summary>Adresse d'une boîte sur le relais : l'identifiant public et le jeton qui l'ouvre.</summary>
    public sealed record RelayAddress(string Box, string Token);

    public static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

    public static byte[] RandomKey() => RandomBytes(KeyLength);

    public static byte[] Sha256(params byte[][] parts) => SHA256.HashData(Concat(parts));

    public static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var part in parts)
        {
            part.CopyTo(output, at);
            at += part.Length;
        }
        return output;
    }

    /// <summary>Big-endian.</summary>
    public static byte[] U16(int value) => [(byte)(value >> 8), (byte)value];

    /// <summary>Big-endian.</summary>
    public static byte[] U32(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    public static byte[] Encrypt(byte[] plain, byte[] key, byte[] nonce, byte[] associated)
    {
        if (key.Length != KeyLength || nonce.Length != NonceLength) throw new TeamCryptoException(TeamCryptoError.InvalidKey);
        using var k = Key.Import(Aead, key, KeyBlobFormat.RawSymmetricKey);
        return Aead.Encrypt(k, nonce, associated, plain);
    }

    /// <returns>Le texte clair, ou <c>null</c> si l'étiquette ne vérifie pas.</returns>
    public static byte[]? Decrypt(byte[] cipher, byte[] key, byte[] nonce, byte[] associated)
    {
        if (key.Length != KeyLength || nonce.Length != NonceLength || cipher.Length < TagLength) return null;
        using var k = Key.Import(Aead, key, KeyBlobFormat.RawSymmetricKey);
        var plain = new byte[cipher.Length - TagLength];
        return Aead.Decrypt(k, nonce, associated, cipher, plain) ? plain : null;
    }

    /// <summary>Le libellé précède les données signées, avec sa longueur.</summary>
    private static byte[] Labelled(byte[] data, string context)
    {
        var label = Encoding.UTF8.GetBytes(context);
        return Concat(U16(label.Length), label, data);
    }

    public static byte[] Sign(byte[] data, string context, byte[] seed)
    {
        using var key = ImportPrivate(Ed25519, seed, KeyBlobFormat.RawPrivateKey);
        return Ed25519.Sign(key, Labelled(data, context));
    }

    public static bool Verify(byte[] signature, byte[] signed, string context, byte[] publicKey)
    {
        if (signature.Length != SignatureLength
            || !PublicKey.TryImport(Ed25519, publicKey, KeyBlobFormat.RawPublicKey, out var key)) return false;
        return Ed25519.Verify(key!, Labelled(signed, context), signature);
    }

    public static byte[] SigningPublicKey(byte[] seed)
    {
        using var key = ImportPrivate(Ed25519, seed, KeyBlobFormat.RawPrivateKey);
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    public static byte[] EncryptionPublicKey(byte[] secret)
    {
        using var key = ImportPrivate(X25519, secret, KeyBlobFormat.RawPrivateKey);
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    /// <summary>Le secret X25519 brut entre une clé privée et la clé publique d'en face.</summary>
    public static byte[] SharedSecret(byte[] secret, byte[] publicKey)
    {
        using var key = ImportPrivate(X25519, secret, KeyBlobFormat.RawPrivateKey);
        if (!PublicKey.TryImport(X25519, publicKey, KeyBlobFormat.RawPublicKey, out var other))
            throw new TeamCryptoException(TeamCryptoError.InvalidKey);
        using var shared = X25519.Agree(key, other!,
            new SharedSecretCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport })
            ?? throw new TeamCryptoException(TeamCryptoError.InvalidKey);
        return shared.Export(SharedSecretBlobFormat.RawSharedSecret);
    }

    /// <summary>Dérive une sous-clé (RFC 5869).</summary>
    public static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int length)
    {
        if (ikm.Length == 0 || length is < 1 or > 255 * 32) throw new TeamCryptoException(TeamCryptoError.InvalidKey);
        var output = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, output, salt, Encoding.UTF8.GetBytes(info));
        return output;
    }

    /// <summary>Boîte et jeton d'un secret : deux dérivations séparées par leurs libellés.</summary>
    public static RelayAddress RelayAddressOf(byte[] secret, string idLabel, string tokenLabel) =>
        new(TeamHex.Encode(Hkdf(secret, [], idLabel, 16)),
            Convert.ToBase64String(Hkdf(secret, [], tokenLabel, 32)).Replace('+', '-').Replace('/', '_').TrimEnd('='));

    /// <summary>
    /// Scelle les clés des époques 1 à <paramref name="epoch"/> pour un membre : une clé X25519
    /// éphémère, puis XChaCha20-Poly1305 sous une clé et un nonce dérivés de l'accord. Le dossier,
    /// l'époque et le membre sont liés comme données associées. Enveloppe = clé publique éphémère
    /// (32 octets) puis le chiffré des clés mises bout à bout.
    /// </summary>
    public static byte[] Seal(Dictionary<int, byte[]> keys, byte[] folderId, int epoch, byte[] memberId, byte[] recipient)
    {
        var ephemeral = RandomKey();
        var ephemeralPublic = EncryptionPublicKey(ephemeral);
        var (key, nonce) = EnvelopeKey(SharedSecret(ephemeral, recipient), ephemeralPublic, recipient);
        var plain = Concat([.. Enumerable.Range(1, epoch).Select(e => keys[e])]);
        return Concat(ephemeralPublic, Encrypt(plain, key, nonce, Concat(folderId, U32(epoch), memberId)));
    }

    /// <summary>Ouvre une enveloppe de <see cref="Seal"/> : les clés par époque, de 1 à <paramref name="epoch"/>.</summary>
    public static Dictionary<int, byte[]> Open(byte[] envelope, byte[] folderId, int epoch, byte[] memberId, byte[] secret)
    {
        if (envelope.Length < KeyLength + TagLength) throw new TeamCryptoException(TeamCryptoError.InvalidEnvelope);
        var ephemeralPublic = envelope[..KeyLength];
        var (key, nonce) = EnvelopeKey(SharedSecret(secret, ephemeralPublic), ephemeralPublic, EncryptionPublicKey(secret));
        var plain = Decrypt(envelope[KeyLength..], key, nonce, Concat(folderId, U32(epoch), memberId));
        if (plain is null || plain.Length != epoch * KeyLength) throw new TeamCryptoException(TeamCryptoError.InvalidEnvelope);
        return Enumerable.Range(1, epoch).ToDictionary(e => e, e => plain[((e - 1) * KeyLength)..(e * KeyLength)]);
    }

    private static (byte[] Key, byte[] Nonce) EnvelopeKey(byte[] shared, byte[] ephemeralPublic, byte[] recipient)
    {
        var derived = Hkdf(shared, Concat(ephemeralPublic, recipient), EnvelopeInfo, KeyLength + NonceLength);
        return (derived[..KeyLength], derived[KeyLength..]);
    }

    private static Key ImportPrivate(Algorithm algorithm, byte[] blob, KeyBlobFormat format)
    {
        if (blob.Length != KeyLength || !Key.TryImport(algorithm, blob, format, out var key))
            throw new TeamCryptoException(TeamCryptoError.InvalidKey);
        return key!;
    }
}
