using System.Security.Cryptography;

namespace Priritro.Core.Sync;

/// <summary>
/// Clé de synchronisation : un secret de 32 octets, créé par <see cref="Generate"/>.
/// </summary>
/// <remarks>
/// De ce secret dérivent la clé de chiffrement, un identifiant non secret et les
/// identifiants du relais — chaque usage a son propre libellé HKDF.
/// </remarks>
public sealed class SyncKeyMaterial : IEquatable<SyncKeyMaterial>
{
    /// <summary>
    /// Each derived value has its own label. Changing a label changes that value on every device
    /// sharing the secret.
    /// </summary>
    public const string EncryptionInfo = "priritro-sync/v1/encryption";
    public const string KeyIdInfo = "priritro-sync/v1/key-id";
    public const string RelayIdInfo = "priritro-sync/v1/relay-id";
    public const string RelayTokenInfo = "priritro-sync/v1/relay-token";
    public const int KeyIdLength = 8;

    public SyncKeyMaterial(ReadOnlySpan<byte> secret)
    {
        if (secret.Length != SyncCrypto.KeyLength)
            throw new ArgumentException("La clé de synchro fait 32 octets.", nameof(secret));
        // Copied, so later changes to the caller's buffer do not affect this instance.
        Secret = secret.ToArray();
        EncryptionKey = SyncCrypto.Hkdf(secret, EncryptionInfo, SyncCrypto.KeyLength);
        KeyId = SyncCrypto.Hkdf(secret, KeyIdInfo, KeyIdLength);
        // 16 bytes become a 32-character lowercase hex id.
        RelayBoxId = SyncCrypto.Hex(SyncCrypto.Hkdf(secret, RelayIdInfo, 16));
        RelayToken = SyncCrypto.Base64Url(SyncCrypto.Hkdf(secret, RelayTokenInfo, 32));
    }

    public byte[] Secret { get; }
    public byte[] EncryptionKey { get; }
    public byte[] KeyId { get; }
    public string RelayBoxId { get; }
    /// <summary>Justificatif de lecture/écriture auprès du relais ; ne chiffre rien.</summary>
    public string RelayToken { get; }

    public static SyncKeyMaterial Generate() => new(SyncCrypto.RandomBytes(SyncCrypto.KeyLength));

    /// <summary>
    /// Secrets are compared in constant time. Equal secrets derive equal key ids, so GetHashCode
    /// stays consistent with Equals.
    /// </summary>
    public bool Equals(SyncKeyMaterial? other) =>
        other is not null && CryptographicOperations.FixedTimeEquals(Secret, other.Secret);

    public override bool Equals(object? obj) => Equals(obj as SyncKeyMaterial);
    /// <summary>
    /// Uses the first 4 of the 8 key-id bytes.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(KeyId, 0);
}
