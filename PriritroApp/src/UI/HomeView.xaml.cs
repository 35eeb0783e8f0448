/*
 * Builds the home page. The constructor sets localized labels and accessible names. Attach hooks
 * up the three stores, and after that every store change and every time the page becomes visible
 * leads to Refresh. Refresh builds a fresh HomeOverview from the stores and redraws the overview
 * panel from scratch. The cards and menus only raise events such as OpenRequested or
 * ImportRequested, and the host acts on them. AdaptiveGrid lays the cards out in equal-width
 * columns whose count follows the available width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.Core.Localization;
using Priritro.Core.Monitoring;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>
/// La page d'accueil (style Tabby : une vue qui montre à l'ouverture ce qu'on va chercher, avec
/// ses propres raccourcis). Sous les actions et le lanceur : Reprendre, Favoris et les alertes
/// à regarder.
/// </summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// All four stay null until Attach runs, and Refresh returns early while any store is still
    /// null.
    /// </summary>
    private SessionStore? _store;
    private FavoriteStore? _favorites;
    private LastMeasureStore? _measures;
    private HomeOverview? _overview;

    /// <summary>
    /// The view opens, edits and imports nothing itself: each of these events is raised from a
    /// card, a menu item or a banner button, and the subscriber does the work.
    /// </summary>
    public event Action<Session>? OpenRequested;
    public event Action? NewSessionRequested;
    public event Action? LocalTerminalRequested;
    public event Action<Session>? EditRequested;
    public event Action<ImportKind>? ImportRequested;
    public event Action? PaletteRequested;

    /// <summary>Raccourci du lanceur tel qu'affiché (« Ctrl+K »), choisi par l'utilisateur.</summary>
    public Func<string?>? PaletteShortcut { get; set; }

    public HomeView()
    {
        InitializeComponent();
        AutomationProperties.SetName(Overview, L.T("Raccourcis de l'accueil"));
        HomeVersion.Text = AppInfo.VersionLabel;

        // La ligne sous l'icône porte le terme long (« Terminal local », « Nouvelle session »,
        // « Importer »). Le nom accessible reprend ce terme.
        LocalTerminalLabel.Text = L.T("Terminal local");
        NewSessionLabel.Text = L.T("Nouvelle session");
        ImportLabel.Text = L.T("Importer");
        LauncherText.Text = L.T("Rechercher une session ou un serveur…");
        AutomationProperties.SetName(LocalTerminalCard, LocalTerminalLabel.Text);
        AutomationProperties.SetName(NewSessionCard, NewSessionLabel.Text);
        AutomationProperties.SetName(ImportCard, ImportLabel.Text);
        AutomationProperties.SetName(LauncherButton, L.T("Palette de commandes"));
        LauncherButton.ToolTip = L.T("Palette de commandes : sessions, actions, réglages, connexion rapide");

        // Les couleurs suivent le changement d'apparence.
        AppTheme.Follow(this, Refresh);

        // The handler does nothing when the control is being hidden, so pruning and rebuilding
        // happen only when it is shown.
        IsVisibleChanged += (_, _) => OnVisibleChanged();
    }

    public void Attach(SessionStore store, FavoriteStore favorites, LastMeasureStore measures)
    {
        _store = store;
        _favorites = favorites;
        _measures = measures;
        // Any change in the sessions, the favourites or the last measures rebuilds the whole
        // overview.
        store.Changed += Refresh;
        favorites.Changed += Refresh;
        measures.Changed += Refresh;
        Refresh();
        // If the view is already visible when it is attached, this prunes at once and calls
        // Refresh a second time.
        OnVisibleChanged();
    }

    /// <summary>
    /// L'accueil affiche l'état du parc : on le rafraîchit à chaque affichage, et on émonde les
    /// mesures dont la session a disparu.
    /// </summary>
    private void OnVisibleChanged()
    {
        if (!IsVisible)
        {
            return;
        }
        // The null-conditional call skips evaluating the argument while _measures is null, so
        // _store is only read once Attach has set all three stores. Prune gets the set of ids of
        // every current session.
        _measures?.Prune(_store!.Sessions.Select(s => s.Id).ToHashSet());
        Refresh();
    }

    public void Refresh()
    {
        if (_store is null || _favorites is null || _measures is null)
        {
            return;
        }
        // The result is kept so DebugOverview can report the last state that was drawn.
        _overview = HomeOverview.Make(_store.Sessions, _favorites.Ids, _measures.Measures);

        // Le raccourci du lanceur peut changer (réglages) : on l'affiche selon le réglage.
        var shortcut = PaletteShortcut?.Invoke();
        // A null or empty shortcut hides the pill, and a value such as "Ctrl+K" shows it. It is
        // read on every Refresh, so a new setting appears at the next rebuild.
        LauncherKeys.Text = shortcut ?? "";
        LauncherPill.Visibility = string.IsNullOrEmpty(shortcut) ? Visibility.Collapsed : Visibility.Visible;
        BuildOverview(_overview);
    }

    /// <summary>Texte de l'aperçu courant, pour le test du code.</summary>
    internal string DebugOverview()
    {
        var o = _overview;
        if (o is null)
        {
            return "rien";
        }
        return $"Reprendre : {string.Join(", ", o.Resume.Select(s => s.DisplayName))}" +
               $" ; Favoris : {string.Join(", ", o.Favorites.Select(s => s.DisplayName))}" +
               $" ; À regarder : {string.Join(" | ", o.Alerts.Select(a => a.Title))}";
    }

    private void BuildOverview(HomeOverview overview)
    {
        // Every card, grid and context menu is created again on each call, so the labels built
        // into them reflect the stores as they are now.
        Overview.Children.Clear();
        // The placeholder text replaces everything only when the overview is empty and there are
        // no alerts either.
        if (overview.IsEmpty && overview.Alerts.Count == 0)
        {
            Overview.Children.Add(Text(
                L.T("Aucune session récente. Créez une session ou importez celles d'un autre logiciel (bouton ci-dessus)."),
                Typo.Callout, "Home.Secondary"));
            return;
        }
        // One timestamp is shared by all cards in this pass, so the ages and alert details are
        // computed against the same instant.
        var now = DateTimeOffset.UtcNow;

        // Les cartes s'adaptent d'elles-mêmes : à l'étroit, elles passent en une seule colonne
        // qui prend toute la largeur.
        if (overview.Resume.Count > 0)
        {
            var grid = new AdaptiveGrid { MinItemWidth = 230, Spacing = 12 };
            foreach (var s in overview.Resume)
            {
                grid.Children.Add(ResumeCard(s, now));
            }
            Overview.Children.Add(Titled(L.T("Reprendre"), grid));
        }
        // The 22-unit top gap appears only when the Reprendre section was added above; otherwise
        // the columns start flush at the top.
        var columns = new Grid { Margin = new Thickness(0, Overview.Children.Count > 0 ? 22 : 0, 0, 0) };
        // The favourites column takes the remaining width and never goes below 260.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 260 });
        var col = 0;

        // Les favoris, toujours à gauche. S'il n'y en a pas, on dit comment en mettre un :
        // l'accueil ne doit paraître vide que pour dire pourquoi.
        if (overview.Favorites.Count == 0)
        {
            columns.Children.Add(Titled(L.T("Favoris"), Text(
                L.T("Pour retrouver un serveur ici, faites un clic droit sur sa session puis « Ajouter aux favoris »."),
                Typo.Callout, "Home.Secondary")));
        }
        else
        {
            var grid = new AdaptiveGrid { MinItemWidth = 130, Spacing = 10 };
            foreach (var s in overview.Favorites)
            {
                grid.Children.Add(FavoriteCard(s));
            }
            columns.Children.Add(Titled(L.T("Favoris"), grid));
        }
        // The favourites panel keeps the default column 0, and col now points to column 1 for the
        // alerts.
        col++;

        // La colonne de droite porte les alertes, en cartes empilées. S'il n'y a rien à
        // regarder, pas de colonne vide.
        if (overview.Alerts.Count > 0)
        {
            // The alerts column is sized to its content, but only between 260 and 360 wide.
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 260, MaxWidth = 360 });
            var stack = new StackPanel();
            foreach (var a in overview.Alerts)
            {
                stack.Children.Add(AlertCard(a, now));
            }
            var attention = Titled(L.T("À regarder"), stack);
            attention.Margin = new Thickness(20, 0, 0, 0);
            Grid.SetColumn(attention, col);
            columns.Children.Add(attention);
        }
        Overview.Children.Add(columns);
    }

    private static TextBlock Text(string text, double size, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        // A resource reference rather than a fixed brush, so the text colour updates when the
        // theme swaps the brush.
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static StackPanel Titled(string title, UIElement content)
    {
        var panel = new StackPanel();
        var label = Text(title, Typo.Body, "Home.Secondary");
        label.FontWeight = FontWeights.Bold;
        label.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(label);
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>Une carte cliquable qui ouvre la session : style commun, menu commun.</summary>
    private Button Card(UIElement content, Session session, double padding)
    {
        var button = new Button
        {
            Content = new Border { Padding = new Thickness(padding), Child = content },
            Style = (Style)FindResource("HomeTile"),
        };
        // Each card's click handler captures its own session, so clicking a card asks the host to
        // open that session.
        button.Click += (_, _) => OpenRequested?.Invoke(session);
        button.ContextMenu = SessionMenu(session);
        return button;
    }

    private ContextMenu SessionMenu(Session session)
    {
        var menu = new ContextMenu { Style = (Style)FindResource("Side.Menu") };
        var edit = new MenuItem { Header = L.T("Modifier la session…"), Style = (Style)FindResource("Side.MenuItem") };
        edit.Click += (_, _) => EditRequested?.Invoke(session);
        menu.Items.Add(edit);
        var fav = new MenuItem
        {
            Header = _favorites!.Contains(session.Id)
                ? L.T("Retirer des favoris")
                : L.T("Ajouter aux favoris"),
            Style = (Style)FindResource("Side.MenuItem"),
        };
        // _favorites is non-null here, because cards are only built by Refresh after Attach.
        fav.Click += (_, _) => _favorites.Toggle(session.Id);
        menu.Items.Add(fav);
        return menu;
    }

    private Button ResumeCard(Session session, DateTimeOffset now)
    {
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Text(session.DisplayName, Typo.Mac(14), "Home.Label");
        name.FontWeight = FontWeights.SemiBold;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(name);
        // The age column is added only when the session has a last-used time; otherwise the name
        // fills the whole header.
        if (session.LastUsed is { } lastUsed)
        {
            var when = Text(HomeFormat.Age(lastUsed, now), Typo.Caption, "Home.Placeholder");
            when.TextWrapping = TextWrapping.NoWrap;
            when.Margin = new Thickness(8, 0, 0, 0);
            when.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(when, 1);
            header.Children.Add(when);
        }

        // Sous le nom : le type de session, puis le dossier s'il y en a un.
        var facts = new List<string> { SessionTypeInfo.Label(session.Type) };
        if (session.Folder.Length > 0)
        {
            facts.Add(session.Folder);
        }
        var meta = Text(string.Join(" · ", facts), Typo.Callout, "Home.Secondary");
        meta.TextWrapping = TextWrapping.NoWrap;
        meta.TextTrimming = TextTrimming.CharacterEllipsis;
        meta.Margin = new Thickness(0, 6, 0, 0);

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(meta);
        var button = Card(panel, session, 14);
        // For a session named "web" in folder "prod", the name reads "web, <type label>, prod".
        AutomationProperties.SetName(button, session.DisplayName + ", " + string.Join(", ", facts));
        return button;
    }

    private Button FavoriteCard(Session session)
    {
        var name = Text(session.DisplayName, Typo.Body, "Home.Label");
        name.FontWeight = FontWeights.SemiBold;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var kind = SessionTypeInfo.Label(session.Type);
        var meta = Text(kind, Typo.Caption, "Home.Secondary");
        meta.TextWrapping = TextWrapping.NoWrap;
        meta.Margin = new Thickness(0, 4, 0, 0);
        var panel = new StackPanel();
        panel.Children.Add(name);
        panel.Children.Add(meta);
        var button = Card(panel, session, 12);
        AutomationProperties.SetName(button, session.DisplayName + ", " + kind);
        return button;
    }

    private Button AlertCard(HomeAlert alert, DateTimeOffset now)
    {
        var color = AppTheme.Color("Sys.Orange");
        var title = Text(alert.Title, Typo.Body, "Sys.OrangeBrush");
        title.FontWeight = FontWeights.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // With wrapping on and a 2.6-line cap, the title shows at most two full lines. For
        // example, a body size of 13 gives a max height of 33.8.
        title.MaxHeight = Typo.Body * 2.6;
        // Detail is called again below for the accessible name, using the same now.
        var detail = Text(alert.Detail(now), Typo.Caption, "Home.Secondary");
        detail.Margin = new Thickness(0, 4, 0, 0);
        var panel = new StackPanel();
        panel.Children.Add(title);
        panel.Children.Add(detail);
        var button = new Button
        {
            Content = new Border { Padding = new Thickness(14, 12, 14, 12), Child = panel },
            Style = (Style)FindResource("HomeTile"),
            Background = new SolidColorBrush(Color.FromArgb(0x1F, color.R, color.G, color.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, color.R, color.G, color.B)),
            Margin = new Thickness(0, 0, 0, 10),
            ToolTip = L.T("Ouvrir la session"),
        };
        AutomationProperties.SetName(button, alert.Title + ". " + alert.Detail(now));
        button.Click += (_, _) =>
        {
            // The session is looked up by id at click time. If it has been deleted since the card
            // was built, the click does nothing.
            var session = _store?.Get(alert.SessionId);
            if (session is not null)
            {
                OpenRequested?.Invoke(session);
            }
        };
        return button;
    }

    // Les trois actions du bandeau (terminal local, nouvelle session, importer) : mêmes niveaux
    // hiérarchiques, mêmes cartes.
    private void OnLocalTerminal(object sender, RoutedEventArgs e) => LocalTerminalRequested?.Invoke();

    private void OnNewSession(object sender, RoutedEventArgs e) => NewSessionRequested?.Invoke();

    private void OnLauncher(object sender, RoutedEventArgs e) => PaletteRequested?.Invoke();

    private void OnImport(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click and anchored 4 units below the import card, whatever
        // the sender is.
        var menu = new ContextMenu { Style = (Style)FindResource("Side.Menu"), PlacementTarget = ImportCard, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 4 };
        // Each menu item captures its own kind, so ImportRequested receives the format picked.
        foreach (var (label, kind) in new[] { (L.T("MobaXterm…"), ImportKind.MobaXterm), (L.T("Termius…"), ImportKind.Termius), (L.T("Fichiers RDP (.rdp, dossier, .zip)…"), ImportKind.Rdp), (L.T("Fichiers VNC (.vnc, dossier, .zip)…"), ImportKind.Vnc) })
        {
            var item = new MenuItem { Header = label, Style = (Style)FindResource("Side.MenuItem") };
            item.Click += (_, _) => ImportRequested?.Invoke(kind);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>Le menu d'import s'ouvre depuis le bandeau d'actions.</summary>
    internal void OpenImportMenu() => OnImport(ImportCard, new RoutedEventArgs());

    /// <summary>Les libellés des cartes de l'aperçu, pour le test du code.</summary>
    internal IEnumerable<string> DebugCards() => AllButtons(Overview)
        .Select(b => AutomationProperties.GetName(b));

    /// <summary>
    /// Walks the visual tree depth-first. It yields each button and then any buttons nested inside
    /// it, so the order follows the tree.
    /// </summary>
    private static IEnumerable<Button> AllButtons(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is Button b)
            {
                yield return b;
            }
            foreach (var inner in AllButtons(child))
            {
                yield return inner;
            }
        }
    }
}

/// <summary>
/// Des cartes qui remplissent une ligne de cases au moins MinItemWidth de large chacune et se
/// répartissent la largeur à égalité ; quand la page se resserre, on passe à moins de cases (une
/// seule, à l'étroit). Les cartes d'une ligne prennent la hauteur de la plus haute.
/// </summary>
internal sealed class AdaptiveGrid : Panel
{
    /// <summary>
    /// Defaults of 130 and 10; the home page sets its own values for each grid.
    /// </summary>
    public double MinItemWidth { get; set; } = 130;
    public double Spacing { get; set; } = 10;

    /// <summary>
    /// With unbounded width every child gets its own column, so everything goes on one row.
    /// Otherwise the count is floor((width + Spacing) / (MinItemWidth + Spacing)), at least 1. For
    /// example, width 500, MinItemWidth 230 and Spacing 12 give 512 / 242 ≈ 2.1, so 2 columns.
    /// </summary>
    private int Columns(double width)
    {
        if (double.IsInfinity(width))
        {
            return Math.Max(1, InternalChildren.Count);
        }
        return Math.Max(1, (int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)));
    }

    protected override Size MeasureOverride(Size available)
    {
        var columns = Columns(available.Width);
        // In the 500-wide example each cell gets (500 − 12) / 2 = 244.
        var width = double.IsInfinity(available.Width)
            ? MinItemWidth
            : (available.Width - Spacing * (columns - 1)) / columns;
        foreach (UIElement child in InternalChildren)
        {
            // Height is unbounded so that DesiredSize.Height is each card's natural height, which
            // the row sizing below relies on.
            child.Measure(new Size(width, double.PositiveInfinity));
        }
        double height = 0;
        var rows = 0;
        // Rows are filled in order, and each row is as tall as its tallest child. For example, 5
        // children in 2 columns make 3 rows, the last holding one card. With no children the loop
        // is skipped and the height is 0.
        for (var first = 0; first < InternalChildren.Count; first += columns)
        {
            height += Enumerable.Range(first, Math.Min(columns, InternalChildren.Count - first))
                .Max(i => InternalChildren[i].DesiredSize.Height);
            rows++;
        }
        // Spacing goes only between rows: 3 rows add 2 gaps.
        if (rows > 1)
        {
            height += Spacing * (rows - 1);
        }
        // When the width is unbounded, the grid asks for exactly enough room for its cells at
        // MinItemWidth; otherwise it takes the whole available width.
        return new Size(double.IsInfinity(available.Width) ? columns * width + Spacing * (columns - 1) : available.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Columns are recomputed from the final width. This matches the layout used in measure as
        // long as arrange gets the width that was measured.
        var columns = Columns(finalSize.Width);
        var width = (finalSize.Width - Spacing * (columns - 1)) / columns;
        var top = 0.0;
        for (var first = 0; first < InternalChildren.Count; first += columns)
        {
            var end = Math.Min(first + columns, InternalChildren.Count);
            var rowHeight = 0.0;
            for (var i = first; i < end; i++)
            {
                // The row height is the tallest child's measured height, so every card in the row
                // is stretched to the same height.
                rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
            }
            for (var i = first; i < end; i++)
            {
                // x is the column index times (width + Spacing). For example, the second card in a
                // 244-wide layout with 12 spacing starts at 256.
                InternalChildren[i].Arrange(new Rect((i - first) * (width + Spacing), top, width, rowHeight));
            }
            // Spacing is also added after the last row, but this only moves a top value that is
            // never used again.
            top += rowHeight + Spacing;
        }
        return finalSize;
    }
}
