/*
 * Builds and runs the sheet where the user picks a key type, file name, comment and protection for
 * a new SSH key, then records in Outcome how the key is to be made. The constructor lays out a
 * two-column form through the local Add helper. It wires the type list, name box and passphrase
 * radios to Update, which shows either the passphrase choice or the security-key options and
 * enables Create only for a non-blank name. CreateAsync reads the form: security-key types and
 * passphrase-protected keys only yield a result that describes a terminal run, and the sheet
 * closes at once. An unprotected key is generated here through the store before closing, and store
 * or file access errors stay on the sheet in the red error line.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;

namespace Priritro.App.UI;

/// <summary>Sheet for generating a new SSH key pair.</summary>
public sealed class GenerateKeySheet : SheetContent
{
    /// <summary>
    /// Key store used to suggest free file names, show the target folder, check names through
    /// PathForFileName and generate unprotected keys.
    /// </summary>
    private readonly SshKeyStore _store;

    private readonly ComboBox _type;
    private readonly TextBox _name;
    private readonly TextBox _comment;
    private readonly RadioButton _withPhrase, _withoutPhrase;
    private readonly CheckBox _resident;
    private readonly CheckBox _requirePin;
    private readonly TextBlock _advice;
    private readonly TextBlock _error;
    private readonly TextBlock _protectionLabel;
    private readonly TextBlock _securityKeyLabel;
    private readonly StackPanel _protection;
    private readonly StackPanel _securityKeyOptions;
    private readonly StackPanel _securityKeyHelp;
    private readonly Button _create;
    /// <summary>
    /// Type that was selected before the latest change. The type handler compares the name box with
    /// this type's suggestions to decide whether the name may be replaced.
    /// </summary>
    private KeyGenerationType _current;
    /// <summary>
    /// True while an unprotected key is being generated. It keeps Create disabled and makes further
    /// presses return early.
    /// </summary>
    private bool _working;

    /// <summary>The result of the form.</summary>
    public Result? Outcome { get; private set; }
    /// <summary>
    /// Each closing path of CreateAsync sets exactly one of these three cases. Outcome stays null
    /// when the sheet is cancelled.
    /// </summary>
    public abstract record Result
    {
        public sealed record Created(string Path) : Result;
        public sealed record InTerminal(KeyGenerationType Type, string FileName, string Comment) : Result;
        public sealed record SecurityKeyInTerminal(string FileName, string Comment, bool Resident,
            bool VerifyRequired) : Result;
    }

    /// <summary>The filename field, for the UI tests.</summary>
    public TextBox NameBox
    {
        get { return _name; }
    }

    public GenerateKeySheet(Window owner, SshKeyStore store)
    {
        Owner = owner;
        _store = store;
        SheetSize = new Size(520, double.NaN);
        Title = L.T("Générer une clé SSH");

        StackPanel panel = new()
        {
            Margin = new Thickness(20)
        };
        panel.Children.Add(SheetParts.Text(Title,
            size: Typo.Title3, brush: SheetParts.Label, weight: FontWeights.Bold));

        Grid form = new() { Margin = new Thickness(0, 14, 0, 0) };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition());
        // Next free grid row. The local Add function places each label and value pair at this row
        // and then advances it.
        int row = 0;

        _type = new ComboBox
        {
            Style = (Style)FindResource("Sheet.PopUp"),
            Name = "TypeBox",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The choice offered depends on what the installed ssh can generate: offering a key type
        // it does not support would only fail once the key is generated.
        foreach (KeyGenerationType type in SecurityKeys.Offered(SecurityKeys.OpenSshSupported))
            _type.Items.Add(new ComboBoxItem { Content = KeyGenerationTypes.Label(type), Tag = type });
        // Set before the SelectionChanged handler is attached further down, so this initial choice
        // does not run the renaming logic.
        _type.SelectedIndex = 0;
        Add(L.T("Type"), _type);

        (Grid fileRow, _name) = Field(store.SuggestFreeName(KeyGenerationType.Ed25519),
            "id_ed25519_serveur", "FileNameBox");
        // The name box starts with a free name that the store suggests for Ed25519, whatever type
        // the list shows first.
        Add(L.T("Nom du fichier"), fileRow);

        (Grid commentRow, _comment) = Field(SshKeyStore.DefaultComment, "", "CommentBox");
        Add(L.T("Commentaire"), commentRow);

        StackPanel protection = new();
        // Appending this instance's hash code ties the radio group name to this sheet, so radios
        // in another sheet instance with a different hash are not grouped with these.
        string group = "Protection" + GetHashCode();
        _withPhrase = Radio(L.T("Avec une phrase secrète (recommandé)"), group, "WithPassphrase");
        _withoutPhrase = Radio(L.T("Sans phrase secrète"), group, "WithoutPassphrase");
        _withoutPhrase.Margin = new Thickness(0, 4, 0, 0);
        // Passphrase protection is the default choice.
        _withPhrase.IsChecked = true;
        protection.Children.Add(_withPhrase);
        protection.Children.Add(_withoutPhrase);
        _protection = protection;
        _protectionLabel = Add(L.T("Protection"), protection);

        _resident = Check(L.T("Clé résidente (enregistrée aussi dans la clé de sécurité)"), "ResidentCheck");
        _requirePin = Check(L.T("Exiger le code PIN de la clé à chaque utilisation"), "RequirePinCheck");
        _requirePin.Margin = new Thickness(0, 6, 0, 0);
        TextBlock pinHint = SheetParts.Text(
            L.T("La clé de sécurité doit avoir un code PIN configuré ; sinon, la création échoue."),
            size: Typo.Caption, brush: SheetParts.Secondary);
        pinHint.TextWrapping = TextWrapping.Wrap;
        pinHint.Margin = new Thickness(0, 4, 0, 0);
        StackPanel securityKeyOptions = new();
        securityKeyOptions.Children.Add(_resident);
        securityKeyOptions.Children.Add(_requirePin);
        securityKeyOptions.Children.Add(pinHint);
        _securityKeyOptions = securityKeyOptions;
        // The security-key options row has an empty label. Its header is kept so Update can hide
        // it along with the options.
        _securityKeyLabel = Add("", _securityKeyOptions);

        panel.Children.Add(form);

        _advice = SheetParts.Text("", size: Typo.Caption);
        _advice.TextWrapping = TextWrapping.Wrap;
        _advice.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(_advice);

        _securityKeyHelp = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        string[] steps =
        [
            L.T("Branchez votre clé de sécurité (YubiKey ou autre clé FIDO2) avant de cliquer sur " +
                "« Créer ». Un terminal s'ouvre, puis une fenêtre de sécurité de Windows vous demande " +
                "de toucher la clé quand elle clignote et de saisir son code PIN si elle en a un."),
            L.T("Le fichier créé ne sert à rien sans la clé : elle doit être branchée et touchée à " +
                "chaque connexion. Cette option est facultative, vos autres clés ne changent pas."),
            L.T("Une clé « résidente » est aussi enregistrée dans la clé de sécurité, ce qui permet " +
                "de la retrouver sur un autre PC. À ne cocher que si la clé est protégée par un code " +
                "PIN : sinon, quiconque la trouve pourrait s'en servir.")
        ];
        foreach (string step in steps)
        {
            TextBlock item = SheetParts.Text(step, size: Typo.Caption, brush: SheetParts.Secondary);
            item.TextWrapping = TextWrapping.Wrap;
            // The first step has no top gap, and each later one sits 6 below the previous.
            item.Margin = new Thickness(0, _securityKeyHelp.Children.Count == 0 ? 0 : 6, 0, 0);
            _securityKeyHelp.Children.Add(item);
        }
        // Stays hidden until Update finds that a security-key type is selected.
        _securityKeyHelp.Visibility = Visibility.Collapsed;
        panel.Children.Add(_securityKeyHelp);

        TextBlock location = SheetParts.Text(
            L.F("Le fichier est créé dans %@. Une clé existante n'est jamais écrasée.",
                store.DisplayPath(store.Directory)),
            size: 10, brush: SheetParts.Secondary);
        location.TextWrapping = TextWrapping.Wrap;
        location.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(location);

        _error = SheetParts.Text("", size: Typo.Callout, brush: AppTheme.Brush("Sys.RedBrush"));
        _error.TextWrapping = TextWrapping.Wrap;
        _error.Name = "GeneratorError";
        _error.Visibility = Visibility.Collapsed;
        _error.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(_error);

        Button cancel = SheetParts.Button(L.T("Annuler"), key: "GeneratorCancel");
        // Cancel closes with false and leaves Outcome null.
        cancel.Click += (_, _) => Close(false);
        cancel.Margin = new Thickness(0, 0, 8, 0);

        _create = SheetParts.Button(L.T("Créer"), key: "CreateKeyButton", prominent: true);
        // The returned task is not awaited. CreateAsync shows store and file access errors on the
        // sheet itself.
        _create.Click += (_, _) => CreateAsync();

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_create);
        panel.Children.Add(buttons);

        CancelButton = cancel;
        DefaultButton = _create;
        InitialFocus = _name;
        Content = panel;

        // The file name follows the type only if the user has not edited it. If the box still
        // holds the previous type's default file name or its free suggestion, it is replaced by
        // the suggestion for the new type. A custom name the user typed is kept, and _current is
        // then moved on so the next change compares against this type.
        _type.SelectionChanged += (_, _) =>
        {
            KeyGenerationType selected = CurrentType;
            if (_name.Text.Trim() == KeyGenerationTypes.DefaultFileName(_current)
                || _name.Text.Trim() == _store.SuggestFreeName(_current))
                _name.Text = _store.SuggestFreeName(selected);
            _current = selected;
            Update();
        };
        _name.TextChanged += (_, _) => Update();
        _withPhrase.Checked += (_, _) => Update();
        _withoutPhrase.Checked += (_, _) => Update();
        // Runs once so the initial visibility, advice text and Create state match the default type
        // and passphrase choice.
        Update();

        // Appends one auto-height row, with a right-aligned label in column 0 and the value in
        // column 1. The first row gets smaller top margins. The label also becomes the automation
        // name of Control values, and the header is returned so callers can hide it.
        TextBlock Add(string label, FrameworkElement value)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock header = SheetParts.Text(label);
            header.HorizontalAlignment = HorizontalAlignment.Right;
            header.VerticalAlignment = VerticalAlignment.Top;
            header.Margin = new Thickness(0, row == 0 ? 2 : 10, 8, 0);
            Grid.SetRow(header, row);
            form.Children.Add(header);
            value.Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 0);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            form.Children.Add(value);
            if (value is Control) AutomationProperties.SetName(value, label);
            row++;
            return header;
        }
    }

    /// <summary>Presses the create button, for the UI tests.</summary>
    public void PressCreate()
    {
        // Takes the same path as the button click, and the task is not awaited here either.
        CreateAsync();
    }

    /// <summary>The security-key options, for the UI tests.</summary>
    public void SetSecurityKeyOptions(bool resident, bool requirePin)
    {
        _resident.IsChecked = resident;
        _requirePin.IsChecked = requirePin;
    }

    /// <summary>Selects the key type, for the UI tests.</summary>
    public void SetType(KeyGenerationType type)
    {
        // Finds the item whose Tag holds the requested type. Changing the selection runs the type
        // handler, which may rename the file and then calls Update.
        _type.SelectedIndex = _type.Items.Cast<ComboBoxItem>().ToList()
            .FindIndex(i => (KeyGenerationType)i.Tag == type);
    }

    /// <summary>Selects the protection, for the UI tests.</summary>
    public void SetProtected(bool value)
    {
        (value ? _withPhrase : _withoutPhrase).IsChecked = true;
    }

    private KeyGenerationType CurrentType
    {
        // Each item's Tag holds its KeyGenerationType, set when the list was filled in the
        // constructor.
        get { return (KeyGenerationType)((ComboBoxItem)_type.SelectedItem).Tag; }
    }

    private static CheckBox Check(string text, string name)
    {
        CheckBox result = new()
        {
            Name = name,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = Typo.Body },
        };
        // Set as a resource reference, so the style is looked up through the element's resources
        // rather than resolved once here.
        result.SetResourceReference(StyleProperty, "Sheet.CheckBox");
        AutomationProperties.SetName(result, text);
        return result;
    }

    /// <summary>
    /// Recomputes everything that depends on the form. It is called after type, name and passphrase
    /// changes, and before and after key generation.
    /// </summary>
    private void Update()
    {
        bool securityKey = SecurityKeys.IsSecurityKey(CurrentType);
        // A security key has no passphrase at all, so the passphrase choice is hidden for it.
        _protectionLabel.Visibility = _protection.Visibility =
            securityKey ? Visibility.Collapsed : Visibility.Visible;
        _securityKeyLabel.Visibility = _securityKeyOptions.Visibility =
            securityKey ? Visibility.Visible : Visibility.Collapsed;
        _securityKeyHelp.Visibility = securityKey ? Visibility.Visible : Visibility.Collapsed;
        _advice.Visibility = securityKey ? Visibility.Collapsed : Visibility.Visible;
        // The advice turns orange and warns when no passphrase is chosen. For security keys it is
        // hidden whatever the radios say.
        bool withPhrase = _withPhrase.IsChecked == true;
        _advice.Text = withPhrase
            ? L.T("ssh-keygen s'ouvre dans un terminal pour que vous saisissiez la phrase secrète : " +
                  "elle ne passe jamais par Priritro.")
            : L.T("Une clé sans phrase secrète donne accès à vos serveurs à quiconque copie le fichier.");
        _advice.Foreground = withPhrase ? SheetParts.Secondary : AppTheme.Brush("Sys.OrangeBrush");
        // Create is enabled only with a non-blank name while no generation is running. For
        // example, a name made only of spaces keeps it disabled.
        _create.IsEnabled = !_working && _name.Text.Trim().Length > 0;
    }

    private static (Grid row, TextBox box) Field(string value, string placeholder, string name)
    {
        TextBox box = new()
        {
            Text = value,
            Style = (Style)System.Windows.Application.Current.FindResource("Sheet.TextBox"),
            Name = name,
            Height = 22
        };
        // The greyed placeholder that a TextBox does not offer.
        TextBlock hint = new()
        {
            Text = placeholder,
            Foreground = SheetParts.Tertiary,
            IsHitTestVisible = false,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The hint shows only while the box is empty. IsHitTestVisible false on the hint lets
        // clicks reach the box beneath it.
        void Refresh()
        { hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; }
        box.TextChanged += (_, _) => Refresh();
        // Called once so that a field created with text starts with the hint hidden.
        Refresh();
        // Box and hint share the single cell of a plain Grid, so the hint is drawn over the box.
        Grid grid = new();
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return (grid, box);
    }

    /// <summary>
    /// Parsed on the first Radio call and then shared by every radio button this class creates.
    /// </summary>
    private static Style? _radioStyle;
    /// <summary>The radio buttons get their own template so that the sheet's colours draw them.</summary>
    private static RadioButton Radio(string text, string group, string name)
    {
        // The template draws a disc that fills and shows a dot when checked, plus a ring when
        // keyboard-focused. Its colours come from dynamic resources.
        _radioStyle ??= (Style)XamlReader.Parse(
            """
            <Style TargetType="RadioButton" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <Setter Property="FocusVisualStyle" Value="{x:Null}" />
              <Setter Property="Foreground" Value="{DynamicResource Mac.SheetLabel}" />
              <Setter Property="FontSize" Value="13" />
              <Setter Property="Template">
                <Setter.Value>
                  <ControlTemplate TargetType="RadioButton">
                    <Grid Background="Transparent">
                      <Grid.ColumnDefinitions><ColumnDefinition Width="Auto" /><ColumnDefinition Width="*" /></Grid.ColumnDefinitions>
                      <Grid Width="14" Height="14" VerticalAlignment="Center" Margin="0,0,6,0">
                        <Ellipse x:Name="Ring" Margin="-3" Stroke="{DynamicResource Mac.SheetFocusRing}" StrokeThickness="2" Visibility="Collapsed" />
                        <Ellipse x:Name="Disc" Fill="{DynamicResource Mac.SheetButton}" Stroke="{DynamicResource Mac.SheetFieldBorder}" StrokeThickness="1" />
                        <Ellipse x:Name="Dot" Width="6" Height="6" Fill="{DynamicResource Mac.TextOnAccent}" Visibility="Collapsed" />
                      </Grid>
                      <ContentPresenter Grid.Column="1" VerticalAlignment="Center" />
                    </Grid>
                    <ControlTemplate.Triggers>
                      <Trigger Property="IsChecked" Value="True">
                        <Setter TargetName="Disc" Property="Fill" Value="{DynamicResource Mac.SheetSelected}" />
                        <Setter TargetName="Disc" Property="Stroke" Value="{x:Null}" />
                        <Setter TargetName="Dot" Property="Visibility" Value="Visible" />
                      </Trigger>
                      <Trigger Property="IsKeyboardFocused" Value="True">
                        <Setter TargetName="Ring" Property="Visibility" Value="Visible" />
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>
            """);
        RadioButton result = new() { Content = text, GroupName = group, Name = name, Style = _radioStyle };
        AutomationProperties.SetName(result, text);
        return result;
    }

    private async Task CreateAsync()
    {
        // Returns while an unprotected key is still being generated, so repeated presses start no
        // second run.
        if (_working) return;
        _error.Visibility = Visibility.Collapsed;
        string name = _name.Text.Trim(), comment = _comment.Text.Trim();
        KeyGenerationType type = CurrentType;
        try
        {
            if (SecurityKeys.IsSecurityKey(type))
            {
                // A security key has no passphrase: ssh-keygen asks for the key's own PIN
                // and then waits for it to be touched.
                _store.PathForFileName(name);
                // PathForFileName is called above and its return value is discarded. If it throws,
                // the exception reaches the catch clauses below and the sheet stays open with no
                // Outcome set.
                Outcome = new Result.SecurityKeyInTerminal(name, comment,
                    _resident.IsChecked == true, _requirePin.IsChecked == true);
                Close(true);
                return;
            }
            if (_withPhrase.IsChecked == true)
            {
                // ssh-keygen asks for the passphrase itself over the terminal: it never
                // goes through Priritro.
                _store.PathForFileName(name);
                // Same check as in the security-key branch. Here the result only carries type,
                // name and comment, since ssh-keygen asks for the passphrase in the terminal.
                Outcome = new Result.InTerminal(type, name, comment);
                Close(true);
                return;
            }
            // Set before the await so that Update disables Create for the whole generation.
            _working = true;
            Update();
            SshKeyInfo created = await _store.GenerateUnprotectedAsync(type,
                name, comment);
            // Uses the path the store reports, or the store directory joined with the typed name
            // when no info or no path comes back.
            Outcome = new Result.Created(created?.Path ?? Path.Combine(_store.Directory, name));
            Close(true);
        }
        catch (SshKeyException exception) { _error.Text = exception.Message; _error.Visibility = Visibility.Visible; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { _error.Text = SystemMessage.For(exception); _error.Visibility = Visibility.Visible; }
        finally
        {
            // Runs after every path, including the early returns after Close. This clears the flag
            // and re-enables Create when the sheet stays open after an error.
            _working = false;
            Update();
        }
    }
}
