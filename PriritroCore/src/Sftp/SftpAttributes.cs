using System.Diagnostics.CodeAnalysis;

namespace Priritro.Core.Sftp;

/// <summary>
/// Attributs de fichier SFTP v3 (champ <c>ATTRS</c>, document
/// draft-ietf-secsh-filexfer-02 §5.1).
/// </summary>
/// <remarks>
/// Sont interprétés : taille, propriétaire et groupe, type et permissions
/// POSIX, dates. Les attributs étendus annoncés par le serveur sont consommés
/// sans être exploités.
/// </remarks>
public readonly record struct SftpAttributes(
    ulong? Size = null,
    uint? Uid = null,
    uint? Gid = null,
    uint? Permissions = null,
    uint? Atime = null,
    uint? Mtime = null)
{
    // Masque du type de fichier dans les permissions POSIX (S_IFMT).
    private const uint TypeMask = 0xF000;
    /// <summary>
    /// Type codes are compared after masking with TypeMask. When Permissions is null, every Is*
    /// property is false.
    /// </summary>
    private const uint TypeDirectory = 0x4000;
    private const uint TypeSymlink = 0xA000;
    private const uint TypeRegular = 0x8000;
    private const uint TypeCharDevice = 0x2000;
    private const uint TypeBlockDevice = 0x6000;
    private const uint TypeFifo = 0x1000;
    private const uint TypeSocket = 0xC000;

    /// <summary>Vrai pour un dossier selon les permissions POSIX.</summary>
    public bool IsDirectory => (Permissions & TypeMask) == TypeDirectory;

    /// <summary>Vrai pour un lien symbolique.</summary>
    public bool IsSymlink => (Permissions & TypeMask) == TypeSymlink;

    /// <summary>Vrai pour un fichier ordinaire.</summary>
    public bool IsRegular => (Permissions & TypeMask) == TypeRegular;

    /// <summary>Date de modification (UTC), s'il y a lieu.</summary>
    public DateTimeOffset? Modified =>
        Mtime is { } value ? DateTimeOffset.FromUnixTimeSeconds(value) : null;

    /// <summary>Type et permissions au format <c>ls -l</c>, sans les noms.</summary>
    public string PermissionString
    {
        get
        {
            // Absent permissions give "?" rather than a guessed type.
            if (Permissions is not { } permissions)
            {
                return "?";
            }

            // Type values with no letter here, including regular files, show as '-'.
            char kind = (permissions & TypeMask) switch
            {
                TypeDirectory => 'd',
                TypeSymlink => 'l',
                TypeCharDevice => 'c',
                TypeBlockDevice => 'b',
                TypeFifo => 'p',
                TypeSocket => 's',
                _ => '-'
            };
            System.Text.StringBuilder builder = new System.Text.StringBuilder().Append(kind);
            // Bit 8 is owner read and bit 0 is other execute, so bit 'shift' maps to index 8 -
            // shift. Example: 0x41ED (type 0x4000, mode 0o755) gives "drwxr-xr-x".
            for (int shift = 8; shift >= 0; shift--)
            {
                // Only the low nine bits are rendered. Bits between 9 and 11 are not shown.
                builder.Append(((permissions >> shift) & 1) != 0 ? "rwxrwxrwx"[8 - shift] : '-');
            }

            return builder.ToString();
        }
    }
}
