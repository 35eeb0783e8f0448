using System.Buffers.Binary;

namespace Priritro.Core.Sftp;

/// <summary>
/// Assemble un paquet SFTP avant envoi : les champs sont accumulés dans un
/// tampon, puis <see cref="Framed"/> préfixe la longueur et le type.
/// </summary>
/// <remarks>
/// Le tampon peut être dimensionné à l'avance lorsque la taille est connue.
/// </remarks>
public sealed class SftpWriter
{
    /// <summary>
    /// These bit values and the field order in Attributes must match SftpReader's constants, or the
    /// two sides misread each other.
    /// </summary>
    private const uint attrSize = 0x00000001;
    private const uint attrUidgid = 0x00000002;
    private const uint attrPermissions = 0x00000004;
    private const uint attrAcmodtime = 0x00000008;

    private readonly System.IO.MemoryStream _bytes;

    /// <summary>
    /// Capacity only presizes the stream. Writes beyond it grow the buffer.
    /// </summary>
    public SftpWriter(int capacity = 0) => _bytes = new System.IO.MemoryStream(capacity);

    public SftpWriter U8(byte v)
    {
        _bytes.WriteByte(v);
        return this;
    }

    public SftpWriter U32(uint v)
    {
        Span<byte> buf = stackalloc byte[4];
        // SFTP integers are big-endian on the wire.
        BinaryPrimitives.WriteUInt32BigEndian(buf, v);
        _bytes.Write(buf);
        return this;
    }

    public SftpWriter U64(ulong v)
    {
        Span<byte> buf = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buf, v);
        _bytes.Write(buf);
        return this;
    }

    /// <summary>Chaîne opaque pure : préfixe de longueur, pas de jeu de caractères.</summary>
    public SftpWriter Data(ReadOnlySpan<byte> d)
    {
        // The prefix counts bytes, not characters.
        U32((uint)d.Length);
        _bytes.Write(d);
        return this;
    }

    /// <summary>
    /// The UTF-8 byte count can exceed the character count. "é" is one char but two bytes, so the
    /// prefix is 2.
    /// </summary>
    public SftpWriter String(string s) => Data(System.Text.Encoding.UTF8.GetBytes(s));

    public SftpWriter Attributes(SftpAttributes a)
    {
        uint flags = 0;
        if (a.Size is not null)
        {
            flags |= attrSize;
        }

        // Uid and Gid share one flag. If only one is set, neither is sent.
        if (a.Uid is not null && a.Gid is not null)
        {
            flags |= attrUidgid;
        }

        if (a.Permissions is not null)
        {
            flags |= attrPermissions;
        }

        // Atime and Mtime share one flag and are sent only as a pair.
        if (a.Atime is not null && a.Mtime is not null)
        {
            flags |= attrAcmodtime;
        }

        // Flags come first, and the fields follow in flag-bit order: size, uid/gid, permissions,
        // times.
        U32(flags);
        if (a.Size is { } size)
        {
            U64(size);
        }

        if (a.Uid is { } uid && a.Gid is { } gid)
        {
            U32(uid); U32(gid);
        }

        if (a.Permissions is { } permissions)
        {
            U32(permissions);
        }

        if (a.Atime is { } atime && a.Mtime is { } mtime)
        {
            U32(atime); U32(mtime);
        }

        return this;
    }

    /// <summary>Longueur + type + contenu, prêt à confier au transport.</summary>
    public byte[] Framed(SftpPacketType type)
    {
        // Length, not the capacity of GetBuffer, bounds the copy. The underlying array may be
        // larger than what was written.
        int contentSize = (int)_bytes.Length;
        byte[] framed = new byte[5 + contentSize];
        // The length field counts the type byte plus the content. 10 content bytes give the value
        // 11 in a 15-byte array.
        BinaryPrimitives.WriteUInt32BigEndian(framed, (uint)(contentSize + 1));
        framed[4] = (byte)type;
        _bytes.GetBuffer().AsSpan(0, contentSize).CopyTo(framed.AsSpan(5));
        return framed;
    }
}

/// <summary>Lit un paquet SFTP ; chaque lecture peut lancer <see cref="SftpProtocolException"/>.</summary>
/// <remarks>
/// Lit un paquet SFTP dans un tampon, champ par champ. Un paquet tronqué
/// provoque une <see cref="SftpProtocolException"/>.
/// </remarks>
/// <param name="bytes">Contenu du paquet, <b>sans</b> les 5 octets de tête.</param>
public sealed class SftpReader(byte[] bytes, int start = 0, int? length = null, bool pooled = false)
{
    private const uint attrSize = 0x00000001;
    private const uint attrUidgid = 0x00000002;
    private const uint attrPermissions = 0x00000004;
    private const uint attrAcmodtime = 0x00000008;
    private const uint attrExtended = 0x80000000;

    private byte[] _bytes = bytes;
    private int _position = start;
    private readonly int _end = length ?? bytes.Length;
    // Tampon loué depuis le pool, rendu par Release lorsque le paquet a été
    // consommé ; null pour un tampon qui n'a pas été loué.
    private byte[]? _rented = pooled ? bytes : null;

    /// <summary>Octets non encore lus.</summary>
    public int Remaining => _end - _position;

    /// <summary>
    /// Rend le tampon loué au pool. N'a d'effet que si le reader a été construit
    /// avec <c>pooled: true</c> ; les appels suivants n'ont aucun effet.
    /// </summary>
    public void Release()
    {
        // Exchange hands the buffer to only one caller, so the pool never receives it twice.
        byte[]? tampon = Interlocked.Exchange(ref _rented, null);
        if (tampon is not null)
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(tampon);
        }
    }

    /// <summary>
    /// Réserve <paramref name="count"/> octets du paquet et les rend comme vue non
    /// copiée. Avance la position ; renvoie une vue, pas une copie — l'appelant
    /// lit ou copie lui-même.
    /// </summary>
    private ReadOnlySpan<byte> Take(int count)
    {
        // The negative check rejects counts that went negative when cast from a large uint.
        if (count < 0 || Remaining < count)
        {
            throw new SftpProtocolException(Core.Localization.L.T("paquet tronqué"));
        }

        // The view aliases the packet buffer. Reading it after Release on a pooled reader sees
        // reused memory.
        Span<byte> vue = _bytes.AsSpan(_position, count);
        _position += count;
        return vue;
    }

    public byte U8() => Take(1)[0];

    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));

    public byte[] Data()
    {
        // Comparing the uint against Remaining before the int cast keeps lengths above
        // int.MaxValue from becoming negative.
        uint length = U32();
        if (length > Remaining)
        {
            throw new SftpProtocolException(Core.Localization.L.T("chaîne tronquée"));
        }

        return Take((int)length).ToArray();
    }

    /// <summary>
    /// Comme <see cref="Data"/>, mais rend une vue sur le tampon du paquet
    /// au lieu d'une copie : aucune allocation. Valide tant que le tampon n'est
    /// pas réutilisé, donc au plus jusqu'à <see cref="Release"/> d'un reader loué.
    /// </summary>
    public ReadOnlyMemory<byte> DataView()
    {
        uint length = U32();
        if (length > Remaining)
        {
            throw new SftpProtocolException(Core.Localization.L.T("chaîne tronquée"));
        }

        // The start is captured before Take advances the position.
        int debut = _position;
        Take((int)length);
        return _bytes.AsMemory(debut, (int)length);
    }

    public string String() => System.Text.Encoding.UTF8.GetString(Data());

    public SftpAttributes Attributes()
    {
        // Fields are read in flag-bit order. Absent flags leave the property null.
        uint flags = U32();
        ulong? size = (flags & attrSize) != 0 ? U64() : null;

        uint? uid = null, gid = null;
        if ((flags & attrUidgid) != 0)
        {
            uid = U32(); gid = U32();
        }

        uint? permissions = (flags & attrPermissions) != 0 ? U32() : null;

        uint? atime = null, mtime = null;
        if ((flags & attrAcmodtime) != 0)
        {
            atime = U32(); mtime = U32();
        }

        if ((flags & attrExtended) != 0)
        {
            uint count = U32();
            // Borné pour qu'un serveur malveillant ne fasse pas tourner cette
            // boucle longuement.
            if (count > 10_000)
            {
                throw new SftpProtocolException(Core.Localization.L.T("attributs étendus trop nombreux"));
            }

            for (uint i = 0; i < count; i++)
            {
                // Each extended pair (name, value) is read only to move past it. Both values are
                // discarded.
                Data();
                Data();
            }
        }

        return new SftpAttributes(size, uid, gid, permissions, atime, mtime);
    }
}
