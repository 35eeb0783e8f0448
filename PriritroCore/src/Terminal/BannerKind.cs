namespace Priritro.Core.Terminal;

/// <summary>Ce que montre la bannière d'une session Shell : décide des boutons offerts (voir <see cref="BannerState"/>).</summary>
public enum BannerKind
{
    Info,
    Progress,
    Reconnecting,
    Ended,
    Silence,
    AgentWaiting,
    ProblemPersistent,
}

/// <summary>Couleur de la bannière : neutre, avertissement (orange) ou erreur (rouge).</summary>
public enum BannerTone
{
    Neutral,
    Warning,
    Error,
}
