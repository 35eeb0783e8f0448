namespace Priritro.Core.Ssh;

/// <summary>Notices qu'une connexion de terminal remonte à la bannière de session (<see cref="Terminal.SessionBanner.Notice"/>).</summary>
public enum SshShellNotice
{
    /// <summary>Étape en cours (connexion lente…), effacée par <see cref="ProgressDone"/>.</summary>
    Progress,
    ProgressDone,
    /// <summary>Problème qui reste affiché, en rouge.</summary>
    Error,
    /// <summary>Problème retenu sans bannière : il s'affiche en détail de la reconnexion ou de la fin.</summary>
    Lost,
    Silence,
    SilenceOver,
    AgentWaiting,
    AgentWaitDone,
    /// <summary>Information passagère, refermable.</summary>
    Info,
}
