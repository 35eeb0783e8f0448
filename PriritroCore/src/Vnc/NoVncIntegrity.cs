using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Priritro.Core.Vnc;

/// <summary>
/// Lit une ressource texte intégrée à l'assemblage. Renvoie null quand le nom ne correspond à
/// aucune ressource, plutôt que de laisser partir une exception sur un flux null.
/// </summary>
internal static class EmbeddedList
{
    public static string? Read(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// Authenticité du client web distant (noVNC) embarqué dans l'application.
/// Un fichier remplacé, ajouté ou retiré du dossier suffit à compromettre l'écran distant ; on
/// compare donc chaque fichier à l'empreinte attendue, tirée de la liste intégrée au programme.
/// La copie SHA256SUMS.txt livrée à côté des fichiers ne fait pas foi.
/// </summary>
public static class NoVncIntegrity
{
    public sealed record Result(
        IReadOnlyList<string> Modified,
        IReadOnlyList<string> Missing,
        IReadOnlyList<string> Unexpected,
        int Checked)
    {
        /// <summary>Vrai seulement si le contrôle a porté sur une liste non vide et concorde.</summary>
        public bool IsClean => Modified.Count == 0 && Missing.Count == 0 && Unexpected.Count == 0 && Checked > 0;

        public override string ToString() =>
            $"{Checked} fichier(s) contrôlé(s) ; modifiés : [{string.Join(", ", Modified)}] ; manquants : [{string.Join(", ", Missing)}] ; en trop : [{string.Join(", ", Unexpected)}]";
    }

    public const string ManifestName = "SHA256SUMS.txt";

    /// <summary>Nom de la ressource embarquée qui contient la liste des empreintes attendues.</summary>
    internal const string ResourceName = "Integrity/novnc.sha256";

    internal static string? EmbeddedText() => EmbeddedList.Read(typeof(NoVncIntegrity).Assembly, ResourceName);

    /// <summary>La liste des empreintes et chemins attendus, telle qu'embarquée dans le programme.</summary>
    public static Dictionary<string, string>? EmbeddedManifest()
    {
        var text = EmbeddedText();
        return text is null ? null : ParseManifest(text);
    }

    /// <summary>
    /// Lit le fichier <c>SHA256SUMS.txt</c> présent dans le dossier ; null s'il n'existe pas.
    /// </summary>
    public static Dictionary<string, string>? ReadDiskManifest(string folder)
    {
        var manifestPath = Path.Combine(folder, ManifestName);
        return File.Exists(manifestPath) ? ParseManifest(File.ReadAllText(manifestPath)) : null;
    }

    /// <summary>
    /// Format de <c>SHA256SUMS.txt</c> : 64 chiffres hexadécimaux, deux espaces, chemin POSIX. Un
    /// chemin absolu, remontant au-dessus du dossier ou mal formé rend toute la liste invalide.
    /// </summary>
    public static Dictionary<string, string>? ParseManifest(string text)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;
            if (line.Length < 64 + 2 || line[64] != ' ' || line[65] != ' ' || !line[..64].All(Uri.IsHexDigit))
                return null;
            var relative = line[66..];
            if (relative.Length == 0 || relative.StartsWith('/') || relative.Contains("..")
                || relative.Contains('\\') || relative.Contains(':'))
                return null;
            entries[relative] = line[..64].ToLowerInvariant();
        }
        return entries;
    }

    /// <summary>
    /// Compare les fichiers présents aux empreintes de la liste intégrée ; tout fichier non prévu
    /// et non autorisé est signalé.
    /// </summary>
    public static Result Verify(string folder) => Verify(folder, EmbeddedManifest());

    /// <summary>Contrôle contre la liste fournie, avec les fichiers autorisés par défaut.</summary>
    public static Result Verify(string folder, IReadOnlyDictionary<string, string>? manifest) =>
        Verify(folder, manifest, Allowed, ignoredFolders: null, normalizeLineEndings: false);

    /// <summary>
    /// Contrôle complet : les sous-dossiers listés dans <paramref name="ignoredFolders"/> ne sont
    /// pas examinés, et les fins de ligne CRLF peuvent être ramenées à LF avant de hacher.
    /// </summary>
    /// <param name="allowed">
    /// Fichiers tolérés sur le disque bien qu'absents de la liste ; ils ne sont pas signalés
    /// comme non prévus.
    /// </param>
    internal static Result Verify(string folder, IReadOnlyDictionary<string, string>? manifest,
        IReadOnlyCollection<string> allowed, IReadOnlyCollection<string>? ignoredFolders, bool normalizeLineEndings)
    {
        if (manifest is null || manifest.Count == 0)
            return new Result([], ["liste d'empreintes intégrée au programme"], [], 0);

        if (!Directory.Exists(folder))
            return new Result([], [.. manifest.Keys], [], manifest.Count);

        var modified = new List<string>();
        var missing = new List<string>();
        foreach (var (relative, expected) in manifest)
        {
            var path = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                missing.Add(relative);
                continue;
            }
            try
            {
                if (HashFile(path, normalizeLineEndings) != expected) modified.Add(relative);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                modified.Add(relative);
            }
        }

        var unexpected = new List<string>();
        var root = Path.GetFullPath(folder);
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            if (ignoredFolders is not null
                && ignoredFolders.Any(f => relative.StartsWith($"{f}/", StringComparison.Ordinal)))
                continue;
            if (!manifest.ContainsKey(relative) && !allowed.Contains(relative))
                unexpected.Add(relative);
        }

        return new Result(modified, missing, unexpected, manifest.Count);
    }

    /// <summary>
    /// Empreinte SHA-256 d'un fichier, en hexadécimal minuscule. En mode normalisé, chaque CRLF
    /// est ramené à LF avant de hacher, et les fichiers de plus de 4 Mio sont refusés.
    /// </summary>
    internal static string HashFile(string path, bool normalizeLineEndings)
    {
        if (!normalizeLineEndings)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        var raw = File.ReadAllBytes(path);
        if (raw.Length > 4 * 1024 * 1024) throw new IOException("fichier trop gros pour un fichier de la page");
        var cleaned = new byte[raw.Length];
        var n = 0;
        for (var i = 0; i < raw.Length; i++)
        {
            if (raw[i] == '\r' && i + 1 < raw.Length && raw[i + 1] == '\n') continue;
            cleaned[n++] = raw[i];
        }
        return Convert.ToHexString(SHA256.HashData(cleaned.AsSpan(0, n))).ToLowerInvariant();
    }

    private static readonly string[] Allowed = ["SHA256SUMS.txt", "LISEZMOI-PRIRITRO.txt"];
}
