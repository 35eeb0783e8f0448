using Priritro.Core.Launch;

namespace Priritro.App.UI;

/// <summary>
/// Le serveur X d'une session, démarré seulement quand un programme distant ouvre une fenêtre :
/// les canaux X11 de la connexion le demandent à leur ouverture.
/// </summary>
public sealed class X11OnDemand(Func<bool> launchAllowedSetting)
{
    int _told;

    /// <summary>Lancement permis pour cette session malgré le réglage coupé.</summary>
    public bool LaunchAllowed { get; set; }

    /// <summary>Appelé une fois, au premier canal X11 refusé faute de serveur.</summary>
    public Action? Unavailable { get; set; }

    public async Task<X11Environment?> EnvironmentAsync(CancellationToken token)
    {
        if (await X11Support.EnsureServerAsync(launchAllowedSetting() || LaunchAllowed, cancel: token).ConfigureAwait(false)
            && X11Support.Environment() is { } environment)
            return environment;
        if (Interlocked.Exchange(ref _told, 1) == 0) Unavailable?.Invoke();
        return null;
    }
}
