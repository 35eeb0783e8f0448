using System.Collections;
using System.Text;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;

namespace Priritro.Core.Launch;

/// <summary>Un programme à lancer dans un terminal : fichier, arguments et environnement.</summary>
public sealed record LaunchSpec(string FileName, IReadOnlyList<string> Arguments, IReadOnlyDictionary<string, string> Environment)
{
    /// <summary>La ligne de commande Windows, chaque argument entre guillemets si besoin.</summary>
    public string CommandLine => string.Join(" ", new[] { FileName }.Concat(Arguments).Select(Quote));

    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        // Backslashes are doubled only before a quote, as the C runtime reads them.
        var text = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\') { backslashes++; continue; }
            text.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return text.Append('\\', backslashes * 2).Append('"').ToString();
    }
}

/// <summary>Ce qui sert à lancer ssh.exe et les terminaux locaux.</summary>
public static class SshLaunch
{
    /// <summary>Le client OpenSSH du système (celui de Windows quand il est installé).</summary>
    public static string SshExe { get; } = OperatingSystem.IsWindows()
        ? File.Exists(Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe"))
            ? Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe") : "ssh.exe"
        : "ssh";

    /// <summary>
    /// Découpe des options tapées par l'utilisateur : les blancs séparent, les guillemets (doubles
    /// ou simples) regroupent et disparaissent ; les barres obliques inverses restent (chemins Windows).
    /// </summary>
    public static List<string> SplitArguments(string? text)
    {
        List<string> arguments = [];
        var current = new StringBuilder();
        var inToken = false;
        char? quote = null;
        foreach (var c in text ?? "")
        {
            if (quote != null)
            {
                if (c == quote) quote = null;
                else current.Append(c);
            }
            else if (c is '"' or '\'') { quote = c; inToken = true; }
            else if (char.IsWhiteSpace(c))
            {
                if (inToken) arguments.Add(current.ToString());
                current.Clear();
                inToken = false;
            }
            else { current.Append(c); inToken = true; }
        }
        if (inToken) arguments.Add(current.ToString());
        return arguments;
    }

    /// <summary>Remplace un <c>~</c> de tête par le dossier de l'utilisateur.</summary>
    public static string ExpandHome(string path)
    {
        if (path == "~") return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
            : path;
    }

    /// <summary>Une copie de l'environnement de l'application, à compléter pour un programme lancé.</summary>
    public static Dictionary<string, string> BaseEnvironment()
    {
        var environment = new Dictionary<string, string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            environment[(string)entry.Key] = (string?)entry.Value ?? "";
        return environment;
    }

    /// <summary>Les options <c>-o</c> qui rendent à ssh.exe les algorithmes hérités retenus pour l'hôte.</summary>
    public static IEnumerable<string> LegacyOptions(Session session, LegacyAlgorithmStore? legacy)
        => new SshExeLegacy(legacy ?? LegacyAlgorithmStore.Default, session.Host, session.Port).Options();

    /// <summary>Le shell local : PowerShell sous Windows, le shell de l'utilisateur ailleurs.</summary>
    public static LaunchSpec LocalShell() => OperatingSystem.IsWindows()
        ? new LaunchSpec(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), ["-NoLogo"], BaseEnvironment())
        : new LaunchSpec(Environment.GetEnvironmentVariable("SHELL") ?? "/bin/sh", [], BaseEnvironment());
}
