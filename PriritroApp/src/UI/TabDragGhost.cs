/*
 * Builds a borderless, topmost, click-through window that follows the cursor during a tab drag and
 * shows one of two previews: the tab pill it would become inside a strip, or a small window it
 * would become when detached. The constructor builds both previews into one grid. Callers invoke
 * Follow on each move with the cursor and the current detach state; Follow swaps the visible
 * preview and positions the window, and its first call shows it, which lets the interop handler
 * add the extended window styles.
 */
namespace Priritro.App.UI;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.Core.Localization;

using L = Priritro.Core.Localization.L;

// The cursor-following ghost shown while a tab is dragged.
internal sealed class TabDragGhost : Window
{
    /// <summary>
    /// Fixed ghost size in device-independent units; GhostWidth also caps the pill and sets the
    /// horizontal offset in Follow.
    /// </summary>
    private const double GhostWidth = 240;
    private const double GhostHeight = 150;

    private readonly FrameworkElement _pill;
    private readonly FrameworkElement _window;
    /// <summary>
    /// Last detach state applied, so Follow only flips visibility when the state changes.
    /// </summary>
    private bool _detaching;

    public TabDragGhost(string title, string symbol, string tintKey)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        Focusable = false;
        Width = GhostWidth;
        Height = GhostHeight;
        SetResourceReference(StyleProperty, "PriritroWindow");
        // As a local value, Background outranks any setter in the PriritroWindow style, so the
        // window stays transparent.
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // The pill a placed tab becomes: icon, Session.TabSelected and an accent frame.
        SfSymbol icon = SymbolIcon(symbol, tintKey, 14.5, 11.5);
        TextBlock label = new()
        {
            Text = title,
            FontSize = Typo.Callout,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Session.Text");
        Border pill = new()
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 0, 12, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { icon, label }
            }
        };
        pill.SetResourceReference(Border.BackgroundProperty, "Session.TabSelected");
        // Anchored top-left inside the 240 by 150 window, so the pill starts half the ghost width
        // left of the cursor.
        _pill = new Grid
        {
            Height = 26,
            MaxWidth = GhostWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { pill, AccentFrame(6) }
        };

        // The window the tab becomes when released outside the strip: a titlebar over the
        // Mac.Content background with the tab's icon, title and a hint.
        Border header = new() { Height = 24 };
        header.SetResourceReference(Border.BackgroundProperty, "Mac.TitleBar");
        DockPanel.SetDock(header, Dock.Top);
        TextBlock windowTitle = new()
        {
            Text = title,
            FontSize = Typo.Callout,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 8, 10, 0),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        windowTitle.SetResourceReference(TextBlock.ForegroundProperty, "Session.Text");
        TextBlock hint = new()
        {
            Text = L.T("Relâcher pour détacher"),
            FontSize = Typo.Ribbon,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.NoWrap
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Session.SecondaryText");
        StackPanel emptyState = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { SymbolIcon(symbol, tintKey, 32, 25), windowTitle, hint }
        };
        // The header docks to the top and the last child, emptyState, fills the rest.
        DockPanel inside = new() { Children = { header, emptyState } };
        inside.SetResourceReference(Panel.BackgroundProperty, "Mac.Content");
        Border clip = new()
        {
            CornerRadius = new CornerRadius(10),
            Child = inside
        };
        clip.SetResourceReference(Border.BackgroundProperty, "Mac.Content");
        // Starts collapsed; Follow decides which of the two shapes is visible.
        _window = new Grid { Children = { clip, AccentFrame(10) }, Visibility = Visibility.Collapsed };
        inside.Clip = null;
        // The clip is computed once from the loaded size, so the square-cornered content stays
        // inside the 10-unit rounded corners; the window's fixed size keeps it matching.
        clip.Loaded += (_, _) => inside.Clip = new RectangleGeometry(
            new Rect(0, 0, clip.ActualWidth, clip.ActualHeight), 10, 10);

        // Both shapes share one grid cell, so whichever is visible fills the same spot.
        Content = new Grid { Children = { _pill, _window } };

        // WS_EX_TRANSPARENT stops the tracked WM_MOUSEMOVE ever hitting the ghost itself, and
        // WS_EX_TOOLWINDOW plus WS_EX_NOACTIVATE keep it off the taskbar and away from focus.
        SourceInitialized += (_, _) =>
        {
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Reads the current extended style and ORs the flags in, keeping any bits already set.
            long style = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    /// <summary>
    /// Used at 14.5 by 11.5 for the pill and 32 by 25 for the detached window; the tint is a
    /// resource reference, so it follows theme changes.
    /// </summary>
    private static SfSymbol SymbolIcon(string symbol, string tintKey, double width, double height)
    {
        SfSymbol icon = new() { Symbol = symbol, Width = width, Height = height, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(SfSymbol.TintProperty, tintKey);
        return icon;
    }

    /// <summary>
    /// A 60% opacity accent outline laid over a shape; the radius matches the shape under it (6 for
    /// the pill, 10 for the window).
    /// </summary>
    private static Border AccentFrame(double radius)
    {
        Border frame = new()
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            Opacity = 0.6,
            IsHitTestVisible = false
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        return frame;
    }

    // Swaps between the two shapes and floats the ghost at the cursor.
    public void Follow(Point cursor, bool detaching)
    {
        // The hidden case forces the refresh, so the first call after construction always applies
        // the requested shape before showing.
        if (detaching != _detaching || !IsVisible)
        {
            _detaching = detaching;
            _pill.Visibility = detaching ? Visibility.Collapsed : Visibility.Visible;
            _window.Visibility = detaching ? Visibility.Visible : Visibility.Collapsed;
        }
        if (!IsVisible)
        {
            Show();
        }

        // The cursor arrives in device pixels; Left and Top are in device-independent units.
        Matrix toDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                          ?? Matrix.Identity;
        // Example: at 150% scaling, a cursor at device (1000, 500) maps to about (666.7, 333.3),
        // giving Left 546.7 and Top 313.3.
        Point device = toDevice.Transform(cursor);
        // Center the ghost horizontally on the cursor, slightly above it.
        Left = device.X - GhostWidth / 2;
        // Puts the ghost's top edge 20 units above the cursor.
        Top = device.Y - 20;
    }

    /// <summary>
    /// Win32 extended-style index and flag bits combined in the SourceInitialized handler.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x00000020L;
    private const long WS_EX_NOACTIVATE = 0x08000000L;
    private const long WS_EX_TOOLWINDOW = 0x00000080L;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtrRaw(nint hwnd, int index, nint value);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtrRaw(nint hwnd, int index);

    /// <summary>
    /// These wrappers move between nint and long so the flag arithmetic is done on long values.
    /// </summary>
    private static long GetWindowLongPtr(nint hwnd, int index) => GetWindowLongPtrRaw(hwnd, index).ToInt64();
    private static void SetWindowLongPtr(nint hwnd, int index, long value) => SetWindowLongPtrRaw(hwnd, index, (nint)value);
}
