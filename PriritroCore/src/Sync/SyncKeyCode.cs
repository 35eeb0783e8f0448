/*
 * Converts a 32-byte sync key to and from a human-readable Crockford base-32 code. CompactString
 * packs the key bits into 52 symbols with EncodeBits and appends four check symbols taken from a
 * SHA-256 hash of a fixed label followed by the key; DisplayString, Groups and QrPayload only
 * reformat that string. Parse reverses it, tolerating case, separators, the QR prefix and
 * look-alike letters, then recomputes the check before returning the key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.Sync
{
    /// <summary>
    /// The message is the error's enum name.
    /// </summary>
    public sealed class SyncKeyFormatException(SyncKeyError error) : Exception(error.ToString())
    {
        public SyncKeyError Error { get; } = error;
    }

    /// <summary>Codage affichable de la clé de synchro : Crockford en base 32 avec 14 groupes de
    /// quatre caractères. Les 256 bits utiles sont complétés de 4 bits nuls, puis suivis de
    /// 20 bits de contrôle.</summary>
    public static class SyncKeyCode
    {
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// 52 symbols carry 260 bits: the 256 key bits plus 4 zero bits.
        /// </summary>
        public const int DataSymbols = 52;
        /// <summary>
        /// 4 symbols of 5 bits carry the 20-bit check.
        /// </summary>
        public const int CheckSymbols = 4;
        public const int TotalSymbols = DataSymbols + CheckSymbols;
        /// <summary>
        /// 56 symbols in groups of 4 make 14 groups, the last holding exactly the check symbols.
        /// </summary>
        public const int GroupSize = CheckSymbols;
        public const string QrPrefix = "EUKSYNC1:";
        public const string CheckInfo = "priritro-sync/key-check";

        public static string CompactString(ReadOnlySpan<byte> secret)
        {
            if (secret.Length != SyncCrypto.KeyLength) throw new ArgumentException("Clé de synchro de 32 octets.", nameof(secret));
            return EncodeBits(secret) + CheckSymbolsFor(secret);
        }

        public static string DisplayString(ReadOnlySpan<byte> secret)
            => string.Join('-', Groups(secret));

        public static IReadOnlyList<string> Groups(ReadOnlySpan<byte> secret)
        {
            var compact = CompactString(secret);
            var result = new List<string>();
            for (int i = 0; i < compact.Length; i += GroupSize)
                result.Add(compact.Substring(i, Math.Min(GroupSize, compact.Length - i)));
            return result;
        }

        public static string QrPayload(ReadOnlySpan<byte> secret)
            => QrPrefix + CompactString(secret);

        public static byte[] Parse(string text)
        {
            var rest = text.Trim();
            // The prefix match ignores case, since the whole text is upper-cased below anyway.
            if (rest.StartsWith(QrPrefix, StringComparison.OrdinalIgnoreCase))
                rest = rest[QrPrefix.Length..];

            var symbols = new StringBuilder(TotalSymbols);
            foreach (var raw in rest.ToUpperInvariant())
            {
                if (raw is '-' or '_' || char.IsWhiteSpace(raw)) continue;
                var symbol = raw switch { 'I' or 'L' => '1', 'O' => '0', _ => raw };
                if (Alphabet.IndexOf(symbol) < 0)
                    throw new SyncKeyFormatException(SyncKeyError.InvalidCharacter);
                symbols.Append(symbol);
            }
            // Length is counted after separators are removed, so any grouping is accepted.
            if (symbols.Length != TotalSymbols)
                throw new SyncKeyFormatException(SyncKeyError.WrongLength);

            var compact = symbols.ToString();
            var data = DecodeBits(compact[..DataSymbols])
                ?? throw new SyncKeyFormatException(SyncKeyError.InvalidCharacter);
            // Compared only after decoding, so bad characters or stray padding bits are reported
            // before a check mismatch.
            if (compact[DataSymbols..] != CheckSymbolsFor(data))
                throw new SyncKeyFormatException(SyncKeyError.CheckMismatch);
            return data;
        }

        /// <returns>Index d'un groupe à confirmer, de 0 à 12.</returns>
        public static int ConfirmationGroupIndex(Random random = null)
            => (random ?? Random.Shared).Next(DataSymbols / GroupSize);

        private static string CheckSymbolsFor(ReadOnlySpan<byte> secret)
        {
            var info = Encoding.ASCII.GetBytes(CheckInfo);
            var input = new byte[info.Length + secret.Length];
            info.CopyTo(input, 0);
            secret.CopyTo(input.AsSpan(info.Length));
            var hash = SyncCrypto.Sha256(input);
            // Takes the top 20 bits of the hash: 8 from byte 0, 8 from byte 1 and the high 4 of
            // byte 2.
            uint value = ((uint)hash[0] << 12) | ((uint)hash[1] << 4) | ((uint)hash[2] >> 4);
            var output = new char[CheckSymbols];
            for (int i = 0; i < CheckSymbols; i++)
                output[i] = Alphabet[(int)((value >> (5 * (CheckSymbols - 1 - i))) & 0x1F)];
            return new string(output);
        }

        private static string EncodeBits(ReadOnlySpan<byte> data)
        {
            var symbols = new StringBuilder(DataSymbols);
            uint buffer = 0;
            int bits = 0;
            foreach (var b in data)
            {
                // The buffer never holds more than 12 bits: fewer than 5 left over plus 8 new.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    symbols.Append(Alphabet[(int)((buffer >> (bits - 5)) & 0x1F)]);
                    bits -= 5;
                }
                // Keeps only the bits not yet emitted.
                buffer &= (1u << bits) - 1;
            }
            // 256 = 51 × 5 + 1, so one bit remains; shifted left with four zero bits, it forms the
            // 52nd symbol.
            if (bits > 0)
                symbols.Append(Alphabet[(int)((buffer << (5 - bits)) & 0x1F)]);
            return symbols.ToString();
        }

        private static byte[] DecodeBits(string symbols)
        {
            var output = new List<byte>(SyncCrypto.KeyLength);
            uint buffer = 0;
            int bits = 0;
            foreach (var symbol in symbols)
            {
                int index = Alphabet.IndexOf(symbol);
                if (index < 0) return null;
                buffer = (buffer << 5) | (uint)index;
                bits += 5;
                // Since bits stays below 13, one symbol completes at most one byte.
                if (bits >= 8)
                {
                    output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                    bits -= 8;
                    buffer &= (1u << bits) - 1;
                }
            }
            // 52 symbols give 260 bits, i.e. 32 bytes plus 4 leftover bits that must be zero as
            // EncodeBits wrote them; otherwise null.
            return output.Count == SyncCrypto.KeyLength && buffer == 0 ? output.ToArray() : null;
        }
    }
}
