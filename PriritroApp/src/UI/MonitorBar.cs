using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Priritro.Core.Localization;
using Priritro.Core.Monitoring;

namespace Priritro.App.UI;

/// <summary>
/// La bande de monitoring servant au serveur sélectionné : une ligne de métriques compacte
/// (CPU, mémoire, réseau, durée, utilisateurs, utilisateur et disques), ou l'un des états
/// qui remplacent cette ligne — connexion, arrêt ou serveur non pris en charge.
/// </summary>
public sealed class MonitorBar : Border
{
    public const int LevelCount = 5;
    private readonly ServerMonitor _monitor;
    private readonly StackPanel _row;
    private readonly StackPanel _status;
    private readonly Grid _content;

    // Présentation courante, de 0 (tout) à LevelCount - 1 (la plus dense) : les disques
    // passent de trois à un, puis l'utilisateur, la durée et les sessions disparaissent.
    private int _level;

    // Identité du serveur : logo de la distribution et nom d'hôte, avec le système en bulle.
    private readonly StackPanel _identity;
    private readonly TextBlock _logo;
    private readonly TrackedText _host;
    private readonly TextBlock _identityTip;
    private Rectangle? _identitySeparator;

    // Les textes sont remplis en place à chaque mise à jour.
    private readonly TextBlock _cpu, _mem, _tx, _rx, _uptime, _users, _user;
    private readonly CpuHistoryChart _chart;
    // Détails passés en bulle : la mémoire (swap compris), la durée du serveur
    // (charge moyenne comprise) et les sessions ouvertes.
    private readonly TextBlock _memTip, _uptimeTip, _usersTip;
    private readonly StackPanel _disks;
    private readonly ContentControl _diskTip;

    // Les VStack du design sont remplacés par des panneaux à hauteur finie centrés,
    // pour que les icônes restent alignés sur le texte malgré la hauteur de sa ligne.
    private FrameworkElement Section(string symbol, string? tintKey, params FrameworkElement[] content)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };

        // Chaque symbole a sa propre boîte, pour que les glyphes paraissent de même taille.
        var (w, h) = symbol switch { "memorychip" => (14.0, 11.0), "arrow.up.to.line" => (10.0, 13.5), "arrow.down.to.line" => (10.0, 14.0), "person.2" => (17.5, 12.5), "internaldrive" => (15.0, 11.0), _ => (13.0, 13.0) };
        var icon = Tinted(new SfSymbol { Symbol = symbol, Width = w, Height = h, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, tintKey);
        // The box is fixed at 17 × 18 so every section lines up. ClipToBounds is off so a wider
        // glyph such as person.2 (17.5) is not cut.
        s.Children.Add(new Grid { Width = 17, Height = 18, ClipToBounds = false, Children = { icon } });
        bool first = true;
        foreach (var c in content)
        {
            // Only the first content element is spaced from the icon. Later ones set their own
            // margin, like the chart.
            if (first) { c.Margin = new Thickness(5, 0, 0, 0); first = false; }
            s.Children.Add(c);
        }
        return s;
    }

    private static void AutomationName(DependencyObject o, string name)
    {
        AutomationProperties.SetName(o, name);
    }

    private static T Res<T>(T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }

    private static SfSymbol Tinted(SfSymbol icon, string? tintKey)
        => tintKey == null
            ? Res(icon, Shape.FillProperty, "Session.SecondaryText")
            : Res(icon, SfSymbol.TintProperty, tintKey);

    private static TextBlock Value(double minWidth = 0, bool right = false, bool tabular = true)
    {
        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = minWidth,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left, TextWrapping = TextWrapping.NoWrap };
        return tabular ? value.Tabular() : value;
    }

    private static TextBlock Tip(string text = "")
        => new TextBlock { Text = text, FontSize = Typo.Subheadline, MaxWidth = 360, TextWrapping = TextWrapping.Wrap };

    public MonitorBar(ServerMonitor monitor)
    {
        _monitor = monitor;
        Height = 26;
        SetResourceReference(BackgroundProperty, "Mac.MonitorBar");
        Padding = new Thickness(10, 0, 10, 0);
        TextElement.SetFontSize(this, 11);
        SetResourceReference(TextElement.ForegroundProperty, "Session.Text");
        ClipToBounds = true;
        AutomationName(this, L.T("Monitoring"));
        // The logo glyphs come from the embedded font.
        _logo = new TextBlock { FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Resources/Fonts/#font-logos"),
            FontSize = Typo.Title3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        _host = new() { FontWeight = FontWeights.SemiBold, FontSize = Typo.Subheadline, Tracking = 0, VerticalAlignment = VerticalAlignment.Center };
        _identity = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _identity.Children.Add(_logo);
        _identity.Children.Add(_host);
        _identityTip = Tip();
        _identity.ToolTip = _identityTip;

        _cpu = Value(minWidth: 26, right: true); _mem = Value(); _tx = Value(); _rx = Value();
        _uptime = Value(tabular: false); _users = Value(); _user = Value(tabular: false);
        _chart = new CpuHistoryChart { Margin = new(5, 0, 0, 0) };
        _memTip = Tip();
        _uptimeTip = Tip();
        _usersTip = Tip();
        _disks = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _diskTip = new ContentControl();

        _row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // This must exist before the AddOptional and AddSeparator calls below, which fill it.
        _optional = new();
        _content = new Grid();

        var cpu = Section("cpu", "Sys.Green", _cpu, _chart);
        cpu.ToolTip = Tip(L.T("Charge du processeur, historique des 2 dernières minutes"));
        var mem = Section("memorychip", "Sys.Green", _mem);
        mem.ToolTip = _memTip;   // le détail des swaps, à la demande
        var tx = Section("arrow.up.to.line", "Sys.Teal", _tx);
        tx.ToolTip = Tip(L.T("Débit d'envoi (hors bouclage et réseaux de conteneurs)"));
        var rx = Section("arrow.down.to.line", "Sys.Blue", _rx);
        rx.ToolTip = Tip(L.T("Débit de réception (hors bouclage et réseaux de conteneurs)"));
        var uptime = Section("clock", null, _uptime);
        uptime.ToolTip = _uptimeTip;
        var users = Section("person.2", null, _users);
        users.ToolTip = _usersTip;
        var user = Section("person.crop.square", null, _user);
        user.ToolTip = Tip(L.T("Utilisateur de cette session sur le serveur"));
        _diskSection = Section("internaldrive", null, _disks);
        _diskPopup = new HoverPopup(_diskSection, _diskTip);

        _row.Children.Add(_identity);
        // -1 keeps this separator out of the width levels. Refresh shows or hides it with the
        // identity.
        AddSeparator(-1, _identity);

        // Les quatre jauges principales restent toujours ; les sections facultatives
        // qui suivent disparaissent selon la présentation.
        foreach (var section in new[] { cpu, mem, tx, rx })
        {
            _row.Children.Add(section);
            // The separators between the four main gauges are never hidden by a level.
            AddSeparator(-1);
        }

        AddOptional(uptime, 3);
        AddSeparator(3);
        AddOptional(users, 4);
        AddSeparator(4);
        AddOptional(user, 2);
        AddSeparator(2);

        _row.Children.Add(_diskSection);

        _content.Children.Add(_row);
        // Les états remplacent la ligne dans le même emplacement, d'où le Grid.
        _content.Children.Add(_status);

        var stack = new Grid();
        stack.Children.Add(_content);
        stack.Children.Add(Res(new Rectangle { Height = 1, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-10, 0, -10, 0) }, Shape.FillProperty, "Session.Divider"));
        Child = stack;

        monitor.Changed += Refresh;
        SizeChanged += (_, _) => ChooseLevel();   // the set resizes with the window
        // This runs last, once the row, status and content tree are all in place.
        Refresh();
    }

    private void AddSeparator(int hiddenFrom, FrameworkElement? after = null)
    {
        var separator = Res(new Rectangle { Width = 1, Height = 14, Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true }, Shape.FillProperty, "Session.Separator");
        _row.Children.Add(separator);
        if (hiddenFrom >= 0)
            _optional.Add((separator, hiddenFrom));
        if (after != null)
            _identitySeparator = separator;
    }

    private void AddOptional(FrameworkElement element, int hiddenFrom)
    {
        _row.Children.Add(element);
        _optional.Add((element, hiddenFrom));
    }

    void Refresh()
    {
        // The status line is rebuilt on each refresh, so clearing it stops the status icons and
        // texts from piling up.
        _status.Children.Clear();
        bool running = _monitor.State == ServerMonitor.Phase.Running;
        _row.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        _status.Visibility = running ? Visibility.Collapsed : Visibility.Visible;

        switch (_monitor.State)
        {
            case ServerMonitor.Phase.Starting:
                _status.Children.Add(new Spinner { Margin = new Thickness(0, 0, 8, 0) });
                _status.Children.Add(Secondary(L.T("Monitoring : connexion…")));
                return;
            case ServerMonitor.Phase.Unsupported:
                _status.Children.Add(StatusIcon("info.circle", null));
                _status.Children.Add(Secondary(L.F("Monitoring indisponible : il fonctionne sur Linux et macOS (ce serveur : %@).", _monitor.Detail)));
                return;
            case ServerMonitor.Phase.Failed:
                _status.Children.Add(StatusIcon("exclamationmark.triangle.fill", "Sys.Orange"));
                _status.Children.Add(Secondary(L.F("Monitoring arrêté : %@", _monitor.Detail)));
                return;
        }

        bool identity = _monitor.Hostname != null || _monitor.OsId.Length > 0;
        // The identity separator is always created in the constructor, and it hides together with
        // the identity block.
        _identity.Visibility =_identitySeparator!.Visibility = identity ? Visibility.Visible : Visibility.Collapsed;
        var logo = DistroLogo.For(_monitor.OsId, _monitor.OsLike);
        if (logo != null)
        {
            _logo.Text = logo.Glyph;
            // Color holds 0xRRGGBB. The shifts and byte casts take one channel each: 0x336699
            // gives (0x33, 0x66, 0x99).
            _logo.Foreground = Frozen(Color.FromRgb((byte)(logo.Color >> 16), (byte)(logo.Color >> 8), (byte)logo.Color));
            _logo.Visibility = Visibility.Visible;
        }
        else
            _logo.Visibility = Visibility.Collapsed;
        _host.Text = _monitor.Hostname ?? "";
        _host.Visibility = _monitor.Hostname == null ? Visibility.Collapsed : Visibility.Visible;
        _identityTip.Text = _monitor.OsName.Length == 0 ? L.T("Serveur") : _monitor.OsName;

        var s = _monitor.Stats;
        // While Running without stats yet, the row stays hidden and no level is chosen.
        if (s is null) { _row.Visibility = Visibility.Collapsed; return; }
        // While CpuPercent is null, an ellipsis stands in for the value.
        _cpu.Text = s.CpuPercent is { } cpu ? StatsFormat.Percent(cpu) : "…";
        _chart.Values = _monitor.CpuHistory;
        _mem.Text = StatsFormat.Memory(s.MemUsedKB) + " / " + StatsFormat.Memory(s.MemTotalKB);
        // En plus du détail mémoire/swap, les serveurs sans swap l'indiquent.
        _memTip.Text = s.SwapTotalKB > 0
            ? L.F("Mémoire utilisée : %.0f %%\nSwap : %@ / %@", s.MemPercent, StatsFormat.Memory(s.SwapUsedKB), StatsFormat.Memory(s.SwapTotalKB))
            : L.F("Mémoire utilisée : %.0f %%\nPas de swap", s.MemPercent);
        _tx.Text = StatsFormat.Megabits(s.TxPerSecond);
        _rx.Text = StatsFormat.Megabits(s.RxPerSecond);
        _uptime.Text = StatsFormat.Uptime(s.Uptime);
        // La bulle donne la charge même après l'élagage en largeur de la ligne.
        _uptimeTip.Text = L.T("Temps depuis le démarrage du serveur") + (s.Load.Count > 0 ? "\n" + L.T("Charge moyenne : ") + StatsFormat.LoadAverage(s.Load) : "");
        _users.Text = s.Users.ToString(CultureInfo.InvariantCulture);
        _usersTip.Text = UsersHelp(s);
        _user.Text = _monitor.RemoteUser ?? "";
        // This must be set before ChooseLevel below, because Apply reads it to decide whether the
        // user section is shown.
        _userAvailable = _monitor.RemoteUser is not null;
        UpdateDisks(s);
        ChooseLevel();
    }

    private static TextBlock Secondary(string text)
        => Res(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis },
            TextBlock.ForegroundProperty, "Session.SecondaryText");

    private static SfSymbol StatusIcon(string symbol, string? tintKey = null) =>
        Tinted(new() { Symbol = symbol, Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center }, tintKey);

    /// <summary>Nombre de sessions ouvertes, puis une ligne par utilisateur connecté :
    /// terminal, origine et début de session.</summary>
    private static string UsersHelp(ServerStats stats)
    {
        // When LoggedUsers is empty, the tip says no one is connected, whatever Users holds.
        if (stats.LoggedUsers.Count == 0) return L.T("Aucun utilisateur connecté");
        // The header uses Users, while the lines below list LoggedUsers. The two counts are not
        // forced to match.
        var lines = new List<string> { stats.Users > 1 ? L.F("%lld sessions ouvertes", stats.Users) : L.T("1 session ouverte") };
        foreach (var user in stats.LoggedUsers)
        {
            lines.Add($"{user.Name}  ({user.Terminal})"
                      + (user.From is { } origin ? $"  {L.F("depuis %@", origin)}" : "")
                      + (user.Since.Length > 0 ? $"  · {user.Since}" : ""));
        }
        return string.Join("\n", lines);
    }

    private readonly FrameworkElement _diskSection; // masquée quand aucun disque n'est compté
    private readonly HoverPopup _diskPopup;  // le détail des partitions, ouvert au survol

    private void UpdateDisks(ServerStats s)
    {
        var disks = ServerStats.CountedDisks(s.Disks);
        _diskSection.Visibility = disks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // At most three disk texts are kept. Apply then hides the extra ones for denser levels.
        int visible = Math.Min(3, disks.Count);

        while (_disks.Children.Count < visible)
            _disks.Children.Add(Value());
        while (_disks.Children.Count > visible)
            _disks.Children.RemoveAt(_disks.Children.Count - 1);
        // There are exactly `visible` children here, which is never more than disks.Count, so
        // disks[i] is in range.
        for (int i = 0; i < _disks.Children.Count; i++)
        {
            var d = disks[i];
            var value = (TextBlock)_disks.Children[i];
            // The first disk sits right after the icon, which already carries the section's 5 px
            // gap.
            value.Margin = new Thickness(i == 0 ? 0 : 5, 0, 0, 0);
            value.Text = $"{d.Mount}: {StatsFormat.Percent(d.Percent)}";
            // The resource reference is set again on every refresh, so the colour follows the
            // current percentage in both directions.
            Res(value, TextBlock.ForegroundProperty, ServerStats.IsDiskCritical(d.Percent) ? "Sys.RedBrush" : "Session.Text");
        }
        _diskTip.Content = DiskDetails(s.Disks);
    }

    private FrameworkElement DiskDetails(IReadOnlyList<DiskUsage> disks)
    {
        var counted = ServerStats.CountedDisks(disks);
        var details = new Grid();
        // The columns are mount, bar, percentage, and used / size.
        for (int c = 0; c < 4; c++) details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The title counts every partition, including those that do not feed the disk values.
        var title = new TextBlock { Text = disks.Count > 1 ? L.F("%lld partitions", disks.Count) : L.T("Partition"), FontWeight = FontWeights.SemiBold, FontSize = Typo.Subheadline };
        Grid.SetColumnSpan(title, 4);
        details.Children.Add(title);

        foreach (var d in ServerStats.DisksForDetails(disks))
        {
            bool local = counted.Contains(d); // les autres n'alimentent pas les jauges des disques
            int r = details.RowDefinitions.Count;
            details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var mount = new TextBlock { Text = d.ReadOnly ? L.F("%@ (lecture seule)", d.Mount) : d.Mount };
            if (!local)
                Res(mount, TextBlock.ForegroundProperty, "Session.SecondaryText");
            // Piste + barre de remplissage : la tension de la partition se lit d'un coup d'œil.
            var bar = new Grid { Width = 80, Height = 6, Children =
            {
                Res(new Border { CornerRadius = new CornerRadius(3) }, Border.BackgroundProperty, "Monitor.DiskTrack"),
                local
                    ? Res(new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left,
                        Width = Math.Max(3, 80 * Math.Min(1, d.Percent / 100)) },
                        Border.BackgroundProperty, ServerStats.LevelFor(d.Percent) switch
                        {
                            MonitorLevel.Normal => "Sys.GreenBrush",
                            MonitorLevel.Warning => "Sys.OrangeBrush",
                            _ => "Sys.RedBrush",
                        })
                    // Partitions non comptées : même barre, estompée, en gris.
                    : Res(new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left,
                        Width = Math.Max(3, 80 * Math.Min(1, d.Percent / 100)), Opacity = 0.6 },
                        Border.BackgroundProperty, "Session.SecondaryText"),
            } };
            var pct = new TextBlock { Text = StatsFormat.Percent(d.Percent), MinWidth = 34, TextAlignment = TextAlignment.Right }.Tabular();
            if (!local)
                Res(pct, TextBlock.ForegroundProperty, "Session.SecondaryText");         // même règle pour les autres
            else if (ServerStats.IsDiskCritical(d.Percent))
                Res(pct, TextBlock.ForegroundProperty, "Sys.RedBrush");
            var values = Res(new TextBlock { Text = $"{StatsFormat.Memory(d.UsedKB)} / {StatsFormat.Memory(d.SizeKB)}" }.Tabular(), TextBlock.ForegroundProperty, "Session.SecondaryText");
            foreach (var (child, col) in new FrameworkElement[] { mount, bar, pct, values }.Select((e, col) => (e, col)))
            {
                if (child is TextBlock text)
                {
                    text.FontSize = Typo.Subheadline;
                    text.TextWrapping = TextWrapping.NoWrap;
                }
                child.VerticalAlignment = VerticalAlignment.Center;
                // Each row gets 7 px above it. Only the first column has no left gap.
                child.Margin = new Thickness(col == 0 ? 0 : 8, 7, 0, 0);
                Grid.SetRow(child, r);
                Grid.SetColumn(child, col);
                details.Children.Add(child);
            }
        }
        return details;
    }

    // ---------------------------------------------------------------- diagnostic

    /// <summary>Ouvre, pour les captures, le détail des disques (on survole normalement le panneau des disques).</summary>
    public bool DebugOpenDiskDetails()
    {
        // With no counted disk the section is collapsed, and there is nothing to hover.
        if (_diskSection.Visibility != Visibility.Visible) return false;
        _diskPopup.Open();
        return _diskPopup.IsOpen;
    }

    /// <summary>Largeurs de la bande et de la ligne, et présentation retenue.</summary>
    public string Diagnostic => $"barre {ActualWidth:0.#}, ligne {_row.ActualWidth:0.#} (voulue {_row.DesiredSize.Width:0.#}), présentation {_level}";

    /// <summary>Déroule le scénario de survol du détail des disques.</summary>
    public Task<List<string>> DebugDiskHover() => _diskPopup.DebugHoverScenario();

    /// <summary>Textes des bulles et des disques affichés, pour les contrôles.</summary>
    public string TipsText
    {
        get
        {
            // Les rangées sont détenues par l'enfant ; on retrouve leurs textes par leur
            // ligne de grille, en marquant les lignes grises.
            string tips = _diskTip.Content is not Grid details ? "" : string.Join(" ; ",
                from t in details.Children.OfType<TextBlock>()
                group t by Grid.GetRow(t) into r
                select string.Join(" ", from t in r select t.Text)
                    + (r.Key > 0 && r.First().ReadLocalValue(TextBlock.ForegroundProperty) != DependencyProperty.UnsetValue ? " [gris]" : ""));
            string disks = string.Join(" ", from t in _disks.Children.OfType<TextBlock>()
                select t.Text + (t.GetValue(TextBlock.ForegroundProperty) == Application.Current.TryFindResource("Sys.RedBrush") ? " [rouge]" : ""));
            return $"mémoire « {_memTip.Text.Replace("\n", " / ")} » ; durée « {_uptimeTip.Text.Replace("\n", " / ")} » ; sessions « {_usersTip.Text.Replace("\n", " / ")} » ; disques affichés : {disks} ; bulle disques : {tips} ; identité « {_host.Text} »";
        }
    }

    // ---------------------------------------------------------------- adaptation à la largeur

    private readonly List<(FrameworkElement Element, int Level)> _optional;
    private bool _userAvailable;

    /// <summary>
    /// Les présentations sont des presets entiers : on quitte la présentation courante
    /// quand la ligne ne rentre plus dans sa largeur, même si elle tient encore dans la
    /// suivante. L'entrée dans une présentation plus dense se fait dès la première
    /// mesure.
    /// </summary>
    private void ChooseLevel()
    {
        // Before the first layout ActualWidth is 0, and outside Running the row is collapsed, so
        // there is nothing to measure.
        if (_monitor.State != ServerMonitor.Phase.Running || ActualWidth <= 0) return;
        // The row only gets the space inside the 10 px side padding.
        double available = ActualWidth - Padding.Left - Padding.Right;
        // Measuring each level calls Apply, so the row is left on the densest level; Apply(chosen)
        // must follow to restore the level that was picked.
        int chosen = Choose(Enumerable.Range(0, LevelCount).Select(WidthOf).ToArray(), available, _level);
        Apply(chosen);
    }

    /// <summary>Largeur voulue de la ligne dans une présentation donnée.</summary>
    private double WidthOf(int level)
    {
        Apply(level);
        // An unbounded measure gives the width the row wants, not the width it is squeezed into.
        // Elements that Apply collapsed take no space.
        _row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _row.DesiredSize.Width;
    }

    /// <summary>
    /// Montre les éléments facultatifs encore admis à ce niveau (l'utilisateur seulement
    /// s'il est connu) et le nombre de disques que la présentation permet.
    /// </summary>
    private void Apply(int level)
    {
        _level = level;
        foreach (var (element, from) in _optional)
        {
            // Only the user section and its separator are registered with hiddenFrom 2, so both
            // disappear together while RemoteUser is null.
            bool user = from == 2;
            // An element registered with hiddenFrom n shows only for levels below n: the user goes
            // from level 2, uptime from 3 and sessions from 4.
            bool show = level < from && (!user || _userAvailable);
            element.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
        // Level 0 shows three disks, level 1 two, and every denser level one.
        int shown = level switch { 0 => 3, 1 => 2, _ => 1 };
        for (int i = 0; i < _disks.Children.Count; i++)
            _disks.Children[i].Visibility = i < shown ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Retient la première présentation qui tient, ou la plus dense si aucune
    /// ne tient ; la présentation courante est gardée tant qu'elle tient et que la
    /// présentation plus large n'a pas assez de marge.</summary>
    /// <param name="margin">
    /// Marge d'hystérésis : revenir à une présentation plus large exige cette place en
    /// plus, pour ne pas zigzaguer de part et d'autre du point de bascule quand une
    /// jauge change de longueur.
    /// </param>
    public static int Choose(double[] widths, double available, int current, double margin = 24)
    {
        // An empty list, no room yet or any unmeasured width keeps the current level rather than
        // guessing.
        if (widths.Length == 0 || available <= 0 || widths.Any(w => w <= 0))
            return current;
        // Widths run from the widest level (0) to the densest, so the first one that fits is the
        // widest usable level.
        int target = Array.FindIndex(widths, w => w <= available);
        if (target < 0)
            target = widths.Length - 1;
        // A current level beyond the array counts as not fitting, so it can never be kept.
        bool currentFits = current < widths.Length && widths[current] <= available;
        // Hysteresis example with margin 24, widths[0] = 900, current = 1 and level 1 fitting: at
        // 910 px the bar stays on 1 (900 > 886); from 924 px it returns to 0.
        if (target < current && currentFits && widths[target] > available - margin)
            return current;
        return target;
    }

    // ---------------------------------------------------------------- spinner

    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>Indicateur animé pendant la connexion du monitoring.</summary>
    private sealed class Spinner : Canvas
    {
        public Spinner()
        {
            Width = Height = 10;
            VerticalAlignment = VerticalAlignment.Center;
            var arc = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 5,0.75 A 4.25,4.25 0 1 1 0.75,5"),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Width = 10, Height = 10,
            };
            arc.SetResourceReference(Shape.StrokeProperty, "Session.SecondaryText");
            var spin = new RotateTransform();
            arc.RenderTransform = spin;
            Children.Add(arc);
            // One full turn per second, repeated for the life of the spinner.
            spin.BeginAnimation(RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                    { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }
    }
}
