using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.News;
using Priritro.Core.Tunnels;

using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using ToolTip = System.Windows.Controls.ToolTip;

namespace Priritro.App.UI;

/// <summary>
/// Barre d'état de la fenêtre principale : compteur d'onglets, état temporaire, témoin de multi-
/// exécution, puis, tout à droite, l'état de l'agent SSH et un canal d'actualité.
///
/// Le canal est une rotation, non un bandeau défilant, et l'état de l'agent y prend part : la
/// rotation ne tourne que tant que la barre est chargée, s'arrête au survol et quand il n'y a
/// rien à faire tourner (<see cref="StatusRotation"/>).
///
/// La présentation se fait en carte unique ; <see cref="_ticket"/>, incrémenté à chaque
/// présentation, écarte les fondus retardés d'une présentation dépassée.
/// </summary>
public partial class StatusBar
{
    private int _refresh;
    private bool _agentHasKeys;
    private bool _hovered;
    private int _ticket;
    private NewsItem? _shownNews;
    private IReadOnlyList<StatusEntry> _entries = [];
    private int _index = -1;
    private readonly DispatcherTimer _rotation = new() { Interval = StatusRotation.Interval };

    public StatusBar()
    {
        InitializeComponent();
        AgentButton.Click += (_, _) => RefreshAgent();
        NewsButton.Click += (_, _) => OpenNewsLink();
        // The count reads zero tabs until the owner sets TabCountValue.
        TabCount.Text = L.F("%lld onglet%@", 0, AppInfo.PluralS(0));
        // The placeholder summary shows in the neutral colour until the first probe completes.
        ShowAgent(null);
        _rotation.Tick += (_, _) => Advance();
        Ticker.MouseEnter += (_, _) => { _hovered = true; UpdateTimer(); };
        Ticker.MouseLeave += (_, _) => { _hovered = false; UpdateTimer(); };
        Loaded += (_, _) =>
        {
            // S'abonne puis rejoue l'état déjà connu : la barre peut se charger après la première
            // publication des nouvelles.
            NewsService.Shared.Changed += OnNewsChanged;
            Reconcile();
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribing pairs with the Loaded subscription, so reloading the bar never adds a
            // second handler. It also keeps the shared service from holding a reference to an
            // unloaded bar.
            NewsService.Shared.Changed -= OnNewsChanged;
            _rotation.Stop();
        };
    }

    public int TabCountValue
    {
        set => TabCount.Text = L.F("%lld onglet%@", value, AppInfo.PluralS(value));
    }

    public string State
    {
        get => StateText.Text;
        set
        {
            StateText.Text = value;
            StateText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            // The red brush applies when the message starts with the localized failure word,
            // compared ordinally.
            StateText.SetResourceReference(
                TextBlock.ForegroundProperty,
                value.StartsWith(L.T("Échec"), StringComparison.Ordinal) ? "Sys.RedBrush" : "Ruban.TexteSecondaire");
        }
    }

    public bool MultiExecOn
    {
        set => MultiExecLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public string AgentSummary => AgentText.Text;
    public AgentProbe.Report? LastReport { get; private set; }

    /// <summary>Diagnostic de l'utilisateur et des tests : état affiché, couleur, canal sondé, bulle.</summary>
    public string AgentDiagnostic =>
        $"« {AgentText.Text} » couleur {(AgentText.Foreground as SolidColorBrush)?.Color} " +
        $"canal {LastReport?.Pipe} ({LastReport?.Origin}) " +
        $"bulle « {((AgentButton.ToolTip as ToolTip)?.Content as string)?.Replace("\n", " / ")} »";

    /// <summary>Instantané de la rotation : ce qui va défiler et ce qui est affiché en cet instant.
    /// Sert à l'utilisateur et aux tests ; rien n'en dépend.</summary>
    public string TickerDiagnostic =>
        $"{_entries.Count} élément(s) [{string.Join(" | ", _entries.Select(e =>
            e.Kind == StatusEntryKind.AgentState ? "agent" : $"« {e.News.Text} »"))}], " +
        $"affiché n°{_index} {(Ticker.Visibility == Visibility.Visible ? (AgentButton.Visibility == Visibility.Visible ? "agent" : $"« {NewsText.Text} »") : "(zone vide)")}, " +
        $"opacité {Ticker.Opacity:0.00}, rotation {(_rotation.IsEnabled ? "en cours" : "arrêtée")}, survol {_hovered}";

    internal void AdvanceNow() => Advance();

    public async void RefreshAgent()
    {
        // Each call takes a new number, and after the await only the latest call may update the
        // display. Probes that finish out of order therefore never show an older state.
        int ticket = ++_refresh;
        string pipe = SshAgentChoice.Pipe;
        // La sonde ouvre une connexion au canal et peut attendre : jamais sur le fil d'interface.
        AgentProbe.Report report = await Task.Run(() => AgentProbe.Probe(pipe));
        LastReport = report;
        if (ticket != _refresh) return; // un appel plus récent fait foi
        ShowAgent(report);
        // Any state other than Keys sets this to false.
        _agentHasKeys = report.State == AgentProbe.State.Keys;

        // La présence de clés change les entrées de la rotation.
        Reconcile();
    }

    private void ShowAgent(AgentProbe.Report? report)
    {
        string summary = report?.Summary ?? L.T("Agent SSH : …");
        string? token = report?.State switch
        {
            AgentProbe.State.Keys => "Sys.Green",
            AgentProbe.State.Empty or AgentProbe.State.NotRunning => "Sys.Orange",
            AgentProbe.State.Unreachable => "Sys.Red",
            _ => null,
        };

        AgentText.Text = summary;
        AgentText.SetResourceReference(TextBlock.ForegroundProperty,
            token is null ? "Ruban.TexteSecondaire" : token + "Brush");
        if (token is not null)
        {
            AgentIcon.SetResourceReference(SfSymbol.TintProperty, token);
        }
        else
        {
            AgentIcon.Tint = null;
            AgentIcon.SetResourceReference(Shape.FillProperty, "Ruban.TexteSecondaire");
        }

        string tip = report?.State switch
        {
            AgentProbe.State.Keys => string.Join("\n", report!.Fingerprints) + L.T("\n\nCliquez pour actualiser."),
            AgentProbe.State.Empty => L.T("L'agent ne contient aucune clé : ajoutez-en une avec « ssh-add $HOME\\.ssh\\votre_clé »."),
            AgentProbe.State.NotRunning => L.T("Démarrez le service « OpenSSH Authentication Agent » (Services de Windows), ou l'agent de Bitwarden ou 1Password.") + L.T("\n\nCliquez pour actualiser."),
            AgentProbe.State.Unreachable => L.F("Agent SSH injoignable : %@", report!.Error) + L.T("\n\nCliquez pour actualiser."),
            _ => L.T("Cliquez pour actualiser."),
        };
        AgentButton.ToolTip = new ToolTip { Content = tip, Style = (Style)FindResource("Mac.ToolTip") };
        AutomationProperties.SetName(AgentButton, summary);
    }

    private void OnNewsChanged()
    {
        // La source peut signaler depuis n'importe quel fil : la présentation s'exécute sur le fil
        // d'interface.
        Dispatcher.BeginInvoke((Action)Reconcile);
    }

    /// <summary>Les entrées sont recalculées à chaque changement ; la carte affichée est conservée
    /// si elle figure encore dans la nouvelle liste (<see cref="StatusRotation.Resolve"/>).</summary>
    private void Reconcile()
    {
        // No card is current when nothing is shown (_index is -1) or when the old index no longer
        // fits the list.
        StatusEntry? current = _index >= 0 && _index < _entries.Count ? _entries[_index] : null;
        IReadOnlyList<StatusEntry> next = StatusRotation.Entries(_agentHasKeys, NewsService.Shared.Items, true);
        int target = StatusRotation.Resolve(current, next);
        // Resolve can return a position for a new card too, so retained is true only when the
        // entry at that position is the same card as before.
        bool retained = current is not null && target >= 0 && StatusRotation.Same(next[target], current);

        _entries = next;
        // A negative target means there is nothing to show, so the zone is hidden and the timer
        // stops.
        if (target < 0)
        {
            Hide();
            UpdateTimer();
            return;
        }
        if (retained)
        {
            // Même carte, repositionnée sur l'ordre recalculé : aucune présentation, donc
            // aucun ticket – l'échéance de la rotation est inchangée.
            _index = target;
            Apply(next[target]);
            UpdateTimer();
            return;
        }

        // The fade runs only when a card was already on screen; the first card appears directly.
        Present(target, current is not null);
        UpdateTimer();
    }

    private void Hide()
    {
        // Bumping the ticket discards a fade-out still in flight, whose completion would otherwise
        // apply its card and show the zone again.
        _ticket++;
        _index = -1;
        _shownNews = null;
        // Removing the animation lets the local opacity of 1 take effect. A held fade-out would
        // otherwise leave the zone at 0 when it reappears.
        Ticker.BeginAnimation(OpacityProperty, null);
        Ticker.Opacity = 1;
        Ticker.Visibility = Visibility.Collapsed;
        AgentButton.Visibility = NewsButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>Échéance de la rotation : passe à l'entrée suivante si la rotation a lieu d'être.</summary>
    private void Advance()
    {
        // Hover or the entry count may have changed since the timer started; in that case the
        // timer is stopped instead of presenting.
        if (!StatusRotation.ShouldRotate(_entries.Count, _hovered))
        {
            UpdateTimer();
            return;
        }
        Present(StatusRotation.Next(_index, _entries.Count), true);
    }

    /// <summary>Un seul minuteur : il ne tourne que si la barre est chargée et que la rotation a
    /// lieu d'être ; le survol le suspend.</summary>
    private void UpdateTimer()
    {
        // IsLoaded keeps a Reconcile queued before Unloaded from restarting the timer on an
        // unloaded bar.
        bool should = IsLoaded && StatusRotation.ShouldRotate(_entries.Count, _hovered);
        if (should && !_rotation.IsEnabled) _rotation.Start();
        else if (!should && _rotation.IsEnabled) _rotation.Stop();
    }

    private void Present(int index, bool animate)
    {
        int ticket = ++_ticket;
        _index = index;
        StatusEntry entry = _entries[index];

        // Without a fade the card is applied at once. A collapsed zone has nothing to fade out.
        if (!animate || Motion.Reduced || !IsLoaded || Ticker.Visibility != Visibility.Visible)
        {
            Ticker.BeginAnimation(OpacityProperty, null);
            Ticker.Opacity = 1;
            Apply(entry);
            return;
        }

        // The fade-out and fade-in each take half of Fade, so a 400 ms Fade gives 200 ms each way.
        TimeSpan half = TimeSpan.FromMilliseconds(StatusRotation.Fade.TotalMilliseconds / 2);
        // Starting from the current opacity avoids a jump when a fade is interrupted. HoldEnd
        // keeps the zone at 0 until the next card is applied.
        var fadeOut = new DoubleAnimation(Ticker.Opacity, 0, half) { FillBehavior = FillBehavior.HoldEnd };
        fadeOut.Completed += (_, _) =>
        {
            if (ticket != _ticket) return; // une présentation plus récente a pris la main
            Apply(entry);
            // The fade-in ends with FillBehavior.Stop and the local value is set to 1, so opacity
            // stays at 1 once the animation releases it.
            Ticker.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, half) { FillBehavior = FillBehavior.Stop });
            Ticker.Opacity = 1;
        };
        Ticker.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>Une seule zone : l'état de l'agent ou une nouvelle, avec son action sur place.</summary>
    private void Apply(StatusEntry entry)
    {
        // For the agent card only the visibility changes; ShowAgent keeps its text, colour and
        // tooltip current.
        Ticker.Visibility = Visibility.Visible;
        if (entry.Kind == StatusEntryKind.AgentState)
        {
            _shownNews = null;
            NewsButton.Visibility = Visibility.Collapsed;
            AgentButton.Visibility = Visibility.Visible;
            return;
        }

        NewsItem item = entry.News;
        _shownNews = item;
        AgentButton.Visibility = Visibility.Collapsed;
        NewsButton.Visibility = Visibility.Visible;
        NewsText.Text = item.Text;
        bool hasLink = item.Link is not null;
        // Without a link the button cannot take focus and shows an arrow. A click still reaches
        // OpenNewsLink, which then returns.
        NewsButton.Cursor = hasLink ? Cursors.Hand : Cursors.Arrow;
        NewsButton.Focusable = NewsButton.IsTabStop = hasLink;
        NewsButton.ToolTip = new ToolTip
        {
            Content = hasLink ? item.Text + L.T("\n\nCliquez pour ouvrir la page dans votre navigateur.") : item.Text,
            Style = (Style)FindResource("Mac.ToolTip"),
        };
        AutomationProperties.SetName(NewsButton, item.Text);
    }

    private void OpenNewsLink()
    {
        // The link is opened only if NewsFeed.SafeLink returns a URI for it.
        if (_shownNews?.Link is not { } link || NewsFeed.SafeLink(link.AbsoluteUri) is not { } safe) return;
        // UseShellExecute hands the URI to the default handler, and the returned Process, possibly
        // null, is disposed at once. A failed launch is ignored, so the click has no visible
        // effect.
        try { Process.Start(new ProcessStartInfo(safe.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }
}
