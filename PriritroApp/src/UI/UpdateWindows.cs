/*
 * Holds the shared state of an update in progress and the windows that display it. The coordinator
 * writes a single UpdateProgress through Set, which replaces all three values and raises Changed.
 * The windows rebuild their display from it in Refresh methods, which repost themselves to their
 * own dispatcher when called from another thread. UpdateWindowBase builds the common layout (a
 * title bar without a close button, a rule and a Body panel for subclasses) and cancels every
 * close until AllowClose is set.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Updates;

namespace Priritro.App.UI;

/// <summary>
/// The update progress state, sent from the coordinator (download fraction,
/// verification, installation, error). The update windows read it.
/// </summary>
public sealed class UpdateProgress
{
    /// <summary>
    /// Idle means no status to show; Downloading, Verifying and Installing count as busy.
    /// </summary>
    public enum Step { Idle, Downloading, Verifying, Installing, Failed }

    public Step Phase { get; private set; }
    /// <summary>The 0-1 fraction of the download; null when the length is unknown.</summary>
    public double? Fraction { get; private set; }
    public string? Failure { get; private set; }
    public bool IsBusy => Phase is Step.Downloading or Step.Verifying or Step.Installing;

    public event Action? Changed;

    /// <summary>
    /// Each call overwrites all three values, so omitted arguments reset to null;
    /// Set(Step.Verifying), for example, clears the download fraction.
    /// </summary>
    public void Set(Step phase, double? fraction = null, string? failure = null)
    {
        Phase = phase;
        Fraction = fraction;
        Failure = failure;
        // Raised on the caller's thread; the windows' Refresh methods marshal themselves onto
        // their dispatcher.
        Changed?.Invoke();
    }

    /// <summary>
    /// Idle and Downloading both fall through to the download title.
    /// </summary>
    public string Title => Phase switch
    {
        Step.Verifying => L.T("Vérification du fichier…"),
        Step.Installing => L.T("Installation…"),
        Step.Failed => L.T("Échec"),
        _ => L.T("Téléchargement…"),
    };
}

/// <summary>
/// The Priritro windows of the auto-update. <see cref="AllowClose"/> stays
/// false during an installation: no close button for any of them — the
/// coordinator grants the right to close and takes it back if the shutdown
/// is refused.
/// </summary>
public abstract class UpdateWindowBase : Window
{
    /// <summary>
    /// Read in OnClosing; while false, any close attempt is cancelled, programmatic Close calls
    /// included.
    /// </summary>
    public bool AllowClose { get; set; }

    protected UpdateWindowBase(Window? owner, string title, double width)
    {
        // The owner is set only when already loaded; an ownerless window shows in the taskbar and
        // centers on screen instead.
        if (owner is { IsLoaded: true })
            Owner = owner;
        Title = title;
        Style = (Style)Application.Current.FindResource("PriritroWindow");
        SetResourceReference(BackgroundProperty, "MiseAJour.Fond");
        Width = width;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = Owner == null;
        WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        TitleBar.Install(this);

        var chrome = new TitleBar();
        chrome.SetResourceReference(BackgroundProperty, "MiseAJour.BarreDeTitre");
        // With the close button hidden, the Alt+F4 handler and OnClosing, the user has no way to
        // close the window.
        chrome.CloseButton.Visibility = Visibility.Collapsed;
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(chrome, Dock.Top);
        dock.Children.Add(chrome);
        var rule = new Border { Height = 1, SnapsToDevicePixels = true }
            .Themed(Border.BackgroundProperty, "MiseAJour.Trait");
        DockPanel.SetDock(rule, Dock.Top);
        dock.Children.Add(rule);
        // Added last, so LastChildFill gives Body the remaining space under the bar and rule.
        Body = new StackPanel();
        dock.Children.Add(Body);
        Content = dock;

        // Alt+F4 does not close an update window: the keystroke is handled here.
        KeyDown += (_, e) =>
        {
            // Alt+F4 arrives as a system key with SystemKey F4; marking it handled stops the close
            // it would trigger.
            if (e.SystemKey == System.Windows.Input.Key.F4)
                e.Handled = true;
        };
    }

    protected StackPanel Body { get; }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling before calling base keeps the Closing event consistent with the refusal.
        if (!AllowClose)
            e.Cancel = true;
        base.OnClosing(e);
    }

    protected static TextBlock Centered(string text, double size, string brush,
        FontWeight? weight = null, string? name = null)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        }.Themed(TextBlock.ForegroundProperty, brush);
        if (name != null)
            block.Name = name;
        return block;
    }

    /// <summary>The progress bar: the fraction of the download, or an
    /// indeterminate bar otherwise.</summary>
    protected static FrameworkElement ProgressOf(UpdateProgress progress, double width)
    {
        ProgressBar bar;
        // A determinate 0-1 bar only while downloading with a known fraction; for an unknown
        // length, verification or installation, a fixed 120-wide indeterminate bar.
        if (progress.Phase == UpdateProgress.Step.Downloading && progress.Fraction is { } known)
            bar = new ProgressBar
            {
                Name = "UpdateProgressBar",
                Minimum = 0, Maximum = 1, Value = known,
                Width = width, Height = 4, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        else
            bar = new ProgressBar
            {
                Name = "UpdateProgressBar",
                IsIndeterminate = true, Width = 120, Height = 4, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        // Resource references keep the bar's colours following theme changes.
        bar.SetResourceReference(ForegroundProperty, "AccentBrush");
        bar.SetResourceReference(BackgroundProperty, "Session.ProgressTrack");
        return bar;
    }
}

/// <summary>The download+installation window: read-only, no cancel button,
/// the machine is busy until the end.</summary>
public sealed partial class UpdateProgressWindow : UpdateWindowBase
{
    private readonly UpdateProgress _progress;
    private readonly TextBlock _title;
    private readonly ContentControl _indicator;

    private void Refresh()
    {
        if (!Dispatcher.CheckAccess())
        {
            // Changed can be raised from a background thread; the repost runs Refresh on the
            // window's own thread.
            Dispatcher.BeginInvoke(Refresh);
            return;
        }
        _title.Text = _progress.Title;
        // A new bar is built on each refresh rather than updated in place.
        _indicator.Content = ProgressOf(_progress, 260);
    }
}

/// <summary>
/// The obligatory release window: installs the release (or opens its page),
/// or quits the application.
/// </summary>
public sealed partial class RequiredUpdateWindow : UpdateWindowBase
{
    private readonly RequiredUpdate _required;
    private readonly UpdateProgress _progress;
    private readonly ContentControl _state;
    private readonly Button _action;
    private readonly Button _page;
    private readonly Button _quit;

    private static FrameworkElement Spaced(FrameworkElement element)
    {
        // Keeps the horizontal margins and sets a 14 top gap with no bottom margin.
        element.Margin = new Thickness(element.Margin.Left, 14, element.Margin.Right, 0);
        return element;
    }

    /// <summary>A link-styled button that runs the given action.</summary>
    private static Button Link(string text, string name, Action run)
    {
        var button = new Button { Content = text };
        button.Name = name;
        button.FontSize = Typo.Callout;
        button.Style = (Style)Application.Current.FindResource("Link");
        button.SetResourceReference(ForegroundProperty, "MiseAJour.Lien");
        // The automation name repeats the visible text, since the content is a plain string.
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => run();
        return button;
    }

    private void Refresh()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Refresh);
            return;
        }
        var busy = _progress.IsBusy;
        // Busy phases show a bar, Failed shows the message in red, and Idle shows nothing.
        _state.Content = _progress.Phase switch
        {
            UpdateProgress.Step.Downloading or UpdateProgress.Step.Verifying
                or UpdateProgress.Step.Installing => Spaced(ProgressOf(_progress, 260)),
            UpdateProgress.Step.Failed => Spaced(Failure(_progress.Failure ?? "")),
            _ => null,
        };
        // Install and quit are disabled while busy, so neither can be pressed during a download,
        // verification or installation.
        _action.IsEnabled = !busy;
        _quit.IsEnabled = !busy;
        // The page link appears only after a failed attempt on an installable release.
        _page.Visibility = _progress.Phase == UpdateProgress.Step.Failed && _required.Release.IsInstallable
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// An 11-point red message, named so it can be found in the element tree.
    /// </summary>
    private static TextBlock Failure(string message)
        => Centered(message, 11, "Sys.RedBrush", name: "RequiredFailure");
}
