using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Team;

namespace Priritro.App.UI;

/// <summary>
/// The content area for a shared team folder chosen in the sidebar: its name, its members and the
/// sessions filed in it, each opened through <see cref="MainWindow.OpenTeamSession"/> when the
/// folder grants « connect ».
/// </summary>
internal sealed class TeamFolderView : Grid
{
    private readonly MainWindow _main;
    private readonly StackPanel _content = new() { Margin = new Thickness(28, 24, 28, 24) };
    private TeamSelection? _selection;

    public TeamFolderView(MainWindow main)
    {
        _main = main;
        SetResourceReference(BackgroundProperty, "Mac.Content");
        Children.Add(new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>Shows <paramref name="selection"/>.</summary>
    public void Show(TeamSelection selection)
    {
        _selection = selection;
        Render();
    }

    /// <summary>Rebuilds the view from the team's current state (after each refresh).</summary>
    public void Render()
    {
        _content.Children.Clear();
        if (_selection is not { } selection || _main.Team.Folder(selection) is not { } folder)
        {
            _content.Children.Add(SheetParts.Text(L.T("Ce dossier n'est plus disponible."), Typo.Body, SheetParts.Secondary));
            return;
        }
        _content.Children.Add(SheetParts.Text(folder.Meta.Name, Typo.Title2, null, FontWeights.Bold));
        var members = SheetParts.Text(string.Join(", ", folder.Members.Select(m => m.Name)), Typo.Callout, SheetParts.Secondary);
        members.Margin = new Thickness(0, 4, 0, 16);
        _content.Children.Add(members);

        bool canConnect = folder.Can("connect");
        var sessions = folder.Sessions.OrderBy(s => s.Path, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.Session.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (sessions.Count == 0)
            _content.Children.Add(SheetParts.Text(L.T("Aucune session partagée dans ce dossier."), Typo.Body, SheetParts.Secondary));
        foreach (var item in sessions)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var open = SheetParts.Button(L.T("Se connecter"), null, "Connect" + item.Id.ToString("N"));
            open.IsEnabled = canConnect;
            open.Click += (_, _) => _main.OpenTeamSession(item, selection);
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(open);
            var name = SheetParts.Text(item.Path.Length > 0 ? item.Path + " › " + item.Session.DisplayName : item.Session.DisplayName);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            _content.Children.Add(row);
        }
    }
}
