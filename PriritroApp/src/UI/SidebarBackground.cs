/*
 * Keeps one chosen sidebar background name in static state and turns it, together with light or
 * dark mode, into frozen brushes stored under fixed keys in the application's resource dictionary.
 * Set normalises the name and repaints at once when an application is running. PaletteFor supplies
 * the base colours per name and mode, Mix derives the extra shades, and in high contrast a system
 * brush found for a key replaces the computed one.
 */
using System.Windows;
using System.Windows.Media;

namespace Priritro.App.UI;

/// <summary>The sidebar's background choice, written into the app resources as brushes for light and dark mode.</summary>
public static class SidebarBackground
{
    /// <summary>
    /// Blended into the tab strip shade to mark the selected tab.
    /// </summary>
    private static readonly Color Accent = Color.FromRgb(47, 138, 114);

    /// <summary>
    /// Shared by Set, Current and Apply; starting at graphite means Apply before any Set paints
    /// graphite.
    /// </summary>
    private static string _current = "graphite";

    public static string Current => _current;

    /// <summary>Picks the named background; an unknown name falls back to graphite.</summary>
    public static void Set(string choice)
    {
        // Stored first because Apply reads _current, not the argument; with no running application
        // only the choice is kept.
        _current = Known(choice);
        if (Application.Current is { } app)
        {
            Apply(app, AppTheme.IsDark);
        }
    }

    public static string Known(string choice)
    {
        // The match is exact and case-sensitive, so "Night" or an empty name becomes graphite.
        return choice is "eucalyptus" or "night" ? choice : "graphite";
    }

    /// <summary>Writes the current background's brushes for the given mode into the app resources.</summary>
    internal static void Apply(Application app, bool dark)
    {
        Palette values = PaletteFor(_current, dark);
        ResourceDictionary resources = app.Resources;

        // Palette colours compare by value: graphite and night use equal top and bottom colours
        // and get a flat brush, while eucalyptus gets a gradient.
        resources["Side.List"] = values.List == values.ListBottom ? Solid(values.List) : Gradient(values.List, values.ListBottom);
        resources["Mac.QuickConnectZone"] = Solid(values.Zone);
        resources["Mac.QuickConnectField"] = Solid(values.Field);
        resources["Mac.FilterField"] = Solid(values.Filter);
        resources["Side.Divider"] = Solid(values.Divider);
        resources["Side.FieldBorder"] = Solid(values.FieldBorder);

        // The tab strip gets a shade of its own, and the selected tab a touch of the accent.
        resources["Mac.SideTabs"] = Solid(values.Strip);
        // Example, light graphite: strip (233,232,228) mixed 0.18 toward (47,138,114) gives
        // 233-33.48=199.52→200, 215.08→215, 207.48→207, so (200,215,207).
        resources["Side.TabSelected"] = Solid(Mix(values.Strip, Accent, dark ? 0.22 : 0.18));

        // Buttons sit on the sidebar surface: white in light mode, a lighter shade of it in dark mode.
        System.Windows.Media.Color white = System.Windows.Media.Colors.White;
        resources["Side.Button"] = Solid(dark ? Mix(values.List, white, 0.16) : white);
        resources["Side.ButtonDisabled"] = Solid(dark ? Mix(values.List, white, 0.07) : Mix(values.List, white, 0.5));
        resources["Side.SegmentTrack"] = Solid(dark ? Mix(values.List, white, 0.08) : Mix(values.List, System.Windows.Media.Colors.Black, 0.06));
        resources["Side.SegmentOn"] = Solid(dark ? Mix(values.List, white, 0.26) : white);

        // In high contrast the system brushes win.
        if (Accessibility.HighContrast)
        {
            // Mirrors every key written above; a key added there is only overridden in high
            // contrast if it is also listed here.
            foreach (string key in new[] { "Side.List", "Mac.QuickConnectZone", "Mac.QuickConnectField", "Mac.FilterField", "Side.Divider", "Side.FieldBorder", "Mac.SideTabs", "Side.TabSelected", "Side.Button", "Side.ButtonDisabled", "Side.SegmentTrack", "Side.SegmentOn" })
            {
                SolidColorBrush? system = Accessibility.SystemBrush(key);
                // Keys with no system brush keep the computed colour.
                if (system is not null)
                {
                    resources[key] = system;
                }
            }
        }
    }

    internal static Palette PaletteFor(string choice, bool dark)
    {
        // Known runs again so a name passed straight in still resolves; the last arm serves light
        // night.
        return Known(choice) switch
        {
            "graphite" when dark => new Palette(List: Color.FromRgb(44, 43, 40), ListBottom: Color.FromRgb(44, 43, 40), Zone: Color.FromRgb(56, 55, 51), Field: Color.FromRgb(31, 30, 28), Filter: Color.FromRgb(36, 35, 33), Divider: Color.FromRgb(59, 58, 54), FieldBorder: Color.FromRgb(74, 72, 67), Strip: Color.FromRgb(35, 34, 32)),
            "graphite" => new Palette(List: Color.FromRgb(242, 241, 238), ListBottom: Color.FromRgb(242, 241, 238), Zone: Color.FromRgb(230, 229, 225), Field: Color.FromRgb(255, 255, 255), Filter: Color.FromRgb(250, 249, 247), Divider: Color.FromRgb(216, 214, 209), FieldBorder: Color.FromRgb(210, 208, 203), Strip: Color.FromRgb(233, 232, 228)),
            "eucalyptus" when dark => new Palette(List: Color.FromRgb(33, 46, 41), ListBottom: Color.FromRgb(28, 39, 35), Zone: Color.FromRgb(42, 56, 51), Field: Color.FromRgb(23, 32, 29), Filter: Color.FromRgb(26, 36, 32), Divider: Color.FromRgb(47, 62, 56), FieldBorder: Color.FromRgb(62, 79, 72), Strip: Color.FromRgb(25, 35, 31)),
            "eucalyptus" => new Palette(List: Color.FromRgb(234, 241, 236), ListBottom: Color.FromRgb(226, 235, 229), Zone: Color.FromRgb(218, 229, 223), Field: Color.FromRgb(255, 255, 255), Filter: Color.FromRgb(244, 248, 245), Divider: Color.FromRgb(201, 215, 207), FieldBorder: Color.FromRgb(195, 209, 201), Strip: Color.FromRgb(220, 231, 225)),
            "night" when dark => new Palette(List: Color.FromRgb(31, 35, 42), ListBottom: Color.FromRgb(31, 35, 42), Zone: Color.FromRgb(42, 47, 56), Field: Color.FromRgb(23, 26, 32), Filter: Color.FromRgb(26, 29, 35), Divider: Color.FromRgb(46, 52, 62), FieldBorder: Color.FromRgb(62, 69, 81), Strip: Color.FromRgb(25, 28, 34)),
            _ => new Palette(List: Color.FromRgb(232, 235, 240), ListBottom: Color.FromRgb(232, 235, 240), Zone: Color.FromRgb(220, 224, 232), Field: Color.FromRgb(255, 255, 255), Filter: Color.FromRgb(245, 247, 250), Divider: Color.FromRgb(205, 210, 219), FieldBorder: Color.FromRgb(198, 204, 214), Strip: Color.FromRgb(222, 226, 233))
        };
    }

    internal static Color Mix(Color under, Color over, double amount)
    {
        // Per-channel linear blend: amount 0 returns under, 1 returns over, and amounts between 0
        // and 1 stay within byte range. Alpha is dropped, so the result is always opaque.
        return Color.FromRgb((byte)Math.Round(under.R + (over.R - under.R) * amount), (byte)Math.Round(under.G + (over.G - under.G) * amount), (byte)Math.Round(under.B + (over.B - under.B) * amount));
    }

    /// <summary>The colours of one background in one mode.</summary>
    internal sealed record Palette(Color List, Color ListBottom, Color Zone, Color Field, Color Filter, Color Divider, Color FieldBorder, Color Strip);

    private static SolidColorBrush Solid(Color color)
    {
        SolidColorBrush brush = new(color);
        // A frozen brush is read-only, so one shared resource cannot be changed by any control
        // that uses it.
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Gradient(Color top, Color bottom)
    {
        // Relative points (0,0) to (0,1) run the gradient straight down the sidebar, top colour
        // first.
        LinearGradientBrush brush = new(top, bottom, new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
        brush.Freeze();
        return brush;
    }
}
