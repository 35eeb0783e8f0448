using System.Diagnostics.CodeAnalysis;

namespace Priritro.Core.Ssh;

/// <summary>Réglages effectifs du keep-alive, résolus par <see cref="KeepAlivePolicy.Resolve"/>.</summary>
/// <param name="Interval">Intervalle entre deux requêtes <c>keepalive@openssh.com</c>. <c>null</c> : keep-alive désactivé.</param>
/// <param name="MaxMissed">Requêtes consécutives sans réponse tolérées avant que la session libre soit déclarée morte.</param>
public readonly record struct KeepAliveSettings(TimeSpan? Interval, int MaxMissed);

/// <summary>
/// Politique du keep-alive SSH, un seul endroit pour que mode intégré et mode <c>ssh.exe</c> se
/// comportent pareil face à la préférence utilisateur (session.ssh_keepalive_seconds).
/// </summary>
/// <remarks>
/// - <c>60</c> : « non réglé » (valeur par défaut, également ce que vaut tout fichier de
///   configuration écrit avant cette option) → Priritro retombe sur son auto-réveil Wi-Fi,
///   pour qu'une session existante ne perde pas cette protection à la mise à jour.
/// - <c>0</c> : explicitement désactivé, aucun keep-alive et aucune détection de perte de
///   connexion (un réseau coupé partout gèle la session jusqu'au reprise réseau).
/// - <c>n &gt; 0</c> : une sonde est envoyée toutes les <c>n</c> s.
/// </remarks>
public static class KeepAlivePolicy
{
    /// <summary>Intervalle quand l'auto-réveil de Priritro mène la danse.</summary>
    public const int DefaultSeconds = 15;
    /// <summary>Sondes consécutives sans réponse tolérées avant mort de la session libre.</summary>
    public const int DefaultMaxMissed = 3;
    /// <summary>Sentinelle de « non réglé » dans <c>config.json</c> ; voir la doc de la classe.</summary>
    public const int UnsetSeconds = 60;

    /// <summary>Vérifie que l'utilisateur a surchargé le comportement Priritro par défaut.</summary>
    public static bool IsCustomized(int sessionSeconds) => sessionSeconds != UnsetSeconds;

    /// <summary>
    /// Valeur d'option <c>ServerAliveInterval</c> pour <c>ssh.exe</c> : <c>null</c> = ne pas forcer
    /// l'option (valeur non réglée ou désactivée), <c>n &gt; 0</c> = OpenSSH envoie
    /// lui-même toutes les <c>n</c> s.
    /// </summary>
    public static int? OptionSeconds(int sessionSeconds) => sessionSeconds > 0 && IsCustomized(sessionSeconds) ? sessionSeconds : null;

    /// <summary>
    /// Valeur transmise aux tunnels externes via la chaîne de keep-alive héritée : Priritro ne fait aucun
    /// réglage, le défaut du setting (<see cref="DefaultSeconds"/>) s'applique s'il n'est pas réglé.
    /// </summary>
    public static int ExternalSeconds(int sessionSeconds) => IsCustomized(sessionSeconds) ? Math.Max(0, sessionSeconds) : DefaultSeconds;

    /// <param name="sessionSeconds"><see cref="Profiles.ConnectionProfile.SshKeepAliveSeconds"/>.</param>
    /// <param name="configuredInterval">Intervalle keep-alive adaptatif libre (<c>Preferences.session.ssh_keepalive_adaptive_seconds</c>).</param>
    /// <param name="configuredMaxMissed">Seuil de mort libre (<c>Preferences.session.ssh_keepalive_max_missed</c>), &lt;= 0 = défaut 3.</param>
    public static KeepAliveSettings Resolve(int sessionSeconds, TimeSpan configuredInterval, int configuredMaxMissed)
    {
        // A zero or negative configured threshold falls back to 3 missed probes.
        int maxMissed = configuredMaxMissed > 0 ? configuredMaxMissed : DefaultMaxMissed;
        // A positive adaptive interval wins over the profile value, even when that value is 0
        // (disabled) or the unset sentinel.
        if (configuredInterval > TimeSpan.Zero)
        {
            return new KeepAliveSettings(configuredInterval, maxMissed);
        }
        // The unset sentinel 60 yields the 15 s built-in interval, not a 60 s probe, so a profile
        // value of exactly 60 can never ask for probes every 60 s.
        if (!IsCustomized(sessionSeconds))
        {
            return new KeepAliveSettings(TimeSpan.FromSeconds(DefaultSeconds), maxMissed);
        }
        // Explicit value: 30 gives a probe every 30 s, while 0 or a negative value gives a null
        // interval, meaning no keep-alive at all.
        return new KeepAliveSettings(sessionSeconds > 0 ? TimeSpan.FromSeconds(sessionSeconds) : null, maxMissed);
    }

    /// <summary>
    /// Temps maximal d'une sonde libre (émission, échec ou réponse), volontairement au-dessous de
    /// l'intervalle minimal : deux sondes doivent toujours consommer du budget mort, sinon une sonde
    /// bloquée (serveur muet, socket gelée) chevauche l'intervalle suivant et la mort n'est jamais
    /// atteinte.
    /// </summary>
    public static readonly TimeSpan EventProbeTimeout = TimeSpan.FromSeconds(5);
}
