/*
 * Hosts an SFTP panel showing one session's browser and exposes it as a detachable tab. The header
 * combines the tab number and title, as in "3. web". The icon falls back to "folder" when the
 * session's symbol does not exist.
 */
using System.Windows.Controls;
using Priritro.App.UI;
using Priritro.Core.Sessions;

namespace Priritro.App.Sftp;

public sealed class FileSessionTab : Grid, IDetachableTab
{
    public int Number { get; }
    public Session Session { get; }
    public SftpBrowser Browser { get; }
    public SftpPanel Panel { get; } = new();
    public string Title { get; set; }

    public FileSessionTab(int number, Session session, SftpBrowser browser)
    {
        Number = number;
        Session = session;
        Title = session.TabTitle;
        Browser = browser;
        Panel.Name = "FileSessionPanel";
        Children.Add(Panel);
        Panel.Show(browser);
    }

    System.Windows.FrameworkElement Priritro.App.UI.IDetachableTab.View => this;
    string Priritro.App.UI.IDetachableTab.HeaderTitle => $"{Number}. {Title}";
    string Priritro.App.UI.IDetachableTab.Symbol =>
        SfSymbol.Exists(SessionIcons.Symbol(Session)) ? SessionIcons.Symbol(Session) : "folder";
    string Priritro.App.UI.IDetachableTab.TintKey => SessionIcons.TintKey(Session);
    bool Priritro.App.UI.IDetachableTab.IsRunning => true;
    /// <summary>
    /// Focus is queued at Input priority, which runs after pending Loaded and Render work, rather
    /// than being set right after the tab is made visible.
    /// </summary>
    void Priritro.App.UI.IDetachableTab.MovedToWindow()
    {
        Visibility = System.Windows.Visibility.Visible;
        Dispatcher.BeginInvoke(() => Panel.List.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }
}
