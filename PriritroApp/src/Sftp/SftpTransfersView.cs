/*
 * Keeps a WPF panel in step with a TransferQueue. It subscribes to the queue's Changed and Ticked
 * events and merges them into one Background-priority render on the dispatcher. Each render reads
 * a snapshot, shows or hides the whole panel, refreshes the header (title, percentage, clear link,
 * chevron, overall bar) and keeps one Row per transfer id, adding new ones and dropping ones that
 * are gone. Collapsing hides the scrolling list and shows the overall bar in its place. Lines and
 * Row.Describe give a text form of what is displayed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.App.UI;
using Priritro.Core.Localization;
using Priritro.Core.Sftp;

namespace Priritro.App.Sftp;

/// <summary>
/// Le panneau de transferts en arrière-plan, au-dessus de la barre d'état du navigateur.
/// Il apparaît quand un transfert démarre et disparaît quand la file est vide ; la
/// première ligne reste comme résumé quand on la replie.
/// </summary>
public sealed class SftpTransfersView : Border
{
    /// <summary>
    /// The followed queue; while it is null a render sees an empty snapshot and the panel stays
    /// hidden.
    /// </summary>
    private TransferQueue? _queue;
    private readonly StackPanel _rows = new();
    private readonly Grid _header = new();
    private readonly TextBlock _title = new();
    private readonly TextBlock _summary = new();
    private readonly SfSymbol _chevron = new();
    private readonly Button _toggle;
    private readonly Button _clear;
    private readonly ProgressBar _overall = new();
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Maps each transfer id to its row; Render keeps it matched with _rows.Children, and Attach
    /// empties both together.
    /// </summary>
    private readonly Dictionary<Guid, Row> _byId = new();
    private bool _collapsed;
    /// <summary>
    /// A 0/1 flag for a pending render: Schedule sets it with Interlocked.Exchange and Render
    /// clears it as its first step.
    /// </summary>
    private int _renderQueued;

    // La liste défile ; l'en-tête et la barre, eux, restent visibles.
    private const double MaxRowsHeight = 190;

    public SftpTransfersView()
    {
        // The panel stays hidden until a render finds at least one item in the queue's snapshot.
        Visibility = Visibility.Collapsed;
        SetResourceReference(BackgroundProperty, "Mac.TabBar");
        BorderThickness = new Thickness(0, 1, 0, 0);
        SetResourceReference(BorderBrushProperty, "Session.Divider");

        _header.Margin = new Thickness(6, 3, 6, 3);
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _chevron.Symbol = "chevron.down";
        _chevron.Width = 9;
        _chevron.Height = 6;
        _chevron.Stretch = Stretch.Fill;
        _chevron.SetResourceReference(Shape.FillProperty, "Session.SecondaryText");
        _toggle = IconButton(_chevron, 20, 18);
        // Toggling renders right away instead of going through Schedule, so the flag in
        // _renderQueued is not involved.
        _toggle.Click += (_, _) => { _collapsed = !_collapsed; Render(); };
        Grid.SetColumn(_toggle, 0);
        _header.Children.Add(_toggle);

        _title.FontSize = Typo.Subheadline;
        _title.FontWeight = FontWeights.SemiBold;
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.Margin = new Thickness(2, 0, 6, 0);
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Session.Text");
        _summary.FontSize = Typo.Subheadline;
        _summary.VerticalAlignment = VerticalAlignment.Center;
        _summary.TextTrimming = TextTrimming.CharacterEllipsis;
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "Session.SecondaryText");
        var titles = new StackPanel { Orientation = Orientation.Horizontal };
        titles.Children.Add(_title);
        titles.Children.Add(_summary);
        Grid.SetColumn(titles, 1);
        _header.Children.Add(titles);

        _clear = LinkButton(L.T("Effacer"));
        // Only asks the queue to clear; the panel itself changes on a later render, not here.
        _clear.Click += (_, _) => _queue?.ClearFinished();
        Grid.SetColumn(_clear, 2);
        _header.Children.Add(_clear);

        _overall.Height = 3;
        _overall.Maximum = 1;
        _overall.BorderThickness = new Thickness(0);
        _overall.Margin = new Thickness(8, 0, 8, 4);
        _overall.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        _overall.SetResourceReference(Control.BackgroundProperty, "Session.ProgressTrack");

        // Les lignes sont dans un défileur : plusieurs transferts à la fois peuvent
        // dépasser ce qu'un panneau de cette hauteur montre.
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = MaxRowsHeight,
            Content = _rows
        };

        var stack = new StackPanel();
        stack.Children.Add(_header);
        stack.Children.Add(_overall);
        stack.Children.Add(_scroll);
        Child = stack;
        AutomationProperties.SetName(this, L.T("Transferts"));
    }

    /// <summary>Suit une file ; null détache le panneau.</summary>
    public void Attach(TransferQueue? queue)
    {
        // Attaching the same queue again returns early, so its handlers are never subscribed
        // twice.
        if (ReferenceEquals(_queue, queue)) return;
        if (_queue is not null)
        {
            // Unsubscribing first stops the previous queue from scheduling renders into this
            // panel.
            _queue.Changed -= Schedule;
            _queue.Ticked -= Schedule;
        }
        _queue = queue;
        if (queue is not null)
        {
            queue.Changed += Schedule;
            queue.Ticked += Schedule;
        }
        // Existing rows belong to ids of the previous queue, so they are removed and Render
        // rebuilds the list from the new snapshot.
        foreach (var row in _byId.Values) _rows.Children.Remove(row.Root);
        _byId.Clear();
        Render();
    }

    /// <summary>
    /// Regroupe les notifications de la file en un seul rendu sur le dispatcher :
    /// tant qu'un rendu est en attente, les suivantes sont ignorées.
    /// </summary>
    private void Schedule()
    {
        // Exchange returns the old value: if it was already 1 a render is posted, so this call
        // adds nothing. Three Ticked events before the dispatcher runs give one BeginInvoke and
        // one Render.
        if (Interlocked.Exchange(ref _renderQueued, 1) == 1) return;
        // Background priority lets input and layout run before the panel is rebuilt.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Render);
    }

    internal bool IsShown => Visibility == Visibility.Visible;
    /// <summary>
    /// Reads each row's last snapshot, so it reflects the last render rather than the queue's
    /// current state.
    /// </summary>
    internal bool ShowsActive => _byId.Values.Any(r => r.IsActive);

    internal void ToggleForDebug()
    {
        _collapsed = !_collapsed;
        Render();
    }

    /// <summary>Le contenu du panneau, une chaîne par ligne.</summary>
    internal IReadOnlyList<string> Lines()
    {
        // The first line is the header: the title, the summary if any, and a " (repliée)" marker
        // when collapsed.
        var lines = new List<string>
        {
            _title.Text + (_summary.Text.Length > 0 ? " " + _summary.Text : "") + (_collapsed ? " (repliée)" : "")
        };
        // Each row root carries its Row in Tag, set in the Row constructor. Rows are listed even
        // while the scroller is collapsed.
        lines.AddRange(_rows.Children.OfType<FrameworkElement>().Select(r => ((Row)r.Tag!).Describe()));
        return lines;
    }

    private void Render()
    {
        // The flag is cleared before reading the snapshot, so a notification arriving during this
        // render posts a new one instead of being dropped.
        Volatile.Write(ref _renderQueued, 0);
        var items = _queue?.Snapshot() ?? Array.Empty<TransferSnapshot>();
        Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // On an empty snapshot the old rows stay in _rows and _byId; the next non-empty render
        // removes those whose ids are gone.
        if (items.Count == 0) return;

        var overview = TransferOverview.Of(items);
        // Only two or more active transfers give a counted title; with zero or one the plain title
        // is used.
        _title.Text = overview.Active >= 2
            ? L.F("%lld transferts", overview.Active)
            : L.T("Transferts");
        // The percentage appears with two or more active transfers, or with one when collapsed,
        // and only if the overview has a fraction. With one active transfer at 0.42: expanded
        // gives "", collapsed gives "· 42 %".
        _summary.Text = (overview.Active >= 2 || _collapsed && overview.Active >= 1) && overview.Fraction is double f
            ? "· " + Percent(f)
            : "";
        // The clear link appears only when at least one item is no longer active.
        _clear.Visibility = items.Any(i => !i.IsActive) ? Visibility.Visible : Visibility.Collapsed;

        // Le chevron pointe à droite quand le panneau est replié.
        _chevron.Symbol = _collapsed ? "chevron.right" : "chevron.down";
        // The glyph box swaps width and height between the down and right chevrons, 9×6 versus
        // 6×9.
        _chevron.Width = _collapsed ? 6 : 9;
        _chevron.Height = _collapsed ? 9 : 6;
        _toggle.ToolTip = _collapsed ? L.T("Déplier les transferts") : L.T("Replier les transferts");
        // The overall bar only stands in for the hidden rows when collapsed, and only when a
        // fraction is known.
        _overall.Visibility = _collapsed && overview.Fraction is not null ? Visibility.Visible : Visibility.Collapsed;
        _overall.Value = overview.Fraction ?? 0;

        _scroll.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;

        var live = new HashSet<Guid>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            live.Add(item.Id);
            // A row is created only for an id seen for the first time; known ids reuse their row
            // and just update.
            if (!_byId.TryGetValue(item.Id, out var row))
            {
                row = new Row(this, item.Id);
                // Existing rows are never moved. A new row goes at its snapshot index, clamped to
                // the list's end so Insert stays in range.
                _byId[item.Id] = row;
                // Même ordre que l'instantané de la file.
                _rows.Children.Insert(Math.Min(i, _rows.Children.Count), row.Root);
            }
            row.Update(item);
        }
        // The gone ids are copied with ToList first, because removing from _byId while enumerating
        // its keys would throw.
        foreach (var gone in _byId.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _rows.Children.Remove(_byId[gone].Root);
            _byId.Remove(gone);
        }
    }

    // Pourcentage entier, tronqué, entre 0 et 100.
    internal static string Percent(double fraction)
        => L.F("%lld %", (long)Math.Floor(Math.Clamp(fraction, 0, 1) * 100));

    /// <summary>
    /// Seconds are rounded up, and below one minute at least "1 s" is shown. For example 125.2 s
    /// gives 126, "2 min 06 s"; 3725 s gives "1 h 02 min"; zero gives "1 s".
    /// </summary>
    internal static string Duration(TimeSpan time)
    {
        var seconds = (long)Math.Ceiling(time.TotalSeconds);
        return seconds < 60 ? $"{Math.Max(seconds, 1)} s"
             : seconds < 3600 ? $"{seconds / 60} min {seconds % 60:00} s"
             : $"{seconds / 3600} h {seconds % 3600 / 60:00} min";
    }
    /// <summary>
    /// A negative rate is clamped to 0, and the cast to ulong drops any fraction of a byte.
    /// </summary>
    internal static string Speed(double bytesPerSecond)
        => SftpBrowser.FormatSize((ulong)Math.Max(bytesPerSecond, 0)) + "/s";

    /// <summary>
    /// Picks the row icon for an active transfer by kind; any other kind falls back to "hourglass".
    /// </summary>
    private static string Symbol(TransferKind kind)
        => kind switch
        {
            TransferKind.Upload => "arrow.up.doc",
            TransferKind.Download => "arrow.down.doc",
            TransferKind.RemoteCopy => "doc.on.doc",
            TransferKind.Move => "arrow.turn.down.left",
            TransferKind.TrashFile => "trash",
            _ => "hourglass"
        };

    /// <summary>
    /// Builds the fixed-size, non-focusable buttons used for the header chevron and each row's stop
    /// button.
    /// </summary>
    private static Button IconButton(UIElement content, double width, double height)
    {
        var button = new Button
        {
            Content = content,
            Width = width,
            Height = height,
            Padding = new Thickness(0),
            Focusable = false
        };
        // Le style n'est appliqué que si l'application l'a chargé.
        if (Application.Current?.TryFindResource("Session.IconButton") is Style style)
            button.Style = style;
        return button;
    }

    private static Button LinkButton(string text)
    {
        var button = new Button
        {
            Content = text,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 2, 0)
        };
        if (Application.Current?.TryFindResource("Link") is Style style)
            button.Style = style;
        // The font size is a local value, which takes precedence over any size the "Link" style
        // sets.
        button.FontSize = Typo.Subheadline;
        return button;
    }

    /// <summary>Une ligne de la liste.</summary>
    private sealed class Row
    {
        /// <summary>
        /// The owner gives the stop button's click handler access to the panel's current queue.
        /// </summary>
        private readonly SftpTransfersView _owner;
        private readonly Guid _id;
        public Grid Root { get; } = new();
        private readonly SfSymbol _icon = new() { Width = 13, Height = 12, Stretch = Stretch.Fill, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _name = new();
        private readonly TextBlock _left = new();
        private readonly TextBlock _right = new();
        private readonly TextBlock _files = new();
        private readonly TextBlock _error = new();
        private readonly ProgressBar _bar = new();
        private readonly Grid _info = new();
        private readonly SfSymbol _stop = new() { Width = 12, Height = 12, Stretch = Stretch.Fill };
        private readonly Button _button;
        /// <summary>
        /// The snapshot from the most recent Update. It is null until the first one, so IsActive
        /// reads false before then.
        /// </summary>
        private TransferSnapshot? _last;

        public bool IsActive => _last is { } s && s.IsActive;

        public Row(SftpTransfersView owner, Guid id)
        {
            _owner = owner;
            _id = id;
            // The Tag lets Lines get from a child of _rows back to its Row.
            Root.Tag = this;
            Root.Margin = new Thickness(8, 3, 8, 4);
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Five auto rows: 0 holds icon, name and button; 1 the bar; 2 the info line; 3 the
            // file count; 4 the error.
            for (var i = 0; i < 5; i++) Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _icon.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(_icon, 0);
            Root.Children.Add(_icon);

            _name.FontSize = Typo.Callout;
            _name.TextTrimming = TextTrimming.CharacterEllipsis;
            _name.TextWrapping = TextWrapping.NoWrap;
            _name.VerticalAlignment = VerticalAlignment.Center;
            _name.SetResourceReference(TextBlock.ForegroundProperty, "Session.Text");
            Grid.SetColumn(_name, 1);
            Root.Children.Add(_name);

            _stop.SetResourceReference(Shape.FillProperty, "Session.ToolIcon");
            _button = IconButton(_stop, 20, 18);
            _button.Margin = new Thickness(2, 0, -4, 0);
            _button.Click += (_, _) =>
            {
                // The choice is made at click time from _last, so a transfer that has finished
                // since the label was set is dismissed, not cancelled.
                if (_last is { IsActive: true }) owner._queue?.Cancel(_id);
                else owner._queue?.Dismiss(_id);
            };
            Grid.SetColumn(_button, 2);
            Root.Children.Add(_button);

            _bar.Height = 4;
            _bar.Maximum = 1;
            _bar.BorderThickness = new Thickness(0);
            _bar.Margin = new Thickness(0, 4, 0, 3);
            _bar.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
            _bar.SetResourceReference(Control.BackgroundProperty, "Session.ProgressTrack");
            Place(_bar, 1);

            // Progression et tailles à gauche, débit et temps restant à droite.
            _info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foreach (var t in new[] { _left, _right, _files })
            {
                t.FontSize = Typo.Subheadline;
                t.TextWrapping = TextWrapping.NoWrap;
                t.SetResourceReference(TextBlock.ForegroundProperty, "Session.SecondaryText");
            }
            _left.TextTrimming = TextTrimming.CharacterEllipsis;
            _right.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(_right, 1);
            _info.Children.Add(_left);
            _info.Children.Add(_right);
            Place(_info, 2);

            _files.TextTrimming = TextTrimming.CharacterEllipsis;
            Place(_files, 3);

            _error.FontSize = Typo.Subheadline;
            _error.TextWrapping = TextWrapping.Wrap;
            _error.Margin = new Thickness(0, 2, 0, 0);
            _error.SetResourceReference(TextBlock.ForegroundProperty, "Sys.RedBrush");
            Place(_error, 4);
        }

        /// <summary>
        /// Spanning columns 1 and 2 lines the content up under the name and button, leaving the
        /// icon column empty.
        /// </summary>
        private void Place(UIElement element, int row)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, 1);
            Grid.SetColumnSpan(element, 2);
            Root.Children.Add(element);
        }

        /// <summary>
        /// Assigns only when the text differs, so frequent ticks with unchanged values do not reset
        /// the TextBlock.
        /// </summary>
        private static void Set(TextBlock block, string text)
        {
            if (block.Text != text) block.Text = text;
        }

        /// <summary>
        /// The file count and error are included only when their lines are visible, the same way
        /// they appear on screen.
        /// </summary>
        public string Describe()
            => $"{_name.Text} | {_left.Text} | {_right.Text}"
             + (_files.Visibility == Visibility.Visible ? " | " + _files.Text : "")
             + (_error.Visibility == Visibility.Visible ? " | " + _error.Text : "");

        public void Update(TransferSnapshot s)
        {
            // Icon, stop glyph and tooltips are rebuilt only on the first update or when kind or
            // state changes, not on every tick.
            var stateChanged = _last is null || _last.Kind != s.Kind || _last.State != s.State;
            _last = s;
            Set(_name, s.Title);
            _name.ToolTip = s.Title;
            if (stateChanged)
            {
                (_icon.Symbol, var color) = s.State switch
                {
                    TransferState.Done => ("checkmark.circle.fill", "Sys.GreenBrush"),
                    TransferState.Failed => ("exclamationmark.circle.fill", "Sys.RedBrush"),
                    TransferState.Cancelled => ("slash.circle", "Session.SecondaryText"),
                    _ => (Symbol(s.Kind), "Session.ToolIcon")
                };
                _icon.SetResourceReference(Shape.FillProperty, color);
                _stop.Symbol = s.IsActive ? "xmark.circle.fill" : "xmark";
                _button.ToolTip = s.IsActive ? L.T("Annuler") : L.T("Fermer");
                // The button's automation name follows its tooltip, so it reads "Annuler" or
                // "Fermer" as the state requires.
                AutomationProperties.SetName(_button, _button.ToolTip as string);
            }

            // Only these three kinds report sizes and speed; any other running kind shows just "En
            // cours…".
            var transfers = s.Kind is TransferKind.Upload or TransferKind.Download or TransferKind.RemoteCopy;
            var fraction = s.Fraction;

            switch (s.State)
            {
                case TransferState.Waiting:
                    _bar.Visibility = Visibility.Collapsed;
                    Set(_left, L.T("En attente"));
                    Set(_right, "");
                    break;
                case TransferState.Running:
                    // The row's bar is shown only when the fraction is known; otherwise sizes are
                    // shown without a percentage.
                    _bar.Visibility = fraction is not null ? Visibility.Visible : Visibility.Collapsed;
                    _bar.Value = fraction ?? 0;
                    if (!transfers)
                    {
                        Set(_left, L.T("En cours…"));
                        Set(_right, "");
                    }
                    else if (fraction is not null)
                    {
                        Set(_left, $"{Percent(fraction.Value)}  ·  {SftpBrowser.FormatSize(s.Done)} / {SftpBrowser.FormatSize(s.Total)}");
                        Set(_right, RightText(s));
                    }
                    else
                    {
                        Set(_left, SftpBrowser.FormatSize(s.Done));
                        Set(_right, RightText(s));
                    }
                    break;
                case TransferState.Done:
                    _bar.Visibility = Visibility.Collapsed;
                    // A finished transfer shows its total size only if it is a byte transfer with
                    // a positive total.
                    Set(_left, transfers && s.Total is > 0 ? L.T("Terminé") + "  ·  " + SftpBrowser.FormatSize(s.Total!.Value) : L.T("Terminé"));
                    Set(_right, "");
                    break;
                case TransferState.Cancelled:
                    _bar.Visibility = Visibility.Collapsed;
                    Set(_left, L.T("Annulé"));
                    Set(_right, "");
                    break;
                // This branch handles Failed and any other state: both info texts are emptied, and
                // the error line below shows the message.
                default:
                    _bar.Visibility = Visibility.Collapsed;
                    Set(_left, "");
                    Set(_right, "");
                    break;
            }
            // The info line collapses when both texts are empty, as in the default branch.
            _info.Visibility = _left.Text.Length > 0 || _right.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The pattern groups as IsTree && (State is Running or Done), so only tree transfers
            // in those states show a file count.
            var showFiles = s.IsTree && s.State is TransferState.Running or TransferState.Done;
            _files.Visibility = showFiles ? Visibility.Visible : Visibility.Collapsed;
            // When running, the file in progress is FilesDone + 1, capped at the total: 3 of 10
            // done shows "fichier 4 / 10", and 10 of 10 still shows "10 / 10".
            if (showFiles)
            {
                // Le numéro du fichier en cours ne dépasse jamais le total.
                Set(_files, L.F("fichier %lld / %lld",
                    Math.Min(s.State == TransferState.Done ? s.FilesTotal : s.FilesDone + 1, s.FilesTotal),
                    s.FilesTotal));
            }

            var failed = s.State == TransferState.Failed;
            _error.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            // A failure without a message shows an empty error line.
            if (failed) Set(_error, s.Error ?? "");
        }

        private static string RightText(TransferSnapshot s)
        {
            // Below 1 B/s nothing is shown on the right, not even a known remaining time.
            if (s.BytesPerSecond < 1) return "";
            var speed = Speed(s.BytesPerSecond);
            // The remaining time is appended only when the snapshot has one; otherwise only the
            // speed is shown.
            return s.Remaining is { } remaining ? speed + "  ·  " + L.F("reste %@", Duration(remaining)) : speed;
        }
    }
}
