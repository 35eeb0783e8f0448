using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Tunnels;

namespace Priritro.App.UI;

/// <summary>
/// The SSH tunnels: one row per saved tunnel with its state, started and stopped through the
/// <see cref="TunnelRunner"/>, created and edited in the <see cref="TunnelEditor"/> and kept in the
/// <see cref="TunnelStore"/>.
/// </summary>
public sealed class TunnelsWindow : SheetContent
{
    private readonly TunnelStore _tunnels;
    private readonly TunnelRunner _runner;
    private readonly CredentialStore _credentials;
    private readonly StackPanel _list = new();

    public TunnelsWindow(Window owner, TunnelStore tunnels, TunnelRunner runner, CredentialStore credentials)
    {
        Owner = owner;
        _tunnels = tunnels;
        _runner = runner;
        _credentials = credentials;
        SheetSize = SheetSizes.Tunnels;
        Title = L.T("Tunnels SSH");

        var add = SheetParts.Button(L.T("Nouveau tunnel…"), "plus", "NewTunnel");
        add.Click += async (_, _) => await EditAsync(new Tunnel(), true);
        var startAll = SheetParts.Button(L.T("Tout démarrer"), null, "StartAllTunnels");
        startAll.Click += (_, _) => _runner.StartAll(_tunnels.Tunnels);
        var stopAll = SheetParts.Button(L.T("Tout arrêter"), null, "StopAllTunnels");
        stopAll.Click += (_, _) => _runner.StopAll();
        var close = SheetParts.Button(L.T("Fermer"), null, "CloseButton", primary: true);
        close.Click += (_, _) => Close(true);
        var footer = SyncSheetParts.ButtonRow(add, startAll, stopAll, close);

        var title = SheetParts.Text(Title, Typo.Title3, null, FontWeights.Bold);
        title.Margin = new Thickness(0, 0, 0, 12);
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(title);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        DefaultButton = close;
        CancelButton = close;

        void OnChanged() => Dispatcher.BeginInvoke(Refresh);
        void OnStatus(Guid id, TunnelStatus status) => Dispatcher.BeginInvoke(Refresh);
        _tunnels.Changed += OnChanged;
        _runner.StatusChanged += OnStatus;
        Closed += (_, _) => { _tunnels.Changed -= OnChanged; _runner.StatusChanged -= OnStatus; };
        Refresh();
    }

    private void Refresh()
    {
        _list.Children.Clear();
        if (_tunnels.Tunnels.Count == 0)
        {
            _list.Children.Add(SheetParts.Text(L.T("Aucun tunnel. Un tunnel fait passer un port par un serveur SSH."),
                Typo.Body, SheetParts.Secondary));
            return;
        }
        foreach (var tunnel in _tunnels.Tunnels)
        {
            if (_list.Children.Count > 0) _list.Children.Add(SheetParts.Divider());
            _list.Children.Add(Row(tunnel));
        }
    }

    private Grid Row(Tunnel tunnel)
    {
        var status = _runner.StatusOf(tunnel.Id);
        var row = new Grid { MinHeight = 44 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(SheetParts.Text(tunnel.DisplayName, Typo.Body, null, FontWeights.Medium));
        var state = status.State switch
        {
            TunnelState.Running => L.T("Actif"),
            TunnelState.Starting => L.T("Démarrage…"),
            TunnelState.Failed => L.F("Échec : %@", status.Error),
            _ => L.T("Arrêté"),
        };
        text.Children.Add(SheetParts.Text(tunnel.Summary + " · " + state, Typo.Caption,
            status.State == TunnelState.Failed ? AppTheme.Brush("Sys.RedBrush") : SheetParts.Secondary));
        row.Children.Add(text);

        var id = tunnel.Id.ToString("N");
        bool active = status.IsActive;
        var toggle = SheetParts.Button(active ? L.T("Arrêter") : L.T("Démarrer"), null, "Toggle" + id);
        toggle.Click += (_, _) => { if (active) _runner.Stop(tunnel.Id); else _runner.Start(tunnel); };
        var edit = SheetParts.Button(L.T("Modifier…"), null, "Edit" + id);
        edit.Click += async (_, _) => await EditAsync(tunnel.Clone(), false);
        var duplicate = SheetParts.IconButton("plus.square.on.square", L.T("Dupliquer"), 14, null, "Duplicate" + id);
        duplicate.Click += (_, _) => _tunnels.Duplicate(tunnel);
        var delete = SheetParts.IconButton("trash", L.T("Supprimer"), 14, SheetParts.Secondary, "Delete" + id);
        delete.Click += (_, _) => Delete(tunnel);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var b in new[] { toggle, edit, duplicate, delete })
        {
            b.Margin = new Thickness(6, 0, 0, 0);
            buttons.Children.Add(b);
        }
        Grid.SetColumn(buttons, 1);
        row.Children.Add(buttons);
        return row;
    }

    // The editor works on a copy; only a saved tunnel reaches the store, and a running one restarts with it.
    private async Task EditAsync(Tunnel tunnel, bool isNew)
    {
        var editor = new TunnelEditor(Owner!, tunnel, _credentials, isNew);
        if (await editor.ShowAsync() != true) return;
        bool wasActive = _runner.StatusOf(tunnel.Id).IsActive;
        if (wasActive) _runner.Stop(tunnel.Id);
        _tunnels.Upsert(editor.Result);
        if (wasActive) _runner.Start(editor.Result);
    }

    private void Delete(Tunnel tunnel)
    {
        if (!Dialog.Confirm(Owner, L.F("Supprimer le tunnel « %@ » ?", tunnel.DisplayName), "", L.T("Supprimer"), destructive: true))
            return;
        _runner.Forget(tunnel.Id);
        _tunnels.Delete(tunnel.Id);
    }
}
