using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Priritro.App.UI;

/// <summary>
/// La barre de titre dessinée par l'app : le titre de la fenêtre et ses boutons réduire, agrandir et
/// fermer. <see cref="Install"/> étend la zone cliente de la fenêtre sous la légende système.
/// </summary>
public sealed class TitleBar : DockPanel
{
    public const double BarHeight = 32;

    public TitleBar()
    {
        Height = BarHeight;
        SetResourceReference(BackgroundProperty, "Mac.TitleBar");
        var minimize = Caption("\uE921", w => w.WindowState = WindowState.Minimized);
        var maximize = Caption("\uE922", w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        CloseButton = Caption("\uE8BB", w => w.Close());
        foreach (var button in new[] { CloseButton, maximize, minimize })
        {
            SetDock(button, Dock.Right);
            Children.Add(button);
        }
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1),
        });
        Children.Add(title);
    }

    public Button CloseButton { get; }

    /// <summary>La zone cliente prend la place de la légende ; la barre de l'app reste déplaçable.</summary>
    public static void Install(Window window)
    {
        System.Windows.Shell.WindowChrome.SetWindowChrome(window, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = BarHeight,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(6),
            UseAeroCaptionButtons = false,
        });
        WindowChrome.UseThemedTitleBar(window);
    }

    static Button Caption(string glyph, Action<Window> run)
    {
        var button = new Button
        {
            Content = glyph, Width = 46, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 10, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
        };
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => { if (Window.GetWindow(button) is { } window) run(window); };
        return button;
    }
}
