namespace Priritro.Core.Team;

/// <summary>Un fichier d'équipe découpé par <see cref="TeamFileCodec.Parse"/> ; rien n'y est encore vérifié.</summary>
public sealed class TeamParsedFile
{
    public required byte Kind { get; init; }
    public required byte[] FolderId { get; init; }
    public required int Epoch { get; init; }
    public required int Mv { get; init; }
    public required byte[] Author { get; init; }
    public required byte[] Nonce { get; init; }
    public required byte[] Ext { get; init; }
    public required byte[] Cipher { get; init; }
    public required byte[] Signature { get; init; }
    /// <summary>Tout ce qui précède la signature.</summary>
    public required byte[] Signed { get; init; }
    /// <summary>L'en-tête et l'extension, données associées du chiffrement.</summary>
    public required byte[] Aad { get; init; }
    public required byte[] Raw { get; init; }

    public string AuthorHex => TeamHex.Encode(Author);
    public string FolderIdHex => TeamHex.Encode(FolderId);

    /// <summary>SHA-256 du fichier entier : ses 16 premiers octets font son nom (<see cref="TeamFileCodec.ContentName"/>).</summary>
    public byte[] FileHash => TeamCrypto.Sha256(Raw);
}

/// <summary>Les sortes de fichiers d'équipe, telles que l'octet 6 de l'en-tête les porte.</summary>
public static class TeamFileKind
{
    public const byte Members = TeamFileCodec.KindMembers;
    public const byte Item = TeamFileCodec.KindItem;
    public const byte Journal = TeamFileCodec.KindJournal;
    public const byte Request = TeamFileCodec.KindRequest;
    public const byte Answer = TeamFileCodec.KindAnswer;
    public const byte Deletion = TeamFileCodec.KindDeletion;
}

/// <summary>Un fichier d'équipe dont la structure ne tient pas : <c>malformed</c>, <c>too-large</c> ou <c>newer-format</c>.</summary>
public sealed class TeamFileException(string kind, string detail)
    : Exception($"Fichier d'équipe : {kind} {detail}".TrimEnd())
{
    public string Kind { get; } = kind;
    public string Detail { get; } = detail;
}
