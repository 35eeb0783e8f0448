using System.Diagnostics.CodeAnalysis;

namespace Priritro.Core.Sftp;

/// <summary>Entrée de dossier, telle que renvoyée par <c>SSH_FXP_NAME</c>.</summary>
public sealed record SftpEntry(string Name, string LongName, SftpAttributes Attributes)
{
    /// <summary>
    /// Vrai lorsque la cible d'un lien symbolique est un dossier.
    /// </summary>
    public bool LinkTargetIsDirectory { get; init; }

    /// <summary>
    /// Vrai s'il s'agit d'un dossier, qu'il s'agisse d'un dossier réel ou d'un
    /// lien symbolique dont la cible est un dossier.
    /// </summary>
    public bool IsDirectory =>
        Attributes.IsDirectory || (Attributes.IsSymlink && LinkTargetIsDirectory);
}
