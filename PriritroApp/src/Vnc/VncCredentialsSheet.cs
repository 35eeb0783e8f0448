/*
 * Builds an alert-style sheet that asks for the VNC password of a host and, when requested, a user
 * name, with an option to remember the password in the vault. The constructor lays out a tile,
 * title, message, input fields, checkbox and a Cancel/Connect button row, and its flags pick the
 * wording, which fields appear and where focus starts. Clicking Connect runs Accept, which
 * packages the typed values into Result, clears the password box and closes the sheet. AskAsync
 * shows the sheet, waits for it to close and then returns Result.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.Vnc;

public sealed class VncCredentialsSheet : UI.Sheets.SheetContent {
    private readonly TextBox _user;
    private readonly PasswordBox _password;
    private readonly CheckBox _remember;
    /// <summary>
    /// Assigned only in Accept, so on a new sheet it stays null when the user cancels.
    /// </summary>
    public VncTypedCredentials? Result { get; private set; }

    public VncCredentialsSheet(Window owner, string host, string user,
                               bool askUser, bool retry, bool canRemember) {
        _user = new TextBox { Name = "VncUser" };
        _password = new PasswordBox { Name = "VncPassword" };
        Owner = owner;
        SheetSize = new Size((double)FindResource("Alert.Width"), double.NaN);
        BackgroundKey = "Mac.AlertBackground";
        HasShadow = true;
        RimKey = "Mac.AlertRim";
        // L.F fills the %@ placeholder with the host name; retry switches to the wording for
        // rejected credentials.
        Title = retry ? L.F("Identifiants refusés par %@", host) : L.F("Connexion à %@", host);
        string message = askUser
            ? retry ? L.T("Saisissez de nouveau l'utilisateur et le mot de passe.") : L.T("Saisissez l'utilisateur et le mot de passe d'un compte autorisé sur cette machine.")
            : retry ? L.T("Saisissez de nouveau le mot de passe VNC.") : L.T("Saisissez le mot de passe VNC de cette machine.");

        var content = new StackPanel { Margin = new Thickness(22, 26, 18, 16) };
        content.Children.Add(new Priritro.App.UI.PriritroTile {
            Width = 52, Height = 52,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4.5, 0, 0, 0)
        });
        content.Children.Add(new TextBlock { Name = "AlertTitle", Text = Title, FontSize = Typo.Body, FontWeight = FontWeights.Bold,
                                             TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 22, 0, 0) }.Themed(
            TextBlock.ForegroundProperty, "Mac.SheetLabel"));
        content.Children.Add(new TextBlock { Name = "AlertMessage", Text = message, FontSize = Typo.Body,
                                             TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 14, 0) }.Themed(
            TextBlock.ForegroundProperty, "Mac.SheetLabel"));

        // Top margin of the first field: 25 for whichever field comes first. When the user field
        // is shown, it takes 25 and the password field after it gets 8.
        double top = 9 + 16;
        if (askUser) {
            _user.Text = user;
            content.Children.Add(Field(_user, L.T("Utilisateur"), top));
            top = 8;
        }
        _password.Style = (Style)FindResource("Alert.PasswordBox");
        content.Children.Add(Field(_password, L.T("Mot de passe"), top));
        // When canRemember is false the checkbox is disabled and stays unchecked, so Accept
        // records false.
        _remember = new CheckBox {
            Name = "VncRemember", Margin = new Thickness(-6, 8.5, 0, 0), IsEnabled = canRemember,
            Content = new TextBlock { Text = L.T("Mémoriser le mot de passe dans le coffre"),
                                      TextWrapping = TextWrapping.Wrap, FontSize = Typo.Body }
        };
        _remember.SetResourceReference(FrameworkElement.StyleProperty, "Alert.CheckBox");
        AutomationProperties.SetName(_remember, L.T("Mémoriser le mot de passe dans le coffre"));
        content.Children.Add(_remember);

        var connect = SheetParts.Button(L.T("Se connecter"), null, "AlertPrimary", true);
        var cancel = SheetParts.Button(L.T("Annuler"), null, "AlertSecondary", false);
        connect.Style = (Style)FindResource("Alert.DefaultButton");
        cancel.Style = (Style)FindResource("Alert.Button");
        foreach (Button b in new[] { connect, cancel })
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
        // askUser is captured so Accept reads the user box only when that box was shown.
        connect.Click += (_, _) => Accept(askUser);
        cancel.Click += (_, _) => Close(false);
        // Two equal star columns with a 7.5 gap, holding Cancel in column 0 and Connect in column
        // 2.
        var row = new Grid { Margin = new Thickness(8, 15.5, 11.5, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7.5) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(cancel);
        Grid.SetColumn(connect, 2);
        row.Children.Add(connect);
        content.Children.Add(row);

        Content = content;
        DefaultButton = connect;
        CancelButton = cancel;
        // The user box gets focus only when it is shown and arrives empty; otherwise typing starts
        // in the password box.
        InitialFocus = askUser && user.Length == 0 ? _user : _password;
    }

    /// <summary>
    /// Stacks the input and a placeholder TextBlock in one grid cell. The hint is not hit-testable,
    /// so clicks pass through to the input beneath it. The application resources are used because
    /// this static method has no instance FindResource.
    /// </summary>
    private static Grid Field(Control box, string placeholder, double top) {
        if (box is TextBox t) t.Style = (Style)Application.Current.FindResource("Alert.TextBox");
        AutomationProperties.SetName(box, placeholder);
        var hint = new TextBlock { Text = placeholder, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
                                   Margin = new Thickness(7, 0, 0, 0), FontSize = Typo.Body }.Themed(
            TextBlock.ForegroundProperty, "Mac.AlertPlaceholder");
        // Shows the hint only while the input is empty; the password box is checked through
        // SecurePassword.Length.
        void Sync() => hint.Visibility = box switch {
            TextBox x when x.Text.Length == 0 => Visibility.Visible,
            PasswordBox x when x.SecurePassword.Length == 0 => Visibility.Visible,
            _ => Visibility.Collapsed
        };
        if (box is TextBox tb) tb.TextChanged += (_, _) => Sync();
        if (box is PasswordBox pb) pb.PasswordChanged += (_, _) => Sync();
        // Initial call so a prefilled user name hides its hint from the start.
        Sync();
        var grid = new Grid { Margin = new Thickness(-6, top, -1, 0) };
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return grid;
    }

    private void Accept(bool askUser) {
        // The user name is trimmed, or set to empty when no user field was shown. The password is
        // taken as bytes through SecureInput.PasswordBytes, and the box is then cleared before the
        // sheet closes.
        Result = new VncTypedCredentials(askUser ? _user.Text.Trim() : "", SecureInput.PasswordBytes(_password), _remember.IsChecked == true);
        _password.Clear();
        Close(true);
    }

    /// <summary>
    /// Completes once the sheet closes and returns the credentials only if Connect was clicked.
    /// </summary>
    public async Task<VncTypedCredentials?> AskAsync() {
        await ShowAsync();
        return Result;
    }
}
