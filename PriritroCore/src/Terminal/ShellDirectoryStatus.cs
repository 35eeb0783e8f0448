namespace Priritro.Core.Terminal;

/// <summary>Issue de la lecture du dossier du shell : trouvé, hôte sans /proc, ou indéterminé.</summary>
public enum ShellDirectoryStatus
{
    Found,
    NotLinux,
    Unknown,
}
