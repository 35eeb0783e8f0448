/*
 * Builds and splits the signed, encrypted container behind every team file, and names such files.
 * Build lays out a 72-byte header, a length-prefixed extension, a length-prefixed ciphertext and a
 * 64-byte signature over everything before it, using header plus extension as associated data.
 * Parse reverses that layout and checks only structure, leaving signature checks and decryption to
 * callers through its Signed, Aad, Cipher and Signature slices. The members extension and journal
 * bodies have matching encoder and parser pairs, and JSON helpers read and write the bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priritro.Core.Team;

/// <summary>Conteneur d'un fichier d'équipe : en-tête fixe de 72 octets, corps chiffré, signature sur
/// l'ensemble.</summary>
public static class TeamFileCodec
{
    public static readonly byte[] Magic = "EUKT"u8.ToArray();
    public const byte Version = 1;
    public const byte Suite = 1;
    public const int HeaderLength = 72;
    public const int SignatureLength = 64;
    /// <summary>
    /// Checked by Parse before any other test and by Build after assembly, so larger files are
    /// neither read nor produced.
    /// </summary>
    public const int MaximumFileSize = 16_777_216;
    public const string FileExtension = "eukteam";

    public const byte KindMembers = 1;
    public const byte KindItem = 2;
    public const byte KindJournal = 3;
    public const byte KindRequest = 4;
    public const byte KindAnswer = 5;
    public const byte KindDeletion = 6;

    /// <summary>Vrai pour un nom de 32 chiffres hexadécimaux minuscules suivi de l'extension d'équipe.</summary>
    public static bool IsTeamFileName(string name)
    {
        string suffix = "." + FileExtension;
        if (!name.EndsWith(suffix, StringComparison.Ordinal)) return false;
        ReadOnlySpan<char> stem = name.AsSpan(0, name.Length - suffix.Length);
        if (stem.Length != 32) return false;
        foreach (char c in stem)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>
    /// Names a file by the first 16 bytes of its SHA-256 digest, so identical content always gets
    /// the same 32-digit name.
    /// </summary>
    public static string ContentName(byte[] data)
        => TeamHex.Encode(TeamCrypto.Sha256(data)[..16]) + "." + FileExtension;

    /// <summary>
    /// Unlike ContentName, the name comes from folder, author and segment number under a fixed
    /// label. Each author's journal segment therefore has a name that can be predicted without
    /// reading its content.
    /// </summary>
    public static string JournalName(byte[] folderId, byte[] author, int segment)
    {
        byte[] digest = TeamCrypto.Sha256(
            System.Text.Encoding.UTF8.GetBytes("priritro-team/v1/journal-name"), folderId, author, TeamCrypto.U32(segment));
        return TeamHex.Encode(digest[..16]) + "." + FileExtension;
    }

    /// <summary>
    /// Reads four bytes big-endian into a long, so values up to 0xffffffff stay non-negative until
    /// callers range-check them before casting to int.
    /// </summary>
    private static long U32(byte[] b, int at) => ((long)b[at] << 24) | ((long)b[at + 1] << 16) | ((long)b[at + 2] << 8) | b[at + 3];

    /// <summary>Découpe et contrôle la structure ; ni la signature ni le chiffrement ne sont vérifiés ici.</summary>
    public static TeamParsedFile Parse(byte[] file)
    {
        if (file.Length > MaximumFileSize) throw new TeamFileException("too-large", "");
        static bool Equal(byte[] array, int start, byte[] expected)
        {
            if (start < 0 || start + expected.Length > array.Length) return false;
            for (int i = 0; i < expected.Length; i++) if (array[start + i] != expected[i]) return false;
            return true;
        }
        // 160 bytes covers the 72-byte header, the two 4-byte length fields and the 64-byte
        // signature (144 bytes), with 16 to spare. It also keeps the reads up to offset 75 in
        // range.
        if (file.Length < 160) throw new TeamFileException("malformed", "trop court");
        if (!Equal(file, 0, Magic)) throw new TeamFileException("malformed", "magie");
        if (file[4] != Version)
        {
            if (file[4] > Version) throw new TeamFileException("newer-format", "");
            throw new TeamFileException("malformed", "version");
        }
        if (file[5] != Suite || file[7] != 0 || file[6] is < KindMembers or > KindDeletion) throw new TeamFileException("malformed", "en-tête");
        // Offsets follow Build's header: magic 0-3, version 4, suite 5, kind 6, zero byte 7,
        // folder id 8-23, epoch 24-27, mv 28-31, author 32-47, nonce 48-71.
        long epoch = U32(file, 24), mv = U32(file, 28);
        if (epoch is < 1 or > 0x7fffffff || mv is < 1 or > 0x7fffffff) throw new TeamFileException("malformed", "époque");
        long extLen = U32(file, HeaderLength);
        if (extLen > file.Length) throw new TeamFileException("malformed", "extension");
        long cipherLengthAt = HeaderLength + 4 + extLen;
        if (cipherLengthAt + 4 > file.Length) throw new TeamFileException("malformed", "extension");
        long cipherLen = U32(file, (int)cipherLengthAt);
        // Every byte must be accounted for. With an empty extension, the cipher length sits at 76
        // and the cipher starts at 80. A 20-byte cipher then puts the signature at 100, so the
        // file must be exactly 164 bytes.
        if (cipherLen < TeamCrypto.TagLength || cipherLengthAt + 4 + cipherLen + SignatureLength != file.Length)
            throw new TeamFileException("malformed", "longueurs");
        // cipherAt points at the cipher's length field, not at the cipher itself. Ext ends there
        // and Aad covers everything before it, matching the associated data Build passes to
        // Encrypt.
        int cipherAt = (int)cipherLengthAt;
        int signatureAt = (int)(cipherLengthAt + 4 + cipherLen);
        return new TeamParsedFile
        {
            Kind = file[6],
            FolderId = file[8..24],
            Epoch = (int)epoch,
            Mv = (int)mv,
            Author = file[32..48],
            Nonce = file[48..HeaderLength],
            Ext = file[76..cipherAt],
            Cipher = file[(cipherAt + 4)..signatureAt],
            Signature = file[signatureAt..],
            Signed = file[..signatureAt],
            Aad = file[..cipherAt],
            Raw = file,
        };
    }

    public static byte[] Build(byte kind, byte[] folderId, int epoch, int mv, TeamIdentity author,
        byte[] ext, byte[] body, byte[] key, byte[]? nonce = null)
    {
        nonce ??= TeamCrypto.RandomBytes(TeamCrypto.NonceLength);
        byte[] header = TeamCrypto.Concat(Magic, [Version, Suite, kind, 0], folderId,
            TeamCrypto.U32(epoch), TeamCrypto.U32(mv), author.MemberId, nonce);
        // Holds only when folderId and nonce together take 40 bytes beside the 16-byte member id,
        // so a wrongly sized argument fails here before anything is encrypted.
        if (header.Length != HeaderLength) throw new InvalidOperationException("En-tête de fichier d'équipe de longueur inattendue.");
        byte[] extPart = TeamCrypto.Concat(TeamCrypto.U32(ext.Length), ext);
        byte[] cipher = TeamCrypto.Encrypt(body, key, nonce, TeamCrypto.Concat(header, extPart));
        byte[] signed = TeamCrypto.Concat(header, extPart, TeamCrypto.U32(cipher.Length), cipher);
        // The signature covers every preceding byte, ciphertext included, under the file context,
        // using the seed of the author whose member id the header carries.
        byte[] signature = TeamCrypto.Sign(signed, TeamCrypto.FileContext, author.SigningSeed);
        byte[] file = TeamCrypto.Concat(signed, signature);
        if (file.Length > MaximumFileSize) throw new TeamFileException("too-large", "");
        return file;
    }

    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new TeamRoleConverter() },
    };
    /// <summary>
    /// Copies Json and adds nullable-annotation checks, so a null read into a non-nullable property
    /// throws JsonException, which FromJson turns into null.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonRead =
        new(Json) { RespectNullableAnnotations = true };

    public static byte[] ToJson<T>(T value)
        => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Json);

    /// <summary>null si le corps est illisible ou contient un élément nul.</summary>
    public static T? FromJson<T>(byte[] json) where T : class
    {
        try
        {
            T? value = System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonRead);
            // A JSON literal null and a collection holding a null element both yield null, giving
            // callers one signal for any unusable body.
            return value is null || HasNullElement(value) ? null : value;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    internal static bool ContainsNull<TItem>(IEnumerable<TItem>? items) => items is not null && items.Any(i => i is null);

    /// <summary>
    /// Only members bodies, journal payloads and join answers have their collections inspected;
    /// every other type passes.
    /// </summary>
    private static bool HasNullElement(object value)
    {
        switch (value)
        {
            case TeamMembersBody body:
                return ContainsNull(body.Members) || ContainsNull(body.Removed) || body.Members.Any(m => ContainsNull(m.Rights))
                    || body.Removed.Any(r => ContainsNull(r.Rights));
            case TeamJournalPayload payload:
                return ContainsNull(payload.Rights) || ContainsNull(payload.Anchors?.Values);
            case TeamJoinAnswerBody answer:
                return ContainsNull(answer.Rights);
            default:
                return false;
        }
    }

    /// <summary>Extension d'un fichier « members » : empreinte précédente (32 octets) et enveloppes par
    /// destinataire.</summary>
    public sealed record MembersExtension(byte[] Previous,
        List<(byte[] Recipient, byte[] Envelope)> Envelopes);

    public static byte[] EncodeMembersExtension(MembersExtension value)
    {
        // Layout: the previous digest, a two-byte envelope count, then for each envelope a
        // recipient id, a two-byte length and the envelope bytes. ParseMembersExtension expects a
        // 32-byte digest and 16-byte recipients.
        List<byte[]> pieces = [value.Previous, TeamCrypto.U16(value.Envelopes.Count)];
        foreach ((byte[] recipient, byte[] envelope) in value.Envelopes)
        {
            pieces.Add(recipient);
            pieces.Add(TeamCrypto.U16(envelope.Length));
            pieces.Add(envelope);
        }
        return TeamCrypto.Concat([.. pieces]);
    }

    public static MembersExtension ParseMembersExtension(byte[] ext)
    {
        if (ext.Length < 34) throw new TeamFileException("malformed", "extension");
        // Example: a single 10-byte envelope makes 32 + 2 + 16 + 2 + 10 = 62 bytes, and index must
        // end at exactly 62 or the extension is rejected.
        int count = (ext[32] << 8) | ext[33];
        int index = 34;
        List<(byte[], byte[])> envelopes = [];
        for (int i = 0; i < count; i++)
        {
            if (index + 18 > ext.Length) throw new TeamFileException("malformed", "enveloppe");
            byte[] recipient = ext[index..(index + 16)];
            int length = (ext[index + 16] << 8) | ext[index + 17];
            index += 18;
            if (index + length > ext.Length) throw new TeamFileException("malformed", "enveloppe");
            envelopes.Add((recipient, ext[index..(index + length)]));
            index += length;
        }
        if (index != ext.Length) throw new TeamFileException("malformed", "extension");
        return new MembersExtension(ext[..32], envelopes);
    }

    public static byte[] EncodeJournalBody(IEnumerable<(byte[] Content, byte[] Signature)> entries)
    {
        List<byte[]> pieces = [];
        foreach ((byte[] content, byte[] signature) in entries)
        {
            // Each entry is a four-byte content length, the content, then a signature that
            // ParseJournalBody reads back as exactly 64 bytes.
            pieces.Add(TeamCrypto.U32(content.Length));
            pieces.Add(content);
            pieces.Add(signature);
        }
        return TeamCrypto.Concat([.. pieces]);
    }

    public static List<(byte[] Content, byte[] Signature)> ParseJournalBody(byte[] body)
    {
        int index = 0;
        List<(byte[], byte[])> entries = [];
        while (index < body.Length)
        {
            if (index + 4 > body.Length) throw new TeamFileException("malformed", "journal");
            long length = U32(body, index);
            index += 4;
            // Zero-length content is refused. The bound is computed in long, so a huge length
            // cannot wrap before the test; an empty body yields an empty list.
            if (length <= 0 || index + length + SignatureLength > body.Length)
                throw new TeamFileException("malformed", "journal");
            entries.Add((body[index..(int)(index + length)], body[(int)(index + length)..(int)(index + length + SignatureLength)]));
            index += (int)length + SignatureLength;
        }
        return entries;
    }
}
