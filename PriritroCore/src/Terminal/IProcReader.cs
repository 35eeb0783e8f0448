namespace Priritro.Core.Terminal;

/// <summary>Lecture de /proc sur l'hôte où tourne le shell. Chaque méthode rend null quand le chemin est absent ou illisible.</summary>
public interface IProcReader
{
    /// <summary>Noms des entrées d'un dossier.</summary>
    Task<IReadOnlyList<string>?> ListAsync(string path, CancellationToken token);

    /// <summary>Cible d'un lien symbolique (par exemple /proc/[pid]/cwd).</summary>
    Task<string?> ReadLinkAsync(string path, CancellationToken token);

    /// <summary>Contenu texte d'un fichier.</summary>
    Task<string?> ReadTextAsync(string path, CancellationToken token);
}
