using System.Windows;
using System.Windows.Controls;
using Priritro.App.Services;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

/// <summary>The keyboard shortcuts as set in the main window, section by section.</summary>
public sealed class ShortcutsWindow : SheetContent
{
    public ShortcutsWindow()
    {
        Owner = HelpOwner.Active();
        SheetSize = new Size(520, 560);
        Title = L.T("Raccourcis clavier");
        var map = Application.Current?.MainWindow is MainWindow main ? main.ShortcutTable : new ShortcutMap();

        var list = new StackPanel();
        foreach (var section in ShortcutAction.Sections)
        {
            var header = SheetParts.Text(L.T(section), Typo.Body, null, FontWeights.Bold);
            header.Margin = new Thickness(0, list.Children.Count == 0 ? 0 : 14, 0, 4);
            list.Children.Add(header);
            foreach (var action in ShortcutAction.All.Where(a => a.Section == section))
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var keys = SheetParts.Text(ShortcutKeys.Text(map, action) ?? "-", Typo.Body, SheetParts.Secondary);
                DockPanel.SetDock(keys, Dock.Right);
                row.Children.Add(keys);
                row.Children.Add(SheetParts.Text(L.T(action.Label)));
                list.Children.Add(row);
            }
        }
        var ok = SheetParts.Button(L.T("OK"), null, "ShortcutsOk", primary: true);
        ok.Click += (_, _) => Close(true);
        var footer = SyncSheetParts.ButtonRow(ok);
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        DefaultButton = CancelButton = ok;
    }
}

/// <summary>« Rechercher les mises à jour… » : the manual check of the update coordinator, which says what it found.</summary>
public sealed class UpdateWindow : SheetContent
{
    public UpdateWindow()
    {
        Owner = HelpOwner.Active();
        SheetSize = new Size(320, double.NaN);
        Title = L.T("Rechercher les mises à jour…");
        Content = new StackPanel { Margin = new Thickness(24), Children = { SheetParts.Text(L.T("Recherche des mises à jour…")) } };
        Loaded += async (_, _) =>
        {
            Close(true);
            if (Application.Current?.MainWindow is MainWindow main) await UpdateCoordinator.Shared.CheckManuallyAsync(main);
        };
    }
}

/// <summary>The Priritro+ page opened from Settings: the same <see cref="PlusSheet"/> as the ribbon's badge.</summary>
public sealed class WalletWindow
{
    /// <param name="vault">The open vault; the page reads the licence through <see cref="PlusLicense"/> itself.</param>
    /// <param name="settings">The settings being edited.</param>
    public WalletWindow(VaultSession vault, AppSettings settings)
    {
    }

    public bool? ShowDialog() => PlusSheet.Open(HelpOwner.Active() ?? throw new InvalidOperationException("Aucune fenêtre.")).ShowDialog();
}
