using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Priritro.Core.Localization;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

/// <summary>The pinned-tool buttons, kept at the very top of the ribbon. Built lazily
/// (<see cref="Show"/>). Buttons can be reordered by dragging; right-click opens a contextual
/// menu that removes the tool from the bar.</summary>
public sealed class PinnedToolsStrip : StackPanel
{
    private const double MinButton = 62, CaptionMargins = 12, ButtonMargin = 1;

    private static readonly Duration Snappy = TimeSpan.FromMilliseconds(180);

    private readonly Grid _row = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        ClipToBounds = false,
    };
    private readonly List<(RibbonTool Tool, RibbonButton Button)> _buttons = [];

    public PinnedToolsStrip()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Top;
        var sep = new Border { Width = 1, Height = 34, Margin = new Thickness(7, 5.5, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        sep.SetResourceReference(Border.BackgroundProperty, "Ruban.Trait");
        Children.Add(sep);
        Children.Add(_row);
        // Stays collapsed until Show receives at least one pinned tool.
        Visibility = Visibility.Collapsed;
    }

    /// <summary>The pinned tools, left to right, as Id strings. Raised on a drop-reorder or a
    /// removal.</summary>
    public event Action<List<string>>? PinsChanged;

    public IReadOnlyList<string> Pins
    {
        get
        {
            List<string> pins = [];
            pins.AddRange(_buttons.Select(b => b.Tool.Id));
            // A fresh snapshot; later rebuilds do not change a list already returned.
            return pins.AsReadOnly();
        }
    }

    /// <summary>The pinned button for <paramref name="id"/>, so the contextual menu can anchor
    /// to a still-visible item when its original lives on a ribbon tab.</summary>
    public RibbonButton? ButtonFor(string id) => _buttons.FirstOrDefault(b => b.Tool.Id == id).Button;

    /// <summary>Builds the row from the pinned tools. Ignored while a drag is in progress.</summary>
    public void Show(IReadOnlyList<RibbonTool> pinned)
    {
        // Rebuilding mid-drag would replace the captured button and leave _dragging pointing into
        // the new list. A settling drop has already cleared _dragging, so Show runs then.
        if (_dragging >= 0) return;
        _buttons.Clear();
        _row.Children.Clear();
        _slots = SlotsFor(pinned);
        // All buttons share one Grid cell and are placed by left margin, so each one's slot starts
        // at RibbonReorder.Start and translations overlay freely.
        _row.Width = RibbonReorder.Total(_slots);
        for (var i = 0; i < pinned.Count; i++)
        {
            var tool = pinned[i];
            var b = new RibbonButton
            {
                Label = tool.BarTitle,
                Symbol = tool.Symbol,
                IconWidth = tool.IconWidth,
                IconHeight = tool.IconHeight,
                Highlighted = tool.Highlighted,
                Name = "Pinned_" + tool.Id,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = _slots[i] - ButtonMargin * 2,
                Margin = new Thickness(RibbonReorder.Start(_slots, i) + ButtonMargin, 0, 0, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new TransformGroup
                {
                    // Scale first, translate second: scaling after the drag offset would pull
                    // the grabbed button back toward its pinned position.
                    Children = { new ScaleTransform(1, 1), new TranslateTransform() },
                },
            };
            // Tint is a resource key, so the colour follows theme changes.
            b.SetResourceReference(RibbonButton.TintProperty, tool.Tint);
            var index = i;
            b.Click += (_, _) => Run(index);
            // Positions are taken relative to the strip, not the button, because the dragged
            // button moves under the cursor and would skew dx.
            b.PreviewMouseLeftButtonDown += (_, e) => { _pressed = index; _pressPoint = e.GetPosition(this); };
            b.PreviewMouseMove += (_, e) => OnDragMove(index, e);
            b.PreviewMouseLeftButtonUp += (_, e) => OnDragEnd(index, e);
            b.LostMouseCapture += (_, _) =>
            {
                // Capture lost mid-drag, for example when the window loses focus, abandons the
                // drag and snaps everything back.
                if (_dragging == index) CancelDrag();
            };
            // Handled so no other context menu opens for the same click.
            b.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenMenu(index); };
            _buttons.Add((tool, b));
            _row.Children.Add(b);
        }
        Visibility = pinned.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Run(int index)
    {
        // A captured index can outlive a rebuild that leaves fewer buttons.
        if (index >= _buttons.Count) return;
        var (tool, button) = _buttons[index];
        if (tool.Run is { } run) { run(); return; }
        // Nothing is shown if the strip is not hosted inside a RibbonBar.
        FindAncestor<RibbonBar>(this)?.Flash(button, L.T("Pas encore disponible dans la version Windows."));
    }

    // The bar is not the strip's logical parent, so walk the visual tree up to the first match.
    private static T? FindAncestor<T>(DependencyObject node) where T : DependencyObject
    {
        for (var p = VisualTreeHelper.GetParent(node); p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is T t) return t;
        return null;
    }

    // Reorder by direct manipulation: hold and drag a button along the row; the others glide
    // aside to show where it will land.
    private static TranslateTransform Move(RibbonButton b) => (TranslateTransform)((TransformGroup)b.RenderTransform).Children[1];
    private static ScaleTransform Scale(RibbonButton b) => (ScaleTransform)((TransformGroup)b.RenderTransform).Children[0];

    // Per-button widths that hug the captions.
    private List<double> _slots = [];

    private List<double> SlotsFor(IReadOnlyList<RibbonTool> pinned)
    {
        if (pinned.Count == 0) return [];
        var face = new Typeface((FontFamily)FindResource("UiFont")!, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var size = (double)FindResource("Font.Ribbon")!;
        // Text is measured at the monitor's DPI so captions hug their buttons exactly.
        var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return pinned.Select(t =>
        {
            var f = new FormattedText(t.BarTitle, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, face, size, Brushes.Black, ppd);
            // Example: a caption measuring 40.3 gives 41 + 12 = 53, raised to 62, plus 2 for
            // margins: a 64 slot. A 70.2 caption gives a 85 slot.
            return Math.Max(MinButton, Math.Ceiling(f.WidthIncludingTrailingWhitespace) + CaptionMargins) + ButtonMargin * 2;
        }).ToList();
    }

    private const double DragThreshold = 6;
    private Point _pressPoint;
    /// <summary>
    /// -1 means no button pressed or dragged.
    /// </summary>
    private int _pressed = -1, _dragging = -1;

    private void OnDragMove(int index, MouseEventArgs e)
    {
        if (_pressed != index || e.LeftButton != MouseButtonState.Pressed) return;
        var dx = e.GetPosition(this).X - _pressPoint.X;
        if (_dragging < 0)
        {
            // Below 6 px the press stays a plain click.
            if (Math.Abs(dx) < DragThreshold) return;
            _dragging = index;
            var b = _buttons[index].Button;
            b.CaptureMouse();
            // Raised so the dragged button draws over the neighbours it passes.
            Panel.SetZIndex(b, 1);
            Scale(b).ScaleX = Scale(b).ScaleY = 1.08;
            b.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.35, BlurRadius = CaptionMargins, ShadowDepth = 2, Direction = 270 };
        }
        if (_dragging != index) return;
        _translation = dx;
        Layout(animate: true);
        e.Handled = true;
    }

    private double _translation;

    private void Layout(bool animate)
    {
        var n = _buttons.Count;
        var target = RibbonReorder.TargetIndex(_dragging, _translation, _slots);
        for (var k = 0; k < n; k++)
        {
            var t = Move(_buttons[k].Button);
            if (k == _dragging)
            {
                // The dragged button follows the cursor, no animation.
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.X = RibbonReorder.DraggedOffset(_dragging, _translation, _slots);
                continue;
            }
            var x = RibbonReorder.Offset(k, _dragging, target, _slots);
            // With animate set, every button's glide is restarted on each mouse move.
            if (Math.Abs(t.X - x) < 0.01 && !animate) continue;
            t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(x, Snappy) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    private void OnDragEnd(int index, MouseButtonEventArgs e)
    {
        _pressed = -1;
        if (_dragging != index) return;
        // Marks the release handled so the button's Click does not also run the tool after a drag.
        e.Handled = true;
        var from = _dragging;
        var to = RibbonReorder.TargetIndex(from, e.GetPosition(this).X - _pressPoint.X, _slots);
        // Order taken at drop time, so the Completed handler reorders the list as it was when
        // released.
        var ids = _buttons.Select(b => b.Tool.Id).ToList();
        var b = _buttons[from].Button;
        var settle = new DoubleAnimation(RibbonReorder.DropOffset(from, to, _slots), Snappy)
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        settle.Completed += (_, _) =>
        {
            _translation = 0;
            // When the order changes, the offsets are left as animated; only a later Show rebuild
            // clears them.
            if (to != from) PinsChanged?.Invoke(RibbonReorder.Moved(ids, from, to));
            else Reset();
        };
        // Cleared before ReleaseMouseCapture below: that call raises LostMouseCapture with the
        // button already up, and a still-set index would run CancelDrag, whose Reset would stop
        // the settle animation.
        _dragging = -1;
        Move(b).BeginAnimation(TranslateTransform.XProperty, settle);
        // Scale and shadow drop at once while the offset settles.
        Scale(b).ScaleX = Scale(b).ScaleY = 1;
        b.Effect = null;
        b.ReleaseMouseCapture();
    }

    private void CancelDrag()
    {
        _dragging = -1;
        _pressed = -1;
        _translation = 0;
        Reset();
    }

    private void Reset()
    {
        foreach (var (_, b) in _buttons)
        {
            Move(b).BeginAnimation(TranslateTransform.XProperty, null);
            Move(b).X = 0;
            Scale(b).ScaleX = Scale(b).ScaleY = 1;
            b.Effect = null;
            Panel.SetZIndex(b, 0);
        }
    }

    // Reorders without the gesture, through the same path as a drop.
    public void MoveForDebug(int from, int to)
    {
        if (from < 0 || from >= _buttons.Count || to < 0 || to >= _buttons.Count || from == to) return;
        PinsChanged?.Invoke(RibbonReorder.Moved(Pins.ToList(), from, to));
    }

    // --- Contextual menu --------------------------------------------------------------------

    public ContextMenu? LastMenu { get; private set; }

    private void OpenMenu(int index)
    {
        // Same stale-index guard as Run.
        if (index >= _buttons.Count) return;
        var id = _buttons[index].Tool.Id;
        var menu = RibbonMenuEntry.Build(
        [
            new(L.T("Retirer de la barre"), () => Remove(id)),
        ], this);
        menu.PlacementTarget = _buttons[index].Button;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        LastMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>Toggle the pin on <paramref name="id"/> — the remove path behind the
    /// <c>Retirer de la barre</c> menu item.</summary>
    public void Remove(string id) => PinsChanged?.Invoke(RibbonPins.Toggled(id, Pins));
}
