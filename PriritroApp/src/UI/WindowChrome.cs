using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Priritro.App.UI;

/// <summary>Window chrome theming for Win11 system title bars.</summary>
public static class WindowChrome
{
    /// <summary>
    /// Builds from 18985 on take the dark-mode flag under this id; older builds use the id below.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_ANCIEN = 19;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

    /// <summary>
    /// When true, every Windows 11 path is skipped and corners are asked not to round.
    /// </summary>
    public static bool SimulateWindows10 { get; } = false;
    public static bool IsWindows11 { get; } =
        !SimulateWindows10 && Environment.OSVersion.Version.Build >= 22000;

    /// <summary>
    /// Entries do not keep a window alive, so a closed window drops out without being removed.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> Themed = new();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static int DarkModeAttribute =>
        !SimulateWindows10 && Environment.OSVersion.Version.Build >= 18985
            ? DWMWA_USE_IMMERSIVE_DARK_MODE
            : DWMWA_USE_IMMERSIVE_DARK_MODE_ANCIEN;

    /// <summary>Apply the system dark-mode chrome + Win11 caption colour.</summary>
    public static void UseThemedTitleBar(Window window)
    {
        // AddOrUpdate rather than Add, so theming the same window twice does not throw.
        Themed.AddOrUpdate(window, window);

        // Window handle exists only after the window's source is initialized
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            Apply(window);
        else
            window.SourceInitialized += (_, _) => Apply(window);
    }

    /// <summary>System title bars need a manual re-apply when the Priritro theme switches.</summary>
    internal static void RefreshAll(Application app)
    {
        // Only windows that went through UseThemedTitleBar and already have a handle; the others
        // get Apply from SourceInitialized.
        foreach (Window window in app.Windows)
            if (Themed.TryGetValue(window, out _)
                && new WindowInteropHelper(window).Handle != IntPtr.Zero)
                Apply(window);
    }

    private static void Apply(Window window)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;

        // Dark title bar if the theme is dark (Windows 10 2004+ / Windows 11)
        int dark = AppTheme.IsDark ? 1 : 0;
        // A negative HRESULT means failure; retry under the older id only if the first try used
        // the newer one.
        if (DwmSetWindowAttribute(hwnd, DarkModeAttribute, ref dark, sizeof(int)) < 0
            && DarkModeAttribute != DWMWA_USE_IMMERSIVE_DARK_MODE_ANCIEN)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_ANCIEN, ref dark, sizeof(int));

        // Win11 only: the caption fill follows the theme through this attribute
        if (!IsWindows11)
            return;

        Color c = AppTheme.Color("WindowBrush");
        // For R=0x20, G=0x30, B=0x40 this gives 0x00403020.
        int colorref = c.R | (c.G << 8) | (c.B << 16);  // COLORREF = 0x00BBGGRR
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref colorref, sizeof(int));
    }

    /// <summary>
    /// Ask the system to round the window's corners.  Win11 only.
    /// </summary>
    public static void ApplyCorners(IntPtr hwnd)
    {
        // Checks the build itself rather than IsWindows11, so SimulateWindows10 still reaches the
        // call and asks for square corners.
        if (hwnd == IntPtr.Zero || Environment.OSVersion.Version.Build < 22000)
            return;
        int v = SimulateWindows10 ? 1 /* DWMWCP_DONOTROUND */ : 2 /* DWMWCP_ROUND */;
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref v, sizeof(int));
    }
}
