using System.Text.Json.Serialization;

namespace Priritro.Core.Tunnels;

/// <summary>
/// The three ssh forwards: -L, -R and -D. Stored by name in the tunnel's JSON. The tunnel editor
/// names the dynamic forward DynamicProxy: the same value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TunnelKind>))]
public enum TunnelKind { Local, Remote, Dynamic, DynamicProxy = Dynamic }

/// <summary>Where a tunnel's ssh process stands.</summary>
public enum TunnelState { Stopped, Starting, Running, Failed }

/// <summary>
/// The SSH agent the user chose in the settings, for the ssh processes Priritro starts itself.
/// </summary>
public static class SshAgentChoice
{
    private static volatile string? _pipe;

    /// <summary>The chosen agent pipe, or null to leave the choice to ssh (config, SSH_AUTH_SOCK, Windows' pipe).</summary>
    public static string? Pipe => _pipe;

    /// <summary>Takes the settings' choice (<c>AppSettings.AgentPipePath</c>): a pipe, or null.</summary>
    public static void Apply(string? pipePath) => _pipe = string.IsNullOrWhiteSpace(pipePath) ? null : pipePath.Trim();

    /// <summary>The ssh options naming the chosen agent; none when ssh picks it.</summary>
    public static IReadOnlyList<string> IdentityAgentArguments =>
        _pipe is { } pipe ? ["-o", "IdentityAgent=" + pipe] : [];
}
