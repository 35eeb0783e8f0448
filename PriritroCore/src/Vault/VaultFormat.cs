using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using Priritro.Core.Localization;

namespace Priritro.Core.Vault;

/// <summary>
/// Les réglages d'Argon2id dont la dérivation dépend, gravés dans chaque
/// enveloppe « mot de passe » : ils peuvent évoluer d'une version à l'autre
/// d'Priritro sans jamais rendre un coffre indéchiffrable.
/// </summary>
public readonly record struct Argon2Settings(uint MemoryKiB, uint Passes, byte Parallelism)
{
    /// <summary>Réglages d'une dérivation neuve (256 Mio, 3 passes).</summary>
    public static Argon2Settings Default { get; } = new(MemoryKiB: 256 * 1024, Passes: 3, Parallelism: 1);

    /// <summary>Plafond de mémoire accepté à la lecture d'un coffre (1 Gio) : au-delà, le fichier est rejeté comme forgé.</summary>
    public const uint MaxMemoryKiB = 1024 * 1024;

    /// <summary>Vrai si ces paramètres peuvent venir d'Priritro, pas d'un fichier forgé pour tout exploser.</summary>
    public bool IsAcceptable
        => MemoryKiB is >= 8 and <= MaxMemoryKiB && Passes is >= 1 and <= 64 && Parallelism == 1;
}

/// <summary>
/// Une enveloppe du coffre : la clé de chiffrement des données, emballée sous
/// une clé qu'on sait re-dériver. Le mot de passe d'un côté, la clé de secours
/// de l'autre ; les deux méthodes sont indépendantes.
/// </summary>
public sealed record Envelope(
    EnvelopeType Type,
    Argon2Settings? Kdf,
    byte[]? Salt,
    byte[] Nonce,
    byte[] WrappedKey)
{
    /// <summary>
    /// La partie de l'en-tête où l'enveloppe forme son propre tampon de
    /// donnée associée : type, paramètres de dérivation, sel. Ils sont liés
    /// à l'étiquette, donc toute retouche rend l'emballage illisible.
    /// </summary>
    public byte[] HeaderBytes()
    {
        // A recovery envelope needs neither salt nor Argon2 settings, so its header is the type
        // byte alone.
        if (Type == EnvelopeType.RecoveryKey)
        {
            return [(byte)Type];
        }

        if (Kdf is not { } settings)
        {
            throw new InvalidDataException(L.T("Enveloppe « mot de passe » sans paramètres."));
        }

        // Type (1) + KDF id (1) + memory (4) + passes (4) + parallelism (1) + salt (16) = 27
        // bytes. The offsets must follow the order Read parses them in.
        var bytes = new byte[1 + 1 + 4 + 4 + 1 + VaultFormat.SaltLength];
        bytes[0] = (byte)Type;
        bytes[1] = VaultFormat.KdfArgon2id;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(2), settings.MemoryKiB);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(6), settings.Passes);
        bytes[10] = settings.Parallelism;
        Salt!.CopyTo(bytes.AsSpan(11));
        return bytes;
    }
}

/// <summary>
/// Un coffre chargé tel qu'écrit sur le fichier : enveloppes, sceau de
/// l'en-tête, puis le contenu déposé.
/// </summary>
public sealed record VaultFileData(
    IReadOnlyList<Envelope> Envelopes,
    byte[] HeaderTag,
    byte[] BodyNonce,
    byte[] BodyCiphertext);

/// <summary>
/// Format binaire du coffre : <c>EUKVAULT</c>, version (uint16 LE), nombre
/// d'enveloppes puis les enveloppes, sceau de l'en-tête sur 32 octets, puis
/// nonce et texte chiffré du contenu.
/// </summary>
public static class VaultFormat
{
    /// <summary>Nombre maximal d'enveloppes dans un coffre.</summary>
    public const int MaxEnvelopes = 4;

    /// <summary>Longueur du sceau de l'en-tête : l'HMAC-SHA256 de l'en-tête
    /// scellé (voir <see cref="VaultCrypto.HeaderTag"/>).</summary>
    public const int HeaderTagLength = 32;

    /// <summary>Nonce XChaCha20 : 24 octets, assez grand pour être tiré au
    /// hasard sans risque de collision.</summary>
    public const int NonceLength = 24;

    /// <summary>Taille maximale acceptée d'un fichier de coffre (256 Mio).</summary>
    public const long MaxFileLength = 256 * 1024 * 1024;

    public const ushort Version = 1;
    public const byte KdfArgon2id = 1;
    public const int TagLength = 16;

    public const int SaltLength = 16;
    public const int KeyLength = 32;
    public const int WrappedKeyLength = KeyLength + TagLength;

    public static ReadOnlySpan<byte> Magic => "EUKVAULT"u8;

    /// <summary>Le préambule : <c>EUKVAULT</c> puis la version en uint16 LE.</summary>
    public static byte[] Preamble()
    {
        var bytes = new byte[Magic.Length + sizeof(ushort)];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(Magic.Length), Version);
        return bytes;
    }

    /// <summary>
    /// La donnée associée propre à une enveloppe : préambule + en-tête qui la
    /// décrit. Changer un octet de l'un ou l'autre rend le tampon illisible.
    /// </summary>
    public static byte[] EnvelopeAssociatedData(Envelope envelope)
    {
        // Including the preamble binds each wrapped key to this magic and version as well as to
        // its own header.
        var preamble = Preamble();
        var header = envelope.HeaderBytes();
        var associated = new byte[preamble.Length + header.Length];
        new ReadOnlySpan<byte>(preamble).CopyTo(associated.AsSpan(0, preamble.Length));
        new ReadOnlySpan<byte>(header).CopyTo(associated.AsSpan(preamble.Length));
        return associated;
    }

    /// <summary>L'en-tête scellé : préambule puis le nombre et la suite des
    /// enveloppes, chacune avec son nonce et son emballage. Sert de donnée
    /// d'entrée au sceau <see cref="VaultCrypto.HeaderTag"/>.</summary>
    public static byte[] SealedHeader(IReadOnlyList<Envelope> envelopes)
    {
        // The count is written as one byte; the 1 to 4 range matches what Read accepts.
        if (envelopes.Count is < 1 or > MaxEnvelopes)
        {
            throw new ArgumentException("Nombre d'enveloppes invalide.");
        }

        using var stream = new MemoryStream();
        stream.Write(Preamble());
        stream.WriteByte((byte)envelopes.Count);
        foreach (var envelope in envelopes)
        {
            // Read takes nonce and wrapped key at fixed widths with no length prefix, so any other
            // length would shift every field after it.
            if (envelope.Nonce.Length != NonceLength || envelope.WrappedKey.Length != WrappedKeyLength)
            {
                throw new ArgumentException("Enveloppe mal formée.");
            }

            stream.Write(envelope.HeaderBytes());
            stream.Write(envelope.Nonce);
            stream.Write(envelope.WrappedKey);
        }

        return stream.ToArray();
    }

    /// <summary>Sérialise le coffre en octets.</summary>
    public static byte[] Write(VaultFileData file)
    {
        // Same rule: the header tag and body nonce are fixed-width, and the ciphertext is whatever
        // follows them.
        if (file.HeaderTag.Length != HeaderTagLength)
        {
            throw new ArgumentException("Sceau de l'en-tête mal formé.");
        }

        if (file.BodyNonce.Length != NonceLength)
        {
            throw new ArgumentException("Nonce du contenu mal formé.");
        }

        using var stream = new MemoryStream();
        stream.Write(SealedHeader(file.Envelopes));
        stream.Write(file.HeaderTag);
        stream.Write(file.BodyNonce);
        // Written last with no length prefix; Read takes the remainder of the file as the
        // ciphertext.
        stream.Write(file.BodyCiphertext);
        return stream.ToArray();
    }

    /// <summary>
    /// Lit un coffre, ou jette <see cref="InvalidDataException"/>.
    /// </summary>
    public static VaultFileData Read(ReadOnlySpan<byte> data)
    {
        // The size is capped before any parsing or allocation.
        if (data.Length > MaxFileLength)
        {
            throw new InvalidDataException(L.T("Coffre trop gros."));
        }

        var reader = new SpanReader(data);
        // Take throws on short input, so a file shorter than the magic is reported as truncated
        // rather than as a foreign file.
        if (!reader.Take(Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException(L.T("Ce fichier n'est pas un coffre Priritro."));
        }

        var version = reader.UInt16();
        if (version != Version)
        {
            throw new InvalidDataException(L.F("Version de coffre %lld inconnue : mettez Priritro à jour.", version));
        }

        // Bounded before the list is allocated.
        var count = reader.Byte();
        if (count is < 1 or > MaxEnvelopes)
        {
            throw new InvalidDataException(L.T("Nombre d'enveloppes invalide."));
        }

        var envelopes = new List<Envelope>(count);
        for (var i = 0; i < count; i++)
        {
            // Any byte casts; values that are not defined reach the default branch.
            var type = (EnvelopeType)reader.Byte();
            Argon2Settings? kdf = null;
            byte[]? salt = null;
            switch (type)
            {
                case EnvelopeType.Password:
                    if (reader.Byte() != KdfArgon2id)
                    {
                        throw new InvalidDataException(L.T("Dérivation de clé inconnue."));
                    }

                    // C# evaluates arguments left to right: memory, passes, then parallelism, the
                    // order HeaderBytes writes them.
                    var settings = new Argon2Settings(reader.UInt32(), reader.UInt32(), reader.Byte());
                    // Checked before any derivation runs, so a memory cost far beyond the 1 GiB
                    // cap is refused at parse time.
                    if (!settings.IsAcceptable)
                    {
                        throw new InvalidDataException(L.T("Paramètres d'Argon2id hors des bornes acceptées."));
                    }

                    kdf = settings;
                    salt = reader.Take(SaltLength).ToArray();
                    break;
                case EnvelopeType.RecoveryKey:
                    break;
                default:
                    throw new InvalidDataException(L.F("Type d'enveloppe %lld inconnu.", (byte)type));
            }

            envelopes.Add(new(type, kdf, salt, reader.Take(NonceLength).ToArray(), reader.Take(WrappedKeyLength).ToArray()));
        }

        // Exactly one password envelope and at most one recovery envelope. Only two types parse,
        // so three or four envelopes never pass.
        if (envelopes.Count(e => e.Type == EnvelopeType.Password) != 1
            || envelopes.Count(e => e.Type == EnvelopeType.RecoveryKey) > 1)
        {
            throw new InvalidDataException(L.T("Le coffre doit avoir une enveloppe « mot de passe » et au plus une clé de secours."));
        }

        // Returned unchecked; verifying the tag needs the data key from an opened envelope.
        var headerTag = reader.Take(HeaderTagLength).ToArray();
        var bodyNonce = reader.Take(NonceLength).ToArray();
        var ciphertext = reader.Rest();
        // Even an empty body seals to the 16-byte tag, so anything shorter cannot open.
        if (ciphertext.Length < TagLength)
        {
            throw new InvalidDataException(L.T("Contenu du coffre tronqué."));
        }

        return new(envelopes, headerTag, bodyNonce, ciphertext.ToArray());
    }

    /// <summary>Lecteur d'octets sûr contre les tronçons forgés.</summary>
    private ref struct SpanReader
    {
        /// <summary>
        /// A ref struct because it holds a span; each Take narrows it from the front.
        /// </summary>
        private ReadOnlySpan<byte> _data;

        public SpanReader(ReadOnlySpan<byte> data) => _data = data;

        public ReadOnlySpan<byte> Take(int count)
        {
            if (_data.Length < count)
            {
                throw new InvalidDataException(L.T("Coffre tronqué."));
            }

            // The slice is a view into the caller's data; Read copies what it keeps with ToArray.
            var slice = _data[..count];
            _data = _data[count..];
            return slice;
        }

        public byte Byte() => Take(1)[0];

        public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

        public ReadOnlySpan<byte> Rest() => _data;
    }
}
