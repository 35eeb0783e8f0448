/*
 * Explains through alert sheets on the main window why a session's X11 windows are not shown. It
 * picks one of three cases: the bundled server failed its integrity check, the server did not
 * start, or launching is turned off in settings. In the last case, when an on-demand object is
 * passed, the user may launch the server for this session. The code then allows it, tries to start
 * the server, and either logs the display or reports that it failed.
 */
using System.Threading.Tasks;
using System.Windows;
using Priritro.App.UI.Sheets;
using Priritro.Core.Sessions;
using Priritro.Core.Launch;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Explique pourquoi les fenêtres X11 de la session ne s'affichent pas ; si le lancement du serveur
    /// est coupé dans les réglages, propose de le lancer pour cette session.
    /// </summary>
    private async Task AttachGraphicalAppX11Async(X11OnDemand? onDemand, Session session)
    {
        var available = X11Support.IsAvailable();
        // Blocked only if the server is available, the setting is off, and launching was not
        // already allowed; a null onDemand counts as not allowed because null is not equal to
        // true.
        var blocked = available && !_settings.LaunchXServerForX11 && onDemand?.LaunchAllowed != true;
        if (available && !blocked)
        {
            // An integrity problem takes priority over the generic start-failure message, and its
            // text is appended to the alert.
            var integrity = X11Host.Instance.LastIntegrityProblem;
            if (integrity != null)
            {
                await AlertSheet.ShowMessageAsync(this, L.T("Le serveur X11 a été modifié"),
                    L.F("Les fichiers du serveur X11 livrés avec Priritro ont été modifiés, ajoutés ou supprimés : il n'est pas lancé, car il ne serait plus celui qui a été publié. Les fenêtres des applications graphiques de « %@ » ne s'affichent pas ; la session continue normalement.\n\nRéinstallez Priritro.", session.DisplayName) + "\n\n" + integrity);
                return;
            }
        }

        // Reached when the server is unavailable, or available with no integrity problem; both
        // cases get the same start-failure message.
        if (!blocked)
        {
            await AlertSheet.ShowMessageAsync(this, L.T("Le serveur X11 ne démarre pas"),
                L.F("La session « %@ » demande le X11 forwarding, mais le serveur X11 d'Priritro n'a pas pu démarrer : les fenêtres des applications graphiques du serveur ne s'affichent pas sur ce PC. La session continue normalement.\n\nRéinstallez Priritro si le problème persiste.", session.DisplayName));
            return;
        }

        // Le lancement du serveur est coupé dans les réglages : on propose de le lancer pour cette session.
        var detail = L.F("La session « %@ » demande le X11 forwarding, mais le lancement automatique du serveur X11 d'Priritro est coupé dans les réglages (Général › Connexions) : les fenêtres des applications graphiques du serveur ne s'affichent pas sur ce PC. La session continue normalement.", session.DisplayName);
        if (onDemand == null)
        {
            await AlertSheet.ShowMessageAsync(this, L.T("Le serveur X11 est arrêté"), detail);
        }
        else
        {
            var choice = await new AlertSheet(this, L.T("Le serveur X11 est arrêté"),
                detail + "\n\n" + L.T("Priritro peut le lancer pour cette session ; relancez ensuite l'application graphique."),
                new[] { L.T("Lancer le serveur X11"), L.T("OK") }, 1).AskAsync();
            // Index 0 is the launch button; any other answer only closes the sheet.
            if (choice == 0)
            {
                // The flag is set before the start attempt, so it stays set even if the start
                // fails.
                onDemand.LaunchAllowed = true;
                if (await X11Support.EnsureServerAsync(true))
                {
                    var display = X11Support.Display();
                    if (display != null)
                    {
                        TabLog?.Invoke($"X11 : « {session.DisplayName} » : serveur lancé à la demande de l'utilisateur, DISPLAY={display}");
                        return;
                    }
                }
                // Reached when the start returns false or no display is reported.
                await AlertSheet.ShowMessageAsync(this, L.T("Le serveur X11 ne démarre pas"),
                    L.T("Le serveur X11 d'Priritro ne répond pas. Réinstallez Priritro si le problème persiste."));
            }
        }
    }
}
