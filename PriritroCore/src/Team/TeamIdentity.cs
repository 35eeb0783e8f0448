using System;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace Priritro.Core.Team;

/// <summary>Fiche publique d'un membre : nom, clé publique de chiffrement et clé publique de signature.</summary>
public sealed class TeamPublicIdentity : IEquatable<TeamPublicIdentity>
{
    /// <summary>Plafond d'un nom, en octets UTF-8.</summary>
    public const int MaximumNameBytes = 48;

    public TeamPublicIdentity(string name, byte[] encryptionKey, byte[] signingKey)
    {
        Name = name;
        EncryptionKey = encryptionKey;
        SigningKey = signingKey;
    }

    public string Name { get; }
    public byte[] EncryptionKey { get; }
    public byte[] SigningKey { get; }

    /// <summary>
    /// The name is not part of the id, so renaming keeps it. Only the two keys decide it.
    /// </summary>
    public byte[] MemberId => TeamCrypto.Sha256(
        Encoding.UTF8.GetBytes("priritro-team/v1/member"), EncryptionKey, SigningKey)[..16];

    public string MemberIdHex => TeamHex.Encode(MemberId);

    /// <summary>null si invalide : vide, plus de 48 octets UTF-8 ou caractère de contrôle.</summary>
    public static string? CleanName(string? raw)
    {
        if (raw is null) return null;
        string trimmed = raw.Trim();
        // Length is counted in UTF-8 bytes after trimming. 48 ASCII letters fit, but only 16
        // characters of three bytes each.
        if (trimmed.Length == 0 || Encoding.UTF8.GetByteCount(trimmed) > MaximumNameBytes) return null;
        // Line and paragraph separators are refused too, since char.IsControl does not count them
        // as control characters.
        if (trimmed.Any(c => char.IsControl(c) || c == '\u2028' || c == '\u2029')) return null;
        return trimmed;
    }

    public bool Equals(TeamPublicIdentity? other) =>
        other is not null && Name == other.Name && EncryptionKey.AsSpan().SequenceEqual(other.EncryptionKey)
        && SigningKey.AsSpan().SequenceEqual(other.SigningKey);
    public override bool Equals(object? obj) => Equals(obj as TeamPublicIdentity);
    /// <summary>
    /// Agrees with Equals, because equal keys give the same member id.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, MemberIdHex);
}

/// <summary>Base32 Crockford : 0-9 puis A-Z sans I, L, O, U — sans rembourrage, bits de poids fort d'abord.
/// Les 128 bits de l'identifiant de dossier font exactement 26 caractères.</summary>
public static class TeamBase32
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        StringBuilder output = new();
        uint buffer = 0;
        int bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                output.Append(Alphabet[(int)((buffer >> (bits - 5)) & 0x1f)]);
                bits -= 5;
            }
            // Only the unused low bits are kept, so the buffer never holds more than 12 bits.
            buffer &= (1u << bits) - 1;
        }
        // A leftover of 1 to 4 bits is padded with zeros on the right. For example, 0xFF gives
        // "ZW". Empty input gives an empty string.
        if (bits > 0) output.Append(Alphabet[(int)((buffer << (5 - bits)) & 0x1f)]);
        return output.ToString();
    }
}
