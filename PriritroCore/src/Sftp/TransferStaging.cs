using Priritro.Core.Vault;

namespace Priritro.Core.Sftp;

/// <summary>
/// <para>Dossiers de passage pour les transferts : un dossier par transfert,
/// balayé une heure après sa création.</para>
/// </summary>
public sealed class TransferStaging
{
    /// <summary>Délai avant qu'un dossier soit balayé.</summary>
    public static readonly System.TimeSpan KeepFor = System.TimeSpan.FromHours(1);

    private readonly System.TimeProvider _clock;

    /// <summary>Dossier de passage de l'utilisateur courant : RACINE_TEMP/Priritro/Transferts.</summary>
    public static TransferStaging Default { get; } = new(System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "Priritro", "Transferts"));

    public TransferStaging(string root, System.TimeProvider? clock = null)
    {
        _clock = clock ?? System.TimeProvider.System;
        // The root is stored as a full path, so Delete's containment check compares normalized
        // paths.
        Root = System.IO.Path.GetFullPath(root);
    }

    public string Root { get; }

    /// <summary>
    /// Dossiers exemptés du balayage — les transferts encore ouverts : on ne balaie
    /// pas un dossier encore utilisé.
    /// </summary>
    public System.Func<string, bool>? Keep { get; set; }

    /// <summary>Crée un dossier unique sous le préfixe, après un balayage.</summary>
    public string Create(string prefix)
    {
        // Sweeping on every creation keeps old folders from piling up without a separate timer.
        Prune();
        if (!System.IO.Directory.Exists(Root))
        {
            System.IO.Directory.CreateDirectory(Root);
            // Access is restricted only when the root is created here. An existing root keeps its
            // current permissions.
            AtomicFile.RestrictToCurrentUser(Root);
        }
        // The Guid in N format (32 hex digits) keeps names unique across concurrent transfers.
        var dir = System.IO.Path.Combine(Root, $"{prefix}-{System.Guid.NewGuid():N}");
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Supprime les dossiers plus vieux qu'une heure d'âge de création ; renvoie leur nombre.</summary>
    public int Prune()
    {
        if (!System.IO.Directory.Exists(Root)) return 0;

        int removed = 0;
        var cutoff = _clock.GetUtcNow().UtcDateTime - KeepFor;
        foreach (var dir in System.IO.Directory.EnumerateDirectories(Root))
        {
            try
            {
                // Age comes from the creation time, not the last write. A folder still being
                // written to ages like any other, which is why Keep exists.
                if (System.IO.Directory.GetCreationTimeUtc(dir) > cutoff) continue;
                if (Keep?.Invoke(dir) == true) continue;

                Delete(dir);
                removed++;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Fichier verrouillé : balayé au prochain passage.
            }
        }
        return removed;
    }

    /// <summary>
    /// Supprime un dossier de passage (et ses fichiers résiduels) en dehors du
    /// balayage programmé.
    /// Hors du dossier de passage : <see cref="System.ArgumentException"/>.
    /// </summary>
    public void Delete(string dir)
    {
        // This refuses any path outside Root, including those reached by calling Delete directly.
        if (!SftpPath.IsInside(Root, dir))
            throw new System.ArgumentException("Hors du dossier de passage.", nameof(dir));

        // Les attributs des fichiers sont remis à Normal d'abord, pour qu'un fichier
        // en lecture seule ne bloque pas la suppression récursive. Si un autre
        // processus tient encore un fichier, l'exception remonte à l'appelant.
        foreach (var file in System.IO.Directory.EnumerateFiles(dir, "*", new System.IO.EnumerationOptions
                 {
                     RecurseSubdirectories = true, AttributesToSkip = System.IO.FileAttributes.None
                 }))
            System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
        System.IO.Directory.Delete(dir, recursive: true);
    }
}
