using Priritro.Core.Localization;

namespace Priritro.Core.Sftp;

/// <summary>
/// Erreur d'une session de fichiers distante (SFTP, FTP ou S3), dont le message se montre tel
/// quel à l'utilisateur.
/// </summary>
public class SftpException(string message) : Exception(message);

/// <summary>
/// Un élément du même nom existe déjà dans le dossier de destination.
/// </summary>
public sealed class SftpConflictException(string name, string directory)
    : SftpException(L.F("« %@ » existe déjà dans %@", name, directory))
{
    public string Name { get; } = name;
    public string Directory { get; } = directory;
}
