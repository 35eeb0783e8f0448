using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.Vault;

/// <summary>
/// The recovery key as the user writes it down: 14 groups of 4 Base32 characters (Crockford's
/// alphabet, no I, L, O or U) joined by dashes. The 32 key bytes are followed by 3 bytes of their
/// SHA-256, so a typing mistake is detected before the vault is tried.
/// </summary>
public static class RecoveryKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int ChecksumLength = 3;
    private const int Characters = (VaultFormat.KeyLength + ChecksumLength) * 8 / 5;

    /// <summary>The text of a 32-byte key, in a char array the caller can wipe.</summary>
    public static char[] Encode(ReadOnlySpan<byte> key)
    {
        if (key.Length != VaultFormat.KeyLength) throw new ArgumentException("La clé de secours fait 32 octets.");
        Span<byte> data = stackalloc byte[VaultFormat.KeyLength + ChecksumLength];
        try
        {
            key.CopyTo(data);
            SHA256.HashData(key)[..ChecksumLength].CopyTo(data[VaultFormat.KeyLength..]);
            var text = new char[Characters + Characters / 4 - 1];
            for (int i = 0, at = 0; i < Characters; i++)
            {
                if (i > 0 && i % 4 == 0) text[at++] = '-';
                text[at++] = Alphabet[Bits(data, i * 5)];
            }
            return text;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// The key in <paramref name="text"/>: dashes and white space are ignored, case too, and I or L
    /// read as 1, O as 0. Null when the text is not a recovery key or its checksum does not match.
    /// </summary>
    public static SecretBuffer? Decode(ReadOnlySpan<char> text)
    {
        using var data = SecretBuffer.Allocate(VaultFormat.KeyLength + ChecksumLength);
        var count = 0;
        foreach (var c in text)
        {
            if (c is '-' || char.IsWhiteSpace(c)) continue;
            var u = char.ToUpperInvariant(c);
            var value = Alphabet.IndexOf(u is 'I' or 'L' ? '1' : u == 'O' ? '0' : u);
            if (value < 0 || count == Characters) return null;
            for (var bit = 0; bit < 5; bit++)
                if ((value & (0x10 >> bit)) != 0)
                    data.Span[(count * 5 + bit) / 8] |= (byte)(0x80 >> ((count * 5 + bit) % 8));
            count++;
        }
        var key = data.ReadOnlySpan[..VaultFormat.KeyLength];
        if (count != Characters || !SHA256.HashData(key)[..ChecksumLength].AsSpan().SequenceEqual(data.ReadOnlySpan[VaultFormat.KeyLength..]))
            return null;
        return SecretBuffer.CopyOf(key);
    }

    private static int Bits(ReadOnlySpan<byte> data, int offset)
    {
        var value = 0;
        for (var bit = offset; bit < offset + 5; bit++)
            value = (value << 1) | ((data[bit / 8] >> (7 - bit % 8)) & 1);
        return value;
    }
}

/// <summary>The bytes a typed password stands for: its UTF-8, exactly as typed.</summary>
public static class PasswordBytes
{
    public static SecretBuffer FromChars(ReadOnlySpan<char> chars)
    {
        var buffer = SecretBuffer.Allocate(Encoding.UTF8.GetByteCount(chars));
        Encoding.UTF8.GetBytes(chars, buffer.Span);
        return buffer;
    }

    /// <summary>The number of characters a reader sees: a surrogate pair counts once.</summary>
    public static int VisibleLength(ReadOnlySpan<char> chars)
    {
        var count = 0;
        foreach (var _ in chars.EnumerateRunes()) count++;
        return count;
    }
}
