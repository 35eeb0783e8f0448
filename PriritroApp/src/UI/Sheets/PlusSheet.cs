/*
 * Builds the Priritro+ support sheet: a fixed introduction and list of perks, then a license group
 * whose rows are rebuilt from the current license state, plus a footer with only a Close button.
 * RefreshLicense is the single rebuild point. The constructor calls it, passes it to
 * PlusLicense.Watch, and both async actions call it before and after their awaited call. Busy
 * state comes from the sheet's own flag combined with the shared license manager. The last error
 * message is kept in _error between rebuilds. A successful activation clears the code box and
 * shows a timed thanks overlay over the whole sheet. Closing the sheet cancels the token handed to
 * online activation.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.Core.Localization;
using Priritro.Core.Plus;

namespace Priritro.App.UI.Sheets;

// Feuille Priritro+ : licence facultative de soutien, un seul exemplaire ouvert.
public sealed class PlusSheet : SheetContent
{
    /// <summary>
    /// Number of days substituted into the early-access perk text.
    /// </summary>
    private const int EarlyAccessDays = 15;
    // Prix affiché de la licence.
    private static string PriceLabel => L.T("21 €");

    /// <summary>
    /// Parsed once. TryCreate yields null for a malformed string, and FreeRows shows the purchase
    /// button only when this is non-null and its scheme is https.
    /// </summary>
    private static readonly Uri? PurchaseUri = Uri.TryCreate(
        "https://payhip.com/b/PRODUCT_ID", UriKind.Absolute, out var uri) ? uri : null;

    private readonly Grid _root = new();
    private readonly GroupedForm _form = new();
    /// <summary>
    /// Section returned by the form for the license group; RefreshLicense clears it and refills it
    /// on each rebuild.
    /// </summary>
    private readonly StackPanel _licenseRows;
    /// <summary>
    /// Built once and reused across rebuilds. RefreshLicense must detach it from its previous row
    /// before adding it again.
    /// </summary>
    private readonly Grid _codeField;
    private readonly TextBox _codeBox;
    private readonly Button _close;
    /// <summary>
    /// Its token goes only to the online activation call; OnClosing cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>
    /// True while this sheet's own activation or deactivation is running. Busy also takes the
    /// license manager's state into account.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message from the last failed action. It persists across rebuilds until the next action
    /// clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The thanks overlay currently shown, or null. It prevents a second overlay and lets Dismiss
    /// run only once.
    /// </summary>
    private Grid? _thanks;
    /// <summary>
    /// Activate button from the latest FreeRows rebuild, so OnCodeChanged updates the button that
    /// is actually visible.
    /// </summary>
    private Button? _activate;

    public PlusSheet(Window owner)
    {
        Owner = owner;
        // Fixed width of 560; the height is passed as NaN.
        SheetSize = new Size(560, double.NaN);
        Title = "Priritro+";

        (_codeField, _codeBox) = CodeField();
        // Runs before the license section is created, so the intro and perks sections come first
        // in the form.
        BuildStatic();
        _licenseRows = _form.Section(L.T("Licence"));

        var scroll = new ScrollViewer
        {
            // Même ScrollViewer que les autres feuilles.
            Content = _form,
            Style = (Style)Application.Current.FindResource("Sheet.ScrollViewer"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Row 0 takes the remaining space for the scrolling form. Row 1 sizes to the footer
        // buttons. The thanks overlay later spans both rows.
        _root.RowDefinitions.Add(new RowDefinition());
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.Children.Add(scroll);

        // Boutons du pied de feuille : Fermer seul ; les actions de
        // licence sont sur les lignes.
        _close = SheetParts.Button(L.T("Fermer"), null, "PlusClose");
        _close.MinWidth = 70;
        _close.Click += (_, _) => Close(true);
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 4, 20, 16),
        };
        buttons.Children.Add(_close);
        Grid.SetRow(buttons, 1);
        _root.Children.Add(buttons);

        Content = _root;
        // Le pied de feuille Fermer : ESC le déclenche.
        CancelButton = _close;
        // The first rebuild happens before IsOpen is true, so the focus restore inside
        // RefreshLicense is skipped here.
        RefreshLicense();
        // Hands this sheet and RefreshLicense to PlusLicense.Watch, so the license rows can be
        // rebuilt from outside the sheet's own actions.
        PlusLicense.Watch(this, RefreshLicense);
    }

    // Depuis la fenêtre principale, la feuille est gérée par MainWindow.OpenPlus() ;
    // ailleurs, une feuille déjà ouverte est réactivée au lieu d'en créer une seconde.
    public static PlusSheet Open(Window owner)
    {
        // With the main window as owner, the sheet's lifetime is left to MainWindow, and its
        // PlusView is returned.
        if (owner is MainWindow main)
        {
            main.OpenPlus();
            return main.PlusView;
        }
        // For other owners, reuse the first PlusSheet the host reports as open for that owner, so
        // only one is ever shown.
        var existing = SheetHost.OpenSheets(owner).OfType<PlusSheet>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return existing;
        }
        var sheet = new PlusSheet(owner);
        sheet.Show();
        return sheet;
    }

    // À la fermeture, une activation en cours est annulée.
    protected override bool OnClosing()
    {
        // Online activation gets this token, so a close during it ends in the
        // OperationCanceledException branch of ActivateAsync.
        _cancel.Cancel();
        return true;
    }

    // Section de présentation, sans titre, puis la liste des avantages.
    private void BuildStatic()
    {
        var intro = _form.Section("");
        // Gives the untitled first section a 19.5 top margin by setting it on the form's last
        // child right after the section is added.
        _form.Children[^1].SetValue(MarginProperty, new Thickness(0, 19.5, 0, 0));
        var stack = new StackPanel { Margin = new Thickness(0, 12.5, 0, 12) };
        var heading = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = new SfSymbol
        {
            Symbol = "heart.fill",
            Width = 22,
            Height = 20,
            Gradient = true,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        icon.SetResourceReference(SfSymbol.TintProperty, "AccentColor");
        heading.Children.Add(icon);
        var titles = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        titles.Children.Add(SheetParts.Text("Priritro+", Typo.Title2, null, FontWeights.Bold));
        var subtitle = SheetParts.Text(L.T("Soutenir le développement d'Priritro"),
            Typo.Body, SheetParts.Secondary);
        subtitle.Margin = new Thickness(0, 1, 0, 0);
        titles.Children.Add(subtitle);
        heading.Children.Add(titles);
        stack.Children.Add(heading);
        stack.Children.Add(new TextBlock
        {
            Text = L.T("Priritro est gratuit, sans limite, sans publicité ni compte, et le restera. Priritro+ est une licence facultative ")
                + L.F("(%@, paiement unique, valable à vie) pour aider son auteur à continuer. ", PriceLabel)
                + L.T("Elle donne quelques avantages en plus, sans rien retirer à la version gratuite."),
            FontSize = Typo.Callout,
            TextWrapping = TextWrapping.Wrap,
            Foreground = SheetParts.Label,
            Margin = new Thickness(0, 9.5, 0, 0),
        });
        // The intro and perk rows pass a minimum height of 0, so their own margins set the spacing
        // instead of the 36 default.
        AddRow(intro, stack, 0);

        var perk = _form.Section(L.T("Avec Priritro+"));
        AddRow(perk, Perk("arrow.down.circle", L.T("Mises à jour en avance"),
            L.F("Chaque nouvelle version est disponible %lld jours avant tout le monde.", EarlyAccessDays)), 0);
        AddRow(perk, Perk("paintpalette", L.T("Icônes de session personnalisées"),
            L.T("Choisissez le symbole et la couleur affichés devant chaque session.")), 0);
        AddRow(perk, Perk("arrow.triangle.2.circlepath", L.T("Synchronisation entre vos ordinateurs"),
            L.T("Retrouvez vos sessions, identifiants et réglages sur chacun de vos ordinateurs, chiffrés de bout en bout.")), 0);
        AddRow(perk, Perk("person.2.badge.key", L.T("Coffre d'équipe"),
            L.T("Partagez des sessions et des identifiants avec votre équipe, chiffrés de bout en bout, dans un dossier partagé. Chaque membre active sa propre licence.")), 0);
        AddRow(perk, Perk("heart", L.T("Un vrai coup de pouce"),
            L.T("Votre soutien finance directement le temps passé sur Priritro. Merci !")), 0);
    }

    // Un avantage : symbole de 15 pt à la couleur d'accent, titre et détail en légende.
    private static FrameworkElement Perk(string symbol, string title, string detail)
    {
        // Two columns: a fixed 22-wide column for the icon and a star column for the text, so
        // wrapped detail lines stay aligned past the icon.
        var grid = new Grid { Margin = new Thickness(0, 10.5, 0, 10.5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var icon = new SfSymbol
        {
            Symbol = symbol,
            Width = 15,
            Height = 15,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            // Icône de 15 pt centrée dans la colonne de 22, décalée de 1 pt vers le bas
            // pour s'aligner sur la première ligne de texte.
            Margin = new Thickness(0, 1, 0, 0),
        };
        icon.SetResourceReference(SfSymbol.TintProperty, "AccentColor");
        grid.Children.Add(icon);
        var titles = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        titles.Children.Add(SheetParts.Text(title));
        titles.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = Typo.Caption,
            Foreground = SheetParts.Secondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0.75, 0, 0),
        });
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);
        return grid;
    }

    // Occupé : une action de la feuille ou le gestionnaire de licence est en cours.
    private bool Busy => _busy || LicenseManager.Shared.IsBusy;

    // Groupe de licence — pas encore activé : champ du code, bouton d'activation,
    // erreur éventuelle, avis et lien d'achat ; déjà activé : sceau, nom (si connu),
    // date et désactivation.
    private void RefreshLicense()
    {
        // Le champ est réutilisé d'un rendu à l'autre : on le détache de son ancienne ligne.
        if (_codeField.Parent is Panel clash)
        {
            clash.Children.Remove(_codeField);
        }
        _licenseRows.Children.Clear();
        // Cleared before rebuilding; whichever branch runs sets its own default button and initial
        // focus again.
        DefaultButton = null;
        InitialFocus = null;
        // Pattern match on a non-null current license: with a license, show the activated rows;
        // otherwise show the free rows.
        if (PlusLicense.Current is { } license)
        {
            ActivatedRows(license);
        }
        else
        {
            FreeRows();
        }
        if (IsOpen)
        {
            // Rend le focus à la feuille après la reconstruction des lignes.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (IsOpen && !IsKeyboardFocusWithin)
                {
                    Activate();
                }
            });
        }
    }

    private void ActivatedRows(PlusLicenseInfo license)
    {
        var heading = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var seal = new SfSymbol
        {
            Symbol = "checkmark.seal.fill",
            Width = 15,
            Height = 15,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        seal.SetResourceReference(SfSymbol.TintProperty, "AccentColor");
        heading.Children.Add(seal);
        var activated = SheetParts.Text(L.T("Priritro+ est activé. Merci !"), null,
            AppTheme.Brush("AccentBrush"));
        activated.Margin = new Thickness(10.5, 0, 0, 0);
        heading.Children.Add(activated);
        AddRow(_licenseRows, heading);
        // The name row appears only for a non-empty name; the activation date row is always added.
        if (license.Name.Length > 0)
        {
            AddRow(_licenseRows, Labeled(L.T("Licence au nom de"), license.Name, "PlusName"));
        }
        AddRow(_licenseRows, Labeled(L.T("Activée le"), license.Issued, "PlusIssued"));
        var deactivate = SheetParts.Button(L.T("Désactiver ce PC"), null, "PlusDeactivate");
        deactivate.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Disabled while Busy. The spinner below makes the wait visible, and DeactivateAsync also
        // checks Busy on entry.
        deactivate.IsEnabled = !Busy;
        deactivate.Click += async (_, _) => await DeactivateAsync();
        var deactivated = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        deactivated.Children.Add(deactivate);
        deactivated.Children.Add(new InfoBubble(L.T("Désactiver ce PC"),
            new[]
            {
                ("laptopcomputer", L.T("Libère une place pour un autre appareil.")),
                ("arrow.clockwise", L.T("La licence est revérifiée auprès du site à chaque lancement ; hors ligne, elle reste active.")),
            })
        {
            Name = "PlusDeactivateInfo",
            Margin = new Thickness(6, 0, 0, 0),
        });
        if (Busy)
        {
            deactivated.Children.Add(Spinner());
        }
        // Rows holding buttons get a minimum height of 39.5, and the purchase row 41, instead of
        // the default 36.
        AddRow(_licenseRows, deactivated, 39.5);
        // In the activated state, an error from a failed deactivation gets its own row under the
        // button.
        if (_error is { Length: > 0 } error)
        {
            var errorStack = new StackPanel { Margin = new Thickness(0, 4, 0, 10.5) };
            errorStack.Children.Add(ErrorText(error, 0));
            AddRow(_licenseRows, errorStack, 0);
        }
        // With no text field to focus, initial focus goes to the footer Close button.
        InitialFocus = _close;
    }

    private void FreeRows()
    {
        // Uses the default minimum height of 36 for the code field row.
        AddRow(_licenseRows, _codeField);
        var activate = SheetParts.Button(L.T("Activer"), null, "PlusActivate");
        // Enabled only when the trimmed code is non-empty and nothing is busy. For example, a box
        // holding "  " trims to length 0, so the button stays disabled.
        activate.IsEnabled = _codeBox.Text.Trim().Length > 0 && !Busy;
        activate.Click += async (_, _) => await ActivateAsync();
        // Rebuilds happen many times. Removing the handler first leaves exactly one subscription,
        // so OnCodeChanged never runs twice per keystroke.
        _codeBox.TextChanged -= OnCodeChanged;
        _codeBox.TextChanged += OnCodeChanged;
        _activate = activate;
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        actions.Children.Add(activate);
        if (Busy)
        {
            actions.Children.Add(Spinner());
        }
        if (_error is { Length: > 0 } error)
        {
            // In the free state, the error sits beside the Activate button, capped at 340 wide so
            // long messages wrap.
            var errorText = ErrorText(error, 0);
            errorText.Margin = new Thickness(10, 0, 0, 0);
            errorText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            errorText.MaxWidth = 340;
            actions.Children.Add(errorText);
        }
        AddRow(_licenseRows, actions, 39.5);
        // Avis du gestionnaire de licence, en orange.
        if (LicenseManager.Shared.Notice is { Length: > 0 } notice)
        {
            var noticeText = new TextBlock
            {
                Text = notice,
                FontSize = Typo.Caption,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 10),
            };
            noticeText.SetResourceReference(TextBlock.ForegroundProperty, "Sys.OrangeBrush");
            AddRow(_licenseRows, noticeText, 0);
        }
        // Lien d'achat, ouvert seulement s'il est en https.
        if (PurchaseUri is { Scheme: "https" } uri)
        {
            var buy = SheetParts.Button(L.F("Obtenir Priritro+ - %@, à vie", PriceLabel),
                "heart", "PlusBuy");
            buy.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            buy.Click += (_, _) =>
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            AddRow(_licenseRows, buy, 41);
        }
        // Enter triggers Activate, and focus starts in the code box.
        DefaultButton = activate;
        InitialFocus = _codeBox;
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // Applies the same enable rule FreeRows uses, on each text change. It does nothing when
        // the activated rows are showing and _activate is null.
        if (_activate is not null)
        {
            _activate.IsEnabled = _codeBox.Text.Trim().Length > 0 && !Busy;
        }
    }

    // `EUK-XXXX-XXXX-XXXX-XXXX`, police monospace.
    private static (Grid field, TextBox box) CodeField()
    {
        var box = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Sheet.FormTextBox"),
            Name = "PlusCode",
            TextAlignment = TextAlignment.Left,
            FontSize = Typo.Callout,
            MaxLength = 2000,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        box.SetResourceReference(TextBox.FontFamilyProperty, "MonoFont");
        AutomationProperties.SetName(box, L.T("Code d'achat"));
        // Placeholder drawn behind the box: added first in the Grid, so the box renders over it.
        // IsHitTestVisible is false so it never takes mouse input.
        var hint = new TextBlock
        {
            Text = "EUK-XXXX-XXXX-XXXX-XXXX",
            FontSize = Typo.Callout,
            Foreground = SheetParts.Tertiary,
            IsHitTestVisible = false,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        hint.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        // Shown only while the box is empty. It is called once immediately so the initial state is
        // right before any typing.
        void UpdateHint() => hint.Visibility = box.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => UpdateHint();
        UpdateHint();
        var grid = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        grid.Children.Add(hint);
        grid.Children.Add(box);
        return (grid, box);
    }

    // Un code EUKPLUS1. s'active hors ligne ; les autres passent par le serveur.
    // Succès : champ vidé et remerciements ; erreur : message à côté du bouton.
    private async Task ActivateAsync()
    {
        // Trimmed again here because ActivateWithCodeAsync also enters this method without the
        // button's enable check.
        var code = _codeBox.Text.Trim();
        if (code.Length == 0 || Busy)
        {
            return;
        }
        // The flag is set and the error cleared before the rebuild, so the rows redraw with
        // Activate disabled and the spinner showing while the call runs.
        _busy = true;
        _error = null;
        RefreshLicense();
        try
        {
            // An ordinal prefix check selects the synchronous offline path. Any other code is
            // awaited online with the sheet's cancellation token.
            if (code.StartsWith("EUKPLUS1.", StringComparison.Ordinal))
            {
                LicenseManager.Shared.ActivateOffline(code);
            }
            else
            {
                await LicenseManager.Shared.ActivateAsync(code, _cancel.Token);
            }
            // Clearing fires TextChanged, which disables Activate and brings back the hint.
            _codeBox.Clear();
            _error = null;
            if (IsOpen)
            {
                // The overlay is added to the sheet only while it is still open.
                ShowThanks();
            }
        }
        catch (OperationCanceledException)
        {
            // Feuille fermée pendant l'activation : rien à signaler.
        }
        catch (Exception exc)
        {
            // Only the exception message is kept, and the next rebuild displays it in the license
            // rows.
            _error = exc.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation alike. The rebuild is skipped once the
            // sheet is closed.
            _busy = false;
            if (IsOpen)
            {
                RefreshLicense();
            }
        }
    }

    // Confirmation puis désactivation de ce PC.
    private async Task DeactivateAsync()
    {
        // Needs a non-null Owner to anchor the confirmation dialog; without one, or while busy,
        // nothing happens.
        if (Busy || Owner is not { } owner)
        {
            return;
        }
        if (!await SheetAlert.ConfirmAsync(owner,
            L.T("Désactiver Priritro+ sur ce PC ?"),
            L.T("Une place est libérée pour un autre appareil. Pour réactiver Priritro+ sur ce PC, il faudra saisir de nouveau votre code d'achat."),
            L.T("Désactiver ce PC"), destructive: true))
        {
            return;
        }
        // The sheet may have been closed while the confirmation was open, so this check comes
        // after the await.
        if (!IsOpen)
        {
            return;
        }
        _busy = true;
        _error = null;
        RefreshLicense();
        try
        {
            // Unlike activation, this call gets no cancellation token.
            await LicenseManager.Shared.DeactivateAsync();
        }
        catch (Exception exc)
        {
            _error = exc.Message;
        }
        finally
        {
            _busy = false;
            if (IsOpen)
            {
                RefreshLicense();
            }
        }
    }

    private static void AddRow(StackPanel section, UIElement content, double minHeight = 36)
    {
        // Separators go only between rows. For example, three rows give five children: row, line,
        // row, line, row.
        if (section.Children.Count > 0)
        {
            section.Children.Add(new Border { Height = 1, Margin = new Thickness(10, 0, 10, 0) }
                .Themed(Border.BackgroundProperty, "Mac.SheetGroupLine"));
        }
        // Each row is wrapped in a Grid with the given minimum height and a 10 side inset matching
        // the separators.
        var row = new Grid { MinHeight = minHeight, Margin = new Thickness(10, 0, 10, 0) };
        row.Children.Add(content);
        section.Children.Add(row);
    }

    // Ligne « libellé … valeur ».
    private static Grid Labeled(string label, string value, string name)
    {
        var row = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(SheetParts.Text(label));
        // The value sits in the star column aligned right, with a 16 left margin so it keeps a gap
        // from a long label.
        var value1 = SheetParts.Text(value, null, SheetParts.Secondary);
        value1.Name = name;
        value1.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        value1.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(value1, 1);
        row.Children.Add(value1);
        return row;
    }

    private static TextBlock ErrorText(string text, double top)
    {
        var error = new TextBlock
        {
            Text = text,
            FontSize = Typo.Caption,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
            Name = "PlusError",
        };
        error.SetResourceReference(TextBlock.ForegroundProperty, "Sys.RedBrush");
        return error;
    }

    // Petit arc de 12 pt (rayon 5, centré en 6,6) qui tourne en continu,
    // immobile quand les animations sont réduites.
    private static FrameworkElement Spinner()
    {
        var spinner = new Canvas
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // With the values filled in, the path reads M 6,1 A 5,5 0 1 1 1,6. It starts at the top of
        // a radius-5 circle centred at (6,6) and takes the large clockwise arc to its left point,
        // giving a three-quarter ring.
        var arc = new Path
        {
            Data = Geometry.Parse(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "M {0},{1} A {2},{2} 0 1 1 {1},{0}", 6.0, 1, 5.0)),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Width = 12,
            Height = 12,
        };
        arc.SetResourceReference(Path.StrokeProperty, "SecondaryTextBrush");
        var rotation = new RotateTransform();
        arc.RenderTransform = rotation;
        spinner.Children.Add(arc);
        // When animations are reduced, the arc is returned without any rotation.
        if (!Motion.Reduced)
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        return spinner;
    }

    // Remerciements après activation : surcouche avec un cœur qui pulse et 30 particules
    // (une feuille verte sur trois, sinon un cœur rose) projetées depuis le centre en 1,7 s
    // (délai de 0 à 0,25 s), qui grandissent en s'effaçant. Animations réduites : surcouche
    // figée. Fermeture après 5 s ou au clic, avec un fondu de 0,3 s sauf si les animations
    // sont réduites.
    internal void ShowThanks()
    {
        // Only one overlay at a time; calls made while one is showing do nothing.
        if (_thanks is not null)
        {
            return;
        }
        var still = Motion.Reduced;
        // Fond transparent : la surcouche capte le clic de fermeture.
        var overlay = new Grid { Background = System.Windows.Media.Brushes.Transparent, Name = "PlusThanks", Cursor = Cursors.Hand };
        // Spans both root rows so the overlay covers the form and the footer and catches the
        // dismissing click anywhere.
        Grid.SetRowSpan(overlay, 2);
        AutomationProperties.SetName(overlay, L.T("Merci !"));
        var tint = new Rectangle { Opacity = 0 }
            .Themed(Shape.FillProperty, "Mac.SheetBackground");
        overlay.Children.Add(tint);
        var rng = new Random();
        // Zero-size canvas centred in the overlay. It gives the particles a common origin at the
        // centre, and hit testing is off so clicks reach the overlay.
        var burst = new Canvas { Width = 0, Height = 0, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false };
        var pink = (System.Windows.Media.Color)Application.Current.FindResource("Sys.Pink");
        var green = (System.Windows.Media.Color)Application.Current.FindResource("AccentColor");
        if (!still)
        {
            for (var i = 0; i < 30; i++)
            {
                // Indices 0, 3, …, 27 give 10 leaves, and the other 20 are hearts.
                var green1 = i % 3 == 0;
                // Angles are spread evenly around the circle with ±0.15 rad of random jitter. For
                // example, i = 15 gives π ± 0.15, aiming left.
                var angle = i / 30.0 * 2 * Math.PI + (rng.NextDouble() * 0.3 - 0.15);
                // Travel distance ranges from 150 to 290, particle size from 12 to 26, and start
                // delay from 0 to 0.25 s.
                var distance = 150 + rng.NextDouble() * 140;
                var size = 12 + rng.NextDouble() * 14;
                var delay = rng.NextDouble() * 0.25;
                var p = new SfSymbol
                {
                    Symbol = green1 ? "leaf.fill" : "heart.fill",
                    Width = size,
                    Height = size,
                    Fill = new SolidColorBrush(green1 ? green : System.Windows.Media.Color.FromArgb(217, pink.R, pink.G, pink.B)),
                    Opacity = 0,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                };
                // Offsetting by half the size centres each particle on the canvas origin before
                // the transforms apply.
                Canvas.SetLeft(p, -size / 2);
                Canvas.SetTop(p, -size / 2);
                var scale = new ScaleTransform(0.2, 0.2);
                var rotate = new RotateTransform(0);
                // Every particle starts 30 above centre. The Y animation subtracts the same 30
                // from its end point, so the burst stays centred on that raised point.
                var translate = new TranslateTransform(0, -30);
                p.RenderTransform = new TransformGroup { Children = { scale, rotate, translate } };
                burst.Children.Add(p);
                var time = TimeSpan.FromSeconds(1.7);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var begin = TimeSpan.FromSeconds(delay);
                DoubleAnimation Go(double from, double to) => new(from, to, time) { EasingFunction = ease, BeginTime = begin };
                translate.BeginAnimation(TranslateTransform.XProperty, Go(0, Math.Cos(angle) * distance));
                translate.BeginAnimation(TranslateTransform.YProperty, Go(-30, Math.Sin(angle) * distance - 30));
                // Spin grows with direction. The angle in radians times 40 is converted to
                // degrees, so a particle aimed at π turns 7200°, or 20 turns.
                rotate.BeginAnimation(RotateTransform.AngleProperty, Go(0, angle * 40 * 180 / Math.PI));
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, Go(0.2, 1));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, Go(0.2, 1));
                // Each particle is fully visible once its delay ends, then eases out to
                // transparent over the 1.7 s flight.
                p.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = begin,
                    Duration = time,
                    KeyFrames =
                    {
                        new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)),
                        new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), ease),
                    },
                });
            }
        }
        overlay.Children.Add(burst);
        var heart = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 60),
            RenderTransformOrigin = new Point(0.5, 0.5),
            Opacity = 0,
            IsHitTestVisible = false,
        };
        var glyph = new SfSymbol
        {
            Symbol = "heart.fill",
            Width = 80,
            Height = 72,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            // Dégradé rose → vert.
            Fill = new LinearGradientBrush(pink, green, new Point(0, 0), new Point(1, 1)),
            Effect = new DropShadowEffect { Color = pink, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.35 },
        };
        var pulse = new ScaleTransform(1, 1);
        glyph.RenderTransform = pulse;
        heart.Children.Add(glyph);
        var title = SheetParts.Text(L.T("Merci !"), 40, null, FontWeights.Bold);
        title.Margin = new Thickness(0, 14, 0, 0);
        title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        heart.Children.Add(title);
        var subtitle = SheetParts.Text(L.T("Priritro vous remercie ♥"), Typo.Title3, SheetParts.Secondary);
        subtitle.Margin = new Thickness(0, 14, 0, 0);
        subtitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        heart.Children.Add(subtitle);
        heart.Children.Add(new TextBlock
        {
            Text = L.T("Priritro+ est activé. Votre soutien compte énormément."),
            FontSize = Typo.Callout,
            Foreground = SheetParts.Secondary,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            Margin = new Thickness(0, 14, 0, 0),
        });
        // Starts at 0.6 scale and springs to 1 when animated; with reduced motion it is placed at
        // full size straight away.
        var scale0 = new ScaleTransform(still ? 1 : 0.6, still ? 1 : 0.6);
        heart.RenderTransform = scale0;
        overlay.Children.Add(heart);
        _root.Children.Add(overlay);
        _thanks = overlay;
        // With reduced motion, the tint and content are set to their final opacity without
        // animation.
        if (still)
        {
            tint.Opacity = 0.94;
            heart.Opacity = 1;
        }
        else
        {
            tint.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.94, TimeSpan.FromMilliseconds(300)));
            heart.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
            Motion.Spring(scale0, ScaleTransform.ScaleXProperty, 0.6, 1.0, 0.6, 0.6);
            Motion.Spring(scale0, ScaleTransform.ScaleYProperty, 0.6, 1.0, 0.6, 0.6);
            // Heart pulse: 1 to 1.12 over 0.55 s, reversed, then repeated. Each cycle takes 1.1 s
            // and runs until the overlay goes.
            var cut = new DoubleAnimation(1, 1.12, TimeSpan.FromSeconds(0.55)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            pulse.BeginAnimation(ScaleTransform.ScaleXProperty, cut);
            pulse.BeginAnimation(ScaleTransform.ScaleYProperty, cut);
        }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Called by both the timer and the click. The timer is stopped first, and checking _thanks
        // against this overlay means only the first call removes it.
        void Dismiss()
        {
            timer.Stop();
            if (_thanks != overlay)
            {
                return;
            }
            _thanks = null;
            if (still)
            {
                _root.Children.Remove(overlay);
                return;
            }
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            // The overlay is removed only after its fade completes. _thanks is already null by
            // then, so a new overlay can be shown during the fade.
            fade.Completed += (_, _) => _root.Children.Remove(overlay);
            overlay.BeginAnimation(OpacityProperty, fade);
        }
        timer.Tick += (_, _) => Dismiss();
        timer.Start();
        // Marking the click handled stops it bubbling further up the tree once it has dismissed
        // the overlay.
        overlay.MouseLeftButtonDown += (_, e) => { e.Handled = true; Dismiss(); };
        // Stops the timer if the sheet closes before the 5 s tick.
        Closed += (_, _) => timer.Stop();
    }

    // État de la feuille sur une ligne, pour les tests d'interface.
    internal string Describe() => $"activé={PlusLicense.IsPlus} nom=« {PlusLicense.Current?.Name} » date={PlusLicense.Current?.Issued} id={(PlusLicense.Current is { } d ? d.Id[..Math.Min(8, d.Id.Length)] : "")} " +
        $"occupé={Busy} champ=« {_codeBox.Text} » activer={(_activate?.IsEnabled == true ? "actif" : "grisé")} erreur=« {_error} » avis=« {LicenseManager.Shared.Notice} » merci={_thanks is not null}";

    // Saisit un code puis suit le chemin normal d'activation (tests d'interface).
    internal Task ActivateWithCodeAsync(string code)
    {
        // Setting Text fires TextChanged, updating the hint and the Activate button, before the
        // normal activation path runs.
        _codeBox.Text = code;
        return ActivateAsync();
    }
}
