/*
 * Turns a SyncDocument into an encrypted file and back. Encode validates the device id, writes
 * canonical JSON with DocumentJson, pads it with Frame, encrypts it under the key material, and
 * prepends a 72-byte plaintext header built by Header.Bytes. Decode runs the same path in reverse:
 * ParseHeader checks the clear header, the body is decrypted with the same header bytes, Unframe
 * strips the padding and MapDocument builds the document. The result is then cross-checked against
 * the header, the file name and per-field limits. Plaintext and JSON buffers are zeroed as soon as
 * each step is done with them.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Priritro.Core.Sync
{
    public static class SyncFileCodec
    {
        /// <summary>
        /// First four bytes of every file; ParseHeader reports NotASyncFile when they differ.
        /// </summary>
        public static readonly byte[] Magic = "EUKS"u8.ToArray();
        public const byte Version = 1;
        public const byte Suite = 1;
        /// <summary>
        /// Layout: magic at 0–3, version at 4, suite at 5, two zero bytes at 6–7, key id at 8–15,
        /// device id at 16–31, counter at 32–39, write time at 40–47, nonce from 48.
        /// </summary>
        public const int HeaderLength = 72;
        /// <summary>
        /// Frame pads to a multiple of this, and Unframe rejects a plaintext of any other length.
        /// </summary>
        public const int BlockSize = 4096;
        /// <summary>
        /// Checked by Encode on the finished file and by ParseHeader before any decryption.
        /// </summary>
        public const int MaximumFileSize = 64 * 1024 * 1024;
        /// <summary>
        /// Upper bound for the header counter, each seen value and each item counter; anything
        /// above it is rejected as invalid content.
        /// </summary>
        public const ulong MaximumCounter = 9007199254740991UL;
        public const int MaximumSeenEntries = 1024;
        public const long MaximumClockAhead = 24L * 60 * 60 * 1000;
        public const string FileExtension = "euksync";

        public static string FileName(string deviceId)
            => deviceId + "." + FileExtension;

        /// <summary>
        /// Accepts exactly 32 lowercase hex digits; an uppercase letter fails, so ids must be kept
        /// in lowercase.
        /// </summary>
        public static bool IsDeviceId(string text)
            => text.Length == 32 && text.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

        public static string DeviceIdFromFileName(string name)
        {
            // Null means the name is not a sync file name: the suffix is wrong, or the stem is not
            // a device id, e.g. "a.euksync" gives stem "a" and null.
            if (!name.EndsWith("." + FileExtension, StringComparison.Ordinal)) return null;
            // Drops the dot and the extension, eight characters in all.
            var id = name[..^(FileExtension.Length + 1)];
            return IsDeviceId(id) ? id : null;
        }

        // --- remplissage -------------------------------------------------
        //
        // JSON puis remplissage jusqu'à un multiple de 4096 ; la longueur réelle est
        // portée par un préfixe de 4 octets. Le remplissage est vérifié à l'ouverture.

        public static byte[] Frame(ReadOnlySpan<byte> json)
        {
            var whole = 4 + json.Length;
            // Rounds up to whole blocks: 10 bytes of JSON give 14, padded to 4096; 4092 bytes give
            // exactly 4096 and stay; 4093 bytes give 4097, padded to 8192.
            var length = whole % BlockSize != 0 ? whole + (BlockSize - whole % BlockSize) : whole;
            // The new array is zero-filled, so the padding after the JSON is all zero bytes, which
            // Unframe requires.
            var buffer = new byte[length];
            // The prefix holds the JSON length, not the padded length.
            BinaryPrimitives.WriteUInt32BigEndian(buffer, (uint)json.Length);
            json.CopyTo(buffer.AsSpan(4));
            return buffer;
        }

        public static byte[] Unframe(ReadOnlySpan<byte> plain)
        {
            // Valid input is a whole number of blocks that at least holds the length prefix.
            if (plain.Length < 4 || plain.Length % BlockSize != 0)
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "remplissage");
            var count = BinaryPrimitives.ReadUInt32BigEndian(plain);
            // Count is compared with the remaining bytes before the int casts, so a prefix near
            // the uint maximum cannot produce a bad slice.
            if (count > plain.Length - 4)
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "longueur");
            var padding = plain[(4 + (int)count)..];
            // Padding must be zeros and shorter than one block; with count 10, a 4096-byte frame
            // leaves 4082 zero bytes and is accepted, while an 8192-byte frame leaves 8178 and is
            // refused, so only Frame's minimal padding decodes.
            if (padding.Length >= BlockSize || padding.ContainsAnyExcept((byte)0))
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "remplissage");
            // Returns a copy; the caller still owns plain and must zero it.
            return plain.Slice(4, (int)count).ToArray();
        }

        // --- fichier ------------------------------------------------------

        public static byte[] Encode(SyncDocument document, SyncKeyMaterial key, byte[] nonce = null)
        {
            byte[] deviceId;
            // FromHexString throws on odd length or non-hex characters; this becomes an
            // invalid-content error.
            try { deviceId = Convert.FromHexString(document.Device.Id); }
            catch (FormatException)
            {
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "appareil");
            }
            // Sixteen bytes means 32 hex digits; IsDeviceId also rejects uppercase digits, which
            // FromHexString would accept.
            if (deviceId.Length != 16 || !IsDeviceId(document.Device.Id))
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "appareil");

            var json = DocumentJson(document);
            // Counter and write time are copied into the clear header, and Decode requires them to
            // equal the JSON values; a supplied nonce makes the output repeatable for the same
            // document and key.
            var header = new Header(key.KeyId, deviceId, document.Counter, document.Written,
                nonce ?? SyncCrypto.RandomBytes(SyncCrypto.NonceLength));
            var headerBytes = header.Bytes();
            byte[] plain = null, ciphertext;
            try
            {
                plain = Frame(json);
                // The serialized header goes in as the last argument, and Decode passes the file's
                // first 72 bytes in the same place, so both sides must use identical header bytes.
                ciphertext = SyncCrypto.Encrypt(plain, key.EncryptionKey, header.Nonce, headerBytes);
            }
            finally
            {
                // Plaintext copies are wiped even when encryption throws; plain stays null if
                // Frame itself failed.
                if (plain != null) CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(json);
            }

            var output = new byte[HeaderLength + ciphertext.Length];
            headerBytes.CopyTo(output, 0);
            ciphertext.CopyTo(output, HeaderLength);
            // The size limit is checked only after encryption, so an oversized document still
            // costs a full encode before failing.
            if (output.Length > MaximumFileSize)
                throw new SyncFileException(SyncFileErrorKind.TooLarge);
            return output;
        }

        /// <summary>Le fichier est canonique : objets à clés triées, éléments et compteurs vus
        /// à l'ordre fixe. Deux JSON équivalents donnent donc les mêmes octets.</summary>
        internal static byte[] DocumentJson(SyncDocument document)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, SyncValue.Options))
            {
                // Property names are written by hand in ordinal order (counter, device, format,
                // items, seen, version, written), and nested objects follow the same rule; a new
                // key must go at its sorted position to keep the bytes canonical.
                writer.WriteStartObject();
                writer.WriteNumber("counter", document.Counter);
                writer.WriteStartObject("device");
                writer.WriteString("app", document.Device.App);
                writer.WriteString("id", document.Device.Id);
                writer.WriteString("name", document.Device.Name);
                writer.WriteString("platform", document.Device.Platform);
                writer.WriteEndObject();
                // Decode reports NotASyncFile when this marker is absent or different.
                writer.WriteString("format", "priritro-sync");
                writer.WriteStartArray("items");
                // Items are sorted by type, then id, ordinally, so the order of Items does not
                // change the output bytes.
                foreach (var item in document.Items.OrderBy(i => i.Type, StringComparer.Ordinal).ThenBy(i => i.Id, StringComparer.Ordinal))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("counter", item.Counter);
                    // A deleted item never carries data, even when Data is set.
                    if (!item.Deleted && item.Data is { } data)
                    {
                        writer.WritePropertyName("data");
                        data.Write(writer);
                    }
                    writer.WriteBoolean("deleted", item.Deleted);
                    writer.WriteString("device", item.Device);
                    writer.WriteString("id", item.Id);
                    writer.WriteNumber("modified", item.Modified);
                    writer.WriteString("type", item.Type);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteStartObject("seen");
                foreach (var pair in document.Seen.OrderBy(p => p.Key, StringComparer.Ordinal))
                    writer.WriteNumber(pair.Key, pair.Value);
                writer.WriteEndObject();
                // The version comes from the class constant, not the document, so every encode
                // stamps the current schema.
                writer.WriteNumber("version", SyncDocument.CurrentVersion);
                writer.WriteNumber("written", document.Written);
                writer.WriteEndObject();
            }
            return stream.ToArray();
        }

        /// <summary>Lit l'en-tête en clair. Ne vérifie pas le chiffrement.</summary>
        public static Header ParseHeader(ReadOnlySpan<byte> file)
        {
            // The shortest accepted file is the header plus one tag with an empty body.
            if (file.Length < HeaderLength + SyncCrypto.TagLength)
                throw new SyncFileException(SyncFileErrorKind.TooShort);
            if (file.Length > MaximumFileSize)
                throw new SyncFileException(SyncFileErrorKind.TooLarge);
            if (!file[..4].SequenceEqual(Magic))
                throw new SyncFileException(SyncFileErrorKind.NotASyncFile);
            // A higher version gives NewerFormat carrying the version byte; a lower one, including
            // zero, gives NotASyncFile.
            if (file[4] != Version)
            {
                if (file[4] > Version) throw new SyncFileException(SyncFileErrorKind.NewerFormat, "", file[4]);
                throw new SyncFileException(SyncFileErrorKind.NotASyncFile);
            }
            // The suite must match and reserved bytes 6–7 must be zero, as Header.Bytes leaves
            // them.
            if (file[5] != Suite || file[6] != 0 || file[7] != 0)
                throw new SyncFileException(SyncFileErrorKind.UnsupportedSuite);

            var counter = BinaryPrimitives.ReadUInt64BigEndian(file.Slice(32, 8));
            // Read unsigned, then cast; a value with the top bit set becomes negative and is
            // rejected below.
            var written = (long)BinaryPrimitives.ReadUInt64BigEndian(file.Slice(40, 8));
            if (counter > MaximumCounter)
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "compteur");
            if (written < 0)
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "date");
            return new Header(file[8..16].ToArray(), file[16..32].ToArray(),
                counter, written, file.Slice(48, SyncCrypto.NonceLength).ToArray());
        }

        public static (Header Header, SyncDocument Document) Decode(
            ReadOnlySpan<byte> file, SyncKeyMaterial key, string fileName = null)
        {
            var header = ParseHeader(file);
            // The key id is checked before decrypting, so a file made with another key gives
            // OtherKey instead of Damaged.
            if (!header.KeyId.AsSpan().SequenceEqual(key.KeyId))
                throw new SyncFileException(SyncFileErrorKind.OtherKey);

            var ciphertext = file[HeaderLength..];
            // A null result means the body did not decrypt under this key, nonce and header,
            // reported as Damaged.
            var plain = SyncCrypto.Decrypt(ciphertext, key.EncryptionKey, header.Nonce, file[..HeaderLength]);
            if (plain == null)
                throw new SyncFileException(SyncFileErrorKind.Damaged);

            byte[] json;
            // Plaintext is wiped whether or not unframing succeeds.
            try { json = Unframe(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }

            SyncValue root;
            try
            {
                root = SyncValue.Parse(json);
            }
            catch (JsonException)
            {
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "JSON");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
            }

            if (!root.IsObject)
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "JSON");
            if (root["format"]?.AsString != "priritro-sync")
                throw new SyncFileException(SyncFileErrorKind.NotASyncFile);
            // A missing or non-integer version is invalid content; a newer one gives NewerFormat
            // with the value clamped to int range.
            var schema = root["version"]?.AsInt
                ?? throw new SyncFileException(SyncFileErrorKind.InvalidContent, "JSON");
            if (schema > SyncDocument.CurrentVersion)
                throw new SyncFileException(SyncFileErrorKind.NewerFormat, "", (int)Math.Min(schema, int.MaxValue));

            var document = MapDocument(root);
            // The JSON must repeat the header's device, counter and write time, so a header
            // changed on its own is refused here.
            if (document.Device.Id != header.DeviceHex
                || document.Counter != header.Counter
                || document.Written != header.WrittenAt)
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "en-tête");
            if (fileName != null)
            {
                // Only file names that parse as device ids are compared; any other name is
                // accepted.
                var named = DeviceIdFromFileName(fileName);
                if (named != null && named != document.Device.Id)
                    throw new SyncFileException(SyncFileErrorKind.InvalidContent, "nom du fichier");
            }
            // At most 1024 seen entries, each keyed by a device id with a value within
            // MaximumCounter.
            if (document.Seen.Count > MaximumSeenEntries
                || document.Seen.Any(p => !IsDeviceId(p.Key) || p.Value > MaximumCounter))
                throw new SyncFileException(SyncFileErrorKind.InvalidContent, "seen");
            foreach (var item in document.Items)
            {
                // Each item needs a lowercase UUID id, a 32-character device, a type of 1 to 32
                // UTF-8 bytes and, when written by this device, a counter not above the
                // document's; e.g. document counter 5 with an own item at 6 fails.
                if (!IsLowerUuid(item.Id) || (item.Device == document.Device.Id && item.Counter > document.Counter)
                    || (item.Device.Length != 32 || item.Type.Length == 0
                        || Encoding.UTF8.GetByteCount(item.Type) > 32))
                    throw new SyncFileException(SyncFileErrorKind.InvalidContent, "élément");
                if (item.Counter > MaximumCounter || item.Modified < 0)
                    throw new SyncFileException(SyncFileErrorKind.InvalidContent, "compteur ou date d'élément");
            }
            return (header, document);
        }

        /// <summary>
        /// "D" format requires the hyphenated form; an uppercase UUID parses but fails the final
        /// lowercase comparison.
        /// </summary>
        public static bool IsLowerUuid(string text)
            => text.Length == 36 && Guid.TryParseExact(text, "D", out _) && text == text.ToLowerInvariant();

        private static SyncDocument MapDocument(SyncValue root)
        {
            SyncFileException Invalid(string what) => new(SyncFileErrorKind.InvalidContent, what);

            // Device must be an object with a string id; its other fields are optional and default
            // to empty strings below.
            var device = root["device"] is { IsObject: true } d
                ? d["id"]?.AsString ?? throw Invalid("JSON")
                : throw Invalid("JSON");
            // Counter, written and items are required; Counter also rejects negative values.
            var counter = Counter(root["counter"]) ?? throw Invalid("JSON");
            var written = root["written"]?.AsInt ?? throw Invalid("JSON");

            var seen = new Dictionary<string, ulong>(StringComparer.Ordinal);
            // Seen is optional and empty when absent, but when present it must be an object whose
            // values are non-negative integers.
            if (root["seen"] is { } seenValue)
            {
                if (seenValue.AsObject is not { } seenObject) throw Invalid("JSON");
                foreach (var pair in seenObject)
                    seen[pair.Key] = Counter(pair.Value) ?? throw Invalid("JSON");
            }

            if (root["items"]?.AsArray is not { } itemsArray) throw Invalid("JSON");
            var items = new List<SyncItem>(itemsArray.Count);
            foreach (var value in itemsArray)
                items.Add(ItemFromValue(value) ?? throw Invalid("JSON"));

            return new SyncDocument
            {
                Device = new SyncDeviceInfo(device,
                    root["device"]["name"]?.AsString ?? "",
                    root["device"]["platform"]?.AsString ?? "",
                    root["device"]["app"]?.AsString ?? ""),
                Counter = counter,
                Written = written,
                Seen = seen,
                Items = items,
            };
        }

        /// <summary>
        /// Returns null instead of throwing for any missing or mistyped field; MapDocument turns
        /// that null into invalid content.
        /// </summary>
        public static SyncItem ItemFromValue(SyncValue value)
        {
            if (!value.IsObject) return null;
            var id = value["id"]?.AsString;
            var type = value["type"]?.AsString;
            var modified = value["modified"]?.AsInt;
            var counter = Counter(value["counter"]);
            var device = value["device"]?.AsString;
            if (id == null || type == null || modified == null || counter == null || device == null)
                return null;
            var deleted = false;
            // Deleted is optional and defaults to false, but a non-boolean value rejects the item.
            if (value["deleted"] is { } del)
            {
                if (del.AsBool is not { } b) return null;
                deleted = b;
            }
            // Data is dropped for a deleted item.
            return new SyncItem(id, type, modified.Value, counter.Value, device, deleted,
                deleted ? null : value["data"]);
        }

        public static SyncValue ItemToValue(SyncItem item)
        {
            // A counter above long.MaxValue is clamped to long.MaxValue instead of wrapping to a
            // negative number.
            var fields = new List<(string, SyncValue)>
            {
                ("id", SyncValue.Of(item.Id)),
                ("type", SyncValue.Of(item.Type)),
                ("modified", SyncValue.Of(item.Modified)),
                ("counter", SyncValue.Of((long)Math.Min(item.Counter, long.MaxValue))),
                ("device", SyncValue.Of(item.Device)),
                ("deleted", SyncValue.Of(item.Deleted)),
            };
            if (!item.Deleted && item.Data is { } data) fields.Add(("data", data));
            return SyncValue.Object(fields.ToArray());
        }

        /// <summary>
        /// Missing, non-integer or negative values give null; e.g. -1 gives null and 7 gives 7.
        /// </summary>
        private static ulong? Counter(SyncValue value)
            => value?.AsInt is { } v && v >= 0 ? (ulong)v : null;

        /// <summary>
        /// Invariant culture fixes the minus sign and digits whatever the current locale.
        /// </summary>
        public static string Number(long value)
            => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Holds the header fields; ParseHeader and Bytes convert between this record and the
        /// 72-byte layout.
        /// </summary>
        public sealed record Header(byte[] KeyId, byte[] DeviceId, ulong Counter, long WrittenAt, byte[] Nonce)
        {
            public string DeviceHex => SyncCrypto.Hex(DeviceId);

            /// <summary>
            /// Bytes 6–7 stay zero from the new array, which ParseHeader requires.
            /// </summary>
            public byte[] Bytes()
            {
                var output = new byte[HeaderLength];
                Magic.CopyTo(output, 0);
                output[4] = Version;
                output[5] = Suite;
                KeyId.CopyTo(output, 8);
                DeviceId.CopyTo(output, 16);
                BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(32, 8), Counter);
                BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(40, 8), (ulong)WrittenAt);
                Nonce.CopyTo(output, 48);
                return output;
            }
        }
    }
}
