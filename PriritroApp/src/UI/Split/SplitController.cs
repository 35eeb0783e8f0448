using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Priritro.App.Terminal;
using Priritro.Core.Localization;
using Priritro.Core.Split;
using ComponentDispatcher = System.Windows.Interop.ComponentDispatcher;

namespace Priritro.App.UI.Split;

/// <summary>
/// The mosaic of the main window: several open tabs on screen at once, each in
/// its own pane (<see cref="MosaicPane"/>), with dividers between the panes that
/// can be dragged.
///
/// <para>
/// It also carries MultiExec: what is typed or pasted in one tab is sent to the
/// other running tabs, except while the source is at a password prompt
/// (<see cref="MultiExec.IsAtSecretPrompt"/>).
/// </para>
/// </summary>
internal sealed class SplitController
{
    /// <summary>What a pane keeps above its terminal: the pane's title bar.</summary>
    public const double HeaderHeight = 22;

    /// <summary>
    /// The frame, in DIP, a pane leaves round its terminal on the sides and at
    /// the bottom. Dividers reach this far over the panes they separate.
    /// </summary>
    public const double Frame = 1.5;

    /// <summary>The thickness of a divider between two panes, in DIP.</summary>
    public const double DividerThickness = 1;

    private readonly MainWindow _main;
    private readonly Grid _host;

    private readonly MosaicSplits _splits = new();
    private readonly List<MosaicPane> _panes = [];
    private readonly List<Thumb> _dividers = [];
    private readonly MultiExecBanner _banner = new();

    private MosaicFrame? _frame;
    private bool _multiExec;
    private Box _dragStart;
    private Point _dragOrigin;

    public SplitController(MainWindow main, Grid host, DockPanel content, FrameworkElement tabBar)
    {
        _main = main;
        _host = host;

        // Every resize of the host lays the panes out again from its new size.
        _host.SizeChanged += (_, _) => Arrange();

        // The banner sits between the tab bar and the content.
        DockPanel.SetDock(_banner, Dock.Top);
        // The banner goes right after the tab bar. If tabBar is not in content, IndexOf gives -1
        // and the banner goes first.
        content.Children.Insert(content.Children.IndexOf(tabBar) + 1, _banner);
        // This goes through the property, so the change is logged and the indicators follow.
        _banner.TurnOff += () => MultiExecOn = false;

        // Select the pane that took the click — see OnThreadMessage.
        ComponentDispatcher.ThreadFilterMessage += OnThreadMessage;

        RefreshIndicators();
    }

    /// <summary>Stops watching the clicks of the thread's messages.</summary>
    public void Detach()
    {
        // ThreadFilterMessage is a static event. Until this runs, the thread's dispatcher keeps
        // the controller, and with it the window, reachable.
        ComponentDispatcher.ThreadFilterMessage -= OnThreadMessage;
    }

    /// <summary>The laid-out mosaic, or <c>null</c> when a single terminal is shown.</summary>
    public Priritro.Core.Split.Mosaic? Mosaic { get; private set; }

    public bool MultiExecOn
    {
        get => _multiExec;
        set
        {
            // Setting the same value again neither logs nor repaints.
            if (_multiExec == value) return;
            _multiExec = value;
            Log?.Invoke(value ? "MultiExec activé" : "MultiExec désactivé");
            RefreshIndicators();
        }
    }

    public event Action<string>? Log;

    #region Composition

    /// <remarks>
    /// The ruban's Split button asks for <see cref="Candidates"/> — the open,
    /// attached terminals — rather than the whole set, so a detached window is
    /// never pulled back into the main window behind one click.
    /// </remarks>
    private List<int> Candidates() =>
        [.. _main.Tabs.Where(t => !_main.IsDetached(t)).Select(t => t.Number)];

    /// <summary>The ruban's Split button.</summary>
    public void ToggleSplit()
    {
        if (Mosaic is not null) { Exit(); return; }

        Set(Priritro.Core.Split.Mosaic.DefaultLayout(Candidates().Count));
    }

    /// <summary>Shows <paramref name="layout"/>, chosen explicitly from the ruban.</summary>
    public void Set(MosaicLayout layout)
    {
        var mosaic = Priritro.Core.Split.Mosaic.Choose(
            Candidates(), _main.SelectedTab?.Number, layout);

        if (mosaic is null)
        {
            Dialog.Confirm(_main, L.T("Mosaïque"),
                L.T("Ouvrez au moins deux terminaux pour les afficher ensemble."),
                L.T("OK"), destructive: false);
            return;
        }

        Change(mosaic);

        // Keep the selected tab when it is part of the mosaic, the first pane
        // otherwise.
        var focus = mosaic.Contains(_main.SelectedTab?.Number) ? _main.SelectedTab! : TabOf(mosaic.TabIds[0]);
        _main.Select(focus);
    }

    /// <summary>Back to one terminal on screen. MultiExec goes too: its targets
    /// are the panes.</summary>
    public void Exit()
    {
        Change(null);
        // The field is set directly so the single log line below reports both changes.
        _multiExec = false;
        Log?.Invoke("mosaïque quittée, MultiExec désactivé");
        _main.Select(_main.SelectedTab);
    }

    public void ToggleMultiExec() => MultiExecOn = !MultiExecOn;

    #endregion

    #region Membership

    /// <summary>
    /// Takes <paramref name="tab"/> off the mosaic when it leaves the window —
    /// detached or closed.
    /// </summary>
    public void Remove(TerminalTab tab)
    {
        // A null Mosaic compares as not true, so this also returns when there is no mosaic.
        if (Mosaic?.Contains(tab.Number) != true) return;

        Change(Mosaic.Removing(tab.Number));
        _main.Select(_main.SelectedTab);
    }

    /// <summary>Puts <paramref name="tab"/> into the mosaic — reopened, or
    /// re-attached from its window — and selects it.</summary>
    public void Add(TerminalTab tab)
    {
        var mosaic = Priritro.Core.Split.Mosaic.Adding(Mosaic, tab.Number, _main.SelectedTab?.Number);
        if (mosaic is null) return;

        Change(mosaic);
        _main.Select(tab);
    }

    /// <summary>
    /// Lays out several tabs at once — "open in a mosaic" on the Hosts page and
    /// its context menu — replacing whatever mosaic was there: more than two in a
    /// grid, otherwise in columns.
    /// </summary>
    public void ShowTogether(IReadOnlyList<TerminalTab> tabs)
    {
        // Detached tabs are dropped before the layout is chosen, so only attached tabs are
        // counted: three attached out of four picked give a grid, two give columns.
        var numbers = tabs.Where(t => !_main.IsDetached(t)).Select(t => t.Number).ToList();

        var mosaic = Priritro.Core.Split.Mosaic.Choose(numbers, numbers.FirstOrDefault(),
            numbers.Count > 2 ? MosaicLayout.Grid : MosaicLayout.Columns);
        if (mosaic is null) return;

        Change(mosaic);
        _main.Select(TabOf(mosaic.TabIds[0]));
    }

    private void Change(Priritro.Core.Split.Mosaic? mosaic)
    {
        // Different panes — a fresh layout, a tab joining or leaving — take
        // different tracks: a ratio half way in one mosaic is not half way in
        // the next, and keeping the old ones would leave panes jumping.
        if (!Equals(mosaic, Mosaic)) _splits.Reset();

        Mosaic = mosaic;
        Log?.Invoke("mosaïque : " + (mosaic?.ToString() ?? "aucune"));
    }

    #endregion

    #region Tabs wired by the main window

    /// <summary>Wires <paramref name="tab"/>'s typing and pasting into MultiExec,
    /// and refreshes the chrome when it starts or stops running.</summary>
    public void TabAdded(TerminalTab tab)
    {
        tab.Typed += OnTyped;
        tab.Pasted += OnPasted;

        // Refresh touches WPF elements, so it is posted to the window's dispatcher rather than run
        // where the event is raised.
        tab.RunningChanged += _ => _main.Dispatcher.BeginInvoke(Refresh);
    }

    public void TabClosing(TerminalTab tab)
    {
        tab.Typed -= OnTyped;
        tab.Pasted -= OnPasted;

        if (Mosaic?.Contains(tab.Number) == true) Change(Mosaic.Removing(tab.Number));

        // Posted, so the layout is redone once the close has gone through rather than midway.
        _main.Dispatcher.BeginInvoke(Refresh);
    }

    #endregion

    #region Arrangement

    /// <summary>Repaints the indicators and the mosaic without moving focus.</summary>
    public void Refresh()
    {
        RefreshIndicators();
        Arrange();
    }

    private void RefreshIndicators()
    {
        _main.Ribbon.SplitOn = Mosaic is not null;
        _main.Ribbon.MultiExecOn = _multiExec;
        _main.Status.MultiExecOn = _multiExec;
        // The running count includes the tab being typed in.
        _banner.Show(_multiExec, _main.Tabs.Count(t => t.IsRunning));
    }

    /// <summary>
    /// Lays the mosaic out when the selected tab is part of it: each pane gets
    /// its rectangle, and its tab's terminal sits inside the pane's frame;
    /// surplus panes are removed. Otherwise the mosaic is cleared.
    /// </summary>
    private void Arrange()
    {
        var selected = _main.SelectedTab;
        // Only the screen is cleared. Mosaic is kept, so selecting one of its tabs again shows it.
        if (!IsShown(selected)) { Clear(); return; }

        var mosaic = Mosaic!;
        var width = _host.ActualWidth;
        var height = _host.ActualHeight;

        _frame = MosaicGeometry.Arrange(mosaic.Layout, mosaic.TabIds.Count, _splits, width, height, DividerThickness);

        // Build or trim the host panes to match the mosaic.
        while (_panes.Count < mosaic.TabIds.Count)
        {
            var pane = new MosaicPane();
            pane.SelectRequested += t => { if (!ReferenceEquals(t, _main.SelectedTab)) _main.Select(t); };
            pane.RemoveRequested += Remove;

            _panes.Add(pane);
            _host.Children.Add(pane);
        }

        while (_panes.Count > mosaic.TabIds.Count)
        {
            _host.Children.Remove(_panes[^1]);
            _panes.RemoveAt(_panes.Count - 1);
        }

        for (var i = 0; i < mosaic.TabIds.Count; i++)
        {
            var tab = TabOf(mosaic.TabIds[i]);
            if (tab is null) continue;

            var box = _frame.Panes[i];
            // Margins place the pane inside the host. With the host 1000 wide and a box from 0 to
            // 499, the right margin is 501. Max(0) stops a box reaching past the host from giving
            // a negative margin.
            var margin = new Thickness(box.X, box.Y,
                                       Math.Max(0, width - box.Right), Math.Max(0, height - box.Bottom));

            _panes[i].Show(tab, ReferenceEquals(tab, selected));
            _panes[i].Margin = margin;

            // The terminal sits inside the pane, below its title bar and within
            // its frame.
            tab.Margin = new Thickness(margin.Left + Frame, margin.Top + HeaderHeight,
                                        margin.Right + Frame, margin.Bottom + Frame);
            tab.HorizontalAlignment = HorizontalAlignment.Stretch;
            tab.VerticalAlignment = VerticalAlignment.Stretch;
        }

        // Tabs outside the mosaic get their whole host back.
        foreach (var tab in _main.Tabs.Where(t => !mosaic.Contains(t.Number)))
            tab.Margin = default;

        ArrangeDividers(width, height);
    }

    private void ArrangeDividers(double width, double height)
    {
        // Arrange has just set _frame before calling here.
        var dividers = _frame!.Dividers;

        while (_dividers.Count < dividers.Count)
        {
            var divider = NewDivider(_dividers.Count);

            _dividers.Add(divider);
            _host.Children.Add(divider);
        }

        while (_dividers.Count > dividers.Count)
        {
            _host.Children.Remove(_dividers[^1]);
            _dividers.RemoveAt(_dividers.Count - 1);
        }

        for (var i = 0; i < dividers.Count; i++)
        {
            // Each divider reaches a frame's width over the panes on either side
            // of the cut, so it covers their frames.
            var area = dividers[i].Box;

            var divider = _dividers[i];
            divider.Cursor = dividers[i].Vertical ? Cursors.SizeWE : Cursors.SizeNS;
            divider.Tag = dividers[i].Vertical;

            // A vertical divider's box widened by Frame on each side: with X = 499 and width 1 it
            // covers 497.5 to 501.5, a 4 DIP hit area. The template draws only the middle 1 DIP in
            // the divider colour.
            divider.Margin = dividers[i].Vertical
                ? new Thickness(area.X - Frame, area.Y, Math.Max(0, width - area.Right - Frame), Math.Max(0, height - area.Bottom))
                : new Thickness(area.X, area.Y - Frame, Math.Max(0, width - area.Right), Math.Max(0, height - area.Bottom - Frame));
        }
    }

    /// <summary>
    /// No mosaic: every host pane comes off, and every tab is given its whole
    /// host back — a left-over margin would keep a terminal squeezed in a
    /// corner of the window once the mosaic ends.
    /// </summary>
    private void Clear()
    {
        foreach (var pane in _panes) _host.Children.Remove(pane);
        foreach (var divider in _dividers) _host.Children.Remove(divider);

        _panes.Clear();
        _dividers.Clear();
        _frame = null;

        foreach (var tab in _main.Tabs) tab.Margin = default;
    }

    /// <summary>
    /// A divider: a thumb that does not take focus, with an automation name and
    /// a sizing cursor, that drags the split it stands for.
    /// </summary>
    private Thumb NewDivider(int index)
    {
        // Not focusable, so grabbing a divider leaves keyboard focus in the terminal.
        var thumb = new Thumb { Template = DividerTemplate(), Focusable = false };
        AutomationProperties.SetName(thumb, L.T("séparateur"));

        thumb.DragStarted += (_, _) =>
        {
            // The index is fixed when the thumb is made, but the divider list can shrink between
            // layouts, so a stale index is ignored.
            if (_frame is null || index >= _frame.Dividers.Count) return;

            _dragStart = _frame.Dividers[index].Box;
            _dragOrigin = Mouse.GetPosition(_host);
        };
        thumb.DragDelta += (_, _) =>
        {
            // The pointer is read against the host, which does not move during the drag, and
            // compared with where the drag began. The thumb itself is moved by every Arrange.
            var pointer = Mouse.GetPosition(_host);
            // Tag holds the divider's orientation. ArrangeDividers sets it before the thumb can be
            // dragged: true drags along X, false along Y.
            Drag(index, (bool)thumb.Tag ? pointer.X - _dragOrigin.X : pointer.Y - _dragOrigin.Y);
        };

        return thumb;
    }

    /// <summary>
    /// Moves divider <paramref name="index"/> by <paramref name="delta"/>,
    /// measured from where the divider was when it was grabbed, so the drag does
    /// not jitter while the layout follows it.
    /// </summary>
    private void Drag(int index, double delta)
    {
        if (_frame is null || index >= _frame.Dividers.Count) return;

        // The box is the one recorded when the drag began, not the current one. Arrange moves the
        // divider on every step, so measuring from its current box would add each step's delta
        // again.
        var grabbed = _frame.Dividers[index] with { Box = _dragStart };
        var area = MosaicGeometry.AreaOf(grabbed, _host.ActualWidth, _host.ActualHeight);

        _splits[grabbed.Split] = MosaicGeometry.Dragged(grabbed, delta, area, DividerThickness);
        Arrange();
    }

    /// <summary>Drags a divider without the mouse, for tests.</summary>
    internal void DebugDrag(int index, double delta)
    {
        // Without a real drag, the start box is taken from the current layout so Drag has a box to
        // measure from.
        if (_frame is null || index >= _frame.Dividers.Count) return;

        _dragStart = _frame.Dividers[index].Box;
        Drag(index, delta);
    }

    /// <summary>A transparent hit area with the divider colour drawn inside it,
    /// a frame's width in from each edge.</summary>
    private static ControlTemplate DividerTemplate()
    {
        var visual = new FrameworkElementFactory(typeof(Grid));
        visual.SetValue(Panel.BackgroundProperty, Brushes.Transparent);

        var cell = new FrameworkElementFactory(typeof(Border));
        cell.SetResourceReference(Border.BackgroundProperty, "Mosaic.Divider");
        cell.SetValue(FrameworkElement.MarginProperty, new Thickness(Frame));

        visual.AppendChild(cell);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = visual };
    }

    #endregion

    #region Reading the screen

    /// <summary>
    /// One line a test can read for the whole mosaic: where every pane is, how
    /// big its terminal is, and what the indicators say.
    /// </summary>
    internal string Describe()
    {
        var selected = _main.SelectedTab;
        var panes = _frame is null
            ? "aucun volet"
            : string.Join(" ; ", Mosaic!.TabIds.Select((id, i) =>
                $"{id}={_frame.Panes[i]}" + (TabOf(id) is { } tab ? $" terminal {tab.Terminal.Columns}×{tab.Terminal.Rows}" : "")));

        return $"mosaïque {Mosaic?.ToString() ?? "aucune"}, affichée {IsShown(selected)}, sélectionné {selected?.Number.ToString() ?? "accueil"}, " +
               $"MultiExec {_multiExec}, bandeau « {_banner.Text} » ({_banner.Visibility}), ruban Split {_main.Ribbon.SplitOn} " +
               $"MultiExec visible {_main.Ribbon.MultiExecButton.Visibility} allumé {_main.Ribbon.MultiExecOn} ; volets : {panes} ; séparateurs : " +
               string.Join(" ; ", _frame?.Dividers.Select(d => $"{(d.Vertical ? "|" : "—")}{d.Box}") ?? []);
    }

    #endregion

    #region Focus

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr parent, IntPtr child);

    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;

    /// <summary>
    /// A click on a pane's terminal selects that pane, so what is typed goes
    /// where the click was. The terminals are native windows, so the press is
    /// seen here among the thread's messages; the selection is posted
    /// (<c>BeginInvoke</c>) rather than made while the press is being processed.
    /// </summary>
    private void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        // Only button presses select a pane; other messages and those without a window pass
        // through untouched.
        if (msg.message is not (WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN) ||
            msg.hwnd == IntPtr.Zero) return;

        var mosaic = Mosaic;
        if (mosaic is null || !IsShown(_main.SelectedTab)) return;

        var hwnd = msg.hwnd;
        // The press can land on a window inside the terminal's native window, so children of its
        // handle count as that terminal.
        var pane = _main.Tabs.FirstOrDefault(t => mosaic.Contains(t.Number) &&
            t.NativeHandle != IntPtr.Zero && (t.NativeHandle == hwnd || IsChild(t.NativeHandle, hwnd)));
        // A press on the tab already selected needs no change.
        if (pane is null || pane == _main.SelectedTab) return;

        _main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // The tab may have closed between the press and this posted call.
            if (_main.Tabs.Contains(pane)) _main.Select(pane);
        });
    }

    #endregion

    #region MultiExec

    private void OnTyped(TerminalTab source, string data)
    {
        // The prompt check comes after the MultiExec check, so the held-back counter only moves
        // while MultiExec is on.
        if (!_multiExec || IsAtSecretPrompt(source)) return;

        var payload = MultiExec.ForBroadcast(data);
        // ForBroadcast can leave nothing to send; then no target is called.
        if (payload.Length == 0) return;

        foreach (var tab in MultiExec.Targets(_main.Tabs, source, t => t.IsRunning))
            tab.ReceiveBroadcast(payload);
    }

    private void OnPasted(TerminalTab source, string text)
    {
        // An empty paste returns before the screen is read, so it is never counted as held back.
        if (!_multiExec || text.Length == 0 || IsAtSecretPrompt(source)) return;

        // A paste reaches the other tabs as a paste, not as keystrokes.
        foreach (var tab in MultiExec.Targets(_main.Tabs, source, t => t.IsRunning))
            tab.ReceivePaste(text);
    }

    /// <summary>How many keystrokes or pastes were kept back because their
    /// source was at a password prompt.</summary>
    public int SecretKeystrokesHeld { get; private set; }

    private bool IsAtSecretPrompt(TerminalTab source)
    {
        // A screen that cannot be read counts as a prompt: nothing is sent.
        bool secret;
        try
        {
            // The screen read may throw while it is changing. Only these exception types are taken
            // as unreadable; any other one propagates.
            secret = source.Output.Read(MultiExec.IsAtSecretPrompt);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            secret = true;
        }

        if (!secret) return false;

        // The count covers keystrokes and pastes alike, including those held back because the
        // screen could not be read.
        SecretKeystrokesHeld++;
        Log?.Invoke($"MultiExec : frappe de l'onglet {source.Number} gardée pour lui (invite de mot de passe)");

        return true;
    }

    #endregion

    private TerminalTab? TabOf(int number) => _main.Tabs.FirstOrDefault(t => t.Number == number);

    /// <summary>Whether the mosaic is on screen: there is one, and
    /// <paramref name="selected"/> is part of it.</summary>
    public bool IsShown(TerminalTab? selected) =>
        Mosaic is not null && selected is not null && Mosaic.Contains(selected.Number);

    /// <summary>Whether <paramref name="tab"/> is shown while <paramref name="selected"/>
    /// is selected: the mosaic is on screen and holds it.</summary>
    public bool Shows(TerminalTab tab, TerminalTab? selected) =>
        IsShown(selected) && Mosaic!.Contains(tab.Number);
}
