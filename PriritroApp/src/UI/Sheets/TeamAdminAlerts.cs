/*
 * Builds the confirmation dialogs for changes to a team folder's administrators, each on top of
 * `AlertSheet` with a confirm button first and "Annuler" second. A method only reports
 * confirmation when `AskAsync` returns 0, the index of the first button. `ChooseSuccessorAsync`
 * also adds a combo box of candidates and keeps the dialog's message in step with the current
 * choice.
 */
using System.Windows;
using System.Windows.Automation;
using Priritro.Core.Localization;
using Priritro.Core.Team;

namespace Priritro.App.UI.Sheets;

/// <summary>Les confirmations des changements d'administrateurs.</summary>
internal static class TeamAdminAlerts
{
    /// <summary>
    /// Donner tous les droits sur le dossier : on dit lesquels avant de les accorder.
    /// </summary>
    public static async Task<bool> ConfirmAppointAsync(Window? owner, TeamMember member, string folderName)
    {
        var alert = new AlertSheet(owner,
            L.F("Rendre %@ administrateur ?", member.Name),
            L.F("%@ aura tous les droits sur « %@ » : gérer les membres et les administrateurs (vous compris), renommer le dossier et le supprimer pour tous. Vous resterez administrateur.", member.Name, folderName),
            [L.T("Rendre administrateur"), L.T("Annuler")], 1);
        // Only answer 0, the first button, confirms; any other result, including "Annuler",
        // returns false.
        return await alert.AskAsync() == 0;
    }

    /// <summary>
    /// Renoncer à ses droits d'administrateur : seul un autre administrateur pourra les rendre.
    /// </summary>
    public static async Task<bool> ConfirmStepDownAsync(Window? owner, string folderName)
    {
        var alert = new AlertSheet(owner,
            L.F("Ne plus être administrateur de « %@ » ?", folderName),
            L.T("Vous resterez membre : vous pourrez toujours vous connecter, voir les mots de passe, créer, modifier et supprimer les sessions et les identifiants, mais plus gérer les membres. Seul un autre administrateur pourra vous rendre administrateur."),
            [L.T("Ne plus être administrateur"), L.T("Annuler")], 1);
        return await alert.AskAsync() == 0;
    }

    /// <summary>
    /// L'administrateur quitte lui-même le dossier : à qui sa place revient-elle ?
    /// Null si personne d'autre ne peut la reprendre, ou si l'on annule.
    /// </summary>
    public static async Task<string?> ChooseSuccessorAsync(Window? owner, TeamFolderState folder)
    {
        // With no candidates, null comes back without showing a dialog, the same result the caller
        // gets from a cancellation.
        var successors = TeamPresentation.Successors(folder);
        if (successors.Count == 0) return null;
        var preferred = TeamPresentation.DefaultSuccessor(folder);
        var combo = new System.Windows.Controls.ComboBox
        {
            Style = (Style)System.Windows.Application.Current.FindResource("Sheet.PopUp"),
            Name = "SuccessorBox", HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var member in successors)
        {
            // The id is stored in `Tag`, but the result is read back from `successors` by index,
            // so the item order must match the list.
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = member.Name, Tag = member.Id });
        }
        AutomationProperties.SetName(combo, L.T("Nouvel administrateur"));
        // `FindIndex` gives -1 when `preferred` is null or not among the successors. `Math.Max`
        // then selects the first candidate: a preferred member at index 2 stays at 2, while a
        // missing one becomes 0.
        combo.SelectedIndex = Math.Max(0, successors.FindIndex(m => m.Id == preferred?.Id));
        var alert = new AlertSheet(owner,
            L.F("Vous êtes l'administrateur de « %@ »", folder.Meta.Name),
            L.F("En partant, %@ deviendra administrateur.", successors[Math.Max(0, combo.SelectedIndex)].Name),
            [L.T("Quitter le dossier"), L.T("Annuler")], 1, accessory: combo);
        // Each change of selection rewrites the message, so the named successor always matches the
        // combo box.
        combo.SelectionChanged += (_, _) => alert.SetMessage(
            L.F("En partant, %@ deviendra administrateur.", successors[Math.Max(0, combo.SelectedIndex)].Name));
        // The successor returned is the one selected when the dialog is answered; `Math.Max` keeps
        // an index of -1 from reading outside the list.
        return await alert.AskAsync() == 0
            ? successors[Math.Max(0, combo.SelectedIndex)].Id
            : null;
    }
}
