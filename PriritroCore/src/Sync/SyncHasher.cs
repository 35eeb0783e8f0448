using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.Sync;

/// <summary>
/// How comparisons work without decrypting anything: fingerprint a canonical
/// rendering of the value with a keyed hash rather than the ciphertext.
/// </summary>
public sealed class SyncHasher(byte[] keyData)
{
    public const string Scheme = "hmac-sha256-v1";

    public byte[] KeyData { get; } = keyData;

    public string Hash(SyncValue value)
    {
        // The rendered bytes are wiped in the finally block whether or not hashing throws, so the
        // copy does not outlive the call.
        byte[] bytes = value.ToBytes();
        try { return SyncCrypto.Hex(HMACSHA256.HashData(KeyData, bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Fingerprint of the key itself, confirmation without exposing it: a
    /// device whose value differs is using a different key.
    /// </summary>
    public string Check => SyncCrypto.Hex(HMACSHA256.HashData(KeyData, "priritro-sync/hash-key-check"u8)[..16]);

    /// <summary>
    /// One fingerprint for a whole list of items, which is what two devices
    /// compare to know whether they might already match. Ordering matters,
    /// so callers pass the items in one agreed order.
    /// </summary>
    public string Digest(IEnumerable<SyncItem> items)
    {
        using var all = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, KeyData);
        foreach (var item in items)
        {
            // Each field ends in '|' so neighbouring fields and items do not run together.
            all.AppendData(Encoding.UTF8.GetBytes($"{item.Id}|{item.Type}|{SyncFileCodec.Number(item.Modified)}|{item.Device}|{(item.Deleted ? "true" : "false")}|"));
            // An item without data contributes "-" in place of a fingerprint.
            all.AppendData(Encoding.UTF8.GetBytes(item.Data is null ? "-" : Hash(item.Data)));
        }
        return SyncCrypto.Hex(all.GetHashAndReset());
    }
}
