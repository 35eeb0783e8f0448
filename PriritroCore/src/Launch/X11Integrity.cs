using Priritro.Core.Localization;

namespace Priritro.Core.Launch;

/// <summary>
/// Holds every file of the bundled X server open, sharing read only, so none can be replaced,
/// renamed or deleted while the server starts from them; and tells whether the folder still
/// holds exactly those files (a file added beside the executable would be loaded by it).
/// </summary>
public sealed class X11Integrity : IX11ServerFiles
{
    /// <summary>The bundled server has a few hundred keyboard files: more means a wrong folder.</summary>
    public const int MaxFiles = 5000;

    private readonly string _directory;
    private readonly Dictionary<string, FileStream> _held;

    private X11Integrity(string directory, Dictionary<string, FileStream> held)
    {
        _directory = directory;
        _held = held;
    }

    /// <summary>Told of a problem found after opening, for diagnostics.</summary>
    public Action<string>? ProblemFound { get; set; }

    /// <summary>Null, with the reason, when the folder is a link or a file cannot be held.</summary>
    public static X11Integrity? Open(string directory, out string reason)
    {
        var held = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Problem(directory) is { } problem)
            {
                reason = problem;
                return null;
            }
            foreach (var path in Files(directory))
            {
                if (held.Count >= MaxFiles)
                    throw new IOException(L.T("Trop de fichiers dans le dossier du serveur X."));
                held[path] = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            reason = "";
            return new X11Integrity(directory, held);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            foreach (var stream in held.Values) stream.Dispose();
            reason = ex.Message;
            return null;
        }
    }

    public bool FolderUnchanged(out string problem)
    {
        try
        {
            problem = Problem(_directory) ?? "";
            if (problem.Length == 0)
            {
                var now = Files(_directory).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!now.SetEquals(_held.Keys))
                    problem = L.T("Le contenu du dossier du serveur X a changé.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.Message;
        }
        if (problem.Length == 0) return true;
        ProblemFound?.Invoke(problem);
        return false;
    }

    public void Dispose()
    {
        foreach (var stream in _held.Values) stream.Dispose();
        _held.Clear();
    }

    /// <summary>A folder or subfolder that is a link (junction, symbolic link) could lead anywhere.</summary>
    private static string? Problem(string directory)
    {
        if (!Directory.Exists(directory)) return L.T("Le dossier du serveur X est introuvable.");
        foreach (var folder in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).Prepend(directory))
            if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return L.F("Le dossier « %@ » est un lien : le serveur X n'est pas démarré.", folder);
        return null;
    }

    private static IEnumerable<string> Files(string directory) =>
        Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Select(Path.GetFullPath);
}
