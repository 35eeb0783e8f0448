/*
 * Shows a modal prompt for HTTP authentication credentials and hands back what was typed. The
 * constructor builds the icon, title, message, two input fields and a Cancel/Connect row. Connect
 * stores HttpCredentials in Result before closing with true, and Cancel closes with false and
 * leaves Result null. Callers await AskAsync to get that value.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.Browser;

/// <summary>Identifiants saisis pour une authentification HTTP.</summary>
public sealed record HttpCredentials(string User, string Password);

/// <summary>
/// Authentification HTTP : feuille de style macOS.
/// L'indicateur de non-chiffrement est un triangle orange posé sur l'icône.
/// </summary>
public sealed class HttpAuthenticationSheet : SheetContent
{
    private readonly TextBox _user = new() { Name = "HttpUser" };
    private readonly PasswordBox _password = new() { Name = "HttpPassword" };

    public HttpCredentials? Result { get; private set; }

    public HttpAuthenticationSheet(Window owner, string title, string message, bool unencrypted)
    {
        Owner = owner;
        SheetSize = new(324, double.NaN); // NaN → hauteur du contenu
        Title = title;

        var stack = new StackPanel { Margin = new(18, 36, 22, 17) };

        // The tile and the warning share one grid cell, and the negative right and bottom margins
        // of 6 and 4 px push the triangle past the tile's lower right corner.
        var icon = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Margin = new(4, 0, 0, 0) };
        icon.Children.Add(new PriritroTile { Width = 52, Height = 52 });
        if (unencrypted) // le triangle porte le message de sécurité
        {
            var warning = new SfSymbol
            {
                Symbol = "exclamationmark.triangle.fill",
                Width = 22, Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(0, 0, -6, -4),
            };
            // A resource reference, not a fixed brush, so the tint changes if Sys.Orange is
            // replaced.
            warning.SetResourceReference(SfSymbol.TintProperty, "Sys.Orange");
            icon.Children.Add(warning);
        }
        stack.Children.Add(icon);

        stack.Children.Add(new TextBlock
        {
            Name = "AlertTitle", Text = title, FontSize = Typo.Body, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 15, 0, 0),
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));

        stack.Children.Add(new TextBlock
        {
            Name = "AlertMessage", Text = message, FontSize = Typo.Body,
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 14, 0),
        }.Themed(TextBlock.ForegroundProperty, "Mac.SheetLabel"));

        // The last argument is the top margin: 27 px above the user field, 8 px above the password
        // field.
        stack.Children.Add(Field(_user, L.T("Utilisateur"), 27));

        // Field styles only TextBox inputs, so the password box gets its style and height here.
        _password.Style = (Style)FindResource("Sheet.PasswordBox");
        _password.Height = 24;
        stack.Children.Add(Field(_password, L.T("Mot de passe"), 8));

        var primary = SheetParts.Button(L.T("Se connecter"), style: "AlertPrimary", preferred: true);
        var secondary = SheetParts.Button(L.T("Annuler"), style: "AlertSecondary");
        foreach (var b in new[] { primary, secondary })
            { b.Height = 28; b.HorizontalAlignment = HorizontalAlignment.Stretch; }
        primary.Click += (_, _) =>
        {
            // Credentials are captured before Clear runs; otherwise Result would hold an empty
            // password.
            Result = new(_user.Text, _password.Password);
            _password.Clear();
            Close(true);
        };
        secondary.Click += (_, _) => Close(false);

        // The middle column is an 18 px gutter. Secondary stays in the default column 0 and
        // primary goes to column 2, which puts Cancel on the left and Connect on the right, each
        // stretched to an equal width.
        var actions = new Grid { Margin = new(8, 17, 4, 0) };
        actions.ColumnDefinitions.Add(new());
        actions.ColumnDefinitions.Add(new() { Width = new(18) });
        actions.ColumnDefinitions.Add(new());
        actions.Children.Add(secondary);
        Grid.SetColumn(primary, 2);
        actions.Children.Add(primary);
        stack.Children.Add(actions);

        Content = stack;
        DefaultButton = primary;
        CancelButton = secondary;
        InitialFocus = _user;
    }

    /// <summary>
    /// Le placeholder est dessiné au-dessus du champ.
    /// </summary>
    private static Grid Field(Control box, string placeholder, double top)
    {
        if (box is TextBox tb)
        {
            tb.Style = (Style)Application.Current.FindResource("Sheet.RoundedTextBox");
            tb.Height = 24;
        }
        AutomationProperties.SetName(box, placeholder);

        // The hint is added to the grid after the input so it draws on top. Because
        // IsHitTestVisible is false, clicks still reach the input underneath.
        var hint = new TextBlock
        {
            Text = placeholder, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(7, 0, 0, 0),
            FontSize = Typo.Body, Foreground = SheetParts.Tertiary,
        };
        void Sync()
        {
            // A PasswordBox is measured through SecurePassword. Any other control counts as
            // non-empty, so its hint stays collapsed.
            bool empty = box is TextBox t ? t.Text.Length == 0
                       : box is PasswordBox p ? p.SecurePassword.Length == 0
                       : false;
            hint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }
        if (box is TextBox t2) t2.TextChanged += (_, _) => Sync();
        if (box is PasswordBox p2) p2.PasswordChanged += (_, _) => Sync();
        // Runs once before any change event so the hint starts out in the right state.
        Sync();

        // le recadrage à -7 hérite du contrôle ; l'invite reste alignée sur son texte.
        var g = new Grid { Margin = new(-7, top, -10, 0) };
        g.Children.Add(box);
        g.Children.Add(hint);
        return g;
    }

    /// <summary>
    /// Returns Result once ShowAsync completes: the typed credentials after Connect, or null after
    /// Cancel.
    /// </summary>
    public async Task<HttpCredentials?> AskAsync()
    {
        await ShowAsync();
        return Result;
    }
}
