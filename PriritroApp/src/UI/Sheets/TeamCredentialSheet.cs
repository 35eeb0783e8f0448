using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Team;

namespace Priritro.App.UI.Sheets;

/// <summary>Création ou modification d'un identifiant partagé du catalogue.</summary>
internal sealed class TeamCredentialSheet : SheetContent
{
    private readonly TeamController _team;
    private readonly TeamSelection _selection;
    private readonly Credential? _existing;
    private readonly TextBox _name, _username, _domain;
    private readonly PasswordBox _password = new()
    {
        Name = "CredentialPassword",
        Style = (Style)Application.Current.FindResource("Sheet.PasswordBox"),
    };
    private readonly TextBlock _error = TeamSheetKit.Error();
    private readonly Button _save;
    private bool _working;

    public TeamCredentialSheet(Window owner, TeamController team, TeamSelection selection, Credential? existing)
    {
        Owner = owner;
        _team = team;
        _selection = selection;
        _existing = existing;
        SheetSize = new Size(440, double.NaN);
        Title = existing == null ? L.T("Nouvel identifiant partagé") : L.T("Modifier l'identifiant");

        var panel = TeamSheetKit.Root();
        panel.Children.Add(TeamSheetKit.TitleRow(Title));

        (Grid name, _name) = TeamSheetKit.Field(L.T("Nom"), "CredentialName");
        (Grid username, _username) = TeamSheetKit.Field(L.T("Utilisateur"), "CredentialUser");
        (Grid domain, _domain) = TeamSheetKit.Field(L.T("Domaine (facultatif)"), "CredentialDomain");
        username.Margin = domain.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(name);
        panel.Children.Add(username);
        panel.Children.Add(domain);

        // Le mot de passe se remplit au moment de la sauvegarde : il n'existe pas au clair dans le catalogue.
        _password.Margin = new Thickness(0, 10, 0, 0);
        _password.SetValue(AutomationProperties.NameProperty,
            existing == null ? L.T("Mot de passe") : L.T("Nouveau mot de passe (vide : inchangé)"));
        // Même repère « factice dans le champ » que le reste des feuilles : un placeholder dans un
        // PasswordBox se voit mal (il reste masqué), et un repère fixe garde un rappel permanent de
        // ce que vaut le champ avant qu'on le remplisse.
        var passwordHint = new TextBlock
        {
            Text = existing == null ? L.T("Mot de passe") : L.T("Nouveau mot de passe (vide : inchangé)"),
            Foreground = SheetParts.Tertiary,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 10, 0, 0),
        };
        // The hint shares the Grid cell with the PasswordBox and hides once anything is typed;
        // since it is not hit-testable, clicks reach the box.
        _password.PasswordChanged += (_, _) => passwordHint.Visibility = _password.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var passwordRow = new Grid();
        passwordRow.Children.Add(_password);
        passwordRow.Children.Add(passwordHint);
        panel.Children.Add(passwordRow);
        var generate = SheetParts.Button(L.T("Générer un mot de passe"), null, "CredentialGenerate");
        generate.Click += (_, _) => _password.Password = CredentialsWindow.GeneratePassword();
        panel.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                generate,
                new InfoBubble(L.T("Qui peut s'en servir ?"),
                    ("lock.fill", L.T("Chiffré sur ce PC avant de partir dans le dossier partagé. Les membres autorisés pourront s'en servir pour se connecter.")))
                    { Margin = new Thickness(6, 0, 0, 0) },
            },
        });

        panel.Children.Add(_error);

        var cancel = SheetParts.Button(L.T("Annuler"), null, "TeamCancel");
        cancel.Click += (_, _) => Close(false);
        _save = SheetParts.Button(L.T("Enregistrer"), null, "CredentialSave", primary: true);
        _save.Click += async (_, _) => await Save();
        panel.Children.Add(TeamSheetKit.Buttons(cancel, _save));

        Content = panel;
        DefaultButton = _save;
        CancelButton = cancel;
        InitialFocus = _name;

        if (existing != null)
        {
            _name.Text = existing.Name;
            _username.Text = existing.Username;
            _domain.Text = existing.Domain;
            // On ne déchiffre pas le secret pour pré-remplir le champ : il n'a aucune raison de
            // quitter le chiffrement juste pour afficher sa longueur à l'écran.
        }

        // The fields are filled before this handler is attached, so the explicit Update sets the
        // initial button state.
        _name.TextChanged += (_, _) => Update();
        Update();
    }

    /// <summary>
    /// Saving needs a non-blank name and no save already running, so a second click or Enter during
    /// the await does nothing.
    /// </summary>
    private void Update() => _save.IsEnabled = _name.Text.Trim().Length > 0 && !_working;

    private async Task Save()
    {
        _working = true; Update();
        // Editing reuses the existing Id and Notes so the save updates that entry instead of
        // adding one; Name, Username and Domain are then taken from the fields.
        var credential = _existing == null
            ? new Credential { Username = _username.Text }
            : new Credential { Id = _existing.Id, Notes = _existing.Notes,
                // Même règle pour les attributs libres que pour les notes : ce formulaire ne sait
                // pas les afficher, il les reprend donc tels quels.
                Extra = _existing.Extra == null ? null : new Dictionary<string, JsonElement>(_existing.Extra) };
        // Only the name is trimmed, matching the check in Update; username and domain are kept
        // exactly as typed.
        credential.Name = _name.Text.Trim();
        credential.Username = _username.Text;
        credential.Domain = _domain.Text;
        try
        {
            // An empty box is passed as null, which for an existing credential means keeping the
            // stored secret, as the field's label says; a new credential saved with an empty box
            // also gets null.
            await _team.SaveCredentialAsync(credential, _password.Password.Length == 0 ? null : _password.Password, _selection);
            Close(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            TeamSheetKit.Show(_error, TeamBackend.Translate(exception).Message);
        }
        finally
        {
            _working = false;
            // On success Close(true) has already closed the sheet, so only an open sheet has its
            // button state refreshed.
            if (IsOpen) Update();
        }
    }
}
