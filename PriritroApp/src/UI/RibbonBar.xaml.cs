using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Le ruban en haut de la fenêtre. Le bouton Outils déplie, sous lui, le
/// même menu que la palette de commandes.
/// </summary>
public partial class RibbonBar : UserControl
{
    public event System.Action SessionClicked, SplitClicked, MacrosClicked,
        MultiExecClicked, MonitoringClicked, LockClicked, SettingsClicked,
        PlusClicked, PaletteClicked;

    /// <summary>Entrées du bouton Outils et de la palette.</summary>
    public System.Func<IReadOnlyList<RibbonMenuEntry>> ToolsMenu { get; set; }

    /// <summary>Bande des outils épinglés.</summary>
    public PinnedToolsStrip PinnedStrip { get; } = new();

    public RibbonBar()
    {
        InitializeComponent();

        SessionButton.Label = L.T("Session");
        ToolsButton.Label = L.T("Outils");
        SplitButton.Label = L.T("Split");
        MacrosButton.Label = L.T("Macros");
        MultiExecButton.Label = "MultiExec";  // nom de produit
        MonitoringButton.Label = L.T("Monitoring");
        LockButton.Label = L.T("Verrouiller");
        SettingsButton.Label = L.T("Réglages");
        PaletteText.Text = L.T("Rechercher ou se connecter…");

        PaletteButton.ToolTip = Tip(L.T("Palette de commandes : sessions, actions, réglages, connexion rapide"));
        AutomationProperties.SetName(PaletteButton, L.T("Palette de commandes"));
        // Pas de badge de raccourci par défaut.
        PaletteShortcut = null;
        // The field takes the host width minus 24, clamped: 300 gives 276, 150 gives 170, and 500
        // gives 340.
        CenterHost.SizeChanged += (_, e) =>
            // Le champ suit la largeur disponible, borné entre 170 et 340.
            PaletteButton.Width = System.Math.Clamp(e.NewSize.Width - 24, 170, 340);
        PaletteButton.Click += (_, _) => PaletteClicked?.Invoke();

        SessionButton.ToolTip = Tip(L.T("Nouvelle session (Ctrl+Maj+N)"));
        LockButton.ToolTip = Tip(L.T("Verrouiller le coffre (Ctrl+Maj+L). Les sessions ouvertes sont fermées."));
        SettingsButton.ToolTip = Tip(L.T("Réglages (Ctrl+,)"));

        // These three buttons do nothing without a subscriber. The others go through Raise and
        // flash a message instead.
        SessionButton.Click += (_, _) => SessionClicked?.Invoke();
        LockButton.Click += (_, _) => LockClicked?.Invoke();
        SettingsButton.Click += (_, _) => SettingsClicked?.Invoke();

        // The event field is read at click time, so subscribers attached after construction are
        // seen.
        SplitButton.Click += (_, _) => Raise(SplitClicked, SplitButton);
        MacrosButton.Click += (_, _) => Raise(MacrosClicked, MacrosButton);
        MultiExecButton.Click += (_, _) => Raise(MultiExecClicked, MultiExecButton);
        MonitoringButton.Click += (_, _) => Raise(MonitoringClicked, MonitoringButton);
        PlusBadge.Click += (_, _) => Raise(PlusClicked, PlusBadge);
        // The menu is rebuilt on each click. A null delegate or an empty list opens nothing.
        ToolsButton.Click += (_, _) => Open(ToolsButton, ToolsMenu?.Invoke());

        // Épinglés à gauche.
        LeftGroup.Children.Add(PinnedStrip);

        // Set now, on each change while loaded, and again on every Loaded, because changes made
        // while unloaded are not delivered.
        IsPlus = PlusLicense.IsPlus;
        PlusLicense.Watch(this, () => IsPlus = PlusLicense.IsPlus);
        Loaded += (_, _) => IsPlus = PlusLicense.IsPlus;

        // Le monitoring reste grisé par défaut.
        MonitoringAvailable = false;

        // Les abonnés se branchent après la construction : au premier
        // affichage, les boutons restés sans abonné reçoivent leur infobulle.
        Loaded += (_, _) => RefreshPendingTips();
    }

    // MARK: états synchronisés depuis l'hôte de fenêtre

    /// <summary>Libellé du badge de raccourci, à droite du champ ; null le masque.</summary>
    public string PaletteShortcut
    {
        // Empty text reads back as null, so setting either "" or null hides the pill.
        get => PaletteKeys.Text.Length == 0 ? null : PaletteKeys.Text;
        set
        {
            PaletteKeys.Text = value ?? "";
            PaletteKeyPill.Visibility = string.IsNullOrEmpty(value) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
    }

    public bool MonitoringAvailable { get => MonitoringButton.IsEnabled; set => MonitoringButton.IsEnabled = value; }
    public bool MonitoringOn { get => MonitoringButton.Highlighted; set => MonitoringButton.Highlighted = value; }
    public bool ToolsHighlighted { get => ToolsButton.Highlighted; set => ToolsButton.Highlighted = value; }
    public bool SplitOn
    {
        get => SplitButton.Highlighted;
        set
        {
            // Turning split off hides MultiExec but leaves MultiExecOn as it was.
            SplitButton.Highlighted = value;
            // Le bouton MultiExec n'apparaît qu'en mode split.
            MultiExecButton.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
    public bool MacrosOn { get => MacrosButton.Highlighted; set => MacrosButton.Highlighted = value; }
    /// <summary>
    /// The tint is a resource reference, so it follows later changes to Sys.Orange or Sys.Brown.
    /// </summary>
    public bool MultiExecOn
    {
        get => MultiExecButton.Highlighted;
        set
        {
            MultiExecButton.Highlighted = value;
            // Teinte orange quand actif, brune sinon.
            MultiExecButton.SetResourceReference(RibbonButton.TintProperty,
                value ? "Sys.Orange" : "Sys.Brown");
        }
    }

    private bool _isPlus;

    /// <summary>Badge licence : cœur accent sous licence, feuille grise sinon.</summary>
    public bool IsPlus
    {
        get => _isPlus;
        set
        {
            // Every assignment reapplies the whole badge, even when the value is unchanged.
            _isPlus = value;
            PlusIcon.Symbol = value ? "heart.fill" : "leaf";
            PlusIcon.SetResourceReference(SfSymbol.TintProperty, value ? "AccentColor" : "Sys.Gray");
            PlusText.Text = value ? "Priritro+" : L.T("Gratuit");
            PlusText.SetResourceReference(TextBlock.ForegroundProperty, value ? "AccentBrush" : "Sys.GrayBrush");
            // Fond selon l'édition ; cadre seulement sous licence.
            PlusBadge.SetResourceReference(Control.BackgroundProperty, value ? "Ruban.BadgeFond" : "Ruban.GratuitFond");
            // The local Transparent brush replaces the resource reference, and the next true
            // restores it.
            if (value) PlusBadge.SetResourceReference(Control.BorderBrushProperty, "Ruban.BadgeCadre");
            else PlusBadge.BorderBrush = Brushes.Transparent;
            PlusBadge.ToolTip = Tip(value ? L.T("Priritro+ activé - merci pour votre soutien") : L.T("Édition gratuite - découvrir Priritro+"));
            // Intitulé visible du badge, pour les technologies d'assistance.
            AutomationProperties.SetName(PlusBadge, PlusText.Text);
        }
    }

    // MARK: actions sans fonctionnalité Windows

    private static string NotPorted => L.T("Pas encore disponible dans la version Windows.");

    /// <summary>
    /// This never clears a tooltip: a handler attached after this runs leaves the "not available"
    /// tooltip in place.
    /// </summary>
    private void RefreshPendingTips()
    {
        // Sans abonné, l'infobulle explique que la fonction manque.
        if (SplitClicked == null) SplitButton.ToolTip = Tip(NotPorted);
        if (MacrosClicked == null) MacrosButton.ToolTip = Tip(NotPorted);
        if (MultiExecClicked == null) MultiExecButton.ToolTip = Tip(NotPorted);
        if (MonitoringClicked == null) MonitoringButton.ToolTip = Tip(NotPorted);
    }

    /// <summary>
    /// Appelle l'abonné, ou signale que la fonction n'est pas disponible.
    /// </summary>
    private void Raise(System.Action action, FrameworkElement source)
    {
        if (action is not null) action();
        else Flash(source, NotPorted);
    }

    /// <summary>
    /// Montre le message sous le bouton qui l'a émis, puis l'efface.
    /// </summary>
    public void Flash(FrameworkElement source, string text)
    {
        // Each call opens its own tooltip and timer. Overlapping calls are not merged.
        var tip = Tip(text);
        tip.PlacementTarget = source;
        tip.Placement = PlacementMode.Bottom;
        tip.VerticalOffset = 2;
        tip.IsOpen = true;
        // The timer fires once, because it stops itself on its first tick, 2.5 s after opening.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) => { timer.Stop(); tip.IsOpen = false; };
        timer.Start();
    }

    /// <summary>
    /// Infobulle au style <c>Mac.ToolTip</c>.
    /// </summary>
    internal ToolTip Tip(string text) => new()
    {
        Content = text,
        Style = (Style)FindResource("Mac.ToolTip"),
    };

    /// <summary>Dernier menu ouvert par le ruban.</summary>
    public ContextMenu LastMenu { get; private set; }

    /// <summary>
    /// Ouvre les entrées sous le bouton, bord gauche aligné.
    /// </summary>
    private void Open(FrameworkElement button, IReadOnlyList<RibbonMenuEntry> entries)
    {
        // Nothing opens, and LastMenu keeps the menu it held before.
        if (entries is null || entries.Count == 0) return;
        var menu = RibbonMenuEntry.Build(entries, this);
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.HorizontalOffset = -8;
        menu.VerticalOffset = 1;
        // A new open replaces the reference, and the previous menu is not closed here.
        LastMenu = menu;
        menu.IsOpen = true;
    }
}
