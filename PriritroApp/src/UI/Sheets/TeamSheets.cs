/*
 * Builds three modal team sheets on the shared sheet base: one creates a shared folder, one
 * removes a member and then lists credentials to change, and one edits a member's rights through
 * checkboxes. Each sheet builds its controls in its constructor and wires its main button to an
 * async action that calls TeamController, with a _working flag that is reset in finally. Errors
 * other than cancellation are translated through TeamBackend and shown in the sheet's error text,
 * which keeps the sheet open, while success closes it with true. A small extension sets margins
 * inline while element trees are built.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Team;

namespace Priritro.App.UI.Sheets;

/// <summary>
/// Asks for a folder name and creates a shared folder in the given team, then hands the resulting
/// selection to the owner window.
/// </summary>
internal sealed class NewSharedFolderSheet : SheetContent
{
    private readonly TeamController _team;
    private readonly Guid _teamId;
    private readonly TextBox _name;
    private readonly Button _go;
    private readonly TextBlock _error = TeamSheetKit.Error();
    private bool _working;

    public NewSharedFolderSheet(Window owner, TeamController team, Guid teamId)
    {
        Owner = owner;
        _team = team;
        _teamId = teamId;
        SheetSize = new Size(440, double.NaN);
        Title = L.T("Nouveau dossier partagé");
        StackPanel root = TeamSheetKit.Root();
        root.Children.Add(TeamSheetKit.TitleRow(Title, InfoBubble.Team()));
        var field = TeamSheetKit.Field(L.T("Nom du dossier"), "FolderName", false);
        _name = field.Item2;
        root.Children.Add(field.Item1);
        root.Children.Add(TeamSheetKit.Caption(L.T("Vous en serez l'administrateur. Ajoutez ensuite les membres de votre choix."), 8));
        root.Children.Add(_error);
        Button cancel = SheetParts.Button(L.T("Annuler"), null, "TeamCancel", false);
        cancel.Click += (_, _) => Close(false);
        _go = SheetParts.Button(L.T("Créer"), null, "TeamGo", true);
        _go.Click += async (_, _) => await Go();
        root.Children.Add(TeamSheetKit.Buttons([], [cancel, _go]));
        Content = root;
        DefaultButton = _go;
        CancelButton = cancel;
        InitialFocus = _name;
        // Re-checks the Create button on every keystroke, and the call after it sets the initial
        // state, so an empty name starts disabled.
        _name.TextChanged += (_, _) => Update();
        Update();
    }

    private void Update()
    {
        // Create is enabled only when the team allows it, CleanName accepts the text (returns
        // non-null) and no request is running.
        _go.IsEnabled = _team.IsAllowed && TeamPublicIdentity.CleanName(_name.Text) != null && !_working;
    }

    private async Task Go()
    {
        // Setting _working before the await makes Update disable Create for the whole request, so
        // a second click cannot start another creation.
        _working = true; Update();
        try
        {
            var selection = await _team.CreateSharedFolderAsync(_teamId, _name.Text);
            // The sheet closes before the new folder is shown, and the folder is shown only when
            // the owner is a MainWindow.
            Close(true);
            (Owner as MainWindow)?.ShowTeamFolder(selection);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // The filter lets OperationCanceledException propagate; any other failure stays in the
            // sheet as a translated message.
            TeamSheetKit.Show(_error, TeamBackend.Translate(exception).Message);
        }
        finally { _working = false; if (IsOpen) Update(); }
    }
}

/// <summary>
/// Confirms removing a member and then shows what they could have seen, in two phases: a
/// confirmation view built from a preview report and a finished view built from the actual removal
/// report.
/// </summary>
internal sealed class TeamLeaveSheet : SheetContent
{
    private readonly TeamController _team;
    private readonly TeamSelection _selection;
    private readonly TeamMember _member;
    private readonly StackPanel _body = new();
    private readonly TextBlock _error = TeamSheetKit.Error();
    private readonly Grid _buttons;
    private readonly Button _remove;
    private readonly Button _cancel;
    private readonly Button _copyList;
    private readonly Button _done;
    /// <summary>
    /// Holds the preview from DeparturePreview, then the report returned by RemoveMemberAsync once
    /// removal succeeds; it may be null, in which case no password list is drawn.
    /// </summary>
    private TeamDepartureReport? _report;
    /// <summary>
    /// _finished selects the layout in Render and which buttons are visible; _working blocks a
    /// second removal while one is in flight.
    /// </summary>
    private bool _finished, _working;

    public TeamLeaveSheet(Window owner, TeamController team, TeamSelection selection, TeamMember member)
    {
        Owner = owner;
        _team = team;
        _selection = selection;
        _member = member;
        SheetSize = new Size(520, double.NaN);
        Title = L.F("Retirer %@ de ce dossier ?", member.Name);
        StackPanel root = TeamSheetKit.Root();
        root.Children.Add(_body);
        root.Children.Add(_error);
        _copyList = SheetParts.Button(L.T("Copier la liste"), null, "LeaveCopy", false);
        _copyList.Click += (_, _) =>
        {
            // The copy button is visible only once a report exists, but this check still keeps a
            // click from dereferencing null.
            if (_report == null) return;
            // Copies one credential name per line; if the clipboard cannot be opened, the
            // COMException is swallowed and nothing is copied.
            try { System.Windows.Clipboard.SetText(string.Join("\n", _report.Passwords.Select(p => p.CredentialName))); }
            catch (System.Runtime.InteropServices.COMException) { }
        };
        _cancel = SheetParts.Button(L.T("Annuler"), null, "TeamCancel", false);
        _cancel.Click += (_, _) => Close(false);
        _remove = SheetParts.Button(L.F("Retirer %@", member.Name), null, "LeaveRemove", false);
        // A resource reference rather than a fixed brush lets the red follow theme changes.
        _remove.SetResourceReference(Control.ForegroundProperty, "Sys.RedBrush");
        _remove.Click += async (_, _) => await Remove();
        _done = SheetParts.Button(L.T("Terminé"), null, "LeaveDone", true);
        _done.Click += (_, _) => Close(true);
        _buttons = TeamSheetKit.Buttons([_copyList], [_cancel, _remove, _done]);
        root.Children.Add(_buttons);
        Content = root;
        CancelButton = _cancel;
        // The preview is computed before the first Render so the list of exposed passwords is
        // visible before the user confirms.
        _report = team.DeparturePreview(member.Id, selection);
        Render();
    }

    private void Render()
    {
        // Render rebuilds the body from scratch, so calling it again after removal replaces the
        // confirmation view instead of appending to it.
        _body.Children.Clear();
        if (_finished && _report != null)
        {
            _body.Children.Add(TeamSheetKit.TitleRow(L.F("%@ a été retiré", _member.Name), null));
            var done = new StackPanel { Orientation = Orientation.Horizontal };
            done.Children.Add(new TextBlock { Text = L.F("La clé du dossier a changé : %@ ne lit plus les nouveaux éléments.", _member.Name), FontSize = Typo.Callout, Foreground = SheetParts.Secondary, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, VerticalAlignment = VerticalAlignment.Center });
            done.Children.Add(new InfoBubble(L.T("Pourquoi changer des mots de passe ?"), [("eye", L.T("Ce que cette personne a déjà vu reste connu d'elle : c'est pourquoi la liste ci-dessous propose de changer ces mots de passe."))], false)
            { Margin = new Thickness(6, 0, 0, 0) });
            _body.Children.Add(done);
        }
        else
        {
            _body.Children.Add(TeamSheetKit.TitleRow(Title, null));
            var consequence = new StackPanel { Orientation = Orientation.Horizontal };
            consequence.Children.Add(SheetParts.Symbol("person.badge.minus", 14, SheetParts.Label));
            consequence.Children.Add(SheetParts.Text(L.F("%@ n'aura plus accès au dossier.", _member.Name), Typo.Callout).WithMargin(8, 0, 0, 0));
            consequence.Children.Add(new InfoBubble(L.T("Ce qui change"), [("key", L.T("Priritro change la clé du dossier pour les autres membres.")), ("list.bullet.rectangle", L.T("Ses actions passées restent dans le journal."))], false) { Margin = new Thickness(6, 0, 0, 0) });
            _body.Children.Add(consequence);
        }
        if (_report != null) PasswordList(_report);
        // With a null report or null Passwords, the lifted comparison is false, so the copy button
        // stays collapsed; it also needs at least one password and a finished removal.
        _copyList.Visibility = _finished && _report?.Passwords?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _cancel.Visibility = _remove.Visibility = _finished ? Visibility.Collapsed : Visibility.Visible;
        _done.Visibility = _finished ? Visibility.Visible : Visibility.Collapsed;
        // Before removal there is no default button, so pressing Enter does not trigger the
        // destructive Remove.
        DefaultButton = _finished ? _done : null;
    }

    private void PasswordList(TeamDepartureReport report)
    {
        // The orange warning replaces the bold heading when the member used passwords without
        // seeing them; otherwise the heading appears only when there is something to list.
        if (report.UsedButNotShown)
        {
            var warning = TeamSheetKit.Caption(L.F("%@ ne voyait pas les mots de passe dans Priritro, mais l'application s'en servait pour se connecter à sa place. Changez au moins ceux des serveurs où cette personne s'est connectée :", _member.Name), 12);
            warning.SetResourceReference(TextBlock.ForegroundProperty, "Sys.OrangeBrush");
            _body.Children.Add(warning);
        }
        else if (report.Passwords.Count > 0)
            _body.Children.Add(SheetParts.Text(L.T("Mots de passe que cette personne a pu voir, à changer :"), Typo.Body, null, FontWeights.Bold).WithMargin(0, 12, 0, 0));
        // With no passwords, only a caption is added and the bordered list is skipped.
        if (report.Passwords.Count == 0)
        {
            _body.Children.Add(TeamSheetKit.Caption(L.T("Aucun mot de passe enregistré dans ce dossier n'est concerné."), 12));
            return;
        }
        var rows = new StackPanel();
        foreach (var password in report.Passwords)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(SheetParts.Symbol("key", 13, SheetParts.Secondary));
            row.Children.Add(SheetParts.Text(password.CredentialName, Typo.Callout).WithMargin(8, 0, 0, 0));
            rows.Children.Add(row);
        }
        // The scroll viewer's 144 limit is the border's 160 minus 8 of padding at the top and 8 at
        // the bottom, so long lists scroll inside the stripe instead of growing the sheet.
        var border = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0), MaxHeight = 160 };
        border.SetResourceReference(Border.BackgroundProperty, "Mac.SheetStripe");
        border.Child = new ScrollViewer { Content = rows, MaxHeight = 144, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _body.Children.Add(border);
    }

    private async Task Remove()
    {
        // Guards against a second click arriving before the button is disabled.
        if (_working) return;
        _working = true; _remove.IsEnabled = false;
        // On success the error text is hidden and Render switches to the finished view; Remove is
        // re-enabled in finally but is hidden by then.
        try { _report = await _team.RemoveMemberAsync(_member.Id, _selection); _finished = true; _error.Visibility = Visibility.Collapsed; Render(); }
        catch (Exception exception) when (!(exception is OperationCanceledException)) { TeamSheetKit.Show(_error, TeamBackend.Translate(exception).Message); }
        finally { _working = false; if (IsOpen) _remove.IsEnabled = true; }
    }
}

/// <summary>
/// Edits a member's rights with one checkbox per known right and saves the resulting list through
/// TeamController.
/// </summary>
internal sealed class TeamRightsSheet : SheetContent
{
    private readonly TeamController _team;
    private readonly TeamSelection _selection;
    private readonly TeamMember _member;
    /// <summary>
    /// Maps each right in TeamRights.All to its checkbox, so Chosen and Toggle can look boxes up by
    /// right name.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _boxes = new();
    private readonly TextBlock _error = TeamSheetKit.Error();
    private readonly Button _save;
    private bool _working;

    public TeamRightsSheet(Window owner, TeamController team, TeamSelection selection, TeamMember member)
    {
        Owner = owner;
        _team = team;
        _selection = selection;
        _member = member;
        SheetSize = new Size(460, double.NaN);
        Title = L.F("Droits de %@", member.Name);
        StackPanel root = TeamSheetKit.Root();
        root.Children.Add(TeamSheetKit.TitleRow(Title, new InfoBubble(L.T("Droits d'un membre"), [("eye.slash", L.T("« Voir et copier les mots de passe » est une protection de confort : Priritro doit déchiffrer le mot de passe pour se connecter, un membre déterminé pourrait donc l'extraire.")), ("key", L.T("Si le membre perd le droit de créer, de modifier ou de supprimer, Priritro change la clé du dossier."))], false)));

        // When the folder state is missing, every checkbox is disabled, so the user can only
        // cancel or save the current state.
        TeamFolderState? folder = team.Folder(selection);
        // Boxes start from EffectiveRights, while Chosen later reads the stored Rights to keep
        // unknown entries.
        var effective = member.EffectiveRights;
        foreach (string right in TeamRights.All)
        {
            string label = TeamRights.Label(right);
            var box = new CheckBox
            {
                Name = "Right_" + right,
                IsChecked = effective.Contains(right),
                Margin = new Thickness(0, 0, 0, 8),
                IsEnabled = folder != null && TeamVault.CanChangeRight(folder, member, right),
                Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, FontSize = Typo.Body }
            };
            box.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.CheckBox");
            // Giving the automation name the label text makes assistive tools announce the same
            // wording the user reads.
            AutomationProperties.SetName(box, label);
            _boxes[right] = box;
            root.Children.Add(box);
        }
        root.Children.Add(_error);
        Button cancel = SheetParts.Button(L.T("Annuler"), null, "TeamCancel", false);
        cancel.Click += (_, _) => Close(false);
        _save = SheetParts.Button(L.T("Enregistrer"), null, "RightsSave", true);
        _save.Click += async (_, _) => await Save();
        root.Children.Add(TeamSheetKit.Buttons([], [cancel, _save]));
        Content = root;
        CancelButton = cancel;
        DefaultButton = _save;
    }

    internal List<string> Chosen()
    {
        // Collects checked known rights in TeamRights.All order, then appends any stored rights
        // that All does not contain, so they survive a save. Example: All = [view, edit], Rights =
        // [edit, x], only view checked gives [view, x]; null Rights counts as empty.
        var rights = new List<string>(TeamRights.All.Where(r => _boxes[r].IsChecked == true));
        rights.AddRange((_member.Rights ?? []).Where(r => !TeamRights.All.Contains(r)));
        return rights;
    }
    /// <summary>
    /// Returns false without changing anything for an unknown right or a disabled box; otherwise
    /// flips the box, with an unset box becoming checked.
    /// </summary>
    internal bool Toggle(string right)
    {
        if (!_boxes.TryGetValue(right, out CheckBox? box) || box.IsEnabled == false) return false;
        box.IsChecked = box.IsChecked != true;
        return true;
    }
    /// <summary>
    /// Exposes the same save path as the Save button to other code in the assembly.
    /// </summary>
    internal Task SaveForDebugAsync() => Save();
    private async Task Save()
    {
        if (_working) return;
        _working = true; _save.IsEnabled = false;
        // The sheet closes only after SetRightsAsync succeeds; on failure it stays open with the
        // message and Save is re-enabled.
        try { await _team.SetRightsAsync(_member.Id, Chosen(), _selection); Close(true); }
        catch (Exception exception) when (!(exception is OperationCanceledException)) { TeamSheetKit.Show(_error, TeamBackend.Translate(exception).Message); }
        finally { _working = false; if (IsOpen) _save.IsEnabled = true; }
    }
}

internal static class TeamElementExtensions
{
    /// <summary>
    /// Returns the element itself so a margin can be set inside a Children.Add call while keeping
    /// the element's own type.
    /// </summary>
    public static T WithMargin<T>(this T element, double left, double top, double right, double bottom) where T : FrameworkElement
    { element.Margin = new Thickness(left, top, right, bottom); return element; }
}
