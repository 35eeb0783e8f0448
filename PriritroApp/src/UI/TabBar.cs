/*
 * Builds and redraws a WPF tab strip that holds a fixed home tab plus terminal, remote-page,
 * file-transfer and editor tabs, and turns clicks, keys, wheel turns and drags into events for the
 * owner. Show clears and rebuilds every child from the lists passed in and from the Editors and
 * FileSessions properties. It orders them by OrderKey or by each tab's number, and records each
 * tab in _stops for keyboard navigation. A press captures the mouse and stores drag state in
 * shared fields. Moving past a small threshold starts a drag with a floating ghost, auto-scroll
 * and a drop marker. On release the bar raises DetachRequested or ReorderRequested, or selects the
 * tab if no drag happened; the strip itself changes only when Show runs again.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.App.Editor;
using Priritro.App.Sftp;
using Priritro.App.Terminal;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

// Band of session tabs: one per session, a select button and a close button.
public sealed class TabBar : Border
{
    /// <summary>
    /// Raised with null when the home tab is chosen, and with the tab when a terminal tab is chosen
    /// by click or keyboard.
    /// </summary>
    public event Action<TerminalTab?>? SelectRequested;
    /// <summary>
    /// Raised by a terminal tab's close button or by a middle click on that tab.
    /// </summary>
    public event Action<TerminalTab>? CloseRequested;
    public event Action? NewTabRequested;
    public Button NewTabButton { get; }
    /// <summary>
    /// Horizontal row of tab elements; its first child is always the home item, which OtherItems
    /// skips by position.
    /// </summary>
    private readonly StackPanel _strip;
    /// <summary>
    /// Hosts the strip; the scroll bar stays hidden, so only the wheel handler and drag auto-scroll
    /// move it.
    /// </summary>
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Called once when a terminal tab is built and again every time its menu opens, each time with
    /// the same menu instance.
    /// </summary>
    public Action<ContextMenu, TerminalTab>? FillMenu { get; set; }
    /// <summary>
    /// When unset, no tab counts as detached, because IsDetachedTab compares the result with true.
    /// </summary>
    public Func<IDetachableTab, bool>? IsDetached { get; set; }
    /// <summary>
    /// Carries the screen cursor position taken at release; it is raised through the dispatcher
    /// after the release has been processed.
    /// </summary>
    public event Action<IDetachableTab, Point>? DetachRequested;
    /// <summary>
    /// Carries the dragged tab's key and its target index among the other tabs, where the home tab
    /// and the dragged tab are not counted.
    /// </summary>
    public event Action<object, int>? ReorderRequested;
    /// <summary>
    /// Receives a tab object and its number and returns its sort key; when unset, Show sorts by
    /// number, so an editor numbered 1 comes before a terminal numbered 3.
    /// </summary>
    public Func<object, int, double>? OrderKey { get; set; }

    /// <summary>
    /// Shows terminal tabs with no remote-page tabs; editors and file sessions still come from
    /// their properties.
    /// </summary>
    public void Show(IReadOnlyList<TerminalTab> tabs, TerminalTab? selected)
        => Show(tabs, selected, Array.Empty<IPageTab>(), null);

    public const double DetachDistance = 36;
    /// <summary>
    /// A press becomes a drag only after moving this many pixels on either axis; the same margin
    /// beyond the bar's top and bottom edges counts as leaving it.
    /// </summary>
    private const double StartDistance = 8;
    /// <summary>
    /// Key of the tab under the current press, or null; move and capture handlers compare it by
    /// reference to tell whether the event concerns them.
    /// </summary>
    private object? _pressed;
    /// <summary>
    /// Taken from the pressed tab at press time, so EndDrag knows whether a drag that leaves the
    /// bar may detach.
    /// </summary>
    private bool _pressedCanDetach;
    private Point _pressPoint;
    private bool _dragging;
    /// <summary>
    /// Floating copy of the tab that follows the cursor; created when a drag starts and closed in
    /// Cancel.
    /// </summary>
    private TabDragGhost? _ghost;
    /// <summary>
    /// Created on the first drag and reused for later ones.
    /// </summary>
    private DispatcherTimer? _autoScroll;
    /// <summary>
    /// Element being dragged, kept so auto-scroll can reposition the drop marker after each step.
    /// </summary>
    private FrameworkElement? _dragItem;
    private readonly Rectangle _dropMarker;
    /// <summary>
    /// Sentinel key for the home tab in _stops; FocusedTab reports it as null.
    /// </summary>
    private static readonly object HomeKey = new();

    /// <summary>
    /// One entry per focusable tab in strip order, home first; replaced on every Show.
    /// </summary>
    private List<Stop> _stops = [];

    /// <summary>
    /// The strip of tabs scrolls sideways, the new-tab button stays on its right, and the drop
    /// marker floats over both, placed from the bar's left edge.
    /// </summary>
    public TabBar()
    {
        // Key presses on a focused tab bubble up to this handler.
        _strip = new StackPanel { Orientation = Orientation.Horizontal };
        _strip.KeyDown += OnStripKeyDown;
        _scroll = new ScrollViewer
        {
            Content = _strip, Focusable = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Preview handler, so a wheel turn is turned into a sideways scroll before the
        // ScrollViewer can use it.
        _scroll.PreviewMouseWheel += OnStripWheel;
        // Not focusable, so keyboard focus stays on the tabs themselves.
        NewTabButton = new Button
        {
            Content = Res(new SfSymbol { Symbol = "plus", Width = 11, Height = 11, Stretch = Stretch.Fill },
                Shape.FillProperty, "Session.Text"),
            Width = 26, Height = 26, Margin = new Thickness(4, 0, 4, 0), Focusable = false,
            Cursor = Cursors.Hand, Template = PlainTemplate(), Background = Brushes.Transparent,
        };
        AutomationProperties.SetName(NewTabButton, L.T("Nouveau terminal local"));
        NewTabButton.Click += OnNewTabClick;
        // Not hit-testable, so the marker never intercepts mouse events meant for the tabs beneath
        // it; left and top alignment let its Margin place it directly.
        _dropMarker = Res(new Rectangle
        {
            Width = 2, Height = 18, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        }, Shape.FillProperty, "AccentBrush");

        // The button is docked right and added before the scroll viewer, so the viewer, as the
        // last child, fills the remaining width.
        var row = new DockPanel();
        DockPanel.SetDock(NewTabButton, Dock.Right);
        row.Children.Add(NewTabButton);
        row.Children.Add(_scroll);
        // A Grid stacks the marker over the row instead of placing it beside it.
        var layers = new Grid();
        layers.Children.Add(row);
        layers.Children.Add(_dropMarker);
        Child = layers;
        SetResourceReference(BorderBrushProperty, "Session.Divider");
        // Bottom edge only, drawing a divider line under the strip.
        BorderThickness = new Thickness(0, 0, 0, 1);
    }

    /// <summary>
    /// Main entry point; Editors, SelectedEditor, FileSessions and SelectedFileSession are read
    /// from their properties during this call.
    /// </summary>
    public void Show(
        IReadOnlyList<TerminalTab> tabs,
        TerminalTab? selected,
        IReadOnlyList<IPageTab> rdpTabs,
        IPageTab? selectedRdp)
    {
        // Rebuilding the children drops keyboard focus from a focused tab.
        // Remember where it was.
        var hadFocus = _stops.Any(s => s.Item.IsKeyboardFocused);
        // When no tab has focus this yields the default Stop, whose Key is null.
        var focusedKey = _stops.FirstOrDefault(s => s.Item.IsKeyboardFocused).Key;
        // Cleared before building because Reach appends to this list as each tab element is
        // created.
        _stops = [];
        _strip.Children.Clear();
        // The home tab always comes first; it is selected when no other tab is.
        _strip.Children.Add(HomeItem(selected == null && SelectedEditor == null
                                     && selectedRdp == null && SelectedFileSession == null));
        // Builders are deferred until after sorting, so elements are created, and registered by
        // Reach, in final strip order. OrderBy is stable: on equal keys terminals come first, then
        // remote pages, file sessions and editors.
        var items = tabs
            .Select(t => ((object)t, t.Number, (Func<FrameworkElement>)(() => TabItem(t, t == selected)), t == selected))
            .Concat(rdpTabs.Select(r => ((object)r, r.Number,
                (Func<FrameworkElement>)(() => RdpTabItem(r, r == selectedRdp)), r == selectedRdp)))
            .Concat(FileSessions.Select(f => ((object)f, f.Number,
                (Func<FrameworkElement>)(() => FileSessionItem(f, f == SelectedFileSession)), f == SelectedFileSession)))
            .Concat(Editors.Select(e => ((object)e, e.Number,
                (Func<FrameworkElement>)(() => EditorItem(e, e == SelectedEditor)), e == SelectedEditor)))
            .OrderBy(i => OrderKey?.Invoke(i.Item1, i.Number) ?? i.Number);
        foreach (var (_, _, build, sel) in items)
        {
            // Each builder runs once here, in sorted order.
            var item = build();
            // A small gap separates neighbouring tabs.
            item.Margin = new Thickness(2, 0, 0, 0);
            _strip.Children.Add(item);
            // Scrolling waits for Loaded because the new element has no layout position before
            // then.
            if (sel) item.Loaded += (_, _) => item.BringIntoView();
        }

        // Runs after every tab has been registered, so the remembered key can be matched among the
        // new items.
        RestoreFocus(hadFocus, focusedKey);
    }

    public event Action<IPageTab>? RdpSelectRequested;
    public event Action<IPageTab>? RdpCloseRequested;
    public Action<ContextMenu, IPageTab>? FillRdpMenu { get; set; }

    /// <summary>
    /// A remote page that does not implement IDetachableTab passes null here and can be reordered
    /// but never detached.
    /// </summary>
    private FrameworkElement RdpTabItem(IPageTab rdp, bool selected) =>
        Item(rdp, rdp.Number, rdp.Title, rdp.Session, rdp.IsRunning, selected,
            () => RdpSelectRequested?.Invoke(rdp), () => RdpCloseRequested?.Invoke(rdp),
            menu => FillRdpMenu?.Invoke(menu, rdp), rdp as IDetachableTab);

    /// <summary>
    /// Binds the property to a resource key instead of a fixed value, so a theme change recolours
    /// the element; returns it for inline use.
    /// </summary>
    private static T Res<T>(T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }

    /// <summary>
    /// The home tab gets no close button, context menu or drag handling, so it can neither be
    /// closed nor moved.
    /// </summary>
    private FrameworkElement HomeItem(bool selected)
    {
        var icon = Res(new SfSymbol
        {
            Symbol = "house.fill", Width = 15, Height = 13.5,
            Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2.5, 0, 0)
        }, Shape.FillProperty, selected ? "AccentBrush" : "Session.SecondaryText");
        // Accent icon plus a selected background mark the home tab as current.
        var home = new TabButton
        {
            Width = 34, Height = 26, CornerRadius = new CornerRadius(6, 6, 0, 0),
            Child = icon, Cursor = Cursors.Hand,
            Background = Brushes.Transparent, ToolTip = L.T("Accueil")
        };
        if (selected) home.SetResourceReference(BackgroundProperty, "Session.TabSelected");
        AutomationProperties.SetName(home, L.T("Accueil"));
        // Selects directly on release, without EndDrag, since this tab never starts a drag.
        home.MouseLeftButtonUp += (_, _) => SelectRequested?.Invoke(null);
        Reach(home, HomeKey, selected, () => SelectRequested?.Invoke(null));
        return home;
    }

    /// <summary>
    /// Public access to the symbol chosen for a terminal tab's session.
    /// </summary>
    public static string Symbol(TerminalTab tab) => SymbolFor(tab.Session);

    private FrameworkElement TabItem(TerminalTab tab, bool selected) =>
        Item(tab, tab.Number, tab.Title, tab.Session, tab.IsRunning, selected,
             () => SelectRequested?.Invoke(tab), () => CloseRequested?.Invoke(tab),
             menu => FillMenu?.Invoke(menu, tab), tab, tab.LegacyAlgorithmsHint);

    // Falls back to the terminal symbol when the session's own has no glyph.
    private static string SymbolFor(Session? session)
    {
        // A tab without a session uses the symbol of the shell session type.
        var symbol = session != null ? SessionIcons.Symbol(session) : SessionIcons.Symbol(SessionType.Shell);
        return SfSymbol.Exists(symbol) ? symbol : "terminal";
    }

    /// <summary>
    /// Shared builder for terminal and remote-page tabs; legacyHint is passed only by terminal
    /// tabs.
    /// </summary>
    private FrameworkElement Item(
        object key, int number, string text, Session? session, bool running, bool selected,
        Action select,
        Action closeTab, Action<ContextMenu> fillMenu, IDetachableTab? detachable = null,
        string? legacyHint = null)
    {
        // A detached tab shows a grey window symbol in place of its session symbol.
        var detached = detachable != null && IsDetachedTab(detachable);
        var tintKey = detached
            ? "Session.SecondaryText"
            : session != null ? SessionIcons.TintKey(session) : SessionIcons.TintKey(SessionType.Shell);
        var content = new StackPanel
            { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The window symbol is coloured through Fill, the session symbol through its tint
        // property, matching the key chosen above.
        content.Children.Add(Res(new SfSymbol
            {
                Symbol = detached ? "macwindow" : SymbolFor(session), Width = 14.5, Height = 11.5,
                Stretch = Stretch.Fill,
                Margin = new Thickness(1, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center
            }, detached ? Shape.FillProperty : SfSymbol.TintProperty, tintKey));
        // The label reads number, dot, title, for example "3. build", and is cut with an ellipsis
        // beyond 180 pixels; a stopped session shows grey text.
        var label = Res(new TextBlock
        {
            Text = $"{number}. {text}", FontSize = Typo.Callout, Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180
        }, TextBlock.ForegroundProperty, running ? "Session.Text" : "Session.SecondaryText");
        content.Children.Add(label);
        // A lock icon, with the hint text as its tooltip and accessible name, appears only when a
        // hint was given.
        if (legacyHint != null)
        {
            var lockIcon = Res(new SfSymbol
            {
                Symbol = "lock.open.fill", Width = 10, Height = 10,
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = legacyHint
            }, Shape.FillProperty, "Session.SecondaryText");
            AutomationProperties.SetName(lockIcon, legacyHint);
            content.Children.Add(lockIcon);
        }
        // A stopped session adds an orange warning icon after the label.
        if (!running)
            content.Children.Add(Res(new SfSymbol
            {
                Symbol = "exclamationmark.circle.fill", Width = 12, Height = 12,
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("Session terminée")
            }, SfSymbol.TintProperty, "Sys.Orange"));

        var closeGlyph = Res(new SfSymbol
        {
            Symbol = "xmark", Width = 7.5, Height = 7.5, Stretch = Stretch.Fill,
        }, Shape.FillProperty, "Session.Text");
        var circle = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent, Child = closeGlyph
        };
        // Not focusable, so it never takes a keyboard stop; it is half transparent until the tab
        // is selected or hovered.
        var close = new Button
        {
            Width = 16, Height = 16, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Content = circle, ToolTip = L.T("Fermer l'onglet"), Opacity = selected ? 1 : 0.5,
            Focusable = false, Cursor = Cursors.Arrow, Template = PlainTemplate()
        };
        AutomationProperties.SetName(close, L.T("Fermer l'onglet"));

        close.Click += (_, e) =>
        {
            // Marking the Click handled stops it bubbling on to ancestors once the close request
            // has been raised.
            closeTab();
            e.Handled = true;
        };
        content.Children.Add(close);

        // Width is capped at 240 pixels, so a long label is trimmed instead of widening the tab.
        var item = new TabButton
        {
            Child = content, Height = 26, Padding = new Thickness(10, 2.5, 6, 0), MaxWidth = 240,
            CornerRadius = new CornerRadius(6, 6, 0, 0), Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        // Registers the tab for keyboard navigation before the selected styling is applied.
        Reach(item, key, selected, select);
        if (selected)
        {
            item.SetResourceReference(BackgroundProperty, "Session.TabSelected");
            item.SetResourceReference(BorderBrushProperty, "Session.TabBorder");
        }
        // Screen readers announce the full label, including the number.
        AutomationProperties.SetName(item, label.Text);

        item.MouseEnter += (_, _) =>
        {
            // Only unselected tabs change colour on hover; a selected tab keeps its resource-bound
            // background.
            if (!selected) item.SetResourceReference(Border.BackgroundProperty, "Session.TabHover");
            close.Opacity = 1;
        };
        item.MouseLeave += (_, _) =>
        {
            // Leaving resets unselected tabs to transparent and restores the close button's
            // resting opacity.
            if (!selected) item.Background = Brushes.Transparent;
            close.Opacity = selected ? 1 : 0.5;
        };
        close.MouseEnter += (_, _) => circle.SetResourceReference(Border.BackgroundProperty, "Session.CloseHover");
        close.MouseLeave += (_, _) => circle.Background = Brushes.Transparent;
        // Selection happens on button release, so a drag or a detach that ends
        // on this tab does not also select it.
        item.MouseLeftButtonUp += (_, _) =>
        {
            // EndDrag returns true when a drag was under way, so selection happens only for a
            // plain click.
            if (!EndDrag(item)) select();
        };
        // The ghost always shows the session symbol and tint, even for a tab drawn with the
        // detached symbol.
        AttachDrag(item, key, detachable, label.Text, SymbolFor(session),
                   session != null ? SessionIcons.TintKey(session) : SessionIcons.TintKey(SessionType.Shell));
        // A middle-button release anywhere on the tab closes it.
        item.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) closeTab(); };
        var menu = new ContextMenu();
        // The menu is filled again each time it opens, into the same menu object.
        menu.Opened += (_, _) => fillMenu(menu);
        fillMenu(menu);  // present before the menu is ever opened
        item.ContextMenu = menu;
        return item;
    }

    /// <summary>
    /// A template with only a ContentPresenter strips the default button chrome, leaving just the
    /// content.
    /// </summary>
    private static ControlTemplate PlainTemplate() => new(typeof(Button))
    {
        VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
    };

    private bool IsDetachedTab(IDetachableTab tab) => IsDetached?.Invoke(tab) == true;

    private static SfSymbol DetachedIcon() => Res(new SfSymbol
    {
        Symbol = "macwindow", Width = 14.5, Height = 11.5, Stretch = Stretch.Fill,
        Margin = new Thickness(1, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center
    }, Shape.FillProperty, "Session.SecondaryText");

    /// <summary>
    /// Editor and file tabs use themselves as both the reorder key and the detachable tab.
    /// </summary>
    private void AttachDrag(Border item, IDetachableTab tab)
    {
        AttachDrag(item, tab, tab, tab.HeaderTitle, tab.Symbol, tab.TintKey);
    }

    // `key` is how OrderKey and ReorderRequested identify a tab. `detachable` is
    // null for tabs that cannot be split off.
    private void AttachDrag(
        Border item, object key, IDetachableTab? detachable,
        string title, string symbol, string tintKey)
    {
        // Decided when the tab is built: a tab already detached can still be reordered but never
        // detached again.
        var canDetach = detachable != null && !IsDetachedTab(detachable);
        // The press records the tab, start point and a reset drag flag, then captures the mouse so
        // later moves and the release reach this item even outside it.
        item.MouseLeftButtonDown += (_, e) =>
        {
            _pressed = key;
            _pressedCanDetach = canDetach;
            _pressPoint = e.GetPosition(this);
            _dragging = false;
            item.CaptureMouse();
        };
        item.MouseMove += (_, e) =>
        {
            if (!ReferenceEquals(_pressed, key))
                return;
            // Ignores moves after the button has been released without this item getting the
            // release.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            var delta = e.GetPosition(this) - _pressPoint;
            if (!_dragging)
            {
                // Below the threshold nothing happens: moving 5 pixels right and 7 down stays a
                // press, while 8 on either axis starts the drag.
                if (Math.Abs(delta.X) < StartDistance && Math.Abs(delta.Y) < StartDistance) return;
                _dragging = true;
                // The original tab is dimmed while its ghost follows the cursor.
                item.Opacity = 0.35;
                _ghost = new TabDragGhost(title, symbol, tintKey);
                StartAutoScroll(item);
            }

            // Re-evaluated on every move; the ghost shows its detach mark only if the tab may
            // detach.
            var detaching = Detaching();
            _ghost?.Follow(CursorScreen(), detaching && canDetach);
            // Passing null hides the drop marker while the cursor is outside the bar.
            ShowDropMarker(detaching ? null : item);
        };
        item.LostMouseCapture += (_, _) =>
        {
            // In a normal release EndDrag has already cleared _pressed before releasing capture,
            // so this path only cancels when capture is lost some other way.
            if (!ReferenceEquals(_pressed, key))
                return;
            item.Opacity = 1;
            Cancel();
        };
    }

    /// <summary>
    /// Returns whether a drag was under way; callers select the tab only when it returns false.
    /// </summary>
    private bool EndDrag(FrameworkElement item)
    {
        var tab = _pressed;
        var dragging = _dragging;
        // Computed before Cancel clears _dragging and _pressed.
        var detaching = dragging && tab != null && Detaching();
        var detach = detaching && _pressedCanDetach;
        // A reorder target exists only for a drag that ends inside the bar; a tab that cannot
        // detach and is dropped outside gets neither a detach nor a reorder, yet still returns
        // true, so it is not selected.
        var target = dragging && tab != null && !detaching ? DropIndex(item) : (int?)null;
        // Captured before anything below, because Dispatcher.BeginInvoke
        // runs later and the cursor will have moved again by then.
        var cursor = CursorScreen();
        // Cleared before releasing capture, so the LostMouseCapture handler returns early instead
        // of cancelling a second time.
        _pressed = null;
        item.Opacity = 1;
        Cancel();
        if (item.IsMouseCaptured) item.ReleaseMouseCapture();

        if (detach && tab is IDetachableTab detachable)
        {
            // Deferred so the detach does not run while WPF is still
            // processing the release that began it.
            Dispatcher.BeginInvoke(() => DetachRequested?.Invoke(detachable, cursor));
            // Detach and reorder are mutually exclusive; a detach returns here.
            return dragging;
        }

        if (target is { } index)
            Dispatcher.BeginInvoke(() => ReorderRequested?.Invoke(tab!, index));
        return dragging;
    }

    // Whether the cursor has left the bar by more than the start distance;
    // inside a host window, TabReorder decides.
    private bool Detaching()
    {
        // Height relative to the bar; with no host window, a bar 26 pixels high detaches when y is
        // below -8 or above 34.
        var y = Mouse.GetPosition(this).Y;
        if (Window.GetWindow(this) is not { } host)
            return y < -StartDistance || y > ActualHeight + StartDistance;
        var cursor = Mouse.GetPosition(host);
        // Inside a window, the cursor position relative to the window and the window's size are
        // also passed for TabReorder to weigh.
        return TabReorder.Detaches(
            y, ActualHeight, cursor.X, cursor.Y, host.ActualWidth, host.ActualHeight, StartDistance);
    }

    /// <summary>
    /// Skip(1) drops the home item, so indexes here match the index sent with ReorderRequested.
    /// </summary>
    private List<FrameworkElement> OtherItems(FrameworkElement dragged) =>
        _strip.Children.OfType<FrameworkElement>().Skip(1).Where(child => !ReferenceEquals(child, dragged)).ToList();

    private int DropIndex(FrameworkElement dragged)
    {
        // The drop index comes from the cursor's x compared with the horizontal midpoints of the
        // other tabs.
        var cursor = Mouse.GetPosition(_strip).X;
        return TabReorder.DropIndex(OtherItems(dragged).Select(child =>
            child.TranslatePoint(new Point(child.ActualWidth / 2, 0), _strip).X), cursor);
    }

    private void ShowDropMarker(FrameworkElement? dragged)
    {
        if (dragged is null)
        {
            _dropMarker.Visibility = Visibility.Collapsed;
            return;
        }

        var others = OtherItems(dragged);
        // An index equal to the number of other tabs means a drop after the last one; with no
        // other tabs the home item serves as the anchor.
        var index = DropIndex(dragged);
        // The marker is positioned relative to this bar, not to the strip.
        FrameworkElement anchor = index < others.Count
            ? others[index]
            : others.Count > 0
                ? others[^1]
                : (FrameworkElement)_strip.Children[0];
        // Before a tab the marker sits 2 pixels left of its left edge; past the end it sits on the
        // anchor's right edge.
        var x = index < others.Count
            ? anchor.TranslatePoint(new Point(0, 0), this).X - 2
            : anchor.TranslatePoint(new Point(anchor.ActualWidth, 0), this).X;
        // Clamped at 0 so a tab scrolled partly off the left edge still gets a marker inside the
        // bar, 6 pixels from its top.
        _dropMarker.Margin = new Thickness(Math.Max(0, x), 6, 0, 0);
        _dropMarker.Visibility = Visibility.Visible;
    }

    // Width of the edge zone that scrolls the strip during a drag.
    private const double AutoScrollEdge = 18;

    // One timer tick's worth of scrolling; internal so it can be driven directly.
    internal double AutoScrollOnce(double? cursorX = null)
    {
        // The step comes from the cursor's position against the visible part of the strip; zero
        // means no scrolling is needed.
        var step = TabReorder.AutoScrollStep(
            cursorX ?? Mouse.GetPosition(_scroll).X,
            _scroll.HorizontalOffset, _scroll.ExtentWidth, _scroll.ViewportWidth,
            DetachDistance, AutoScrollEdge);
        if (step == 0) return 0;
        _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset + step);
        // Forces layout so the TranslatePoint calls in ShowDropMarker see the new offset.
        _scroll.UpdateLayout();
        if (_dragging && _dragItem is { } item) ShowDropMarker(item);
        return step;
    }

    private void StartAutoScroll(FrameworkElement item)
    {
        _dragItem = item;
        // Ticks every 20 milliseconds, about 50 times a second, at input priority.
        _autoScroll ??= new DispatcherTimer(DispatcherPriority.Input)
            { Interval = TimeSpan.FromMilliseconds(20) };
        // Removing before adding keeps the reused timer from stacking one handler per drag.
        _autoScroll.Tick -= OnAutoScrollTick;
        _autoScroll.Tick += OnAutoScrollTick;
        _autoScroll.Start();
    }

    private void OnAutoScrollTick(object? sender, EventArgs e)
    {
        // Outside the bar, insertion no longer applies at all: the
        // ghost already follows the cursor and turns its detach mark on.
        if (!_dragging || Detaching()) return;
        AutoScrollOnce();
    }

    /// <summary>
    /// Resets all shared drag state; item opacity is left to callers, which restore it themselves.
    /// </summary>
    private void Cancel()
    {
        _autoScroll?.Stop();
        _dragItem = null;
        _pressed = null;
        _dragging = false;
        _dropMarker.Visibility = Visibility.Collapsed;
        _ghost?.Close();
        _ghost = null;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Reads the cursor in screen coordinates through Win32 GetCursorPos, returning the origin if
    /// the call fails.
    /// </summary>
    private static Point CursorScreen() =>
        GetCursorPos(out var point) ? new Point(point.X, point.Y) : default;

    // Runs the detach path without a real mouse drag: the ghost is shown and
    // closed, and DetachRequested fires when dy lies outside the bar.
    internal void DebugDrag(IDetachableTab tab, double dy)
    {
        // With a bar 26 pixels high, dy of 30 gives y of 43, which is above 34, so the tab is
        // detached; dy of 5 gives 18 and nothing fires.
        var cursor = CursorScreen();
        var ghost = new TabDragGhost(tab.HeaderTitle, tab.Symbol, tab.TintKey);
        // Same rule as Detaching without a host window.
        var y = ActualHeight / 2 + dy;
        var detaching = y < -StartDistance || y > ActualHeight + StartDistance;
        ghost.Follow(cursor, detaching);
        ghost.Close();
        if (detaching) DetachRequested?.Invoke(tab, cursor);
    }

    // ── Editors ────────────────────────────────────────────────────────

    // Set before calling Show.
    public IReadOnlyList<EditorTab> Editors { get; set; } = Array.Empty<EditorTab>();
    /// <summary>
    /// Compared by reference with each editor tab during Show to mark the selected one.
    /// </summary>
    public EditorTab? SelectedEditor { get; set; }
    /// <summary>
    /// Raised by click, Enter or Space on an editor tab.
    /// </summary>
    public event Action<EditorTab>? EditorSelectRequested;
    public event Action<EditorTab>? EditorCloseRequested;
    public Action<ContextMenu, EditorTab>? FillEditorMenu { get; set; }

    /// <summary>
    /// Editor tabs carry no number, no running state and no legacy hint, and are built here rather
    /// than through Item.
    /// </summary>
    private FrameworkElement EditorItem(EditorTab tab, bool selected)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.VerticalAlignment = VerticalAlignment.Center;
        // A detached editor shows the window symbol instead of the file symbol.
        content.Children.Add(IsDetachedTab(tab) ? DetachedIcon() : Res(new SfSymbol
        {
            Symbol = "doc.text", Width = 10, Height = 12.5, Stretch = Stretch.Fill,
            Margin = new Thickness(0.5, 0, 1.5, 0), VerticalAlignment = VerticalAlignment.Center
        }, Shape.FillProperty, "Sys.CyanBrush"));
        // The label is the title only, always in the normal text colour.
        content.Children.Add(Res(new TextBlock
        {
            Text = tab.Title, FontSize = Typo.Callout, Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180
        }, TextBlock.ForegroundProperty, "Session.Text"));
        // Unsaved changes show as a dot.
        if (tab.IsModified)
            content.Children.Add(Res(new Ellipse
            {
                Width = 7, Height = 7,
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("Modifications non enregistrées")
            }, Shape.FillProperty, "Sys.OrangeBrush"));

        var closeGlyph = Res(new SfSymbol
        {
            Symbol = "xmark", Width = 7.5, Height = 7.5, Stretch = Stretch.Fill,
        }, Shape.FillProperty, "Session.Text");
        var circle = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent, Child = closeGlyph
        };
        // Same close button as other tabs, with a slightly wider left gap.
        var close = new Button
        {
            Width = 16, Height = 16, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Content = circle, ToolTip = L.T("Fermer l'onglet"), Opacity = selected ? 1 : 0.5,
            Focusable = false, Cursor = Cursors.Arrow, Template = PlainTemplate()
        };
        AutomationProperties.SetName(close, L.T("Fermer l'onglet"));
        close.Click += (_, e) =>
        {
            EditorCloseRequested?.Invoke(tab);
            e.Handled = true;
        };
        content.Children.Add(close);

        // With an empty host the tooltip is just the path; otherwise it reads host, dash, path.
        var item = new TabButton
        {
            Child = content, Height = 26, Padding = new Thickness(10, 2.5, 6, 0), MaxWidth = 240,
            CornerRadius = new CornerRadius(6, 6, 0, 0), Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = tab.File.Host.Length == 0 ? tab.File.Path : tab.File.Host + " - " + tab.File.Path,
            Tag = tab
        };
        // The editor tab itself is the key matched when focus is restored after Show.
        Reach(item, tab, selected, () => EditorSelectRequested?.Invoke(tab));
        if (selected)
        {
            item.SetResourceReference(BackgroundProperty, "Session.TabSelected");
            item.SetResourceReference(BorderBrushProperty, "Session.TabBorder");
        }
        AutomationProperties.SetName(item, tab.Title);

        item.MouseEnter += (_, _) =>
        {
            if (!selected) item.SetResourceReference(Border.BackgroundProperty, "Session.TabHover");
            close.Opacity = 1;
        };
        item.MouseLeave += (_, _) =>
        {
            if (!selected) item.Background = Brushes.Transparent;
            close.Opacity = selected ? 1 : 0.5;
        };
        close.MouseEnter += (_, _) => circle.SetResourceReference(Border.BackgroundProperty, "Session.CloseHover");
        close.MouseLeave += (_, _) => circle.Background = Brushes.Transparent;
        // Selection happens on button release, so a drag or a detach that ends
        // on this tab does not also select it.
        item.MouseLeftButtonUp += (_, _) =>
        {
            // Selects only when the release did not end a drag.
            if (!EndDrag(item)) EditorSelectRequested?.Invoke(tab);
        };
        // Reordering and detaching use the editor tab's own title, symbol and tint for the ghost.
        AttachDrag(item, tab);
        item.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) EditorCloseRequested?.Invoke(tab); };
        var menu = new ContextMenu();
        menu.Opened += (_, _) => FillEditorMenu?.Invoke(menu, tab);
        // Filled once at build time and again on every open.
        FillEditorMenu?.Invoke(menu, tab);
        item.ContextMenu = menu;
        return item;
    }

    // ── File-transfer sessions ──────────────────────────────────────────

    public IReadOnlyList<FileSessionTab> FileSessions { get; set; } = Array.Empty<FileSessionTab>();
    /// <summary>
    /// Compared by reference with each file tab during Show to mark the selected one.
    /// </summary>
    public FileSessionTab? SelectedFileSession { get; set; }
    public event Action<FileSessionTab>? FileSessionSelectRequested;
    public event Action<FileSessionTab>? FileSessionCloseRequested;
    public Action<ContextMenu, FileSessionTab>? FillFileSessionMenu { get; set; }

    // Sftp symbols get a slightly taller box than the others.
    private static (double W, double H) FileSessionIconSize(SessionType type) => type switch
    {
        SessionType.Sftp => (13, 13.5),
        _ => (14.5, 11.5)
    };

    /// <summary>
    /// Builds a file-transfer tab; like editor tabs it has no running state, and its reordering and
    /// detaching go through the short AttachDrag overload.
    /// </summary>
    private FrameworkElement FileSessionItem(FileSessionTab tab, bool selected)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.VerticalAlignment = VerticalAlignment.Center;
        // The session's type symbol, or a folder when it has no glyph; a
        // detached tab shows the window symbol instead.
        var symbol = SessionIcons.Symbol(tab.Session);
        // Margins centre narrower icons in the 14.5-pixel slot: an Sftp width of 13 gives 1.75
        // left and 2.75 right, the same 17.5 pixels in all as other types.
        var size = FileSessionIconSize(tab.Session.Type);
        var icon = Res(new SfSymbol
        {
            Symbol = SfSymbol.Exists(symbol) ? symbol : "folder", Width = size.W, Height = size.H,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(1 + (14.5 - size.W) / 2, 0, 2 + (14.5 - size.W) / 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        }, SfSymbol.TintProperty, SessionIcons.TintKey(tab.Session));
        // The session icon is built in every case but only shown when the tab is not detached.
        content.Children.Add(IsDetachedTab(tab) ? DetachedIcon() : icon);
        var label = Res(new TextBlock
        {
            Text = $"{tab.Number}. {tab.Title}", FontSize = Typo.Callout, Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180
        }, TextBlock.ForegroundProperty, "Session.Text");
        content.Children.Add(label);

        var closeGlyph = Res(new SfSymbol
        {
            Symbol = "xmark", Width = 7.5, Height = 7.5, Stretch = Stretch.Fill,
        }, Shape.FillProperty, "Session.Text");
        var circle = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent, Child = closeGlyph
        };
        var close = new Button
        {
            Width = 16, Height = 16, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Content = circle, ToolTip = L.T("Fermer l'onglet"), Opacity = selected ? 1 : 0.5,
            Focusable = false, Cursor = Cursors.Arrow, Template = PlainTemplate()
        };
        AutomationProperties.SetName(close, L.T("Fermer l'onglet"));
        close.Click += (_, e) =>
        {
            FileSessionCloseRequested?.Invoke(tab);
            e.Handled = true;
        };
        content.Children.Add(close);

        var item = new TabButton
        {
            Child = content, Height = 26, Padding = new Thickness(10, 2.5, 6, 0), MaxWidth = 240,
            CornerRadius = new CornerRadius(6, 6, 0, 0), Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = tab
        };
        Reach(item, tab, selected, () => FileSessionSelectRequested?.Invoke(tab));
        if (selected)
        {
            item.SetResourceReference(BackgroundProperty, "Session.TabSelected");
            item.SetResourceReference(BorderBrushProperty, "Session.TabBorder");
        }

        // Screen readers announce the numbered label.
        AutomationProperties.SetName(item, label.Text);

        item.MouseEnter += (_, _) =>
        {
            if (!selected) item.SetResourceReference(Border.BackgroundProperty, "Session.TabHover");
            close.Opacity = 1;
        };
        item.MouseLeave += (_, _) =>
        {
            if (!selected) item.Background = Brushes.Transparent;
            close.Opacity = selected ? 1 : 0.5;
        };
        close.MouseEnter += (_, _) => circle.SetResourceReference(Border.BackgroundProperty, "Session.CloseHover");
        close.MouseLeave += (_, _) => circle.Background = Brushes.Transparent;
        item.MouseLeftButtonUp += (_, _) =>
        {
            // Selects only when the release did not end a drag.
            if (!EndDrag(item))
                FileSessionSelectRequested?.Invoke(tab);
        };
        AttachDrag(item, tab);
        item.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) FileSessionCloseRequested?.Invoke(tab); };
        var menu = new ContextMenu();
        menu.Opened += (_, _) => FillFileSessionMenu?.Invoke(menu, tab);
        FillFileSessionMenu?.Invoke(menu, tab);
        item.ContextMenu = menu;
        return item;
    }

    // ── Keyboard access ──────────────────────────────────────────────────
    // Only the selected tab is a Tab stop; the arrow keys, Home and End move
    // between the tabs.

    private readonly record struct Stop(TabButton Item, object Key);

    /// <summary>
    /// Key of the tab that has keyboard focus, or null when none has it or the home tab has it.
    /// </summary>
    public object? FocusedTab => _stops.FirstOrDefault(s => s.Item.IsKeyboardFocused) is { Key: var k }
                                 && !ReferenceEquals(k, HomeKey)
        ? k : null;

    /// <summary>
    /// Keeps only the selected tab as a Tab stop and stores the action that Enter and Space invoke.
    /// </summary>
    private void Reach(TabButton item, object key, bool selected, Action activate)
    {
        item.IsSelected = selected;
        item.Activate = activate;
        item.Focusable = true;
        // Null-conditional so the tab can be built when no application object exists.
        item.FocusVisualStyle = Application.Current?.TryFindResource("Tab.FocusVisual") as Style;
        KeyboardNavigation.SetIsTabStop(item, selected);
        // A tab reached by keyboard scrolls into view.
        item.GotKeyboardFocus += (_, _) => item.BringIntoView();
        // Registration order is the order the arrow keys walk through.
        _stops.Add(new Stop(item, key));
    }

    private void RestoreFocus(bool hadFocus, object? focusedKey)
    {
        // If no tab is selected, for instance when the selected one is not among those shown, the
        // first item becomes the Tab stop so the strip stays reachable.
        if (_stops.Count > 0 && !_stops.Any(s => s.Item.IsSelected))
            KeyboardNavigation.SetIsTabStop(_stops[0].Item, true);
        // Focus is only put back when a tab held it before the rebuild.
        if (!hadFocus) return;
        // Prefers the tab that had focus, then the selected tab, then the first tab.
        var wanted = _stops.FirstOrDefault(s => ReferenceEquals(s.Key, focusedKey)).Item
                     ?? _stops.FirstOrDefault(s => s.Item.IsSelected).Item
                     ?? _stops.FirstOrDefault().Item;
        if (wanted == null) return;
        // Only when focus fell back to nothing or to the window itself, so the
        // deferred call never takes focus from an element chosen meanwhile.
        Dispatcher.BeginInvoke(() =>
        {
            // Runs at Loaded priority, after the new children have been laid out, so IsVisible
            // reflects the rebuilt strip.
            if (Keyboard.FocusedElement is null or Window && wanted.IsVisible) wanted.Focus();
        }, DispatcherPriority.Loaded);
    }

    private void OnStripKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain keys pressed on a tab are handled.
        if (e.OriginalSource is not TabButton current
            || Keyboard.Modifiers != ModifierKeys.None) return;
        // Ignores tabs not registered in the current _stops.
        var index = _stops.FindIndex(s => s.Item == current);
        if (index < 0) return;
        // Arrow keys wrap around: with 5 tabs, Right on index 4 gives 0 and Left on index 0 gives
        // 4.
        var target = e.Key switch
        {
            Key.Right => (index + 1) % _stops.Count,
            Key.Left => (index - 1 + _stops.Count) % _stops.Count,
            Key.Home => 0,
            Key.End => _stops.Count - 1,
            _ => -1
        };
        if (target >= 0)
        {
            e.Handled = true;
            _stops[target].Item.Focus();
            return;
        }
        // Enter and Space activate the focused tab.
        if (e.Key is Key.Enter or Key.Space)
        {
            e.Handled = true;
            current.Activate?.Invoke();
        }
    }

    /// <summary>
    /// Turns the vertical wheel into a sideways offset computed by TabReorder and marks the event
    /// handled, so no parent scrolls as well.
    /// </summary>
    private void OnStripWheel(object sender, MouseWheelEventArgs e)
    {
        _scroll.ScrollToHorizontalOffset(TabReorder.WheelOffset(
            _scroll.HorizontalOffset, e.Delta, _scroll.ExtentWidth, _scroll.ViewportWidth));
        e.Handled = true;
    }

    /// <summary>
    /// The button only raises the event; the bar itself adds no tab.
    /// </summary>
    private void OnNewTabClick(object sender, RoutedEventArgs e) => NewTabRequested?.Invoke();
}
