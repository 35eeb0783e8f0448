using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>
/// Edits a credential. Fields are column-filling TextBoxes in a two-column
/// grid, each with its label to the left and a placeholder hint that stays
/// until the user types. The password has inline reveal and generate
/// controls: masked by default, revealed on demand after authorization.
/// When reopened for an existing credential, the saved password is NOT
/// loaded into the field; reveal fills it after authorization.
/// </summary>
public sealed partial class CredentialEditor : SheetContent
{
    private readonly CredentialStore _store;
    private readonly Credential _credential;
    private readonly bool _isNew;

    private readonly TextBox _name = new() { Name = "NameBox" };
    private readonly TextBox _user = new() { Name = "UserBox" };
    private readonly TextBox _domain = new() { Name = "DomainBox" };
    private readonly TextBox _notes = new()
    {
        Name = "NotesBox",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinLines = 2,
        MaxLines = 4,
    };
    private readonly PasswordBox _password = new() { Name = "PasswordBox" };
    private readonly TextBox _revealedBox = new()
    {
        Name = "RevealedPasswordBox",
        Visibility = Visibility.Collapsed,
    };
    private readonly Button _save;
    private readonly Button _eye;
    private readonly TextBlock _failure = new()
    {
        Foreground = AppTheme.Brush("Sys.Red"),
        FontSize = Typo.Caption,
        Visibility = Visibility.Collapsed,
    };

    private bool _revealed;
    private bool _passwordChanged;

    /// <summary>When saved succeeded, this holds the edited or added credential.</summary>
    public Credential? Saved { get; private set; }

    public CredentialEditor(Window owner, CredentialStore store, Credential? credential)
    {
        Owner = owner;
        _store = store;
        _isNew = credential is null;
        // The editor works on a fresh Credential built from the given fields, so typing here never
        // mutates the caller's instance. No password is copied.
        _credential = credential is null
            ? new Credential()
            : new Credential
            {
                Id = credential.Id,
                Name = credential.Name,
                Username = credential.Username,
                Domain = credential.Domain,
                Notes = credential.Notes,
                Extra = credential.Extra,
            };

        SheetSize = SheetSizes.CredentialEditor;
        Title = _isNew ? L.T("Nouvel identifiant") : L.T("Modifier l'identifiant");

        // Fields column: label on the left, field on the right. Labels are
        // right-aligned; only "Notes" pins its label to the top of its field.
        var fields = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(),
            },
        };
        int row = 0;
        void Row(string label, FrameworkElement field, bool top = false, Control? target = null)
        {
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lab = SheetParts.Text(label);
            lab.HorizontalAlignment = HorizontalAlignment.Right;
            // Top-aligned rows: the label aligns with the field's top edge.
            lab.Margin = new Thickness(0, top ? 2 : 0, 8, 0);
            if (top)
            {
                lab.VerticalAlignment = VerticalAlignment.Top;
            }
            Grid.SetRow(lab, row);
            fields.Children.Add(lab);
            field.Margin = new Thickness(0, row == 0 ? 0 : 10, 0, 0);
            if (row > 0)
            {
                // Every row after the first has a 10-unit top margin on its field, and the label
                // gets the same offset. Example: the Notes row's label sits at 10 + 2 = 12.
                lab.Margin = new Thickness(0, 10 + (top ? 2 : 0), 8, 0);
            }
            Grid.SetRow(field, row);
            Grid.SetColumn(field, 1);
            fields.Children.Add(field);
            // The visible label doubles as the accessible name for screen readers and UI
            // automation.
            if ((target ?? field) is Control labelled)
            {
                AutomationProperties.SetName(labelled, label);
            }
            row++;
        }

        Row(L.T("Nom"), Field(_name, _credential.Name, L.T("ex. Serveurs HomeLAB")), target: _name);
        Row(L.T("Utilisateur"), Field(_user, _credential.Username, "root"), target: _user);
        Row(L.T("Domaine (RDP)"), Field(_domain, _credential.Domain, L.T("facultatif")), target: _domain);

        // Password: a masked PasswordBox and a revealed TextBox share one
        // cell; the placeholder ("inchangé") is overlaid and hidden as soon
        // as something is typed or the password is revealed.
        _password.Style = (Style)FindResource("Sheet.PasswordBox");
        _revealedBox.Style = (Style)FindResource("Sheet.TextBox");

        // A new credential has no saved password to keep, so its hint is empty. For an existing
        // credential, an empty field stands for "unchanged".
        var passwordHint = Hint(!_isNew ? L.T("inchangé") : "");
        // The check uses SecurePassword.Length, so no cleartext is needed to decide. The hint also
        // stays hidden while the password is revealed, even if that password is empty.
        void UpdatePasswordHint()
            => passwordHint.Visibility = _password.SecurePassword.Length == 0 && !_revealed
                ? Visibility.Visible
                : Visibility.Collapsed;
        _password.PasswordChanged += (_, _) =>
        {
            _passwordChanged = true;
            UpdatePasswordHint();
        };
        // Edits in the revealed box count as changes only while it is the visible field.
        // Programmatic fills made before _revealed is set are ignored.
        _revealedBox.TextChanged += (_, _) =>
        {
            if (_revealed)
            {
                _passwordChanged = true;
            }
        };

        var pwdStack = new Grid();
        pwdStack.Children.Add(_password);
        pwdStack.Children.Add(_revealedBox);
        pwdStack.Children.Add(passwordHint);

        // Eye + generation, docked at the right end of the field.
        _eye = SheetParts.IconButton("eye", L.T("Afficher (demande le mot de passe maître)"),
            16, null, "RevealButton");
        _eye.Click += async (_, _) =>
        {
            await ToggleRevealAsync();
            UpdatePasswordHint();
        };
        var gen = SheetParts.IconButton("wand.and.stars", L.T("Générer un mot de passe aléatoire"),
            15, null, "GenerateButton");
        gen.Click += (_, _) =>
        {
            // A generated password is shown at once, replacing any masked input. It is marked as
            // changed after Reveal, which does not set the flag itself.
            Reveal(CredentialsWindow.GeneratePassword(20));
            _passwordChanged = true;
            UpdatePasswordHint();
        };
        // Generation is docked first, so it sits rightmost with the eye to its left.
        var passwordField = new DockPanel();
        gen.Margin = new Thickness(8, 0, 0, 0);
        _eye.Margin = new Thickness(4, 0, 0, 0);
        // Docked children fill from the right in insertion order, so gen must be added before the
        // eye. The last child fills the remaining width.
        DockPanel.SetDock(gen, Dock.Right);
        DockPanel.SetDock(_eye, Dock.Right);
        passwordField.Children.Add(gen);
        passwordField.Children.Add(_eye);
        passwordField.Children.Add(pwdStack);
        Row(L.T("Mot de passe"), passwordField, target: _password);
        AutomationProperties.SetName(_revealedBox, L.T("Mot de passe"));

        // Notes: multi-line TextBox with a top-aligned label.
        _notes.Style = (Style)FindResource("Sheet.TextBox");
        _notes.Text = _credential.Notes;
        // Top-aligned content, 3,2,3,2 padding.
        _notes.MinHeight = 34;
        _notes.VerticalContentAlignment = VerticalAlignment.Top;
        _notes.Padding = new Thickness(3, 2, 3, 2);
        Row(L.T("Notes"), _notes, top: true);

        // Actions: SaveButton is the default, CancelButton the cancellation.
        _save = SheetParts.Button(_isNew ? L.T("Ajouter") : L.T("Enregistrer"), null, "SaveButton", true);
        _save.Click += (_, _) => Save();

        var cancel = SheetParts.Button(L.T("Annuler"), null, "CancelButton", false);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => Close(false);

        // Saving requires a username with at least one non-whitespace character.
        _user.TextChanged += (_, _) => _save.IsEnabled = _user.Text.Trim().Length > 0;
        // This sets the initial state, because TextChanged has not fired for the preloaded text.
        _save.IsEnabled = _user.Text.Trim().Length > 0;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(cancel);
        actions.Children.Add(_save);

        DefaultButton = _save;
        CancelButton = cancel;
        InitialFocus = _name;

        // Layout: title, fields column, failure message, then the actions.
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(SheetParts.Text(Title, Typo.Body, null, FontWeights.Bold));
        fields.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(fields);
        _failure.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(_failure);
        actions.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(actions);
        Content = stack;

        // Closing wipes both password fields, whether the dialog was saved or cancelled.
        Closed += (_, _) => Forget();
    }

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = SheetParts.Tertiary,
        IsHitTestVisible = false,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 0, 0),
    };

    private Grid Field(TextBox box, string value, string placeholder)
    {
        box.Style = (Style)FindResource("Sheet.TextBox");
        box.Text = value;
        var hint = Hint(placeholder);
        void UpdateHint() => hint.Visibility = box.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        box.TextChanged += (_, _) => UpdateHint();
        UpdateHint();
        var g = new Grid();
        g.Children.Add(box);
        g.Children.Add(hint);
        return g;
    }

    private void Reveal(string text)
    {
        // The text is set while _revealed is still false on a first reveal, so the TextChanged
        // handler does not count this fill as a user edit.
        _revealedBox.Text = text;
        _password.Clear();
        _revealed = true;
        _revealedBox.Visibility = Visibility.Visible;
        _password.Visibility = Visibility.Collapsed;
        _eye.Content = SheetParts.Symbol("eye.slash", 16, AppTheme.Brush("Mac.SheetTint"));
        _eye.ToolTip = L.T("Masquer");
    }

    private void Hide()
    {
        // Hiding moves the revealed text back into the masked box, so the value survives toggling.
        // The visible copy is then wiped.
        _password.Password = _revealedBox.Text;
        _revealedBox.Clear();
        _revealed = false;
        _revealedBox.Visibility = Visibility.Collapsed;
        _password.Visibility = Visibility.Visible;
        _eye.Content = SheetParts.Symbol("eye", 16, AppTheme.Brush("Mac.SheetTint"));
        _eye.ToolTip = L.T("Afficher (demande le mot de passe maître)");
    }

    private async Task ToggleRevealAsync()
    {
        if (_revealed)
        {
            Hide();
            return;
        }

        // Revealing requires authorization first.
        var context = _credential.Name.Length == 0 ? _credential.Username : _credential.Name;
        if (!await CredentialAccess.AuthorizeAsync(Owner, L.F("afficher le mot de passe de « %@ »", context)))
        {
            return;
        }

        // The stored password is fetched only for an existing credential whose field is empty and
        // untouched. Otherwise the reveal shows what the user typed, so pending edits are never
        // replaced by the saved value.
        if (!_passwordChanged && _password.SecurePassword.Length == 0 && !_isNew)
        {
            // The buffer is disposed when this block exits. A missing stored password reveals as
            // an empty string.
            using var clear = _store.Password(_credential.Id);
            Reveal(clear is null ? "" : System.Text.Encoding.UTF8.GetString(clear.ReadOnlySpan));
            // Reveal does not count as modification: the box contains the current value.
            _passwordChanged = false;
            return;
        }

        // Reveal what was typed, keeping the current modification state.
        var wasChanged = _passwordChanged;
        // The UTF-8 copy of the typed password is disposed as soon as the reveal has taken its
        // text.
        using (var clear = CredentialsWindow.PasswordUtf8(_password))
        {
            Reveal(System.Text.Encoding.UTF8.GetString(clear.ReadOnlySpan));
        }
        _passwordChanged = wasChanged;
    }

    /// <summary>Clear every clear-password buffer in the open window.</summary>
    private void Forget()
    {
        _password.Clear();
        _revealedBox.Clear();
    }
}
