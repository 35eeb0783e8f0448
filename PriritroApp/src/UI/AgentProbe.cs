#nullable enable
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Sonde l'agent SSH tel que OpenSSH Windows le voit. Comme
/// <see cref="SshAgentGuard"/>, elle passe par les binaires du système
/// et non par le client intégré : <c>ssh-add</c> interroge l'agent par
/// la même voie que le reste du système, ce qui rend la réponse
/// pertinente pour diagnostiquer.
/// </summary>
public static partial class AgentProbe
{
    /// <summary>Résultat d'une sonde, prêt à afficher.</summary>
    public sealed record Report(
        string Pipe,
        string Origin,
        string Name,
        State State,
        IReadOnlyList<string> Fingerprints,
        string Error)
    {
        /// <summary>
        /// The name appears in parentheses only when known. NotRunning never shows it, since Probe
        /// leaves Name empty in that case.
        /// </summary>
        public string Summary => State switch
        {
            State.Keys => L.F("Agent SSH%@ : %lld clé%@", Name.Length == 0 ? "" : " (" + Name + ")", Fingerprints.Count, AppInfo.PluralS(Fingerprints.Count)),
            State.Empty => L.F("Agent SSH%@ : aucune clé chargée", Name.Length == 0 ? "" : " (" + Name + ")"),
            State.NotRunning => L.T("Agent SSH : non démarré"),
            _ => L.F("Agent SSH%@ : injoignable", Name.Length == 0 ? "" : " (" + Name + ")"),
        };
    }

    public enum State
    {
        /// <summary>L'agent répond et porte des clés.</summary>
        Keys,

        /// <summary>L'agent répond mais n'a rien d'utile à proposer.</summary>
        Empty,

        /// <summary>Aucune socket : l'agent est arrêté ou absent.</summary>
        NotRunning,

        /// <summary>La socket existe mais ne répond pas.</summary>
        Unreachable,
    }

    private static string OpenSshDir =>
        Path.Combine(Environment.SystemDirectory, "OpenSSH");

    public static Report Probe(string? explicitPipe)
    {
        var (pipe, origin) = Resolve(explicitPipe);

        // Sans socket, il n'y a même pas lieu de lancer ssh-add : le
        // diagnostic est déjà donné et la sonde resterait muette.
        if (!IsReachablePipe(pipe))
            return new Report(pipe, origin, "", State.NotRunning, [], "");

        var name = OwnerName(pipe);
        var (code, stdout) = Run(Path.Combine(OpenSshDir, "ssh-add.exe"), ["-l"], pipe);

        // Exit codes of "ssh-add -l": 0 lists the keys, 1 means an agent with nothing to offer,
        // and any other code means unreachable. In that last case the trimmed output becomes the
        // error text.
        return code switch
        {
            0 => new Report(pipe, origin, name, State.Keys,
                [.. stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)], ""),
            1 => new Report(pipe, origin, name, State.Empty, [], ""),
            _ => new Report(pipe, origin, name, State.Unreachable, [], stdout.Trim()),
        };
    }

    /// <summary>
    /// Retrouve l'agent que OpenSSH utiliserait, dans son ordre de
    /// priorité réel : réglage de configuration, puis <c>'SSH_AUTH_SOCK'</c>,
    /// puis le canal par défaut de Windows. On l'interroge plutôt que
    /// de le redéduire.
    /// </summary>
    public static (string Pipe, string Origin) Resolve(string? explicitPipe)
    {
        // Any non-null value, even an empty string, wins over the config file and the environment.
        if (explicitPipe is not null)
            return (explicitPipe, L.T("réglage d'Priritro"));

        if (FromSshConfig() is { } fromConfig)
            return (fromConfig, L.T("défini par ~/.ssh/config"));

        // An empty variable is skipped and falls through to the Windows default.
        if (Environment.GetEnvironmentVariable("SSH_AUTH_SOCK") is { Length: > 0 } fromEnv)
            return (fromEnv, "SSH_AUTH_SOCK");

        return (WindowsAgent.DefaultPipe, L.T("canal par défaut de Windows"));
    }

    /// <summary>
    /// Réduit à un <i>file exists</i>. Un <c>pipe:</c> qui n'existe pas
    /// au sens de <see cref="File.Exists"/> est, pour l'agent comme
    /// pour OpenSSH, un agent absent.
    /// </summary>
    public static bool IsReachablePipe(string pipe) =>
        pipe.StartsWith(WindowsAgent.PipePrefix, StringComparison.OrdinalIgnoreCase) &&
        File.Exists(pipe);

    /// <summary>Désigne le propriétaire d'une socket, pour la signaler.</summary>
    public static string OwnerOf(string pipe) => OwnerName(pipe);

    /// <summary>
    /// Returns null when ssh fails, when no identityagent line is printed, or when the value is
    /// "none". Resolve then moves on to the environment and the default pipe. Only the first
    /// identityagent line counts.
    /// </summary>
    private static string? FromSshConfig()
    {
        // Un hôte fictif, et sans lire ~/.ssh/config nous-mêmes : ssh
        // applique sa propre règle de correspondance (premier réglage
        // qui l'emporte), et la réimplanter ici irait à l'encontre de
        // tout le reste d'Priritro, qui s'en remet à ssh pour les
        // mêmes raisons.
        var (code, stdout) = Run(Path.Combine(OpenSshDir, "ssh.exe"), ["-G", "sonde.invalid"], null);
        if (code != 0)
            return null;

        foreach (var line in stdout.Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("identityagent ", StringComparison.OrdinalIgnoreCase))
                continue;

            // "identityagent \\.\pipe\x" yields "\\.\pipe\x".
            var value = trimmed["identityagent ".Length..].Trim();
            if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                return null;

            // La substitution n'est pas le travail d'une sonde : on
            // la laisse dans 'SSH_AUTH_SOCK', où OpenSSH la résout
            // comme pour une connexion ordinaire.
            return value == "SSH_AUTH_SOCK"
                ? Environment.GetEnvironmentVariable("SSH_AUTH_SOCK")
                : value;
        }

        return null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

    private static string OwnerName(string pipe)
    {
        try
        {
            // The part after WindowsAgent.PipePrefix is used as the pipe name on the local machine
            // ".".
            using var client = new NamedPipeClientStream(".", pipe[WindowsAgent.PipePrefix.Length..], PipeDirection.InOut);
            // After 300 ms a TimeoutException is thrown, and the catch below turns it into a
            // fallback name.
            client.Connect(300);
            // The raw handle is valid only while client is alive, so it is used inside the using
            // scope.
            if (!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out var pid))
                return L.T("personnalisé");

            // Le processus peut s'éteindre entre les deux appels :
            // l'identité est alors perdue, ce n'est pas une erreur.
            using var p = Process.GetProcessById((int)pid);
            // Lower-casing makes the substring checks case-insensitive. Unknown processes are
            // reported as custom.
            var name = p.ProcessName.ToLowerInvariant();
            if (name.Contains("bitwarden")) return "Bitwarden";
            if (name.Contains("1password")) return "1Password";
            if (name.Contains("ssh-agent")) return "Windows";
            return L.T("personnalisé");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // When the pipe cannot be opened or queried, only the default pipe is credited to
            // Windows. Any other pipe is reported as custom.
            return pipe.Equals(WindowsAgent.DefaultPipe, StringComparison.OrdinalIgnoreCase) ? "Windows" : L.T("personnalisé");
        }
    }
}
