using Priritro.Core.Sessions;

namespace Priritro.Core.Terminal;

/// <summary>Quels codes de fin de processus valent une reconnexion, selon le type de session (SSH ou telnet).</summary>
public static class ReconnectRule
{
    /// <summary>Un programme distant peut avoir pris la main : on ne le ressuscite pas.</summary>
    public static readonly TimeSpan ProgramEstablishedAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Telnet retries on any non-zero code, while SSH defers to SshExit. A null or other session
    /// type never retries.
    /// </summary>
    public static bool ShouldRetry(SessionType? type, int code) => type switch
    {
        SessionType.Ssh => SshExit.IsConnectionLost(code),
        SessionType.Telnet => code != 0,
        _ => false,
    };

    /// <summary>Relance plus prudente : en plus des codes, exige que la session ait été établie.</summary>
    public static bool ShouldRetry(SessionType? type, int code, bool established) => established && ShouldRetry(type, code);
}
