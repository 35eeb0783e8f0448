using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>
/// Ce qu'ont en commun les onglets de page (bureau distant, VNC, Web) : numéro, session, titre,
/// message affiché au centre quand la page ne montre rien, et le détachement dans une fenêtre.
/// </summary>
public abstract class SessionPage : Grid, IPageTab, IDetachableTab
{
    protected readonly TextBlock Message = new()
    {
        TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24),
    };

    protected SessionPage(int number, Session session)
    {
        Number = number;
        Session = session;
        Title = session.TabTitle;
        Children.Add(Message);
    }

    public int Number { get; }
    public Session Session { get; }
    public string Title { get; set; }
    public bool IsRunning { get; protected set; }

    public abstract void Restart();
    public abstract void Shutdown();
    public abstract void FocusContent();

    FrameworkElement IDetachableTab.View => this;
    string IDetachableTab.HeaderTitle => $"{Number}. {Title}";
    string IDetachableTab.Symbol => SessionIcons.Symbol(Session);
    string IDetachableTab.TintKey => SessionIcons.TintKey(Session);

    void IDetachableTab.MovedToWindow()
    {
        Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(FocusContent, DispatcherPriority.Input);
    }
}
