/*
 * A WPF strip shown above a terminal that displays the current banner of a SessionBanner model.
 * The constructor builds an icon, a wrapping text made of a main run and a secondary run, and a
 * row of buttons in a DockPanel. It then hooks Refresh to the model's Changed event and calls it
 * once. Refresh picks brushes and a symbol from the banner's tone, shows buttons according to the
 * banner's flags and sets the accessible name. It also runs a one-second timer that calls the
 * model's Tick while the banner waits on an agent or has an expiry. Cancel, restart and close
 * clicks are passed on as events, while dismiss calls the model directly.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.App.UI;
using Priritro.Core.Localization;
using Priritro.Core.Terminal;

namespace Priritro.App.Terminal;

/// <summary>La barre de bandeau en tant que contrôle, posée au-dessus du terminal.
///
/// Le bandeau est du texte présenté comme tel : une lecteur d'écran annonce la demande que
/// l'utilisatrice a à faire, pas seulement les boutons qu'elle a à activer.</summary>
public sealed class SessionBannerBar : Border
{
    /// <summary>
    /// The model supplies the banner. This control reads Current and calls only Dismiss and Tick.
    /// </summary>
    readonly SessionBanner _model;
    readonly SfSymbol _icon;
    readonly TextBlock _text;
    readonly System.Windows.Documents.Run _main;
    readonly System.Windows.Documents.Run _detail;
    readonly StackPanel _buttons;
    readonly Button _cancel, _restart, _close, _dismiss;
    /// <summary>
    /// Refresh starts this timer when the banner needs ticking and stops it otherwise. Stop halts
    /// it from outside.
    /// </summary>
    readonly DispatcherTimer _tick;

    public event Action? CancelRequested;
    public event Action? RestartRequested;
    public event Action? CloseRequested;

    public SessionBannerBar(SessionBanner model)
    {
        _model = model;
        MinHeight = 30;
        BorderThickness = new Thickness(0, 0, 0, 1);
        SetResourceReference(BackgroundProperty, "Mac.TabBar");
        SetResourceReference(BorderBrushProperty, "Session.Divider");
        // The bar stays hidden until Refresh finds a banner to show.
        Visibility = Visibility.Collapsed;
        // Dès qu'il apparaît ou change de texte, la lecteur d'écran doit l'annoncer : c'est tout
        // l'intérêt d'un bandeau sur un terminal.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);

        _icon = new SfSymbol { Width = 13, Height = 13,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            Name = "SessionBannerIcon" };
        _text = new TextBlock { Name = "SessionBannerText", FontSize = UI.Typo.Callout,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.None };
        _main = new System.Windows.Documents.Run();
        _detail = new System.Windows.Documents.Run();
        _buttons = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _text.Inlines.Add(_main);
        _text.Inlines.Add(_detail);
        // The detail run always uses the secondary brush, while the main run inherits the
        // tone-dependent TextBlock foreground.
        _detail.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Session.SecondaryText");

        // The three text buttons only raise events, leaving the response to whoever subscribes.
        _cancel = TextButton(L.T("Annuler"), "SessionBannerCancel", () => CancelRequested?.Invoke());
        _restart = TextButton(L.T("Se reconnecter"), "SessionBannerRestart", () => RestartRequested?.Invoke());
        _close = TextButton(L.T("Fermer l'onglet"), "SessionBannerClose", () => CloseRequested?.Invoke());
        // The dismiss button shows only an icon, so its accessible name is set explicitly below.
        // Like the text buttons, it cannot take focus.
        _dismiss = new Button { Style = (Style)FindResource("Session.IconButton"),
            Width = 22, Height = 20, Margin = new Thickness(4, 0, 0, 0),
            Name = "SessionBannerDismiss", Focusable = false, ToolTip = L.T("Fermer") };
        var dismissIcon = new SfSymbol { Symbol = "xmark", Width = 8, Height = 8,
            Stretch = Stretch.Fill };
        dismissIcon.SetResourceReference(Shape.FillProperty, "Session.ToolIcon");
        _dismiss.Content = dismissIcon;
        AutomationProperties.SetName(_dismiss, L.T("Fermer"));
        // Dismiss goes straight to the model instead of to a subscriber of this control.
        _dismiss.Click += (_, _) => _model.Dismiss();
        _buttons.Children.Add(_cancel);
        _buttons.Children.Add(_restart);
        _buttons.Children.Add(_close);
        _buttons.Children.Add(_dismiss);

        // The icon docks left and the buttons right. The text is added last, so LastChildFill lets
        // it take the space between them.
        var layout = new DockPanel { Margin = new Thickness(10, 4, 8, 4), LastChildFill = true };
        DockPanel.SetDock(_icon, Dock.Left);
        layout.Children.Add(_icon);
        DockPanel.SetDock(_buttons, Dock.Right);
        layout.Children.Add(_buttons);
        layout.Children.Add(_text);
        Child = layout;

        // From here on, the model drives Refresh. The call below sets the initial state from the
        // banner the model already holds.
        _model.Changed += Refresh;
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => _model.Tick();
        Refresh();
    }

    /// <summary>
    /// This only halts the timer. A later Refresh can start it again.
    /// </summary>
    public void Stop() => _tick.Stop();

    Button TextButton(string label, string automationId, Action click)
    {
        // Non-focusable buttons respond to clicks without taking keyboard focus.
        var button = new Button { Content = label, Name = automationId,
            Padding = new Thickness(10, 1, 10, 1), FontSize = UI.Typo.Callout,
            Height = 22, Margin = new Thickness(6, 0, 0, 0), Focusable = false };
        // The accessible name is the same as the visible label.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Résumé lisible du bandeau affiché et de ses boutons visibles.</summary>
    public string? Diagnostic => _model.Current is { } b
        ? $"{b.Kind} | {b.Text}" + (b.Detail.Length > 0 ? $" | {b.Detail}" : "")
          + " | boutons : " + string.Join(", ", Buttons())
        : null;

    /// <summary>
    /// Lists the labels of the visible buttons in display order, using the visibility set by the
    /// last Refresh.
    /// </summary>
    IEnumerable<string> Buttons()
    {
        if (_cancel.Visibility == Visibility.Visible) yield return L.T("Annuler");
        if (_restart.Visibility == Visibility.Visible) yield return L.T("Se reconnecter");
        if (_close.Visibility == Visibility.Visible) yield return L.T("Fermer l'onglet");
        if (_dismiss.Visibility == Visibility.Visible) yield return L.T("Fermer");
    }

    void Refresh()
    {
        // With no current banner, the bar collapses and the timer stops.
        if (_model.Current is not { } banner)
        {
            Visibility = Visibility.Collapsed;
            _tick.Stop();
            return;
        }
        _main.Text = banner.Text;
        // A non-empty detail gets a leading space, so Text "A" and Detail "B" display as "A B". An
        // empty detail adds nothing.
        _detail.Text = banner.Detail.Length > 0 ? " " + banner.Detail : "";
        // Only the Error tone changes the text colour. Every other tone uses the normal session
        // text brush.
        _text.SetResourceReference(TextBlock.ForegroundProperty, banner.Tone switch
        {
            BannerTone.Error => "Sys.RedBrush",
            _ => "Session.Text",
        });
        // Warning and Error have their own filled symbols. Any other tone falls back to the info
        // symbol.
        _icon.Symbol = banner.Tone switch
        {
            BannerTone.Warning => "exclamationmark.triangle.fill",
            BannerTone.Error => "exclamationmark.circle.fill",
            _ => "info.circle",
        };
        // Icon colour follows the tone: orange for Warning, red for Error, and the tool-icon brush
        // otherwise.
        _icon.SetResourceReference(Shape.FillProperty, banner.Tone switch
        {
            BannerTone.Warning => "Sys.OrangeBrush",
            BannerTone.Error => "Sys.RedBrush",
            _ => "Session.ToolIcon",
        });

        // Each button is collapsed, not just hidden, when its flag is off, so it takes no room in
        // the row.
        _cancel.Visibility = banner.CanCancel ? Visibility.Visible : Visibility.Collapsed;
        _restart.Visibility = banner.CanRestart ? Visibility.Visible : Visibility.Collapsed;
        _close.Visibility = banner.CanRestart ? Visibility.Visible : Visibility.Collapsed;
        _dismiss.Visibility = banner.CanDismiss ? Visibility.Visible : Visibility.Collapsed;
        // Le texte entier est annoncé, pas la seule phrase principale.
        AutomationProperties.SetName(this, banner.Text + (banner.Detail.Length > 0 ? " " + banner.Detail : ""));
        // The bar becomes visible only after text, colours and buttons are set.
        Visibility = Visibility.Visible;
        // Checking IsEnabled leaves a running timer as it is across repeated refreshes of a
        // ticking banner.
        if (banner.Kind == BannerKind.AgentWaiting || banner.ExpiresAt.HasValue)
        {
            if (!_tick.IsEnabled) _tick.Start();
        }
        else if (banner.Kind != BannerKind.AgentWaiting && !banner.ExpiresAt.HasValue)
        {
            // The timer stops when the banner neither waits on the agent nor has an expiry.
            _tick.Stop();
        }
    }
}
