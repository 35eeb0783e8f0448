using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Vault;

namespace Priritro.Core.Ssh;

/// <summary>What installing a public key on a server did.</summary>
public enum KeyInstallResult
{
    Installed,
    AlreadyInstalled,
}

/// <summary>
/// Les clés d'un dossier (<c>~/.ssh</c> par défaut) : leur liste, leur création par
/// <c>ssh-keygen</c>, leur clé publique, et ce que l'agent en tient (<c>ssh-add</c>).
/// </summary>
public sealed partial class SshKeyStore(string directory)
{
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Le dossier des clés.</summary>
    public string Directory { get; } = directory;

    /// <summary><c>ssh-keygen</c> et <c>ssh-add</c>, à côté du client ssh.</summary>
    public static string SshKeygenExe => Tool("ssh-keygen");
    public static string SshAddExe => Tool("ssh-add");

    /// <summary>Le commentaire proposé pour une clé : utilisateur@ordinateur.</summary>
    public static string DefaultComment => Environment.UserName + "@" + Environment.MachineName;

    private static string Tool(string name) => Path.GetDirectoryName(SshLaunch.SshExe) is { Length: > 0 } folder
        ? Path.Combine(folder, name + (OperatingSystem.IsWindows() ? ".exe" : ""))
        : name + (OperatingSystem.IsWindows() ? ".exe" : "");

    /// <summary>Le chemin tel qu'on l'affiche : le dossier personnel devient <c>~</c>.</summary>
    public string DisplayPath(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home.Length > 0 && path.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + path[home.Length..] : path;
    }

    /// <summary>
    /// Le chemin d'une nouvelle clé de ce nom dans le dossier. Un nom qui sort du dossier, ou une
    /// clé (ou son .pub) qui existe déjà, est refusé : une clé existante n'est jamais écrasée.
    /// </summary>
    public string PathForFileName(string name)
    {
        name = name.Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains('/') || name.Contains('\\') || name.EndsWith(".pub", StringComparison.OrdinalIgnoreCase))
            throw new SshKeyException(L.F("« %@ » n'est pas un nom de fichier de clé valable.", name));
        var path = Path.Combine(Directory, name);
        if (File.Exists(path) || File.Exists(path + ".pub"))
            throw new SshKeyException(L.F("%@ existe déjà : une clé existante n'est jamais écrasée.", name));
        return path;
    }

    /// <summary>Le nom par défaut du type, suivi de _2, _3… tant qu'une clé le porte déjà.</summary>
    public string SuggestFreeName(KeyGenerationType type)
    {
        var name = type.DefaultFileName();
        for (int n = 2; File.Exists(Path.Combine(Directory, name)) || File.Exists(Path.Combine(Directory, name + ".pub")); n++)
            name = type.DefaultFileName() + "_" + n;
        return name;
    }

    /// <summary>ssh-keygen dans un terminal : il demande lui-même la phrase secrète.</summary>
    public (LaunchSpec Spec, string Path) GenerationLaunch(KeyGenerationType type, string fileName, string comment)
    {
        var path = Path.Combine(Directory, fileName.Trim());
        return (new LaunchSpec(SshKeygenExe, [.. type.Arguments(), "-C", comment, "-f", path], SshLaunch.BaseEnvironment()), path);
    }

    /// <summary>ssh-keygen pour une clé de sécurité physique : le code PIN puis le toucher sont demandés au terminal.</summary>
    public (LaunchSpec Spec, string Path) SecurityKeyLaunch(KeyGenerationType type, string fileName, string comment,
        bool resident, bool verifyRequired)
    {
        var (spec, path) = GenerationLaunch(type, fileName, comment);
        var arguments = spec.Arguments.ToList();
        if (resident) arguments.InsertRange(0, ["-O", "resident"]);
        if (verifyRequired) arguments.InsertRange(0, ["-O", "verify-required"]);
        return (spec with { Arguments = arguments }, path);
    }

    /// <summary>Crée une clé sans phrase secrète, restreinte à l'utilisateur, et la rend telle que la liste la montre.</summary>
    public async Task<SshKeyInfo> GenerateUnprotectedAsync(KeyGenerationType type, string name, string comment)
    {
        var path = PathForFileName(name);
        System.IO.Directory.CreateDirectory(Directory);
        var (code, output) = await RunAsync(SshKeygenExe, [.. type.Arguments(), "-q", "-N", "", "-C", comment, "-f", path],
            null, null, ToolTimeout, CancellationToken.None).ConfigureAwait(false);
        if (code != 0 || !File.Exists(path))
            throw new SshKeyException(L.F("ssh-keygen a échoué : %@", Clip(output)));
        AtomicFile.RestrictToCurrentUser(path);
        return await DescribeAsync(path).ConfigureAwait(false) ?? new SshKeyInfo { Path = path, HasPrivate = true, PublicPath = path + ".pub" };
    }

    /// <summary>Les clés du dossier : chaque clé privée, et chaque .pub sans sa clé privée.</summary>
    public async Task<IReadOnlyList<SshKeyInfo>> ScanAsync()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var bases = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory))
        {
            if (file.EndsWith(".pub", StringComparison.OrdinalIgnoreCase)) bases.Add(file[..^4]);
            else if (IsPrivateKeyFile(file)) bases.Add(file);
        }
        var keys = new List<SshKeyInfo>();
        foreach (var path in bases)
            if (await DescribeAsync(path).ConfigureAwait(false) is { } key) keys.Add(key);
        return keys;
    }

    private static bool IsPrivateKeyFile(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            var first = reader.ReadLine() ?? "";
            return first.StartsWith("-----BEGIN", StringComparison.Ordinal) && first.Contains("PRIVATE KEY", StringComparison.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // "256 SHA256:… comment (ED25519)", as ssh-keygen -l prints it.
    [GeneratedRegex(@"^(\d+) (\S+) (.*) \(([^)]+)\)\s*$")]
    private static partial Regex FingerprintLine();

    private static async Task<SshKeyInfo?> DescribeAsync(string path)
    {
        bool hasPrivate = File.Exists(path) && IsPrivateKeyFile(path);
        var publicPath = path + ".pub";
        var source = File.Exists(publicPath) ? publicPath : hasPrivate ? path : null;
        if (source is null) return null;
        var (code, output) = await RunAsync(SshKeygenExe, ["-l", "-E", "sha256", "-f", source], null, null, ToolTimeout,
            CancellationToken.None).ConfigureAwait(false);
        var match = FingerprintLine().Match(output.Trim());
        return new SshKeyInfo
        {
            // A public key alone is listed under its own file.
            Path = hasPrivate ? path : publicPath,
            HasPrivate = hasPrivate,
            PublicPath = publicPath,
            Type = code == 0 && match.Success ? match.Groups[4].Value : "",
            Bits = code == 0 && match.Success ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
            Fingerprint = code == 0 && match.Success ? match.Groups[2].Value : "",
            Comment = code == 0 && match.Success ? match.Groups[3].Value : "",
            HasPassphrase = hasPrivate ? HasPassphrase(path) : null,
        };
    }

    // PEM keys say so in a header; OpenSSH keys name their key-derivation function ("none" when clear).
    private static bool? HasPassphrase(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            if (text.Contains("ENCRYPTED", StringComparison.Ordinal)) return true;
            if (!text.Contains("OPENSSH PRIVATE KEY", StringComparison.Ordinal)) return false;
            var body = Convert.FromBase64String(string.Concat(text.Split('\n')
                .Where(l => !l.StartsWith("-----", StringComparison.Ordinal)).Select(l => l.Trim())));
            return !Encoding.ASCII.GetString(body, 0, Math.Min(body.Length, 64)).Contains("none", StringComparison.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { return null; }
    }

    /// <summary>La ligne publique d'une clé : son .pub, ou ce qu'en tire ssh-keygen d'une clé privée sans phrase secrète.</summary>
    public static async Task<string?> PublicKeyTextAsync(SshKeyInfo key)
    {
        try
        {
            if (File.Exists(key.PublicPath))
                return (await File.ReadAllLinesAsync(key.PublicPath).ConfigureAwait(false)).FirstOrDefault(l => l.Trim().Length > 0)?.Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        if (!key.HasPrivate || key.HasPassphrase == true) return null;
        var (code, output) = await RunAsync(SshKeygenExe, ["-y", "-P", "", "-f", key.Path], null, null, ToolTimeout,
            CancellationToken.None).ConfigureAwait(false);
        var line = output.Trim();
        return code == 0 && IsValidPublicKeyLine(line) ? line : null;
    }

    /// <summary>Les clés que tient l'agent joint par <paramref name="pipe"/> (<c>ssh-add -L</c> et <c>-l</c>, dans le même ordre).</summary>
    public static async Task<IReadOnlyList<AgentKey>> ReadAgentAsync(string pipe)
    {
        var environment = new Dictionary<string, string> { ["SSH_AUTH_SOCK"] = pipe };
        var (listCode, lines) = await RunAsync(SshAddExe, ["-L"], null, environment, ToolTimeout, CancellationToken.None).ConfigureAwait(false);
        var (printCode, prints) = await RunAsync(SshAddExe, ["-l", "-E", "sha256"], null, environment, ToolTimeout, CancellationToken.None).ConfigureAwait(false);
        // An empty agent, or none at all, answers with a non-zero code.
        if (listCode != 0 || printCode != 0) return [];
        var publicLines = lines.Split('\n').Select(l => l.Trim()).Where(IsValidPublicKeyLine).ToList();
        var fingerprints = prints.Split('\n').Select(l => FingerprintLine().Match(l.Trim())).Where(m => m.Success).ToList();
        var keys = new List<AgentKey>();
        for (int i = 0; i < Math.Min(publicLines.Count, fingerprints.Count); i++)
        {
            var m = fingerprints[i];
            keys.Add(new AgentKey(publicLines[i], m.Groups[4].Value,
                int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), m.Groups[2].Value, m.Groups[3].Value));
        }
        return keys;
    }

    /// <summary>Les clés, chacune marquée selon que l'agent tient la même empreinte.</summary>
    public static IReadOnlyList<SshKeyInfo> MarkLoaded(IReadOnlyList<SshKeyInfo> keys, IReadOnlyList<AgentKey> agent)
        => [.. keys.Select(k => k with { InAgent = k.Fingerprint.Length > 0 && agent.Any(a => a.Fingerprint == k.Fingerprint) })];

    /// <summary>Une ligne de clé publique OpenSSH : type, corps en base64 qui commence par ce type, commentaire facultatif.</summary>
    public static bool IsValidPublicKeyLine(string line)
    {
        if (line.Contains('\n') || line.Contains('\r')) return false;
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        byte[] blob;
        try { blob = Convert.FromBase64String(parts[1]); }
        catch (FormatException) { return false; }
        if (blob.Length < 4) return false;
        int length = (blob[0] << 24) | (blob[1] << 16) | (blob[2] << 8) | blob[3];
        return length == parts[0].Length && blob.Length >= 4 + length
            && Encoding.ASCII.GetString(blob, 4, length) == parts[0];
    }

    /// <summary>
    /// Ce qu'a fait le script d'installation : il écrit <c>priritro:ajoutee</c> ou
    /// <c>priritro:deja</c>, ou sort avec 1 (pas de dossier personnel), 2 (.ssh ou authorized_keys
    /// impossible à créer), 3 (ligne de clé illisible) ou 4 (écriture refusée).
    /// </summary>
    public static KeyInstallResult ParseInstallOutput(int code, string stdout, string stderr)
    {
        if (code == 0 && stdout.Contains("priritro:ajoutee", StringComparison.Ordinal)) return KeyInstallResult.Installed;
        if (code == 0 && stdout.Contains("priritro:deja", StringComparison.Ordinal)) return KeyInstallResult.AlreadyInstalled;
        throw new SshKeyException(code switch
        {
            1 => L.T("Dossier personnel inaccessible sur le serveur."),
            2 => L.T("Impossible de créer ~/.ssh/authorized_keys sur le serveur."),
            3 => L.T("Clé publique illisible."),
            4 => L.T("Écriture refusée dans ~/.ssh/authorized_keys."),
            _ => L.F("Installation impossible : %@", Clip(stderr.Length > 0 ? stderr : stdout)),
        });
    }

    /// <summary>Un message d'outil réduit à ses premières lignes, pour l'afficher.</summary>
    public static string Clip(string message)
    {
        var text = string.Join(" ", message.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3));
        return text.Length <= 300 ? text : text[..299] + "…";
    }
}

/// <summary>Les droits d'un fichier de clé : réservé à l'utilisateur, comme ssh l'exige.</summary>
public static class KeyFileAccess
{
    /// <summary>Vrai quand seul l'utilisateur courant a accès au fichier (ACL protégée sous Windows, mode 600 ailleurs).</summary>
    public static bool IsRestricted(string path)
    {
        if (!OperatingSystem.IsWindows())
            return (File.GetUnixFileMode(path) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) == 0;
        var security = new FileInfo(path).GetAccessControl();
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        return security.AreAccessRulesProtected && security
            .GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
            .OfType<System.Security.AccessControl.FileSystemAccessRule>()
            .All(r => r.AccessControlType == System.Security.AccessControl.AccessControlType.Deny || Equals(r.IdentityReference, user));
    }

    public static void Restrict(string path) => AtomicFile.RestrictToCurrentUser(path);
}
