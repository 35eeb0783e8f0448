/*
 * Describes menu entries as immutable records and turns a list of them into a styled WPF
 * ContextMenu. RibbonBar passes the result of its ToolsMenu into Build. It then opens the menu
 * under the Tools button. Fill walks the entries recursively. The Separator instance becomes a WPF
 * Separator. Every other entry becomes a MenuItem with title, enabled and checked state, shortcut
 * text and an optional styled tooltip. An entry either gets children or a click action, never
 * both.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Entrée de menu de l'onglet Outils. Sert aussi la palette de commandes,
/// qui reprend ces mêmes actions.
/// </summary>
public sealed record RibbonMenuEntry(
    string Title,
    System.Action Run = null,
    bool Enabled = true,
    bool Checked = false,
    IReadOnlyList<RibbonMenuEntry> Children = null,
    string ToolTip = null,
    string Shortcut = null)
{
    /// <summary>
    /// Uses reference equality, not record equality. Another entry titled "-" with default values
    /// is equal by value to Separator but still renders as a normal item.
    /// </summary>
    public bool IsSeparator => ReferenceEquals(this, Separator);

    /// <summary>
    /// Entrée grisée : aucune action, et l'infobulle dit pourquoi. À ne pas
    /// confondre avec une case à cocher décochée.
    /// </summary>
    public static RibbonMenuEntry NotPorted(string title) =>
        new(title, Enabled: false, ToolTip: L.T("Pas encore disponible dans la version Windows."));

    /// <summary>
    /// Has no Run, so the item only opens its children.
    /// </summary>
    public static RibbonMenuEntry Submenu(string title, IReadOnlyList<RibbonMenuEntry> children) =>
        new(title, Children: children);

    /// <summary>
    /// Shared sentinel instance that IsSeparator recognises.
    /// </summary>
    public static readonly RibbonMenuEntry Separator = new("-");

    /// <summary>Construit le menu au style <c>Mac.Menu</c>.</summary>
    public static ContextMenu Build(IReadOnlyList<RibbonMenuEntry> entries, FrameworkElement resources)
    {
        // FindResource throws if the given element cannot reach a Mac.Menu resource.
        var menu = new ContextMenu { Style = (Style)resources.FindResource("Mac.Menu") };
        Fill(menu.Items, entries, resources);
        return menu;
    }

    private static void Fill(ItemCollection items, IReadOnlyList<RibbonMenuEntry> entries, FrameworkElement resources)
    {
        foreach (var entry in entries)
        {
            if (entry.IsSeparator) { items.Add(new Separator()); continue; }
            var menuItem = new MenuItem
            {
                Header = entry.Title,
                IsEnabled = entry.Enabled,
                IsChecked = entry.Checked,
                InputGestureText = entry.Shortcut,
            };
            AutomationProperties.SetName(menuItem, entry.Title);
            if (entry.ToolTip is { } tip)
                menuItem.ToolTip = new ToolTip
                {
                    Content = tip,
                    Style = (Style)resources.FindResource("Mac.ToolTip"),
                };
            // When Children is set, Run is ignored. An empty child list still yields a submenu
            // item with no items and no click handler.
            if (entry.Children is { } children) Fill(menuItem.Items, children, resources);
            else if (entry.Run is { } run) menuItem.Click += (_, _) => run();
            items.Add(menuItem);
        }
    }
}
