/*
 * A search bar that builds its own visual tree in code and leaves the searching to the host, which
 * it drives through three events. Typing restarts a 120 ms timer, so QueryChanged fires once after
 * a pause in typing. Enter or F3 raise Step at once, and Shift picks the direction. Esc and the
 * Done button go through Close, which raises Closed. The host reads Query and MatchCase, runs the
 * search and reports back through ShowCount; SetQuery sets the text and case flag from code and
 * notifies at once.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Key = System.Windows.Input.Key;
using Priritro.App.UI;
using Priritro.App;
using Priritro.Core.Localization;
using UserControl = System.Windows.Controls.UserControl;

namespace Priritro.App.Terminal;

/// <summary>
/// Native search bar overlaid at the top of a terminal pane. Enter / F3 jump to the
/// next match, Shift+Enter / Shift+F3 to the previous, Esc closes. Opening the bar
/// focuses the field and selects its text.
/// </summary>
public sealed class TerminalSearchBar : Border
{
    private readonly TextBox _field;
    private readonly TextBlock _placeholder;
    private readonly TextBlock _count;
    private readonly Button _case;
    /// <summary>
    /// Case-sensitivity flag. It changes only through SetMatchCase, which keeps the glyph colour
    /// and the automation status in step with it.
    /// </summary>
    private bool _matchCase;
    /// <summary>
    /// One-shot debounce timer, started on each keystroke and stopped when it ticks, on Step, in
    /// SetQuery and on Close.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    /// <summary>
    /// Raised after the debounce delay, immediately by SetQuery, and when the case button toggles.
    /// </summary>
    public event Action? QueryChanged;
    /// <summary>-1 = previous, +1 = next.</summary>
    public event Action<int>? Step;
    public event Action? Closed;

    public string Query => _field.Text;
    public bool MatchCase => _matchCase;

    public TerminalSearchBar()
    {
        _field = new TextBox { Name = "TerminalSearchField" };
        _placeholder = new TextBlock {
            Text = L.T("Rechercher"),
            IsHitTestVisible = false,
            FontSize = Typo.Callout,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
        };
        _count = new TextBlock {
            FontSize = Typo.Subheadline,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 2, 0),
            Name = "TerminalSearchCount",
        };
        _case = new Button { Name = "TerminalSearchCase", Width = 24, Height = 20, Margin = new Thickness(6, 0, 0, 0) };
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };

        Height = 30;
        BorderThickness = new Thickness(0, 0, 0, 1);
        SetResourceReference(BackgroundProperty, "Mac.TabBar");
        SetResourceReference(BorderBrushProperty, "Session.Divider");
        // Starts hidden; IsOpen is derived from Visibility, so calling Close before Open does
        // nothing.
        Visibility = Visibility.Collapsed;

        // Capsule field.
        var box = new Border {
            Height = 22,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 0, 4, 0),
            BorderThickness = new Thickness(1),
            Width = 260,
        };
        box.SetResourceReference(BackgroundProperty, "Session.PathField");
        box.SetResourceReference(BorderBrushProperty, "Session.PathBorder");
        var lens = new SfSymbol {
            Symbol = "magnifyingglass",
            Width = 11, Height = 11,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        lens.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Session.SecondaryText");

        _field.Style = (Style)FindResource("PlainTextBox");
        _field.FontSize = Typo.Callout;
        _field.VerticalAlignment = VerticalAlignment.Center;
        _field.SetResourceReference(Control.ForegroundProperty, "Session.Text");
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Session.SecondaryText");
        AutomationProperties.SetName(_field, L.T("Rechercher"));

        // The Grid layers the placeholder under the field; because the placeholder is not
        // hit-testable, clicks on it reach the TextBox.
        var fieldStack = new Grid();
        fieldStack.Children.Add(_placeholder);
        fieldStack.Children.Add(_field);
        var inner = new DockPanel();
        DockPanel.SetDock(lens, Dock.Left);
        inner.Children.Add(lens);
        DockPanel.SetDock(_count, Dock.Right);
        inner.Children.Add(_count);
        // Added last with no dock, so it takes the space left between the lens on the left and the
        // count on the right.
        inner.Children.Add(fieldStack);
        box.Child = inner;
        _count.SetResourceReference(TextBlock.ForegroundProperty, "Session.SecondaryText");

        var prev = IconButton("chevron.left", L.T("Précédent"), "TerminalSearchPrevious", 6, 11);
        var next = IconButton("chevron.right", L.T("Suivant"), "TerminalSearchNext", 6, 11);
        prev.Click += (_, _) => Step?.Invoke(-1);
        next.Click += (_, _) => Step?.Invoke(1);
        _case.Style = (Style)FindResource("Session.IconButton");
        var caseGlyph = new SfSymbol { Symbol = "textformat", Width = 15, Height = 11 };
        caseGlyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Session.ToolIcon");
        _case.Content = caseGlyph;
        _case.ToolTip = L.T("Respecter la casse");
        AutomationProperties.SetName(_case, L.T("Respecter la casse"));
        _case.Click += (_, _) => SetMatchCase(!_matchCase);

        var done = new Button {
            Content = L.T("Terminé"),
            Name = "TerminalSearchDone",
            Padding = new Thickness(10, 1, 10, 1),
            FontSize = Typo.Callout,
            Height = 22,
            Margin = new Thickness(8, 0, 0, 0),
        };
        done.Click += (_, _) => Close();

        // With LastChildFill off, the centre stack docks left at its natural width instead of
        // stretching up to the Done button.
        var bar = new DockPanel { Margin = new Thickness(8, 0, 8, 0), LastChildFill = false };
        DockPanel.SetDock(done, Dock.Right);
        bar.Children.Add(done);
        var center = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        center.Children.Add(box);
        center.Children.Add(prev);
        center.Children.Add(next);
        center.Children.Add(_case);
        bar.Children.Add(center);

        Child = bar;

        // The placeholder updates on every change, but each keystroke restarts the timer: typing
        // "abc" at 50 ms intervals gives a single QueryChanged, 120 ms after the "c".
        _field.TextChanged += (_, _) => {
            _placeholder.Visibility = _field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _debounce.Stop();
            _debounce.Start();
        };
        _debounce.Tick += (_, _) => {
            // Stopping first makes the timer fire once per burst of typing instead of every 120
            // ms.
            _debounce.Stop();
            QueryChanged?.Invoke();
        };
        // PreviewKeyDown tunnels, so these keys reach the bar before the TextBox handles them.
        PreviewKeyDown += OnKey;
    }

    // 22×20 icon button around an SF Symbol glyph.
    private Button IconButton(string symbol, string name, string automationId,
                              double w, double h)
    {
        var b = new Button {
            Style = (Style)FindResource("Session.IconButton"),
            Width = 22, Height = 20,
            Margin = new Thickness(4, 0, 0, 0),
            Name = automationId,
            ToolTip = name,
        };
        var glyph = new SfSymbol { Symbol = symbol, Width = w, Height = h,
                                   Stretch = Stretch.Fill };
        glyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                                   "Session.ToolIcon");
        b.Content = glyph;
        AutomationProperties.SetName(b, name);
        return b;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (e.Key is Key.Enter or Key.F3)
        {
            // Cancels a pending debounced notification, so a Step raised within 120 ms of typing
            // is not followed by a QueryChanged.
            _debounce.Stop();
            Step?.Invoke(shift ? -1 : 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    public void Open()
    {
        Visibility = Visibility.Visible;
        // Focus is deferred to Input priority so it runs after the Visibility change is processed;
        // a collapsed TextBox cannot take focus. SelectAll lets new typing replace the previous
        // query.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => {
            _field.Focus();
            _field.SelectAll();
        });
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Close()
    {
        // Closed is raised only on a real transition from open to closed, never twice in a row.
        if (!IsOpen) return;
        // Stopping the timer ensures no QueryChanged arrives after Closed.
        _debounce.Stop();
        Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }

    /// <summary>"3 sur 12" — "Aucun résultat" when total is 0.</summary>
    public void ShowCount(int current, int total, bool capped)
    {
        // An empty query clears the label whatever counts are passed.
        if (_field.Text.Length == 0) { _count.Text = ""; return; }
        // current is zero-based: current 2, total 12 shows "3 sur 12"; with capped set, the total
        // becomes the string "12+", giving "3 sur 12+".
        _count.Text = total == 0
            ? L.T("Aucun résultat")
            : L.F("%lld sur %lld", current + 1,
                capped ? $"{total}+" : total.ToString(System.Globalization.CultureInfo.CurrentCulture));
    }

    public void SetQuery(string text, bool? matchCase = null)
    {
        // notify is false so that only the single QueryChanged below is raised.
        if (matchCase is { } mc) SetMatchCase(mc, notify: false);
        _field.Text = text;
        // Assigning Text can fire TextChanged, which starts the timer; stopping it here prevents a
        // second, delayed QueryChanged after the immediate one.
        _debounce.Stop();
        QueryChanged?.Invoke();
    }

    public string CountText => _count.Text;

    private void SetMatchCase(bool on, bool notify = true)
    {
        _matchCase = on;
        // The glyph switches to the accent brush while matching case is on, and back to the
        // tool-icon brush when it is off.
        if (_case.Content is SfSymbol glyph)
        {
            glyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                                       on ? "AccentBrush" : "Session.ToolIcon");
        }
        // Exposes the toggle state to UI Automation as "1" or "0", since the button itself has no
        // checked state.
        AutomationProperties.SetItemStatus(_case, on ? "1" : "0");
        if (notify) QueryChanged?.Invoke();
    }
}
