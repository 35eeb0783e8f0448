/*
 * Builds and drives a sheet that lists SSH keys from two sources: key files that SshKeyStore finds
 * in its directory, and keys reported by the agent behind a named pipe. Reload scans both on a
 * background thread, stores the results in _keys and _agentKeys, and then rebuilds the row list
 * and the detail pane. A generation counter drops the results of any scan that a later scan has
 * overtaken. The selected entry is kept as a Selection value that BuildRows, Paint, ShowDetail and
 * the keyboard handler all read, so a change to it must be followed by Paint and ShowDetail, as
 * Select does. The detail pane offers copying, installing the public key on a saved session's
 * server, loading the key into the agent, revealing, trashing and replacing, and it hands terminal
 * work to MainWindow after closing the sheet.
 */
using System.IO;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;

using Priritro.App.UI.Sheets;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// The SSH keys sheet: the keys stored on this PC and the keys the agent serves, with each key's
/// details, its strength (<see cref="SshKeyAudit"/>) and whether a passphrase protects it.
///
/// <para>Stored keys are read through <see cref="SshKeyStore"/>. Adding a key to the agent runs
/// <c>ssh-add</c> in a terminal tab.</para>
/// </summary>
public sealed class SshKeysWindow : SheetContent
{
    /// <summary>
    /// Used both for the header grid's own height and for the root grid's first row, so the two
    /// stay equal.
    /// </summary>
    private const double HeaderHeight = 78;
    /// <summary>
    /// Fixed width of the left pane's column; the separator column beside it is 1 wide and the
    /// detail pane takes the rest.
    /// </summary>
    private const double ListWidth = 420;
    private const double FooterHeight = 40;
    /// <summary>
    /// Height of each clickable row; Placeholder uses RowHeight - 10, so the message of an empty
    /// section is 28 high.
    /// </summary>
    private const double RowHeight = 38;

    private readonly MainWindow _main;
    private readonly SshKeyStore _store;
    /// <summary>
    /// Holds the section headers, placeholders and key rows; BuildRows clears and refills it on
    /// every rebuild.
    /// </summary>
    private readonly StackPanel _rows = new() { Margin = new Thickness(0, 11, 0, 10) };
    /// <summary>
    /// The focusable frame around the list. It receives the arrow keys, and whether keyboard focus
    /// is inside it decides if the selection is painted active or inactive.
    /// </summary>
    private readonly Border _list;
    private readonly ContentControl _detail = new() { Focusable = false };
    /// <summary>
    /// Footer error text; MaxHeight caps a long wrapped message, and ShowError also puts the full
    /// text in the tooltip.
    /// </summary>
    private readonly TextBlock _error = new()
    {
        FontSize = Typo.Caption,
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 28,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Button _refresh;
    private readonly Button _generate;
    private readonly TextBlock _audit;
    /// <summary>
    /// Each selectable row in list order, stored keys first and agent keys after, paired with the
    /// Selection it stands for. Paint and OnListKey walk this list, and its order is the order the
    /// arrow keys follow.
    /// </summary>
    private readonly List<(Selection Item, Border Row)> _rowItems = new();

    /// <summary>
    /// Replaced by Reload only when a scan completes and is still current; a failed scan leaves the
    /// previous lists in place.
    /// </summary>
    private IReadOnlyList<SshKeyInfo> _keys = Array.Empty<SshKeyInfo>();
    private IReadOnlyList<AgentKey> _agentKeys = Array.Empty<AgentKey>();
    /// <summary>
    /// Used until the first scan resolves the pipe from the setting; AddToAgent passes whatever
    /// value it holds at that moment.
    /// </summary>
    private string _agentPipe = @"\\.\pipe\openssh-ssh-agent";
    /// <summary>
    /// Name reported for the owner of the agent pipe, and empty when the pipe could not be reached;
    /// LocalDetail compares it to decide whether ssh-add can load into that agent.
    /// </summary>
    private string _agentOwner = string.Empty;
    /// <summary>
    /// True from the start of a Reload until its results are applied; BuildRows uses it to show a
    /// reading message instead of the no-key message in an empty section.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented by each Reload; a scan applies its results only if the value it captured still
    /// equals this one.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Null when nothing is selected. Compared with == everywhere; because Selection is a record,
    /// two instances with the same Agent flag and Id are equal.
    /// </summary>
    private Selection? _selection;
    /// <summary>
    /// Token source of the install in progress, cancelled when a new install starts or when the
    /// detail pane is rebuilt.
    /// </summary>
    private CancellationTokenSource? _install;
    /// <summary>
    /// Status line of the detail pane now shown, or null. StatusLine sets it and ShowDetail clears
    /// it, and InstallAsync compares references against it to tell whether its pane is still on
    /// screen.
    /// </summary>
    private TextBlock? _status;

    // ------------------------------------------------------------------ construction

    public SshKeysWindow(MainWindow owner, SshKeyStore store)
    {
        Owner = owner;
        _main = owner;
        _store = store;
        SheetSize = SheetSizes.SshKeys;
        Title = L.T("Clés SSH");

        var root = new Grid();

        var header = new Grid { Height = HeaderHeight };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var heading = new StackPanel { Margin = new Thickness(14, 14, 8, 0) };
        heading.Children.Add(SheetParts.Text(Title, Typo.Title3, SheetParts.Label, FontWeights.Bold));
        var intro = SheetParts.Text(
            L.T("Les clés privées restent sur ce PC : Priritro n'affiche et ne copie que les clés publiques."),
            Typo.Callout, SheetParts.Secondary);
        intro.Margin = new Thickness(0, 3, 0, 0);
        heading.Children.Add(intro);
        // Filled by BuildRows after each rebuild with the count of weak keys that have a private
        // half.
        _audit = SheetParts.Text("", Typo.Caption, SheetParts.Secondary);
        _audit.Name = "AuditText";
        _audit.Margin = new Thickness(0, 2, 0, 0);
        heading.Children.Add(_audit);
        header.Children.Add(heading);

        _refresh = SheetParts.Button(L.T("Actualiser"), "arrow.clockwise", name: "RefreshButton");
        // Starts a new scan; Reload disables this button while the scan runs and enables it again
        // when the scan ends.
        _refresh.Click += (_, _) => Reload();
        _generate = SheetParts.Button(L.T("Générer une clé…"), primary: true, name: "GenerateButton");
        // The returned Task is discarded; GenerateAsync handles the generator's outcome itself.
        _generate.Click += (_, _) => GenerateAsync();

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 13, 14, 0) };
        _refresh.Padding = new Thickness(9.25, 0, 9.25, 0);
        _generate.Padding = new Thickness(10.5, 0, 10.5, 0);
        _refresh.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(_refresh);
        actions.Children.Add(_generate);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        // --- The two lists ---------------------------------------------------------
        var panes = new Grid();
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ListWidth) });
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        panes.ColumnDefinitions.Add(new ColumnDefinition());

        var scroll = new ScrollViewer
        {
            Content = _rows,
            Style = (Style)FindResource("Sheet.ScrollViewer"),
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Focusable with no focus visual: focus lands on this frame rather than on the rows, and
        // the accent colour of the selected row shows the focus instead.
        _list = new Border { Child = scroll, Focusable = true, FocusVisualStyle = null, Name = "KeyList" }
            .Themed(Border.BackgroundProperty, "Side.List");
        // The list is announced under the sheet's title.
        AutomationProperties.SetName(_list, Title);
        _list.KeyDown += OnListKey;
        // Repaints when focus enters or leaves the list, so the selected row switches between the
        // active and inactive selection colours.
        _list.IsKeyboardFocusWithinChanged += (_, _) => Paint();
        panes.Children.Add(_list);

        var divider = new Border { SnapsToDevicePixels = true }.Themed(Border.BackgroundProperty, "Keys.Separator");
        Grid.SetColumn(divider, 1);
        panes.Children.Add(divider);

        Grid.SetColumn(_detail, 2);
        panes.Children.Add(_detail);

        // --- Footer ------------------------------------------------------------------
        var close = SheetParts.Button(L.T("Fermer"), name: "CloseButton");
        close.Click += (_, _) => Close(false);
        CancelButton = close;
        var footer = new DockPanel { Height = FooterHeight, Margin = new Thickness(14, 0, 10, 0), LastChildFill = true };
        close.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        _error.Themed(TextBlock.ForegroundProperty, "Sys.RedBrush");
        _error.Margin = new Thickness(0, 0, 12, 0);
        _error.Name = "ErrorText";
        footer.Children.Add(_error);

        // Five rows: the header, a 1-high separator, the two panes taking the remaining height,
        // another separator, and the footer.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HeaderHeight) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(FooterHeight) });
        Add(header, 0);
        Add(Separator(), 1);
        Add(panes, 2);
        Add(Separator(), 3);
        Add(footer, 4);
        Content = root;

        // ShowDetail runs before the first scan while there is no selection, so the detail pane
        // starts with the choose-a-key hint; Reload then fills the list.
        InitialFocus = _list;
        ShowDetail();
        Reload();

        // Places an element in a row of the root grid; it is a local function because it needs the
        // root grid.
        void Add(UIElement element, int row)
        {
            Grid.SetRow(element, row);
            root.Children.Add(element);
        }
    }

    /// <summary>
    /// Builds a new 1-high border on each call, because one WPF element cannot be added to the grid
    /// twice.
    /// </summary>
    private static Border Separator()
        => new Border { Height = 1, SnapsToDevicePixels = true }.Themed(Border.BackgroundProperty, "Keys.Separator");

    /// <summary>
    /// Scans this PC and the agent off the UI thread; a newer scan supersedes an older one. When
    /// the agent's pipe cannot be reached, its list stays empty.
    /// </summary>
    public async void Reload(string? select = null)
    {
        // Claims a new generation before any await, so each later check against _generation asks
        // whether another Reload has started since. For example, two quick Refresh clicks give
        // generations 1 and 2; when scan 1 finishes after scan 2, it returns without touching the
        // lists.
        var generation = ++_generation;
        _loading = true;
        _refresh.IsEnabled = false;
        ShowError(null);
        // Rebuilds at once so that empty sections show the reading message while the scan runs;
        // sections that already hold keys keep showing them.
        BuildRows();
        // Captured on the UI thread, so the background lambda below works only with these local
        // values.
        var setting = _main.AgentPipeSetting;
        var store = _store;

        try
        {
            // Everything inside runs on the thread pool: the directory scan, resolving the pipe
            // from the setting, and, only when the pipe answers, reading its keys and its owner.
            var (local, agentKeys, pipe, owner) = await Task.Run(async () =>
            {
                var keys = await store.ScanAsync();
                var agentPipe = AgentProbe.Resolve(setting).Item1;
                IReadOnlyList<AgentKey> agent = Array.Empty<AgentKey>();
                var serving = string.Empty;
                // An unreachable pipe leaves both the agent list and the owner empty, and no error
                // is shown.
                if (AgentProbe.IsReachablePipe(agentPipe))
                {
                    agent = await SshKeyStore.ReadAgentAsync(agentPipe);
                    serving = AgentProbe.OwnerOf(agentPipe);
                }
                // The per-key Loaded flag comes from the same agent list that is shown.
                return (SshKeyStore.MarkLoaded(keys, agent), agent, agentPipe, serving);
            });
            // A stale scan returns here without resetting _loading or the Refresh button, because
            // the newer Reload that overtook it does that when it finishes.
            if (generation != _generation) return;
            _keys = local;
            _agentKeys = agentKeys;
            _agentPipe = pipe;
            _agentOwner = owner;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (generation != _generation) return;
            ShowError(SystemMessage.For(e));
        }

        _loading = false;
        _refresh.IsEnabled = true;
        // The path to select is matched without regard to case, but the Selection takes the stored
        // key's own Path, so the ordinal comparisons in Exists and ShowDetail then find it.
        if (select is not null && _keys.Any(k => string.Equals(k.Path, select, StringComparison.OrdinalIgnoreCase)))
            _selection = new Selection(Agent: false, _keys.First(k => string.Equals(k.Path, select, StringComparison.OrdinalIgnoreCase)).Path);
        // Drops a selection whose key is missing from this scan, such as a file removed since, so
        // ShowDetail falls back to the hint.
        if (_selection is { } s && !Exists(s)) _selection = null;
        BuildRows();
        ShowDetail();
    }

    /// <summary>
    /// Stored keys match by path and agent keys by fingerprint, both with ordinal, case-sensitive
    /// equality.
    /// </summary>
    private bool Exists(Selection s) => s.Agent ? _agentKeys.Any(k => k.Fingerprint == s.Id) : _keys.Any(k => k.Path == s.Id);

    /// <summary>The keys stored on this PC, as found. Empty until the first scan completes.</summary>
    public IReadOnlyList<SshKeyInfo> Keys => _keys;

    /// <summary>The keys the agent is serving, as reported. Empty until the first scan completes.</summary>
    public IReadOnlyList<AgentKey> AgentKeys => _agentKeys;

    /// <summary>True while a scan of this PC and the agent is in progress.</summary>
    public bool IsLoading => _loading;

    /// <summary>
    /// Null or empty clears the footer; the tooltip carries the full text when MaxHeight cuts off
    /// the wrapped message.
    /// </summary>
    private void ShowError(string? message)
    {
        _error.Text = message ?? "";
        _error.ToolTip = message;
    }

    // ------------------------------------------------------------------ lists

    private void BuildRows()
    {
        // Both collections are cleared together so that _rowItems always matches the rows on
        // screen.
        _rows.Children.Clear();
        _rowItems.Clear();

        // Section headers and placeholders go into _rows but not into _rowItems, so they can't be
        // selected or reached with the arrow keys.
        _rows.Children.Add(SectionHeader(L.F("Dans %@", _store.DisplayPath(_store.Directory)), first: true));
        if (_keys.Count == 0) _rows.Children.Add(Placeholder(_loading ? L.T("Lecture…") : L.T("Aucune clé.")));
        foreach (var key in _keys)
            AddRow(new Selection(false, key.Path), LocalRow(key), key.Name);

        _rows.Children.Add(SectionHeader(L.T("Dans l'agent"), first: false));
        if (_agentKeys.Count == 0) _rows.Children.Add(Placeholder(_loading ? L.T("Lecture…") : L.T("Aucune clé (agent vide ou injoignable).")));
        foreach (var key in _agentKeys)
            AddRow(new Selection(true, key.Fingerprint), AgentRow(key),
                   key.Comment.Length == 0 ? ShortFingerprint(key.Fingerprint) : key.Comment);

        // Applies the current selection's colours to the new rows, which are created transparent.
        Paint();
        // Counts only keys that have a private half, matching LocalRow, which shows a strength
        // label only for those keys.
        var weak = _keys.Count(k => k.HasPrivate && k.Strength == KeyStrength.Weak);
        _audit.Text = weak == 0
            ? L.T("Vérification faite sur ce PC : rien n'est envoyé. Aucune clé à remplacer.")
            : L.F("Vérification faite sur ce PC : rien n'est envoyé. %@ clé(s) à remplacer.", weak);
        _audit.Foreground = weak == 0 ? SheetParts.Secondary : AppTheme.Brush("Sys.OrangeBrush");
    }

    /// <summary>
    /// When first is true the top margin is dropped so the header sits at the top of the list;
    /// later headers get 10 above them.
    /// </summary>
    private static TextBlock SectionHeader(string text, bool first)
    {
        var header = SheetParts.Text(text, Typo.Subheadline, AppTheme.Brush("Keys.SectionHeader"), FontWeights.Bold);
        header.Height = 22;
        header.Padding = new Thickness(0, 4, 0, 0);
        header.Margin = new Thickness(14, first ? 0 : 10, 14, 0);
        return header;
    }

    private static TextBlock Placeholder(string text)
    {
        var placeholder = SheetParts.Text(text, Typo.Body, SheetParts.Secondary);
        placeholder.Height = RowHeight - 10;
        placeholder.Margin = new Thickness(24, 0, 14, 0);
        return placeholder;
    }

    /// <summary>
    /// The name becomes the row's automation name, because the row itself holds only layout panels.
    /// </summary>
    private void AddRow(Selection item, FrameworkElement content, string name)
    {
        var row = new Border
        {
            Height = RowHeight,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(10, 0, 10, 0),
            Child = content,
            // Transparent background still hit-tests, so the whole row is the click target.
            Background = WpfBrushes.Transparent,
        };
        AutomationProperties.SetName(row, name);
        // Handled is set so the click does not travel further up the tree after the row is
        // selected.
        row.MouseLeftButtonDown += (_, e) =>
        {
            // The list takes the focus rather than the button, so the arrow keys keep working.
            _list.Focus();
            // Select does nothing when the row is already selected.
            Select(item);
            e.Handled = true;
        };
        _rowItems.Add((item, row));
        _rows.Children.Add(row);
    }

    /// <summary>The selected row takes the accent while the list has the focus, the inactive colour otherwise.</summary>
    private void Paint()
    {
        // The selected row uses the active colours only while keyboard focus is inside the list;
        // otherwise it takes the inactive selection colour and keeps its own text colours.
        var onKeyWindow = _list.IsKeyboardFocusWithin;
        foreach (var (item, row) in _rowItems)
        {
            // Record equality: a Selection built anew for the same key still matches this row.
            var selected = item == _selection;
            if (selected)
                row.SetResourceReference(Border.BackgroundProperty, onKeyWindow ? "Side.Selection" : "Side.SelectionInactive");
            else
                row.Background = WpfBrushes.Transparent;
            // Every row passes through here, unselected rows with false, so a row that loses the
            // selection gets its own text colours back.
            OnAccent(row, selected && onKeyWindow);
        }
    }

    /// <summary>Switches the texts and symbols of a row to the on-accent colour, or back to their own.</summary>
    private static void OnAccent(DependencyObject root, bool on)
    {
        // Walks the logical tree recursively, so texts and symbols nested in panels inside the row
        // are reached too.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is TextBlock text)
            {
                // Tag keeps the original brush the first time through; later calls restore from it
                // rather than from a Foreground that may already be the on-accent brush. BuildRows
                // creates new rows, so each new row starts with an empty Tag.
                text.Tag ??= text.Foreground;
                text.Foreground = on ? AppTheme.Brush("Mac.TextOnAccent") : (Brush)text.Tag!;
            }
            else if (child is SfSymbol symbol)
            {
                // The same caching as for text, applied to a symbol's Fill.
                symbol.Tag ??= symbol.Fill;
                symbol.Fill = on ? AppTheme.Brush("Mac.TextOnAccent") : (Brush)symbol.Tag!;
            }
            OnAccent(child, on);
        }
    }

    // ------------------------------------------------------------------ selection

    /// <summary>One entry of the list. <paramref name="Id"/> is the file path for a stored key and the fingerprint for an agent key.</summary>
    public sealed record Selection(bool Agent, string Id);

    public void Select(Selection item)
    {
        // Reselecting the current entry does nothing, so clicking the selected row neither
        // rebuilds the detail pane nor cancels a public-key load or an install.
        if (item == _selection) return;
        _selection = item;
        Paint();
        ShowDetail();
    }

    /// <summary>
    /// Selects the key with this name, stored or agent-held. Returns false when no key matches.
    /// </summary>
    public bool SelectByName(string name)
    {
        // Searches stored keys by Name first, then agent keys by Comment, both with ordinal
        // comparison; the first match in list order wins.
        if (_keys.FirstOrDefault(k => k.Name == name) is { } local)
        {
            Select(new Selection(false, local.Path));
            return true;
        }
        if (_agentKeys.FirstOrDefault(k => k.Comment == name) is { } agent)
        {
            Select(new Selection(true, agent.Fingerprint));
            return true;
        }
        return false;
    }

    private void OnListKey(object sender, KeyEventArgs e)
    {
        // With no rows there is nothing to move to, and the key stays unhandled.
        if (_rowItems.Count == 0) return;
        // -1 when nothing is selected. Down then gives Math.Min(count - 1, 0) = 0 and Up gives 0,
        // so either arrow selects the first row.
        var index = _rowItems.FindIndex(r => r.Item == _selection);
        var next = e.Key switch
        {
            Key.Down => Math.Min(_rowItems.Count - 1, index + 1),
            Key.Up => Math.Max(0, index < 0 ? 0 : index - 1),
            Key.Home => 0,
            Key.End => _rowItems.Count - 1,
            _ => -1,
        };
        // Any other key maps to -1 and stays unhandled, so it keeps routing.
        if (next < 0) return;
        Select(_rowItems[next].Item);
        // Scrolls the list so that a row reached by keyboard is visible.
        _rowItems[next].Row.BringIntoView();
        e.Handled = true;
    }

    /// <summary>
    /// Cuts the text to 22 characters plus an ellipsis; a 50-character fingerprint shows its first
    /// 22, while one of 22 or fewer is kept whole.
    /// </summary>
    private static string ShortFingerprint(string fingerprint)
        => fingerprint.Length > 22 ? fingerprint[..22] + "…" : fingerprint;

    // ------------------------------------------------------------------ rows

    private static SfSymbol Icon(string symbol, double glyph, double centerX, Brush fill)
    {
        // Scales the glyph size by 256/208 to get the symbol's size, then sets the left margin to
        // centerX minus half that size, so the symbol's centre lands on centerX. For glyph 15 at
        // centerX 12.5, the size is about 18.46 and the margin about 3.27.
        var size = glyph * 256 / 208;
        var icon = SheetParts.Symbol(symbol, size, fill);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.Margin = new Thickness(centerX - size / 2, 0, 0, 0);
        return icon;
    }

    /// <summary>
    /// left is the panel's left margin; both callers pass 0.
    /// </summary>
    private static StackPanel TwoLines(string name, string caption, double left)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 4, 0) };
        stack.Children.Add(SheetParts.Text(name, Typo.Body));
        var second = SheetParts.Text(caption, Typo.Caption, SheetParts.Secondary);
        second.Margin = new Thickness(0, 1, 0, 0);
        stack.Children.Add(second);
        return stack;
    }

    private FrameworkElement LocalRow(SshKeyInfo key)
    {
        // Column 0 has a fixed width, so the labels line up from row to row.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A key with a private half gets a filled key in the key colour; a public-only key gets an
        // outline key in the secondary colour.
        row.Children.Add(Icon(key.HasPrivate ? "key.fill" : "key", 15, 12.5,
            key.HasPrivate ? AppTheme.Brush("Keys.KeyIcon") : SheetParts.Secondary));

        // Type, bits and shortened fingerprint separated by middle dots, with a public-only suffix
        // when the private half is missing.
        var caption = $"{key.Type} {key.Bits} · {ShortFingerprint(key.Fingerprint)}"
            + (key.HasPrivate ? "" : L.T(" · publique seule"));
        var label = TwoLines(key.Name, caption, 0);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);

        var badges = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };

        // Each badge carries a tooltip and an automation name, so its meaning never rests on colour alone.
        void Badge(string symbol, string help, Brush brush)
        {
            var mark = SheetParts.Symbol(symbol, 15, brush);
            mark.ToolTip = help;
            mark.Margin = new Thickness(4, 0, 0, 0);
            AutomationProperties.SetName(mark, help);
            badges.Children.Add(mark);
        }

        // As in the detail pane, the strength label needs the private half; its tooltip gives
        // SshKeyAudit's reason for this type and size.
        if (key.HasPrivate)
        {
            var strengthLabel = SheetParts.Text(SshKeyAudit.Label(key.Strength), Typo.Caption, StrengthBrush(key.Strength), FontWeights.SemiBold);
            strengthLabel.ToolTip = SshKeyAudit.Reason(key.Type, key.Bits);
            strengthLabel.Margin = new Thickness(4, 0, 0, 0);
            AutomationProperties.SetName(strengthLabel, SshKeyAudit.Label(key.Strength));
            badges.Children.Add(strengthLabel);
        }
        // HasPassphrase is nullable: true shows a lock, false shows an open lock unless the key
        // lives on a security key, and null shows neither.
        if (key.HasPassphrase == true) Badge("lock.fill", L.T("Protégée par une phrase secrète"), AppTheme.Brush("Keys.Locked"));
        if (key.HasPassphrase == false && !key.IsSecurityKey)
            Badge("lock.open", L.T("Sans phrase secrète"), AppTheme.Brush("Keys.Unprotected"));
        // InAgent was set by SshKeyStore.MarkLoaded in Reload, against the same agent list the
        // sheet shows.
        if (key.InAgent) Badge("checkmark.seal.fill", L.T("Chargée dans l'agent"), AppTheme.Brush("Sys.GreenBrush"));

        Grid.SetColumn(badges, 2);
        row.Children.Add(badges);
        return row;
    }

    /// <summary>The colour of the strength label; the label's text carries the meaning by itself.</summary>
    private static Brush StrengthBrush(KeyStrength strength) => strength switch
    {
        KeyStrength.Weak => AppTheme.Brush("Sys.OrangeBrush"),
        < KeyStrength.Weak => AppTheme.Brush("Sys.GreenBrush"),
        _ => SheetParts.Secondary,
    };

    private static FrameworkElement AgentRow(AgentKey key)
    {
        var row = new Grid();
        // The icon column is wider than in stored-key rows and the icon is centred at 16, so agent
        // rows line up among themselves.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(31.5) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        row.Children.Add(Icon("key.radiowaves.forward", 16, 16, AppTheme.Brush("Keys.AgentIcon")));
        // An empty comment falls back to the shortened fingerprint as the title, as in BuildRows.
        var label = TwoLines(key.Comment.Length == 0 ? ShortFingerprint(key.Fingerprint) : key.Comment,
                             $"{key.Type} {key.Bits} · {ShortFingerprint(key.Fingerprint)}", 0);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }

    // ------------------------------------------------------------------ detail

    private void ShowDetail()
    {
        // Cancels any running install and forgets the status line before the pane is replaced, so
        // a late result can't write into a pane that is no longer shown.
        _install?.Cancel();
        _status = null;
        // Copied into a local so the lambdas below all read one value.
        var selection = _selection;
        if (selection is not null)
        {
            if (!selection.Agent)
            {
                // A selection whose key is not found falls through to the hint, the same as having
                // no selection.
                if (_keys.FirstOrDefault(k => k.Path == selection.Id) is { } key)
                {
                    _detail.Content = LocalDetail(key);
                    return;
                }
            }
            else if (_agentKeys.FirstOrDefault(k => k.Fingerprint == selection.Id) is { } agentKey)
            {
                _detail.Content = AgentDetail(agentKey);
                return;
            }
        }

        // The hint shown when nothing usable is selected.
        var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var icon = SheetParts.Symbol("key.viewfinder", 36, SheetParts.Tertiary);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(icon);
        var hint = SheetParts.Text(L.T("Choisissez une clé"), Typo.Body, SheetParts.Secondary);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Margin = new Thickness(0, 8, 0, 0);
        empty.Children.Add(hint);
        _detail.Content = empty;
    }

    private static (ScrollViewer Scroll, StackPanel Panel) DetailFrame(string title)
    {
        // The panel is returned along with the scroll viewer, so callers add their content to the
        // panel and put the viewer in the pane.
        var panel = new StackPanel { Margin = new Thickness(16) };
        var heading = SheetParts.Text(title, Typo.Title2, SheetParts.Label, FontWeights.Bold);
        heading.Name = "DetailTitle";
        panel.Children.Add(heading);
        // Looks the style up in the application resources, because this static method has no
        // element of its own to search from.
        var scroll = new ScrollViewer
        {
            Content = panel,
            Style = (Style)Application.Current.FindResource("Sheet.ScrollViewer"),
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        return (scroll, panel);
    }

    private static UIElement Spaced(UIElement element)
    {
        // Sets only the top margin to 12 and keeps the other three sides; an element that isn't a
        // FrameworkElement passes through unchanged.
        if (element is FrameworkElement f)
            f.Margin = new Thickness(f.Margin.Left, 12, f.Margin.Right, f.Margin.Bottom);
        return element;
    }

    /// <summary>
    /// A read-only TextBox drawn as plain text: selectable and copyable, but with no border, fill
    /// or focus rectangle — a label that the user can copy from.
    /// </summary>
    internal static TextBox Selectable(string text, double size, bool mono, bool wrap = true)
    {
        // The bare template keeps only the content host, so no TextBox frame is drawn.
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = WpfBrushes.Transparent,
            Padding = new Thickness(0),
            FontSize = size,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            IsTabStop = false,
            FocusVisualStyle = null,
            VerticalAlignment = VerticalAlignment.Center,
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate TargetType='TextBox' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ScrollViewer x:Name='PART_ContentHost' Focusable='False' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' /></ControlTemplate>"),
            FontFamily = (FontFamily)Application.Current.FindResource(mono ? "MonoFont" : "UiFont"),
        };
        // Resource references rather than fixed brushes, so the colours follow a theme change
        // while the box is shown.
        box.SetResourceReference(Control.ForegroundProperty, "Mac.SheetLabel");
        box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Mac.SheetFocusRing");
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Mac.SheetLabel");
        return box;
    }

    private static Grid InfoGrid(params (string Name, string Value, bool Mono)[] rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // One grid row per entry, with a right-aligned label in the auto-width first column and a
        // selectable value in the second. Row 0 has no top gap; later rows get 6 above the label
        // and 7 above the value, so the value sits one unit lower than its label in every row.
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = SheetParts.Text(rows[i].Name, Typo.Body, SheetParts.Secondary);
            label.HorizontalAlignment = HorizontalAlignment.Right;
            label.VerticalAlignment = VerticalAlignment.Top;
            label.Margin = new Thickness(0, i == 0 ? 0 : 6, 12, 0);
            Grid.SetRow(label, i);
            grid.Children.Add(label);

            var value = Selectable(rows[i].Value, 12, rows[i].Mono);
            value.Margin = new Thickness(0, i == 0 ? 1 : 7, 0, 0);
            value.VerticalAlignment = VerticalAlignment.Top;
            // The value takes its label's text as automation name, since the box's own text is the
            // value.
            AutomationProperties.SetName(value, rows[i].Name);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>
    /// The public key as a label, never a field: caption above, full line below in a monospaced
    /// font — a key is one long string, and this is the string the user selects and copies.
    /// </summary>
    private static void PublicKeyBox(StackPanel panel, string? text, out TextBox box)
    {
        panel.Children.Add(Spaced(SheetParts.Text(L.T("Clé publique"), Typo.Body, SheetParts.Label, FontWeights.Bold)));
        // Null text shows an unavailable message in the secondary colour instead of an empty box.
        // The box is handed back through out so LocalDetail can fill it in later.
        box = Selectable(text ?? L.T("Indisponible (clé protégée par une phrase secrète et sans fichier .pub)."),
            10, mono: true, wrap: true);
        box.Name = "PublicKeyText";
        if (text is null) box.SetResourceReference(Control.ForegroundProperty, "Mac.SheetSecondary");
        AutomationProperties.SetName(box, L.T("Clé publique"));
        panel.Children.Add(Spaced(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = box,
        }.Themed(Border.BackgroundProperty, "Mac.SheetGroup")));
    }

    private static WrapPanel ActionBar()
        => new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };

    /// <summary>
    /// Each button gets right and bottom margins, so the buttons stay spaced when the WrapPanel
    /// wraps them onto several lines.
    /// </summary>
    private static Button Action(WrapPanel bar, string text, string? symbol, string name, Action run)
    {
        var button = SheetParts.Button(text, symbol: symbol, name: name);
        button.Margin = new Thickness(0, 0, 8, 8);
        button.Click += (_, _) => run();
        bar.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Stays collapsed until SetStatus first writes to it. It becomes the pane's _status, so each
    /// rebuild of the detail pane sends later messages to the new line.
    /// </summary>
    private TextBlock StatusLine(StackPanel panel)
    {
        var status = SheetParts.Text("", Typo.Caption, AppTheme.Brush("Sys.GreenBrush"));
        status.TextWrapping = TextWrapping.Wrap;
        status.Name = "StatusText";
        status.Visibility = Visibility.Collapsed;
        panel.Children.Add(status);
        _status = status;
        return status;
    }

    private void SetStatus(string text, string brush = "Sys.GreenBrush")
    {
        // Without a detail pane that has a status line, the message is dropped.
        if (_status is null) return;
        _status.Text = text;
        _status.Foreground = AppTheme.Brush(brush);
        _status.Visibility = Visibility.Visible;
    }

    private FrameworkElement LocalDetail(SshKeyInfo key)
    {
        var (scroll, panel) = DetailFrame(key.Name);

        // Built as a list because several of the rows are optional.
        var rows = new List<(string, string, bool)>
        {
            (L.T("Type"), $"{key.Type} · {key.Bits} bits", false),
            (L.T("Empreinte"), key.Fingerprint, true),
            (L.T("Commentaire"), key.Comment.Length == 0 ? "-" : key.Comment, false),
            (L.T("Fichier"), _store.DisplayPath(key.Path), true),
            (L.T("Clé privée"), key.HasPrivate ? L.T("présente") : L.T("absente (clé publique seule)"), false),
        };
        // Strength needs the private half; a public-only key must not claim to know it.
        if (key.HasPrivate)
            rows.Add((L.T("Vérification"), SshKeyAudit.Label(key.Strength) + " - " + SshKeyAudit.Reason(key.Type, key.Bits), false));
        // A row is added only when the passphrase state is known; when there is no passphrase, the
        // row says whether a security key or only the file's permissions protect the key.
        if (key.HasPassphrase is { } protectedByPassphrase)
            rows.Add((L.T("Phrase secrète"), protectedByPassphrase ? L.T("oui") : key.IsSecurityKey ? L.T("non - la clé de sécurité physique protège la clé") : L.T("non - la clé n'est protégée que par les droits du fichier"), false));
        if (key.HasPrivate)
        {
            // Counts the saved sessions that use this key path; zero can still mean the key is
            // used through the agent or the SSH config, as the text says.
            var uses = SshKeyAudit.SessionCount(key.Path, _main.AllSessions);
            rows.Add((L.T("Utilisée par"), uses == 0 ? L.T("aucune session (ou via l'agent / ~/.ssh/config)") : L.F("%@ session(s)", uses), false));
        }
        rows.Add((L.T("Agent"), key.InAgent ? L.T("chargée") : L.T("non chargée"), false));
        panel.Children.Add(Spaced(InfoGrid(rows.ToArray())));

        // Starts with a reading message in the secondary colour, which ShowPublicKeyAsync
        // replaces.
        PublicKeyBox(panel, L.T("Lecture…"), out var publicBox);
        publicBox.SetResourceReference(Control.ForegroundProperty, "Mac.SheetSecondary");
        // Null until the public key has been read; the copy and deploy lambdas read this variable
        // when clicked, so they see the loaded value.
        string? publicText = null;

        var bar = ActionBar();
        var copy = Action(bar, L.T("Copier la clé publique"), "doc.on.doc", "CopyPublicButton",
            () => Copy(publicText, L.T("Clé publique copiée.")));
        // Copy and deploy stay disabled until ShowPublicKeyAsync has a line to give them.
        copy.IsEnabled = false;
        Action(bar, L.T("Copier l'empreinte"), "number", "CopyFingerprintButton",
            () => Copy(key.Fingerprint, L.T("Empreinte copiée.")));
        var deploy = DeployButton(bar, () => publicText);
        deploy.IsEnabled = false;
        if (key.HasPrivate)
        {
            // These agents manage their own keys; ssh-add cannot load into them.
            var externalAgent = _agentOwner == "Bitwarden" || _agentOwner == "1Password";
            var add = Action(bar, L.T("Ajouter à l'agent"), "plus.circle", "AddToAgentButton",
                () => AddToAgent(key));
            add.ToolTip = key.IsSecurityKey
                ? L.T("Une clé de sécurité physique n'a pas besoin de l'agent : Priritro l'utilise directement, en branchant la clé.")
                : externalAgent
                ? L.F("Grisé : l'agent de %@ gère ses propres clés (ajoutez-la dans %@).", _agentOwner, _agentOwner)
                : L.T("ssh-add dans un onglet terminal. Ne fonctionne pas avec l'agent de Bitwarden ou de 1Password, qui gèrent leurs propres clés.");
            // Disabled when the key is already loaded, when the agent's owner is one of the two
            // that manage their own keys, or when it is a security key; the tooltip above gives
            // the matching reason and checks the security-key case first.
            add.IsEnabled = !key.InAgent && !externalAgent && !key.IsSecurityKey;
        }
        // Replace appears only for a weak key that has a private half, and it opens the same
        // generator as the header button.
        if (key.HasPrivate && key.Strength == KeyStrength.Weak)
            Action(bar, L.T("Remplacer…"), "arrow.triangle.2.circlepath", "ReplaceButton", () => ShowGenerator())
                .ToolTip = L.T("Crée une nouvelle clé Ed25519. L'ancienne n'est pas touchée : installez la nouvelle sur vos serveurs, puis mettez l'ancienne à la corbeille.");
        Action(bar, L.T("Afficher dans l'Explorateur"), "folder", "RevealButton", () => Reveal(key.Path));
        // TrashAsync asks for confirmation before anything is moved.
        Action(bar, L.T("Corbeille…"), "trash", "TrashButton", () => TrashAsync(key))
            .SetResourceReference(Control.ForegroundProperty, "Sys.RedBrush");
        panel.Children.Add(bar);
        StatusLine(panel);

        // Captured so the public-key load can tell whether the user has moved to another entry
        // while it ran.
        var expected = _selection;
        // Not awaited: the pane is returned at once and filled in when the read ends.
        _ = ShowPublicKeyAsync();
        return scroll;

        async Task ShowPublicKeyAsync()
        {
            // Read on the thread pool; null means no public line could be obtained.
            var loaded = await Task.Run(() => SshKeyStore.PublicKeyTextAsync(key));
            // A read that finishes after the selection changed is dropped, and the newer pane is
            // left alone.
            if (expected != _selection) return;
            publicText = loaded;
            publicBox.Text = loaded ?? L.T("Indisponible (clé protégée par une phrase secrète et sans fichier .pub).");
            publicBox.SetResourceReference(Control.ForegroundProperty, loaded is null ? "Mac.SheetSecondary" : "Mac.SheetLabel");
            // Both buttons are enabled only when a line was found.
            copy.IsEnabled = loaded is not null;
            deploy.IsEnabled = loaded is not null;
        }
    }

    private FrameworkElement AgentDetail(AgentKey key)
    {
        // An agent key with no comment gets a generic title.
        var (scroll, panel) = DetailFrame(key.Comment.Length == 0 ? L.T("Clé de l'agent") : key.Comment);
        panel.Children.Add(Spaced(InfoGrid(
            (L.T("Type"), $"{key.Type} · {key.Bits} bits", false),
            (L.T("Empreinte"), key.Fingerprint, true))));
        var note = SheetParts.Text(
            L.T("La clé privée reste dans l'agent : Priritro ne peut ni la lire ni l'exporter."),
            Typo.Callout, SheetParts.Secondary);
        note.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(Spaced(note));
        // The agent already reports the public line, so, unlike a stored key, it is shown at once
        // with no background read.
        PublicKeyBox(panel, key.PublicLine, out var publicBox);

        var bar = ActionBar();
        Action(bar, L.T("Copier la clé publique"), "doc.on.doc", "CopyPublicButton",
            () => Copy(key.PublicLine, L.T("Clé publique copiée.")));
        // Passes a lambda over a line that is already known, so this button is enabled from the
        // start.
        DeployButton(bar, () => key.PublicLine);
        panel.Children.Add(bar);
        StatusLine(panel);
        return scroll;
    }

    private void Copy(string? text, string done)
    {
        // With no line, nothing is copied and no status appears.
        if (text is null) return;
        try
        {
            // A successful copy is reported on the status line.
            Clipboard.SetText(text);
            SetStatus(done);
        }
        catch (ExternalException e)
        {
            // Another application is holding the clipboard — a real case, not a fault of ours.
            ShowError(e.Message);
        }
    }

    // ------------------------------------------------------------------ deploy

    private Button DeployButton(WrapPanel bar, Func<string?> publicLine)
    {
        // Declared first so the click lambda can point the menu at the button; the lambda runs
        // only on a click, after the assignment below.
        Button button = null!;
        button = Action(bar, L.T("Installer sur un serveur"), "arrow.up.forward.app", "DeployButton", () =>
        {
            // The session list is read at click time, so sessions saved while the sheet is open
            // also appear.
            var sessions = _main.SshSessions;
            ContextMenu menu;
            // With no SSH session, the menu holds a single entry that has no action.
            if (sessions.Count == 0)
                menu = SheetParts.Menu(new[] { (L.T("Aucune session SSH enregistrée"), (Action?)null, false) });
            else
                menu = SheetParts.Menu(sessions.Select(s =>
                {
                    // publicLine() is evaluated when the entry is chosen, not when the menu is
                    // built, and the Task returned by InstallAsync is not awaited.
                    return (DeployLabel(s), (Action)(() => InstallAsync(s, publicLine())), true);
                }).ToArray());
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        });
        button.ToolTip = L.T("Ajoute la clé publique au fichier authorized_keys du serveur, par la connexion SSH de la session (demande le mot de passe ou utilise une clé déjà acceptée).");
        return button;
    }

    /// <summary>
    /// For example, DisplayName "web", user "deploy" and host " srv1 " give "web - deploy@srv1";
    /// with an empty user the result is "web - srv1".
    /// </summary>
    private static string DeployLabel(Priritro.Core.Sessions.Session s)
        => s.DisplayName + " - " + (s.Username.Length == 0 ? "" : s.Username + "@") + s.Host.Trim();

    /// <summary>
    /// Writes the public key to the server's authorized_keys over the session's saved connection.
    /// Progress and the outcome appear on the status line; a failure shows in the footer.
    /// </summary>
    public async Task InstallAsync(Priritro.Core.Sessions.Session session, string? publicLine)
    {
        // Without a public line there is nothing to install, and nothing is shown.
        if (publicLine is null) return;
        // Cancels any earlier install, so only the latest one reports.
        _install?.Cancel();
        var install = _install = new CancellationTokenSource();
        // Remembers which status line this install writes to; after the await, a different _status
        // means the pane was rebuilt, and the result is dropped.
        var status = _status;
        ShowError(null);
        // Shown in the secondary colour while waiting; the outcome then switches the line back to
        // green.
        SetStatus(L.F("Installation sur « %@ »…", session.DisplayName), "Mac.SheetSecondary");
        try
        {
            var result = await _main.InstallPublicKeyAsync(session, publicLine, install.Token);
            if (!ReferenceEquals(status, _status)) return;
            // Any result other than Installed is reported as already installed.
            SetStatus(result == KeyInstallResult.Installed
                ? L.F("Clé installée sur « %@ » : authorized_keys mis à jour.", session.DisplayName)
                : L.F("La clé était déjà installée sur « %@ ».", session.DisplayName));
        }
        catch (OperationCanceledException) { }
        catch (SshKeyException e)
        {
            if (!ReferenceEquals(status, _status)) return;
            // On failure the progress line is hidden and the message goes to the footer.
            if (_status is not null) _status.Visibility = Visibility.Collapsed;
            ShowError(e.Message);
        }
    }

    // ------------------------------------------------------------------ actions

    private void AddToAgent(SshKeyInfo key)
    {
        // Read before Close, so the pipe from the last scan goes with the key to the terminal.
        var pipe = _agentPipe;
        Close(false);
        _main.AddKeyToAgentInTerminal(key, pipe);
    }

    private void Reveal(string path)
    {
        try
        {
            // Starts explorer.exe directly with a /select argument and the path in double quotes,
            // so a path with spaces stays one argument; a failure to start goes to the footer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowError(e.Message);
        }
    }

    public async Task TrashAsync(SshKeyInfo key)
    {
        var detail = L.T("La clé privée et sa clé publique partent à la corbeille (récupérables). Si elle est installée sur des serveurs, ")
                   + L.F("vous ne pourrez plus vous y connecter avec elle. Empreinte : %@", key.Fingerprint);
        // A declined confirmation leaves everything as it is.
        if (!await SheetAlert.ConfirmAsync(Owner, L.T("Mettre cette clé à la corbeille ?"),
            detail, L.F("Mettre « %@ » à la corbeille", key.Name), destructive: true))
            return;

        var files = new List<string> { key.Path };
        // The public file is added only for a key that has a private half; a public-only key is
        // sent as its single Path.
        if (key.HasPrivate && key.PublicPath is { } pub) files.Add(pub);
        // Runs off the UI thread; Send reports success as a bool rather than by throwing.
        var sent = await Task.Run(() => RecycleBin.Send(files));
        if (!sent)
            ShowError(L.T("La clé n'a pas été mise à la Corbeille."));
        // The selection is cleared either way, and a fresh scan then rebuilds the list without the
        // trashed key.
        _selection = null;
        Reload();
    }

    private async Task GenerateAsync()
    {
        var sheet = new GenerateKeySheet(_main, _store);
        // Waits for the generator sheet to close before acting on its outcome.
        await sheet.ShowAsync();
        // Any other outcome, including no outcome at all, does nothing.
        switch (sheet.Outcome)
        {
            case GenerateKeySheet.Result.Created created:
                // Rescans and selects the new key by its path.
                Reload(created.Path);
                break;
            case GenerateKeySheet.Result.InTerminal fallback:
                {
                    // Both terminal cases close this sheet first and then hand the parameters to
                    // MainWindow.
                    Close(false);
                    _main.GenerateKeyInTerminal(fallback.Type, fallback.FileName, fallback.Comment);
                    break;
                }
            case GenerateKeySheet.Result.SecurityKeyInTerminal card:
                {
                    // Always uses the SkEd25519 type for a security key; the file name, the
                    // comment and the resident and verify flags come from the sheet.
                    Close(false);
                    _main.GenerateSecurityKeyInTerminal(KeyGenerationType.SkEd25519,
                        card.FileName, card.Comment, card.Resident, card.VerifyRequired);
                    break;
                }
        }
    }

    /// <summary>The generator sheet when it is already open over this one, so a test can find it.</summary>
    public GenerateKeySheet? OpenGenerator => SheetHost.Top(Owner) as GenerateKeySheet;

    /// <summary>Opens the generator from outside the keyboard (the keys menu, a test).</summary>
    public void ShowGenerator() => _ = GenerateAsync();
}
