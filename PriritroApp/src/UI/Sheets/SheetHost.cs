/*
 * Hosts modal sheets over a WPF window's content. Attach moves the window's existing content into
 * a root grid and places this host above it in the same cell; the host stays collapsed until a
 * sheet or a dim hold needs it. Present builds a framed, animated sheet and stacks it, and Dismiss
 * closes every sheet above the one being dismissed, removes it and restores focus. The dim layer
 * and click blocker are kept directly under the topmost sheet, and hosted native windows are
 * hidden and shown as captured images while covered. Window-level key and focus handlers send
 * Escape, Return and shortcuts to the top sheet and keep focus inside it, and automation peers
 * expose only the top sheet while any are open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;


namespace Priritro.App.UI.Sheets
{
    using Automation = System.Windows.Automation;
    using Interop = System.Windows.Interop;
    using Shell = System.Windows.Shell;

    public sealed class SheetHost : Grid
    {
        public const double CornerRadius = 16;
        /// <summary>
        /// Gap kept between a sheet frame and each host edge; MinusMargins subtracts it twice, so
        /// an 800-wide host allows at most a 780-wide frame.
        /// </summary>
        const double SheetMargin = 10;

        readonly Window _window;
        readonly SheetRoot _root;
        /// <summary>
        /// Holds the snapshot images of hidden native windows; it is the first child, so it draws
        /// beneath the dim and every sheet.
        /// </summary>
        readonly Canvas _natives;
        /// <summary>
        /// Holds the dim rectangle and the click blocker; Restack moves it directly under the top
        /// frame.
        /// </summary>
        readonly Grid _dim;
        /// <summary>
        /// The transparent brush, unlike a null background, makes the blocker take mouse hits
        /// across the whole covered area.
        /// </summary>
        readonly Border _blocker;
        readonly List<Entry> _sheets = new();
        /// <summary>
        /// Each hidden native host paired with the image standing in for it until ThawNatives shows
        /// it again.
        /// </summary>
        readonly List<(Interop.HwndHost Native, Image Snapshot)> _frozen = new();

        /// <summary>
        /// Focus owner captured when the first sheet opens; it becomes that sheet's FocusBefore.
        /// </summary>
        IInputElement? _focusBefore;
        /// <summary>
        /// Count of undisposed DimHold objects; Cover and Uncover run only when this and the sheet
        /// count are both zero.
        /// </summary>
        int _dimHolds;

        private SheetHost(Window window, SheetRoot root)
        {
            _window = window;
            _root = root;

            // Stays collapsed until Cover, so the window behaves normally without sheets or dim
            // holds.
            Visibility = Visibility.Collapsed;

            _natives = new Canvas { IsHitTestVisible = false };

            _dim = new Grid();
            _dim.Children.Add(new System.Windows.Shapes.Rectangle { IsHitTestVisible = false }.Themed(
                System.Windows.Shapes.Shape.FillProperty, "Mac.SheetDim"));

            _blocker = new Border { Background = Brushes.Transparent };
            // Swallows every click outside the sheets so content underneath never reacts; the top
            // sheet closes only if it sets DismissOnOutsideClick.
            _blocker.MouseDown += (_, e) =>
            {
                e.Handled = true;
                var top = TopEntry;
                if (top?.Content is { DismissOnOutsideClick: true } content)
                    top.Content.Close(false);
            };
            // Stops the wheel from scrolling covered content.
            _blocker.MouseWheel += static (_, e) => e.Handled = true;
            _dim.Children.Add(_blocker);

            Children.Add(_natives);
            Children.Add(_dim);

            // Preview handlers on the window run before the focused element sees the key or focus
            // change, so the host can intercept them; both return early when no sheet is open.
            window.PreviewKeyDown += OnPreviewKeyDown;
            window.PreviewGotKeyboardFocus += OnPreviewGotKeyboardFocus;

            // Snapshot images follow their native hosts when the layout is resized.
            SizeChanged += (_, _) => PlaceNatives();
        }

        // MARK: - API

        public static SheetHost Attach(Window window)
        {
            // A window gets at most one host; a second Attach returns the existing one.
            if (Find(window) is { } existing) return existing;

            // The content is detached first because an element can have only one logical parent.
            var original = window.Content as UIElement;
            window.Content = null;

            var root = new SheetRoot();
            // The original content goes in first, so the host added after it renders above it in
            // the same grid cell.
            if (original is not null) root.Children.Add(original);

            var host = new SheetHost(window, root);
            root.Host = host;
            root.Children.Add(host);
            window.Content = root;

            return host;
        }

        public static SheetHost For(Window window) => Find(window) ?? Attach(window);

        /// <summary>
        /// A host is found only while window.Content is still the SheetRoot; if the content was
        /// replaced, For attaches a new host.
        /// </summary>
        static SheetHost? Find(Window window) => (window.Content as SheetRoot)?.Host;

        /// <summary>
        /// Returns a copy, ordered from the bottom sheet to the top one.
        /// </summary>
        public static IReadOnlyList<SheetContent> OpenSheets(Window window) =>
            Find(window) is { } host ? host._sheets.Select(e => e.Content).ToArray() : Array.Empty<SheetContent>();

        public static SheetContent? Top(Window window) => Find(window)?._sheets.LastOrDefault()?.Content;

        public bool HasSheets => _sheets.Count > 0;

        Entry? TopEntry => _sheets.Count == 0 ? null : _sheets[^1];

        /// <summary>
        /// Dims and blocks the window without a sheet until the returned object is disposed; it
        /// covers only when nothing covers yet, and Restack with no sheets puts the dim layer last.
        /// </summary>
        public static IDisposable Dim(Window window)
        {
            var host = For(window);
            if (host._sheets.Count == 0 && host._dimHolds == 0) host.Cover();
            host._dimHolds++;
            host.Restack();
            return new DimHold(host);
        }

        /// <summary>
        /// FocusBefore is the element to refocus when this sheet is dismissed.
        /// </summary>
        sealed record Entry(SheetContent Content, FrameworkElement Frame, IInputElement? FocusBefore);

        sealed class DimHold : IDisposable
        {
            SheetHost? _host;
            bool _done;

            public DimHold(SheetHost host) { _host = host; }

            public void Dispose()
            {
                // Repeated Dispose calls are ignored, so the hold count drops once per hold.
                if (_done) return;
                _done = true;
                var host = _host!;
                if (--host._dimHolds == 0 && host._sheets.Count == 0) host.Uncover();
            }
        }

        // MARK: - Present & dismiss

        void Cover()
        {
            // Keeps the blocker out of the WindowChrome caption strip so mouse input there is not
            // swallowed; the dim rectangle has no margin and still covers that strip.
            _blocker.Margin = new Thickness(0,
                Shell.WindowChrome.GetWindowChrome(_window)?.CaptionHeight ?? 0, 0, 0);
            // Natives are captured and hidden before the host becomes visible over them.
            FreezeNatives();
            Visibility = Visibility.Visible;
        }

        void Uncover()
        {
            Visibility = Visibility.Collapsed;
            ThawNatives();
        }

        internal void Present(SheetContent content)
        {
            if (_sheets.Count == 0)
            {
                // Only the first sheet records the focus owner and covers, and it skips covering
                // when a dim hold already did.
                _focusBefore = Keyboard.FocusedElement;
                if (_dimHolds == 0) Cover();
            }

            var frame = BuildFrame(content);
            // A nested sheet records the focus that was inside the sheet below it, so dismissing
            // it returns focus there.
            _sheets.Add(new Entry(content, frame, _sheets.Count == 0
                ? _focusBefore
                : Keyboard.FocusedElement));

            Children.Add(frame);
            // Moves the dim under the new frame so it darkens the lower sheets as well.
            Restack();
            Animate(frame, _sheets.Count == 1);
            _root.SheetsChanged();

            // Focus waits until Input priority so the new frame has been added and laid out; the
            // IsOpen check skips a sheet closed in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                if (content.IsOpen) FocusInside(content);
            });
        }

        internal void Dismiss(SheetContent content)
        {
            // Matched by reference; unknown or already dismissed content returns here, so a
            // repeated dismiss does nothing.
            var index = _sheets.FindIndex(e => ReferenceEquals(e.Content, content));
            if (index < 0) return;

            var entry = _sheets[index];

            // Sheets above are closed top-down from a copied list, which keeps the iteration valid
            // if closing changes _sheets.
            foreach (var above in _sheets.Skip(index + 1).ToList())
                above.Content.Close(false);

            _sheets.Remove(entry);
            Children.Remove(entry.Frame);
            ((Grid)entry.Frame).Children.OfType<Border>()
                .First(b => ReferenceEquals(b.Child, entry.Content)).Child = null;

            Restack();
            _root.SheetsChanged();

            // Uncovers only after the last sheet, and only if no dim hold still needs the cover.
            if (_sheets.Count == 0 && _dimHolds == 0) Uncover();
            Restore(entry.FocusBefore);
        }

        void Restack()
        {
            // Reinserts the dim at the top frame's index; for [natives, dim, A, B] removal gives
            // [natives, A, B], B is at 2, and the result is [natives, A, dim, B]. With no sheets
            // it goes last.
            Children.Remove(_dim);
            var index = TopEntry is { } top ? Children.IndexOf(top.Frame) : Children.Count;
            Children.Insert(index, _dim);

            // Only the top frame cycles Tab; lower frames get None so Tab cannot move into them.
            foreach (var e in _sheets)
                KeyboardNavigation.SetTabNavigation(e.Frame, e == TopEntry
                    ? KeyboardNavigationMode.Cycle
                    : KeyboardNavigationMode.None);
        }

        void Restore(IInputElement? element)
        {
            // If a sheet remains and the element is not inside it, focus goes into that sheet.
            // Otherwise the element is focused if it is still visible, focusable and connected to
            // a presentation source, and the window is focused if not.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                if (TopEntry is { } top)
                {
                    if (element is not DependencyObject d || !IsInside(d, top.Frame))
                    {
                        FocusInside(top.Content);
                        return;
                    }
                }
                if (element is UIElement { IsVisible: true, Focusable: true } ui
                    && PresentationSource.FromVisual(ui) is not null)
                    ui.Focus();
                else
                    _window.Focus();
            });
        }

        // MARK: - Building

        FrameworkElement BuildFrame(SheetContent content)
        {
            // A NaN height leaves the frame sized by its content.
            var size = content.SheetSize;
            var frame = new SheetFrame(content)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Width = size.Width,
                Focusable = false
            };
            if (!double.IsNaN(size.Height)) frame.Height = size.Height;
            // A NaN offset keeps the frame centred; any other value pins it to the top at that
            // distance.
            if (!double.IsNaN(content.TopOffset))
            {
                frame.VerticalAlignment = VerticalAlignment.Top;
                frame.Margin = new Thickness(0, content.TopOffset, 0, 0);
            }

            var radius = content.FrameRadius;
            // The bindings cap the frame at the host's actual size minus SheetMargin on each side.
            frame.SetBinding(MaxWidthProperty,
                new Binding("ActualWidth") { Source = this, Converter = MinusMargins.Instance });
            frame.SetBinding(MaxHeightProperty,
                new Binding("ActualHeight") { Source = this, Converter = MinusMargins.Instance });

            // Tab and Ctrl+Tab wrap within the sheet, and arrow keys stay inside it.
            KeyboardNavigation.SetTabNavigation(frame, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(frame, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetDirectionalNavigation(frame, KeyboardNavigationMode.Contained);

            // The shadow border shares the content background so the drop shadow has a rounded
            // shape to follow; it is added only when HasShadow is set.
            var shadow = new Border
            {
                CornerRadius = new CornerRadius(radius),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 40,
                    ShadowDepth = 12,
                    Direction = 270,
                    Opacity = 0.45,
                    Color = Colors.Black,
                    RenderingBias = RenderingBias.Quality
                },
                IsHitTestVisible = false
            }.Themed(Border.BackgroundProperty, content.BackgroundKey);

            var surface = new Border
            {
                CornerRadius = new CornerRadius(radius),
                ClipToBounds = false,
                Child = content
            }.Themed(Border.BackgroundProperty, content.BackgroundKey);
            // An explicit rounded clip, recomputed on every resize, gives the content its corners;
            // ClipToBounds alone would clip only to the rectangle.
            surface.SizeChanged += (_, e) =>
                surface.Clip = new RectangleGeometry(new Rect(e.NewSize), radius, radius);

            if (content.HasShadow) frame.Children.Add(shadow);
            frame.Children.Add(surface);

            // The optional rim is added last so it draws over the surface edge without taking
            // clicks.
            if (content.RimKey is { } rimKey)
                frame.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(radius),
                    BorderThickness = new Thickness(0.5),
                    IsHitTestVisible = false
                }.Themed(Border.BorderBrushProperty, rimKey));

            // Marks clicks inside the sheet handled so they do not travel further up to the host
            // and window.
            frame.MouseDown += static (_, e) => e.Handled = true;

            return frame;
        }

        static void Animate(FrameworkElement frame, bool withDim)
        {
            // 180 ms ease-out: opacity goes from 0 to 1 while the frame slides down from -10 to 0.
            var duration = new Duration(TimeSpan.FromMilliseconds(180));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // A fresh transform replaces any earlier one, so each presentation starts from the
            // same offset.
            frame.RenderTransform = new TranslateTransform(0, -10);
            frame.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration) { EasingFunction = ease });
            ((TranslateTransform)frame.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-10, 0, duration) { EasingFunction = ease });
        }

        // MARK: - Focus

        internal static void FocusInside(SheetContent content)
        {
            // InitialFocus is used only if it is visible, enabled and actually accepts focus.
            if (content.InitialFocus is UIElement { IsVisible: true, IsEnabled: true } element
                && element.Focus())
                return;

            // Otherwise the first element in tab order is focused, and the content itself if
            // nothing inside took focus.
            content.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            if (!content.IsKeyboardFocusWithin) content.Focus();
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var top = TopEntry;
            if (top is null || e.Handled) return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var mods = Keyboard.Modifiers;

            // The top sheet gets the first chance at every key.
            if (top.Content.OnWindowKey(key, mods)) { e.Handled = true; return; }

            // Return and Escape inside an open popup are left to the popup.
            if (key is Key.Return or Key.Escape
                && Keyboard.FocusedElement is DependencyObject openPopup
                && InOpenPopup(openPopup))
                return;

            if (key == Key.Escape && mods == ModifierKeys.None)
            {
                // An open combo drop-down handles Escape itself; otherwise Escape cancels the top
                // sheet.
                if (Keyboard.FocusedElement is DependencyObject dd
                    && FindAncestor<ComboBox>(dd) is { IsDropDownOpen: true })
                    return;
                e.Handled = true;
                top.Content.CancelFromKeyboard();
                return;
            }

            if (key == Key.Return && mods == ModifierKeys.None)
            {
                var focused = Keyboard.FocusedElement as DependencyObject;
                // A multiline text box keeps Return for new lines, and an open drop-down uses it
                // to commit a choice; otherwise the key is marked handled only if the sheet ran a
                // default action.
                var field = (focused as TextBox)?.AcceptsReturn == true;
                var combo = focused is not null
                    && FindAncestor<ComboBox>(focused) is { IsDropDownOpen: true };
                if (!field && !combo && top.Content.DefaultFromKeyboard()) e.Handled = true;
                return;
            }

            // Window shortcuts are swallowed while a sheet is open so they do not act on the
            // window behind it.
            if (IsWindowShortcut(key, mods)) e.Handled = true;
        }

        static bool InOpenPopup(DependencyObject node)
        {
            // The first Popup among logical ancestors decides; focus outside any popup returns
            // false.
            for (var n = node; n is not null; n = LogicalTreeHelper.GetParent(n))
                if (n is Popup popup) return popup.IsOpen;
            return false;
        }

        internal static bool IsWindowShortcut(Key key, ModifierKeys modifiers)
        {
            // Requires Ctrl without Alt. With Shift, letters A to Y and top-row digits match;
            // without Shift only zero, plus and minus keys do. Ctrl+Shift+S gives true,
            // Ctrl+Shift+Z and Ctrl+S give false.
            if (!modifiers.HasFlag(ModifierKeys.Control) || modifiers.HasFlag(ModifierKeys.Alt))
                return false;
            if (key is Key.Tab or Key.OemComma) return true;

            if (modifiers.HasFlag(ModifierKeys.Shift))
                return key is >= Key.A and <= Key.Z and not Key.Z or >= Key.D0 and <= Key.D9;

            return key is Key.D0 or Key.NumPad0 or Key.Add or Key.Subtract or Key.OemPlus or Key.OemMinus;
        }

        void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (TopEntry is not { } top || e.NewFocus is not DependencyObject d) return;
            // Focus moving within the top frame is allowed.
            if (IsInside(d, top.Frame)) return;

            // Another window in the same process is taking focus, which is not
            // something for us to decide
            if (d is Visual v && PresentationSource.FromVisual(v) is { } source
                && source.RootVisual != _window)
                return;

            // Handling this preview event cancels the focus change, and focus is then moved back
            // into the top sheet once input settles.
            e.Handled = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                () => FocusInside(top.Content));
        }

        static bool IsInside(DependencyObject element, DependencyObject container)
        {
            // Walks visual parents and falls back to logical ones for elements with no visual
            // parent; an element counts as inside itself.
            for (var node = element; node is not null;
                 node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node))
                if (ReferenceEquals(node, container)) return true;
            return false;
        }

        static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            for (var node = element; node is not null;
                 node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node))
                if (node is T t) return t;
            return null;
        }

        internal static void Press(Button button)
        {
            // Invoking through the automation peer raises Click just like a real press.
            if (new Automation.Peers.ButtonAutomationPeer(button)
                    .GetPattern(Automation.Peers.PatternInterface.Invoke)
                is Automation.Provider.IInvokeProvider invoke)
                invoke.Invoke();
        }

        // MARK: - Taking sheets out of the way

        [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
        [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint hdc);
        [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint hdc);
        [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint hdc, int w, int h);
        [DllImport("gdi32.dll")] static extern nint SelectObject(nint hdc, nint obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(nint hdc);
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Native child windows draw over WPF content, so each visible hosted window with a handle
        /// is captured and hidden; the list is copied before the tree changes.
        /// </summary>
        void FreezeNatives()
        {
            foreach (var native in Descendants<Interop.HwndHost>(_root)
                .Where(h => h.IsVisible && h.Handle != nint.Zero).ToList())
            {
                var image = new Image { Source = Capture(native.Handle), Stretch = Stretch.Fill };
                _frozen.Add((native, image));
                _natives.Children.Add(image);
                native.Visibility = Visibility.Hidden;
            }
            PlaceNatives();
        }

        void PlaceNatives()
        {
            foreach (var (native, image) in _frozen)
            {
                // A host no longer connected to a presentation source has no position to read and
                // keeps its last placement.
                if (PresentationSource.FromVisual(native) is null) continue;

                // The host fills the root, so root coordinates also work as canvas coordinates for
                // the image.
                var origin = native.TransformToAncestor(_root).Transform(new Point(0, 0));
                Canvas.SetLeft(image, origin.X);
                Canvas.SetTop(image, origin.Y);
                image.Width = native.ActualWidth;
                image.Height = native.ActualHeight;
            }
        }

        void ThawNatives()
        {
            // Every frozen host is shown again and its image is dropped.
            foreach (var (native, _) in _frozen) native.Visibility = Visibility.Visible;
            _frozen.Clear();
            _natives.Children.Clear();
        }

        static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
        {
            // Stops at the first match on each branch, so matches nested inside a match are not
            // returned.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                else foreach (var d in Descendants<T>(child)) yield return d;
            }
        }

        static System.Windows.Media.Imaging.BitmapSource? Capture(nint hwnd)
        {
            // A failed call or an empty rectangle yields null, and the image then shows nothing.
            if (!GetWindowRect(hwnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top)
                return null;

            int w = r.Right - r.Left, h = r.Bottom - r.Top;
            // The screen DC serves only as a template for a memory DC and a bitmap of the window's
            // pixel size.
            var screen = GetDC(nint.Zero);
            var mem = CreateCompatibleDC(screen);
            var bitmap = CreateCompatibleBitmap(screen, w, h);
            var old = SelectObject(mem, bitmap);
            try
            {
                // PW_RENDERFULLCONTENT (2)
                PrintWindow(hwnd, mem, 2);
                // The bitmap is deselected before conversion, and the finally block releases every
                // GDI object whether or not conversion succeeds.
                SelectObject(mem, old);
                var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap, nint.Zero, Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally
            {
                DeleteObject(bitmap);
                DeleteDC(mem);
                ReleaseDC(nint.Zero, screen);
            }
        }

        sealed class MinusMargins : IValueConverter
        {
            public static readonly MinusMargins Instance = new();
            /// <summary>
            /// A non-double or non-positive size, such as the 0 before the first layout, removes
            /// the cap by returning infinity.
            /// </summary>
            public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
                value is double d && d > 0 ? Math.Max(0, d - SheetMargin * 2) : double.PositiveInfinity;
            public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
        }

        sealed class SheetRoot : Grid
        {
            public SheetHost? Host { get; set; }

            /// <summary>
            /// Drops cached automation children so clients see the current top sheet.
            /// </summary>
            public void SheetsChanged() =>
                Automation.Peers.UIElementAutomationPeer.FromElement(this)?.ResetChildrenCache();

            protected override Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new RootPeer(this);

            sealed class RootPeer(SheetRoot owner) : Automation.Peers.FrameworkElementAutomationPeer(owner)
            {
                protected override List<Automation.Peers.AutomationPeer> GetChildrenCore()
                {
                    // While sheets are open, only the top frame is reported as a child, which
                    // hides the window content and lower sheets from automation.
                    if (((SheetRoot)Owner).Host is not { HasSheets: true } host)
                        return base.GetChildrenCore();
                    return [Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(host.TopEntry!.Frame)];
                }
            }
        }

        sealed class SheetFrame(SheetContent content) : Grid
        {
            protected override Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new FramePeer(this, content);

            sealed class FramePeer(SheetFrame owner, SheetContent content)
                : Automation.Peers.FrameworkElementAutomationPeer(owner)
            {
                /// <summary>
                /// Each sheet is reported as a window control named by its Title.
                /// </summary>
                protected override Automation.Peers.AutomationControlType GetAutomationControlTypeCore() =>
                    Automation.Peers.AutomationControlType.Window;
                protected override string GetClassNameCore() => "PriritroSheet";
                protected override string GetNameCore() => content.Title;
                protected override bool IsControlElementCore() => true;
                protected override bool IsContentElementCore() => true;
            }
        }
    }
}
