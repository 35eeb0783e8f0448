using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Priritro.App.UI;

/// <summary>The Priritro logo, shown in each window's title bar / taskbar.</summary>
internal static class WindowIcon
{
    private static ImageSource? _icon;
    private static bool _registered;

    /// <summary>The frozen logo image, or null if it cannot be loaded.</summary>
    public static ImageSource? Icon
    {
        get
        {
            // A failed load leaves _icon null, so the next read tries again instead of caching the
            // failure.
            if (_icon == null) try
            {
                var b = BitmapFrame.Create(
                    new Uri("pack://application:,,,/Resources/Priritro.ico", UriKind.Absolute));
                // Frozen, one image can be shared by every window and read from any thread.
                b.Freeze();
                _icon = b;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException)
            {
            }

            return _icon;
        }
    }

    /// <summary>Set the logo on every window, including the ones opened later.</summary>
    public static void Register()
    {
        // A class handler cannot be removed, so this guard keeps it and the Activated handler from
        // being added twice.
        if (_registered)
            return;
        _registered = true;

        // Loaded on the Window class reaches windows opened after this call.
        EventManager.RegisterClassHandler(
            typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowEvent));

        foreach (object w in Application.Current.Windows)
            Apply((Window)w);

        // Repeated passes are harmless: Apply only fills a null icon and keeps one a window set
        // itself.
        Application.Current.Activated += (_, _) =>
        {
            foreach (object w in Application.Current.Windows)
                Apply((Window)w);
        };
    }

    /// <summary>Give the window our logo (keeps one a window sets itself).</summary>
    public static void Apply(Window window)
    {
        if (window.Icon == null && Icon is { } i)
            window.Icon = i;
    }

    private static void OnWindowEvent(object sender, RoutedEventArgs e)
    {
        if (sender is Window w)
            Apply(w);
    }
}
