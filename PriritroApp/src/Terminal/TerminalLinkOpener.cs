using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Terminal;

namespace Priritro.App.Terminal;

/// <summary>
/// Ce que fait le clic sur un lien d'un terminal.
/// </summary>
/// <remarks>
/// Un lien qui ne peut pas s'ouvrir est refusé ; un lien douteux n'est ouvert qu'après
/// confirmation ; les autres s'ouvrent directement.
/// </remarks>
public static class TerminalLinkOpener
{
    /// <summary>
    /// La dernière décision prise.
    /// </summary>
    public static string? LastDecision { get; private set; }

    /// <summary>
    /// Ouvre <paramref name="link"/> s'il peut s'ouvrir, après confirmation s'il est douteux.
    /// </summary>
    public static async Task OpenAsync(Window? owner, string link)
    {
        // A refused link never reaches Process.Start.
        if (!TerminalLinks.IsOpenable(link))
        {
            LastDecision = "refusé : " + TerminalLinks.Shown(link);
            return;
        }

        if (!TerminalLinks.OpensWithoutAsking(link))
        {
            LastDecision = "question : " + TerminalLinks.Shown(link);
            // LastDecision records the Shown form, never the raw link.
            var shown = TerminalLinks.Shown(link)
                // abrégé au milieu : l'hôte et la fin restent visibles.
                + (TerminalLinks.IsAbbreviated(link)
                    ? "\n" + L.F("(adresse de %lld caractères, abrégée au milieu : l'hôte et la fin sont complets)",
                        link.Length)
                    : "");

            var ok = await SheetAlert.ConfirmAsync(owner, L.T("Ouvrir ce lien ?"),
                L.F("Le terminal demande d'ouvrir :\n\n%@\n\nN'ouvrez que ce que vous reconnaissez : un serveur peut afficher un lien qui masque sa vraie destination.",
                    shown),
                L.T("Ouvrir"), destructive: true);
            // A declined link stays closed and is recorded as cancelled.
            if (!ok)
            {
                LastDecision = "annulé : " + TerminalLinks.Shown(link);
                return;
            }
        }

        // This is set before the start attempt, so it stays "ouvert" even if no application opens
        // the link.
        LastDecision = "ouvert : " + TerminalLinks.Shown(link);
        // Only the returned process handle is disposed, and a null result is allowed.
        try
        {
            // UseShellExecute : le lien s'ouvre dans l'application associée.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Aucune application pour ce lien : rien à faire.
        }
    }
}
