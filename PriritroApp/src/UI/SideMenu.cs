/*
 * Builds WPF side menus by adding items styled from application resources to a wrapped
 * ItemCollection. Sub and Below pass a fill callback a new wrapper around a submenu's or context
 * menu's items, so nested menus are built with the same methods.
 */
using System.Windows;
using System.Windows.Controls;

namespace Priritro.App.UI;

/// <summary>Generisches Seitenmenue (Side.Menu/Side.MenuItem/-Separator/-SubMenuItem),
/// gefuettert ueber einen ItemCollection; Fuell-Callbacks machen es wiederverwendbar.</summary>
internal sealed class SideMenu
{
    private readonly ItemCollection items;
    public SideMenu(ItemCollection items) => this.items = items;

    /// <summary>
    /// FindResource throws if the key is missing, and the cast fails if the resource is not a
    /// Style.
    /// </summary>
    private static Style Res(string key) => (Style)Application.Current.FindResource(key);

    public void Add(string header, Action run, bool enabled = true)
    {
        var mi = new MenuItem { Header = header, IsEnabled = enabled, Style = Res("Side.MenuItem") };
        mi.Click += (_, _) => run();
        items.Add(mi);
    }
    public void Separator() => items.Add(new Separator { Style = Res("Side.MenuSeparatorLine") });

    /// <summary>Anzahl eingetragener Eintraege (inkl. Separator).</summary>
    public int Count => items.Count;

    public void Sub(string header, Action<SideMenu> fill, bool enabled = true)
    {
        var sub = new MenuItem { Header = header, IsEnabled = enabled, Style = Res("Side.SubMenuItem") };
        // The callback fills the submenu before the submenu is attached to the parent.
        fill(new SideMenu(sub.Items));
        items.Add(sub);
    }

    /// <summary>ContextMenu (Side.Menu) ab unterhalb anchor; Offset passend zum Popup-Zentrierwert.</summary>
    public static ContextMenu Below(FrameworkElement anchor, Action<SideMenu> fill, double offset = -160)
    {
        // Bottom placement shows the menu under the anchor, and the default offset shifts it 160
        // units left; the menu is returned unopened.
        var cm = new ContextMenu
        {
            Style = Res("Side.Menu"),
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            HorizontalOffset = offset,
        };
        fill(new SideMenu(cm.Items));
        return cm;
    }
}
