/*
 * Shows a content bubble above or below an anchor element after the pointer rests on it, and keeps
 * it open while the pointer moves onto the bubble itself. Mouse enter and leave events on the
 * anchor and the bubble only update two flags and restart one shared timer. The timer's tick then
 * decides whether to open or close, so a quick crossing from anchor to bubble does not flicker.
 * While open, the host window's key and deactivation events are hooked so that Escape or leaving
 * the window closes it. A scripted scenario replays pointer moves through the same handlers and
 * logs each outcome.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Priritro.App.UI;

/// <summary>
/// Bulle d'aide façon info-bulle Windows : ombre portée, et pointer la bulle ne la ferme pas.
/// </summary>
public sealed class HoverPopup
{
    /// <summary>
    /// Transparent margin kept around the bubble so the drop shadow is not clipped; Place subtracts
    /// it again so the visible border lands on the computed position.
    /// </summary>
    private const double Shadow = 6;
    /// <summary>
    /// Minimum distance kept between the bubble and the anchor, and between the bubble and the
    /// root's edges.
    /// </summary>
    private const double Gap = 4;

    private readonly FrameworkElement _anchor;
    private readonly Border _bubble;
    private readonly Popup _popup;
    /// <summary>
    /// Single timer shared by the open and close delays; every Hover call restarts it, so only the
    /// last pointer change counts.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Normal);
    private Window? _window;
    /// <summary>
    /// Set by Escape so the bubble stays closed; it is cleared only when a Hover call finds the
    /// pointer outside both elements.
    /// </summary>
    private bool _dismissed;
    private bool _overAnchor, _overBubble;

    public HoverPopup(FrameworkElement anchor, UIElement content)
    {
        _anchor = anchor;
        _bubble = new Border
        {
            Margin = new Thickness(Shadow),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(9),
            Child = content,
            Effect = new DropShadowEffect
            {
                BlurRadius = 8,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 0.35
            }
        };
        // Resource references rather than fixed values, so the bubble follows theme changes made
        // after it is built.
        _bubble.SetResourceReference(Border.BackgroundProperty, "Menu.InfoBulle");
        _bubble.SetResourceReference(Border.BorderBrushProperty, "Menu.Bord");
        _bubble.SetResourceReference(TextElement.ForegroundProperty, "Menu.Texte");
        _bubble.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        _bubble.SetResourceReference(TextOptions.TextFormattingModeProperty, "Ui.TextFormattingMode");
        _bubble.SetResourceReference(TextOptions.TextRenderingModeProperty, "Ui.TextRenderingMode");

        _popup = new Popup
        {
            Child = _bubble,
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            Placement = PlacementMode.Relative,
            PopupAnimation = PopupAnimation.None
        };

        // Pointer events never open or close directly; they only feed Decide through the timer.
        _timer.Tick += (_, _) => Decide();
        anchor.MouseEnter += (_, _) => Hover(overAnchor: true);
        anchor.MouseLeave += (_, _) => Hover(overAnchor: false);
        _bubble.MouseEnter += (_, _) => Hover(overBubble: true);
        _bubble.MouseLeave += (_, _) => Hover(overBubble: false);

        // La popup ne se recalcule qu'à son ouverture ; si son contenu change de taille (par
        // exemple en cliquant l'action de l'aide pour l'activer), on la replace.
        _bubble.SizeChanged += (_, _) =>
        {
            if (_popup.IsOpen) Place();
        };
        // Unloading or hiding the anchor closes the bubble at once, which also unhooks the window
        // events.
        anchor.Unloaded += (_, _) => Close();
        anchor.IsVisibleChanged += (_, _) =>
        {
            if (!anchor.IsVisible) Close();
        };
    }

    public bool IsOpen => _popup.IsOpen;

    /// <summary>Comptage des ouvertures, pour suivre le scénario de survol.</summary>
    public int OpenCount { get; private set; }

    /// <summary>
    /// The bubble counts only while it is open, so a stale bubble flag cannot keep a closed popup
    /// from being dismissed.
    /// </summary>
    private bool MouseInside => _overAnchor || (_popup.IsOpen && _overBubble);

    private void Hover(bool? overAnchor = null, bool? overBubble = null)
    {
        if (overAnchor is { } a) _overAnchor = a;
        if (overBubble is { } b) _overBubble = b;

        // Leaving both elements re-arms the bubble after Escape, so the next hover can open it
        // again.
        if (!MouseInside) _dismissed = false;
        _timer.Stop();

        // 0,35 s pour faire apparaître la bulle, puis plus qu'un instant avant de la chasser une
        // fois la souris sortie.
        _timer.Interval = TimeSpan.FromSeconds(MouseInside ? 0.35 : 0.12);
        _timer.Start();
    }

    private void Decide()
    {
        _timer.Stop();
        if (!MouseInside) Close();
        else if (!_dismissed) Open();
    }

    public void Open()
    {
        // Returning early when already open keeps the window handlers from being added twice.
        if (_popup.IsOpen || !_anchor.IsVisible || Window.GetWindow(_anchor) is not { } window) return;

        _window = window;
        window.PreviewKeyDown += OnKey;
        window.Deactivated += OnDeactivated;

        // Placed before opening because the SizeChanged handler only repositions an open popup.
        Place();
        _popup.IsOpen = true;
        OpenCount++;
    }

    public void Close()
    {
        _timer.Stop();
        if (_window is not null)
        {
            _window.PreviewKeyDown -= OnKey;
            _window.Deactivated -= OnDeactivated;
            _window = null;
        }
        // Cleared because a hidden bubble raises no MouseLeave, and a stale true would keep a
        // reopened bubble alive with the pointer elsewhere.
        _overBubble = false;
        _popup.IsOpen = false;
    }

    /// <summary>
    /// Échap ferme la bulle, qui ne revient pas tant que la souris reste sur la cible.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Set before Close, which leaves this flag alone, so Decide will not reopen while the
        // pointer stays on the anchor.
        _dismissed = true;
        Close();
    }

    /// <summary>
    /// Quitter la fenêtre hôte (Alt-Tab, Win+D…) ferme aussi la bulle.
    /// </summary>
    private void OnDeactivated(object sender, EventArgs e) => Close();

    /// <summary>
    /// Rejoue le trajet d'un pointeur en simulant les événements de souris, et rend ce qu'il
    /// s'est passé à chaque étape.
    /// </summary>
    public async Task<List<string>> DebugHoverScenario()
    {
        var log = new List<string>();

        Close();
        // Starts from a closed bubble with all flags cleared, and counts openings from this point
        // only.
        _overAnchor = _overBubble = _dismissed = false;
        var start = OpenCount;

        void Trace(string step)
        {
            // Notes whether the real pointer is over either element, since its genuine enter and
            // leave events would mix with the simulated ones.
            log.Add($"{step} : {(IsOpen ? "ouverte" : "fermée")}, {OpenCount - start} ouverture(s)"
                + (_anchor.IsMouseOver || _bubble.IsMouseOver ? " (le vrai pointeur est dessus)" : ""));
        }

        RaiseMouse(_anchor, Mouse.MouseEnterEvent);
        await Task.Delay(200);
        Trace("0,2 s sur le bloc");
        await Task.Delay(300);
        Trace("0,5 s sur le bloc");

        RaiseMouse(_anchor, Mouse.MouseLeaveEvent);
        await Task.Delay(60);
        // 60 ms is shorter than the 0.12 s close delay, so entering the bubble restarts the timer
        // before it can close.
        RaiseMouse(_bubble, Mouse.MouseEnterEvent);
        await Task.Delay(400);
        Trace("passée du bloc à la bulle");
        await Task.Delay(2500);
        Trace("2,5 s sur la bulle (rafraîchissements)");

        RaiseMouse(_bubble, Mouse.MouseLeaveEvent);
        RaiseMouse(_anchor, Mouse.MouseEnterEvent);
        await Task.Delay(400);
        Trace("revenue sur le bloc");

        RaiseMouse(_anchor, Mouse.MouseLeaveEvent);
        await Task.Delay(60);
        // Still open here, because the 0.12 s close delay has not yet run out; by 0.26 s it has.
        Trace("0,06 s après la sortie");

        await Task.Delay(200);
        Trace("0,26 s après la sortie");

        RaiseMouse(_anchor, Mouse.MouseEnterEvent);
        await Task.Delay(500);
        // Échap passe par la fenêtre hôte ; la souris, elle, reste sur le bloc.
        if (_window is { } window && PresentationSource.FromVisual(window) is { } src)
            window.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, src, Environment.TickCount, Key.Escape)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            });
        // The key event reaches OnKey only if the bubble was open, since _window is set only then.
        Trace("Échap, souris sur le bloc");

        await Task.Delay(800);
        Trace("0,8 s après Échap, souris toujours sur le bloc");

        // Leaving resets _dismissed, so re-entering opens again after 0.35 s.
        RaiseMouse(_anchor, Mouse.MouseLeaveEvent);
        await Task.Delay(200);
        RaiseMouse(_anchor, Mouse.MouseEnterEvent);
        await Task.Delay(500);
        Trace("sortie puis retour sur le bloc");
        RaiseMouse(_anchor, Mouse.MouseLeaveEvent);
        await Task.Delay(300);
        Trace("fin");
        return log;
    }

    private void Place()
    {
        if (Window.GetWindow(_anchor) is not { } host || host.Content is not FrameworkElement root) return;

        // Measured with unlimited space to get the bubble's natural size, shadow margin included.
        _bubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = _bubble.DesiredSize.Width - Shadow * 2;
        var h = _bubble.DesiredSize.Height - Shadow * 2;

        var origin = _anchor.TranslatePoint(new Point(), root);
        // Example: anchor at (100, 50) with width 40 and bubble size 132×72 gives w = 120, h = 60
        // and x = 100 + (40 − 120) / 2 = 60.
        var x = origin.X + (_anchor.ActualWidth - w) / 2;
        // Max is applied after Min, so when the root is narrower than the bubble, the left edge at
        // Gap wins.
        x = Math.Max(Gap, Math.Min(x, root.ActualWidth - Gap - w));

        // Au-dessus du bloc, en dessous seulement quand il n'y a pas la place.
        var y = origin.Y - Gap - h;
        // With the example, y = 50 − 4 − 60 = −14 < 4, so for an anchor of height 20 the bubble
        // goes below at 74, clamped only against the root's bottom.
        if (y < Gap)
            y = Math.Min(origin.Y + _anchor.ActualHeight + Gap, root.ActualHeight - Gap - h);

        // Relative placement on the root makes the offsets count from the root's top-left corner,
        // in the same space as origin.
        _popup.PlacementTarget = root;
        _popup.HorizontalOffset = x - Shadow;
        _popup.VerticalOffset = y - Shadow;
    }

    /// <summary>
    /// Raises a routed enter or leave event on the element, which runs the same handlers as a real
    /// pointer would.
    /// </summary>
    internal static void RaiseMouse(UIElement element, RoutedEvent e) => element.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = e });
}
