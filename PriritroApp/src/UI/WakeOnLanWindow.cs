/*
 * Builds a sheet that lists Wake-on-LAN targets from a WakeOnLanStore, with an add form, a message
 * line and a close footer below the list. Refresh rebuilds every row from the store's targets
 * whenever the store raises Changed. Add and Delete write through Store, which turns IO and access
 * errors into an alert. WakeAsync sends the packet off the UI thread, records LastOutcome and
 * shows a message. When a host is set, it then starts WatchAsync, which pings until the machine
 * answers and marks it in _answered. _waitingFor and _watch track the one target being watched; a
 * new wake cancels the previous watch, and closing the sheet unsubscribes from the store and
 * cancels the watch.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Network;
using Priritro.Core.Sessions;
using NetPing = System.Net.NetworkInformation.Ping;

namespace Priritro.App.UI;

/// <summary>List of machines to start with Wake-on-LAN: name and MAC address, one click to
/// wake one, a success message and then the green status dot once the machine answers a
/// ping.</summary>
public sealed class WakeOnLanWindow : SheetContent
{
    /// <summary>
    /// The store's Changed event drives Refresh, so a write made through Store shows up in the list
    /// without an explicit Refresh call.
    /// </summary>
    private readonly WakeOnLanStore _store;
    private readonly StackPanel _list = new() { Margin = new Thickness(16, 10, 16, 0) };
    private readonly ScrollViewer _listScroll;
    private readonly TextBlock _empty;
    private readonly TextBlock _macError;
    private readonly TextBlock _broadcastError;
    private readonly TextBlock _message;
    private readonly TextBox _name;
    private readonly TextBox _mac;
    private readonly TextBox _host;
    private readonly TextBox _broadcast;
    private readonly Button _add;
    private readonly StackPanel _options;
    private readonly SfSymbol _optionsChevron;
    /// <summary>
    /// Ids of targets that have answered a ping since this window opened. It lives only in memory
    /// and is cleared for a target on a new wake or on delete; it drives the green icon and the
    /// status text.
    /// </summary>
    private readonly HashSet<Guid> _answered = [];
    /// <summary>
    /// Id of the single target whose watch is running, or null; only one watch exists at a time.
    /// </summary>
    private Guid? _waitingFor;
    /// <summary>
    /// Cancellation source of the running watch. It is replaced on each wake and cancelled when
    /// that target is deleted, when another wake starts, or when the window closes.
    /// </summary>
    private CancellationTokenSource? _watch;

    public WakeOnLanWindow(Window owner, WakeOnLanStore store)
    {
        Owner = owner;
        _store = store;
        SheetSize = SheetSizes.WakeOnLan;
        Title = L.T("Réveiller une machine");

        var head = new StackPanel { Margin = new Thickness(16, 16, 16, 18) };
        head.Children.Add(SheetParts.Text(Title, Typo.Title3, SheetParts.Label, FontWeights.SemiBold));
        var intro = SheetParts.Text(L.T(
                "Envoie un « paquet magique » sur le réseau : la machine éteinte (ou en veille) qui l'accepte démarre. La carte réseau de la machine doit avoir « Wake-on-LAN » activé dans son BIOS / UEFI."),
            12, SheetParts.Secondary);
        intro.TextWrapping = TextWrapping.Wrap;
        intro.Margin = new Thickness(0, 4, 0, 0);
        head.Children.Add(intro);

        _empty = SheetParts.Text(L.T(
                "Aucune machine pour l'instant. Ajoutez-en une ci-dessous : son nom et son adresse MAC (par exemple 3c:7c:3f:12:ab:cd)."),
            13, SheetParts.Secondary);
        _empty.TextWrapping = TextWrapping.Wrap;
        _empty.Margin = new Thickness(16);
        _empty.VerticalAlignment = VerticalAlignment.Top;
        _empty.Name = "EmptyText";
        // The list and the empty text share one grid cell in body; Refresh makes exactly one of
        // them visible.
        _listScroll = new ScrollViewer { Content = _list, Style = (Style)FindResource("Sheet.ScrollViewer"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var add = new StackPanel { Margin = new Thickness(16) };
        add.Children.Add(SheetParts.Text(L.T("Ajouter une machine"), Typo.Body, SheetParts.Label, FontWeights.Bold));
        var (nameRow, name) = Field(L.T("NAS du salon"), "NameBox", L.T("Nom"));
        var (macRow, mac) = Field("3c:7c:3f:12:ab:cd", "MacBox", L.T("Adresse MAC"));
        _name = name;
        _mac = mac;
        // The monospaced font is also applied to the example text (found through the row's Tag set
        // in Field), so the placeholder lines up with what is typed.
        _mac.FontFamily = (FontFamily)FindResource("MonoFont");
        ((TextBlock)macRow.Tag).FontFamily = _mac.FontFamily;
        _add = SheetParts.Button(L.T("Ajouter"), null, "AddButton", false);
        // Add checks the input again itself, because it is public and can be called while the
        // button is disabled.
        _add.Click += (_, _) => Add();
        var fields = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        macRow.Margin = new Thickness(9, 0, 0, 0);
        _add.Margin = new Thickness(9, 0, 0, 0);
        Grid.SetColumn(macRow, 1);
        Grid.SetColumn(_add, 2);
        fields.Children.Add(nameRow);
        fields.Children.Add(macRow);
        fields.Children.Add(_add);
        add.Children.Add(fields);
        // Shown only while the MAC box holds text that does not parse; see Validate.
        _macError = Warning(L.T("Une adresse MAC s'écrit avec 6 paires de chiffres et de lettres de a à f (a-f), par exemple 3c:7c:3f:12:ab:cd."));
        add.Children.Add(_macError);

        _optionsChevron = SheetParts.Symbol("chevron.right", 9, SheetParts.Label);
        var optionsButton = new Button { Style = (Style)FindResource("Sheet.IconButton"), HorizontalAlignment = HorizontalAlignment.Left, Name = "OptionsButton", Margin = new Thickness(0, 13.5, 0, 4) };
        var optionsLabel = new StackPanel { Orientation = Orientation.Horizontal };
        optionsLabel.Children.Add(_optionsChevron);
        var optionsText = SheetParts.Text(L.T("Options"));
        optionsText.Margin = new Thickness(6, 0, 0, 0);
        optionsLabel.Children.Add(optionsText);
        optionsButton.Content = optionsLabel;
        AutomationProperties.SetName(optionsButton, L.T("Options"));
        optionsButton.Click += (_, _) => ToggleOptions();
        add.Children.Add(optionsButton);

        // The options start collapsed; ToggleOptions flips them and the chevron together.
        _options = new StackPanel { Margin = new Thickness(15, 6, 0, 0), Visibility = Visibility.Collapsed };
        var (hostRow, host) = Field(L.T("nas.local - pour voir quand elle répond"), "HostBox", L.T("Nom ou adresse de la machine"));
        var (bcastRow, bcast) = Field(L.T("vide : le réseau de ce PC - ex. 192.168.20.255 pour un autre réseau"), "BroadcastBox", L.T("Adresse de diffusion"));
        _host = host;
        _broadcast = bcast;
        bcastRow.Margin = new Thickness(0, 8, 0, 0);
        _options.Children.Add(hostRow);
        _options.Children.Add(bcastRow);
        _broadcastError = Warning(L.T("Adresse IPv4 attendue (par exemple 192.168.20.255)."));
        _options.Children.Add(_broadcastError);
        add.Children.Add(_options);

        _message = new TextBlock
        {
            FontSize = Typo.Callout,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 0, 16, 8),
            Visibility = Visibility.Collapsed,
            Name = "MessageText"
        };

        var close = SheetParts.Button(L.T("Fermer"), null, "CloseButton", false);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => Close(false);
        CancelButton = close;
        var footer = new DockPanel { Margin = new Thickness(12, 11, 12, 11) };
        footer.Children.Add(close);

        var body = new Grid();
        body.Children.Add(_listScroll);
        body.Children.Add(_empty);

        var stack = new DockPanel();
        // DockPanel docks in the order children are added, from the outer edge inward. The footer
        // is therefore at the very bottom, with a divider, the message and the add form stacked
        // above it. The undocked body, added last, fills whatever height is left.
        foreach (var (element, dock) in new (UIElement element, Dock dock)[]
                 {
                     (head, Dock.Top),
                     (SheetParts.Divider(), Dock.Top),
                     (footer, Dock.Bottom),
                     (SheetParts.Divider(), Dock.Bottom),
                     (_message, Dock.Bottom),
                     (add, Dock.Bottom),
                     (SheetParts.Divider(), Dock.Bottom)
                 })
        {
            DockPanel.SetDock(element, dock);
            stack.Children.Add(element);
        }
        stack.Children.Add(body);
        Content = stack;

        // Each of the four boxes revalidates on every keystroke, so the warnings and the Add
        // button follow the text live.
        foreach (var box in new[] { _name, _mac, _host, _broadcast })
            box.TextChanged += (_, _) => Validate();

        InitialFocus = _name;
        _store.Changed += Refresh;
        // Unsubscribing stops the store from refreshing a closed window. Cancelling the watch
        // stops the pings.
        Closed += (_, _) =>
        {
            _store.Changed -= Refresh;
            _watch?.Cancel();
        };
        // Sets the initial warning and button state before the list is built for the first time.
        Validate();
        Refresh();
    }

    /// <summary>Name/address box with its greyed-out example, like the other add forms: an
    /// empty box always shows an example telling what to enter. Returns the positioned
    /// box, and the box itself.</summary>
    private static (Grid Row, TextBox Box) Field(string placeholder, string name, string label)
    {
        // The style comes from the application resources because a static method has no element to
        // call FindResource on.
        var box = new TextBox { Name = name, Style = (Style)Application.Current.FindResource("Sheet.TextBox"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(box, label);
        var hint = new TextBlock
        {
            Text = placeholder,
            Foreground = SheetParts.Tertiary,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The example is visible only while the box is empty. It is checked on each change and
        // once here for the starting text.
        void Sync() => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync();
        Sync();
        // The row's Tag holds the hint so callers can restyle it, as the constructor does for the
        // MAC font. The hint is laid over the box in the same cell and is not hit-testable, so
        // clicks go through to the box.
        var row = new Grid { Tag = hint };
        row.Children.Add(box);
        row.Children.Add(hint);
        return (row, box);
    }

    /// <summary>
    /// Hidden until Validate finds bad input, and drawn with the themed orange foreground.
    /// </summary>
    private static TextBlock Warning(string text) =>
        new TextBlock
        {
            Text = text,
            FontSize = Typo.Caption,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed
        }.Themed(TextBlock.ForegroundProperty, "Sys.OrangeBrush");

    private void ToggleOptions()
    {
        // The chevron mirrors the state: pointing right when the options are collapsed and down
        // when they are open.
        var show = _options.Visibility != Visibility.Visible;
        _options.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _optionsChevron.Symbol = show ? "chevron.down" : "chevron.right";
    }

    private bool MacValid => WakeOnLan.ParseMac(_mac.Text) is not null;

    /// <summary>
    /// A blank address (after trimming) is accepted; otherwise the trimmed text must be IPv4.
    /// </summary>
    private bool BroadcastValid =>
        _broadcast.Text.Trim().Length == 0 || WakeOnLan.IsIPv4(_broadcast.Text.Trim());

    private void Validate()
    {
        // The MAC warning stays hidden while the box is empty, so a fresh form is not flagged. The
        // broadcast warning needs no such check because blank is valid.
        _macError.Visibility = _mac.Text.Length > 0 && !MacValid ? Visibility.Visible : Visibility.Collapsed;
        _broadcastError.Visibility = BroadcastValid ? Visibility.Collapsed : Visibility.Visible;
        // Add needs both fields valid; the name and host are never checked.
        _add.IsEnabled = MacValid && BroadcastValid;
    }

    /// <summary>
    /// Rebuilds all rows from scratch, so each row re-reads its state from _answered and
    /// _waitingFor. Dividers go only between rows (i &gt; 0): three targets give three rows and two
    /// dividers, five children in all.
    /// </summary>
    private void Refresh()
    {
        var targets = _store.Targets;
        _empty.Visibility = targets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _listScroll.Visibility = targets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Clear();
        for (var i = 0; i < targets.Count; i++)
        {
            if (i > 0)
                _list.Children.Add(SheetParts.Divider());
            _list.Children.Add(Row(targets[i]));
        }
    }

    private Grid Row(WakeTarget target)
    {
        // Four columns: the status icon, the name and detail text (which stretch), the wake button
        // and the remove button.
        var row = new Grid { Height = 44 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Answered targets get a green check; every other target gets the power icon in the
        // secondary colour.
        var answered = _answered.Contains(target.Id);
        var dot = SheetParts.Symbol(answered ? "checkmark.circle.fill" : "power", 14,
            answered ? AppTheme.Brush("Sys.GreenBrush") : SheetParts.Secondary);
        row.Children.Add(dot);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        texts.Children.Add(SheetParts.Text(target.DisplayName, Typo.Body, SheetParts.Label, FontWeights.Medium));
        var detail = SheetParts.Text(StatusLine(target), Typo.Caption, SheetParts.Secondary);
        detail.Margin = new Thickness(0, 2, 0, 0);
        texts.Children.Add(detail);
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        // Control names carry the target id in "N" format (32 hex digits without hyphens), so each
        // row's buttons have distinct names.
        var wake = SheetParts.Button(L.T("Réveiller"), null, "Wake" + target.Id.ToString("N"), true);
        // The handler starts WakeAsync without awaiting it and returns at once.
        wake.Click += (_, _) => WakeAsync(target);
        Grid.SetColumn(wake, 2);
        row.Children.Add(wake);

        var remove = SheetParts.IconButton("trash", L.T("Retirer de la liste"), 14, SheetParts.Secondary,
            "Remove" + target.Id.ToString("N"));
        remove.Margin = new Thickness(5.5, 0, 0, 0);
        remove.ToolTip = new ToolTip { Content = L.T("Retirer de la liste"), Style = (Style)FindResource("Mac.ToolTip") };
        remove.Click += (_, _) => Delete(target);
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);

        return row;
    }

    private string StatusLine(WakeTarget target)
    {
        // An answer takes precedence over waiting. With neither, the line is just the MAC.
        if (_answered.Contains(target.Id))
            return L.F("%@ - la machine répond", target.Mac);
        if (_waitingFor == target.Id)
            return L.F("%@ - en attente de réponse…", target.Mac);
        return target.Mac;
    }

    public void Add()
    {
        // Re-checks the MAC and the broadcast address because Add is public and may run without
        // the button's enabled state being checked.
        var bytes = WakeOnLan.ParseMac(_mac.Text);
        if (bytes is null || !BroadcastValid)
            return;
        var target = new WakeTarget
        {
            Name = _name.Text.Trim(),
            Mac = WakeOnLan.Format(bytes),
            Broadcast = _broadcast.Text.Trim(),
            Host = _host.Text.Trim()
        };
        Store(() => _store.Upsert(target));
        // Clearing the boxes fires TextChanged, so Validate runs and updates the Add button and
        // the warnings for the empty form.
        _name.Text = _mac.Text = _host.Text = _broadcast.Text = "";
        // Hides a message left over from an earlier wake.
        _message.Visibility = Visibility.Collapsed;
    }

    private void Delete(WakeTarget target)
    {
        // When this target is being watched, its watch is cancelled and cleared, so no ping result
        // arrives for a row that no longer exists.
        if (_waitingFor == target.Id)
        {
            _watch?.Cancel();
            _waitingFor = null;
        }
        // Drops the answered mark so the id does not linger in the set.
        _answered.Remove(target.Id);
        Store(() => _store.Delete(target.Id));
    }

    /// <summary>The outcome of the last send - kept where <see cref="WakeAsync"/> leaves
    /// it, for the headless listing and the UI test.</summary>
    public WakeOnLan.Outcome? LastOutcome { get; private set; }

    /// <summary>Sends the magic packet to the machine, shows a success or failure message,
    /// then - when a host is entered - pings it and, as soon as it answers, replaces the
    /// message with a confirmation and shows the green status dot. The same path as
    /// clicking the wake button; the packet leaves on a background thread, the UI does not
    /// wait for the network.</summary>
    public async Task WakeAsync(WakeTarget target)
    {
        // The stored MAC is parsed again; if it does not parse, the method returns with no
        // message.
        var bytes = WakeOnLan.ParseMac(target.Mac);
        if (bytes is null)
            return;
        // Task.Run keeps the socket work off the UI thread. The routes are computed at send time
        // from the target's broadcast text and the local networks.
        var outcome = await Task.Run(() => WakeOnLan.Send(bytes, WakeOnLan.Routes(target.Broadcast, LocalNetwork.Networks()), WakeOnLan.Port));
        LastOutcome = outcome;
        // Any route that sent counts as success, even if others failed. Only when nothing was sent
        // is the first failure shown, or a generic network error when the failure list is empty.
        if (outcome.Sent > 0)
            ShowMessage(L.F("Paquet envoyé à %@. Le démarrage prend en général une à deux minutes.",
                target.DisplayName), false);
        else
            ShowMessage(L.T("Envoi impossible : ") + (outcome.Failures.FirstOrDefault() ?? L.T("erreur réseau")), true);

        // Resets the state before deciding whether to watch. Any earlier watch is cancelled, even
        // one for another target, because only one watch is kept.
        _answered.Remove(target.Id);
        _watch?.Cancel();
        _watch = null;
        _waitingFor = null;
        // Watching needs both a successful send and a host to ping.
        if (outcome.Sent > 0 && target.Host.Length > 0)
        {
            _waitingFor = target.Id;
            var cancel = _watch = new CancellationTokenSource();
            // The task is discarded on purpose: WatchAsync catches its own cancellation, and its
            // later updates run on the UI context it was started from.
            _ = WatchAsync(target, cancel.Token);
        }
        // Shows the waiting status, or the plain MAC when no watch started.
        Refresh();
    }

    /// <summary>Pings the machine for about three minutes until it answers: then replaces
    /// the message with a confirmation and shows the green status dot.</summary>
    private async Task WatchAsync(WakeTarget target, CancellationToken cancel)
    {
        try
        {
            // 45 attempts, each a ping of up to two seconds followed by a four-second pause, give
            // a window of about 180 to 270 seconds.
            for (var attempt = 0; attempt < 45; attempt++)
            {
                if (await PingsAsync(target.Host, cancel))
                {
                    // The continuation resumes on the dispatcher that started the watch, so the
                    // set and the controls are touched from the UI thread.
                    _answered.Add(target.Id);
                    _waitingFor = null;
                    ShowMessage(L.F("%@ répond : elle est démarrée.", target.DisplayName), false);
                    Refresh();
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(4), cancel);
            }
            // Time ran out with no answer: the row goes back to the plain MAC, with no message.
            _waitingFor = null;
            Refresh();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The lines the window shows, for the headless listing.</summary>
    public IReadOnlyList<string> Lines =>
        [.. _store.Targets.Select(t => t.DisplayName + " | " + StatusLine(t))];

    /// <summary>What the message line shows now, for the headless listing.</summary>
    public string Message => _message.Visibility == Visibility.Visible ? _message.Text : "";

    /// <summary>Writes the list to the vault; a write that fails is told in an alert, the list stays as it was.</summary>
    private void Store(Action write)
    {
        try { write(); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // The alert is not awaited. Owner is set in the constructor, hence the null-forgiving
            // operator. Exceptions other than IO and access errors propagate to the caller.
            _ = AlertSheet.ShowMessageAsync(Owner!, L.T("Enregistrement impossible"), SystemMessage.For(e));
        }
    }

    private void ShowMessage(string text, bool error)
    {
        _message.Text = text;
        // A resource reference, so the colour follows theme changes. Each call replaces the
        // previous text and colour.
        _message.SetResourceReference(TextBlock.ForegroundProperty, error ? "Sys.RedBrush" : "Sys.GreenBrush");
        _message.Visibility = Visibility.Visible;
    }

    /// <summary>Fills the add boxes, for the headless listing, and opens the options when a
    /// host or a broadcast address is given.</summary>
    public void Fill(string name, string mac, string host, string broadcast)
    {
        // Setting Text fires TextChanged, so validation and the placeholders react as if the user
        // had typed.
        _name.Text = name;
        _mac.Text = mac;
        _host.Text = host;
        _broadcast.Text = broadcast;
        // Options are opened only when collapsed, because ToggleOptions would otherwise close
        // them.
        if ((host.Length > 0 || broadcast.Length > 0) && _options.Visibility != Visibility.Visible)
            ToggleOptions();
    }

    /// <summary>The Options box of the add row, for the headless listing.</summary>
    public void ToggleOptionsForDebug() => ToggleOptions();

    /// <summary>True when the machine answers a ping within two seconds.</summary>
    private static async Task<bool> PingsAsync(string host, CancellationToken cancel)
    {
        // A host that fails SessionSafety.IsSafeToken is never pinged and counts as not answering,
        // so the watch keeps trying until its attempts run out.
        if (!SessionSafety.IsSafeToken(host))
            return false;
        try
        {
            using var ping = new NetPing();
            // Passing the token lets a cancelled watch stop waiting on an outstanding ping instead
            // of sitting out the two-second timeout.
            var reply = await ping.SendPingAsync(host, TimeSpan.FromSeconds(2), cancellationToken: cancel);
            return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch (System.Net.NetworkInformation.PingException)
        {
            // A ping error is treated as no answer, so the watch retries after its pause instead
            // of ending.
            return false;
        }
        catch (ArgumentException)
        {
            // An argument error for the host is likewise treated as no answer.
            return false;
        }
    }
}
