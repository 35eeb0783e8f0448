using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Priritro.App.UI;

/// <summary>
/// Commute l'apparence entre les deux jeux de couleurs qu'<c>App.xaml</c>
/// embarque. Les vues n'y touchent pas : elles passent par
/// <see cref="ThemedExtensions"/>, qui ne prend que des noms et laisse
/// <see cref="FrameworkElement.SetResourceReference"/> faire le reste, y
/// compris quand la clé change.
/// </summary>
public static class AppTheme
{
    private const string PersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private const string DarkSource = "pack://application:,,,/Priritro;component/Themes/Colors.Dark.xaml";
    private const string LightSource = "pack://application:,,,/Priritro;component/Themes/Colors.Light.xaml";

    // Conservés après le premier chargement : sans eux, chaque bascule
    // rechargerait le dictionnaire.
    private static ResourceDictionary? _dark;
    private static ResourceDictionary? _light;

    private static bool _started;

    /// <summary>
    /// Brushes handed out by Brush, keyed by resource key. Frozen entries are dropped on a full
    /// Apply or replaced by Brush.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> LiveBrushes = new();

    /// <summary>
    /// Jeu de couleurs en vigueur. Le contraste élevé se superpose à
    /// cette palette sans changer ce drapeau.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    /// <summary>Apparence choisie : système, claire ou sombre.</summary>
    public static AppTheme.Choice Current { get; private set; } = AppTheme.Choice.System;

    /// <summary>
    /// Avance à chaque changement de thème effectif : une surface qui en
    /// dépend le compare pour savoir si elle doit se refaire.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Déclenché après chaque changement de thème effectif.
    /// </summary>
    public static event Action? Changed;

    public static void Start(Application app)
    {
        // Start runs once, and only the first call subscribes to system events.
        if (_started)
            return;
        _started = true;

        Apply(app, ResolveDark(Current));
        // Needed because Apply skips SidebarBackground when the requested set matches IsDark and a
        // colour dictionary is already present, which is the usual start-up case.
        SidebarBackground.Apply(app, IsDark);

        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // SystemEvents is static and would keep this handler beyond the application's life without
        // this removal.
        app.Exit += (_, _) => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    /// <summary>
    /// Enregistre le choix de l'utilisateur et l'applique.
    /// </summary>
    public static void Set(AppTheme.Choice choice)
    {
        // The choice is stored even without an Application, and Start applies it later.
        Current = choice;
        if (Application.Current is { } app)
            Apply(app, ResolveDark(choice));
    }

    /// <summary>
    /// Traduit la valeur du réglage d'apparence en choix ; toute valeur
    /// inconnue suit le système.
    /// </summary>
    public static AppTheme.Choice FromSetting(string appearance) => appearance switch
    {
        "light" => AppTheme.Choice.Light,
        "dark" => AppTheme.Choice.Dark,
        _ => AppTheme.Choice.System,
    };

    /// <remarks>
    /// Comparaison <c>== 0</c> et non <c>!= 1</c> : une valeur absente ou
    /// malformée retombe en clair, ce que font les autres clients. La
    /// condition inverse afficherait du sombre sur tout poste où la clé
    /// n'existe pas.
    /// </remarks>
    public static bool SystemIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only a DWORD equal to 0 means dark. Any other type or value gives light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // La clé est absente ou illisible : on retombe sur le jeu
            // clair plutôt que d'interrompre le démarrage.
            return false;
        }
    }

    private static bool ResolveDark(AppTheme.Choice choice) => choice switch
    {
        AppTheme.Choice.Light => false,
        AppTheme.Choice.Dark => true,
        _ => SystemIsDark(),
    };

    /// <remarks>
    /// <c>UserPreferenceChanged</c> est généraliste : seules les catégories
    /// qui peuvent toucher à l'apparence sont retenues. Le thème système
    /// n'est suivi que pour l'apparence Système ; un changement
    /// d'accessibilité réapplique la palette en cours et remet à jour les
    /// pinceaux distribués par <see cref="Brush"/>.
    /// </remarks>
    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // All other categories are ignored to avoid reloading on unrelated preference changes.
        if (e.Category is not (
            UserPreferenceCategory.General or
            UserPreferenceCategory.Accessibility or
            UserPreferenceCategory.Color or
            UserPreferenceCategory.VisualStyle))
            return;

        if (Application.Current is not { } app)
            return;

        void Act()
        {
            // Suivi du thème système : en Clair ou en Sombre, le thème ne
            // dépend pas de l'OS et ces signaux sont sans objet.
            if (Current == AppTheme.Choice.System)
                Apply(app, SystemIsDark());

            // Contraste élevé : la palette visible doit refléter le
            // contraste en vigueur.
            if (e.Category == UserPreferenceCategory.Accessibility)
            {
                // With IsDark unchanged, Apply only reapplies high contrast and neither bumps
                // Version nor raises Changed, so this code does both itself.
                Apply(app, IsDark);

                foreach (var (key, brush) in LiveBrushes.ToList())
                {
                    if (!brush.IsFrozen)
                        brush.Color = Color(key);
                }

                Version++;
                Changed?.Invoke();
            }
        }

        // The event is not guaranteed to arrive on the UI thread. Resources and brushes belong to
        // the dispatcher, so the work is queued there.
        app.Dispatcher.BeginInvoke(Act);
    }

    /// <summary>
    /// Installe le jeu de couleurs demandé dans les ressources de l'app
    /// et propage le changement à tout ce qui en dépend.
    /// </summary>
    private static void Apply(Application app, bool dark)
    {
        var merged = app.Resources.MergedDictionaries;
        var index = -1;
        // The colour set is found by its Source file name. A dictionary without Source counts as
        // "", and the first match is used.
        for (var i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source?.OriginalString ?? "";
            if (src.EndsWith("Colors.Dark.xaml", StringComparison.OrdinalIgnoreCase) ||
                src.EndsWith("Colors.Light.xaml", StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }

        // Le dictionnaire déjà en place est gardé pour le jeu en cours :
        // une bascule ultérieure le réutilisera au lieu de le recharger.
        if (index >= 0)
        {
            // This relies on IsDark describing the dictionary already installed. Before the first
            // Apply, IsDark is true, so whatever App.xaml merges is kept as the dark set.
            if (IsDark) _dark ??= merged[index];
            else _light ??= merged[index];
        }

        // Thème inchangé : seule la couche de contraste élevé est à
        // réappliquer.
        if (dark == IsDark && index >= 0)
        {
            Accessibility.ApplyHighContrast(app, merged[index]);
            return;
        }

        var chosen = dark
            ? _dark ??= Load(DarkSource)
            : _light ??= Load(LightSource);

        // Inserting at index 0 lets dictionaries merged after it win on shared keys.
        if (index >= 0)
            merged[index] = chosen;
        else
            merged.Insert(0, chosen);

        // IsDark is set before SidebarBackground and Changed so they see the new set.
        IsDark = dark;
        SidebarBackground.Apply(app, dark);
        Accessibility.ApplyHighContrast(app, chosen);

        // Version is bumped before Changed so Follow handlers record the new value.
        Version++;

        app.ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;
        WindowChrome.RefreshAll(app);

        // Les pinceaux distribués par Brush suivent le nouveau jeu ;
        // ceux qui ont été figés ne peuvent plus changer et sont oubliés.
        foreach (var (key, brush) in LiveBrushes.ToList())
        {
            if (brush.IsFrozen)
                LiveBrushes.Remove(key);
            else
                brush.Color = Color(key);
        }

        Changed?.Invoke();
    }

    private static ResourceDictionary Load(string source) =>
        new() { Source = new Uri(source, UriKind.Absolute) };

    /// <summary>
    /// Rappelle <paramref name="refresh"/> à chaque changement de thème
    /// tant que l'élément est chargé ; un changement survenu pendant
    /// qu'il était déchargé est rattrapé à son chargement.
    /// </summary>
    public static void Follow(FrameworkElement element, Action refresh)
    {
        // seen tracks the last Version rendered, so a change missed while unloaded is replayed
        // once on load.
        var seen = Version;
        void Handler()
        {
            // On ne redemande pas un rendu qu'on fait déjà.
            seen = Version;
            refresh();
        }

        void Subscribe()
        {
            // Removing before adding keeps repeated Loaded events from subscribing twice.
            Changed -= Handler;
            Changed += Handler;

            // Un changement survenu hors de l'arbre visuel est rattrapé ici.
            if (seen != Version)
                Handler();
        }

        element.Loaded += (_, _) => Subscribe();
        // Changed is static, so a subscribed handler would keep element and refresh reachable
        // after unload.
        element.Unloaded += (_, _) => Changed -= Handler;
        // Loaded does not fire for an element that is already loaded, so it subscribes now.
        if (element.IsLoaded)
            Subscribe();
    }

    /// <summary>
    /// Pinceau tenu à jour à chaque changement de thème, pour le code qui
    /// peint sans passer par une ressource dynamique.
    /// </summary>
    public static SolidColorBrush Brush(string key)
    {
        // A frozen brush can no longer follow the theme, so a new one replaces it.
        if (!LiveBrushes.TryGetValue(key, out var brush) || brush.IsFrozen)
            LiveBrushes[key] = brush = new SolidColorBrush(Color(key));
        return brush;
    }

    /// <summary>
    /// A key may hold either a Color or a SolidColorBrush. Gray is returned when the key is missing
    /// or there is no Application.
    /// </summary>
    public static Color Color(string key) =>
        Application.Current?.TryFindResource(key) is Color c ? c :
        Application.Current?.TryFindResource(key) is SolidColorBrush b ? b.Color :
        System.Windows.Media.Colors.Gray;

    public enum Choice
    {
        System,
        Light,
        Dark,
    }
}

/// <summary>
/// Attache des ressources dynamiques (thème) aux propriétés.
/// </summary>
public static class ThemedExtensions
{
    public static T Themed<T>(this T element, DependencyProperty property, string key)
        where T : FrameworkElement
    {
        // The reference follows the key, so swapping the colour dictionary updates the property
        // with no further call.
        element.SetResourceReference(property, key);
        return element;
    }

    public static T Themed<T>(this T element, DependencyProperty property, string key, bool contentOverload = false)
        where T : FrameworkContentElement
    {
        element.SetResourceReference(property, key);
        return element;
    }
}
