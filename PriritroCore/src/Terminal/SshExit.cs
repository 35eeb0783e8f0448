namespace Priritro.Core.Terminal;

/// <summary>
/// Tri du statut de sortie de SSH. 255 : la sortie que SSH choisit pour une erreur de connexion, perte, rebond en panne, authentification ou hôte de clés. Tout autre statut : un travail qui a voulu sortir ainsi.
/// </summary>
public static class SshExit
{
    /// <summary>Vrai pour 255 et pour -1.</summary>
    public static bool IsConnectionLost(int code) => code is -1 or 255;

    /// <summary>Attente avant chaque nouvelle tentative ; au-delà de la troisième, le plancher.</summary>
    public static TimeSpan ReconnectDelay(int attempt) => attempt switch
    {
        0 => TimeSpan.FromSeconds(3),
        1 => TimeSpan.FromSeconds(5),
        2 => TimeSpan.FromSeconds(10),
        _ => TimeSpan.FromSeconds(15),
    };
}
