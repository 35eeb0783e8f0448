using System.Windows;

namespace Priritro.App.UI;

public partial class SettingsWindow : Window
{
    /// <summary>Which section is on screen. The order is the list, from the top.</summary>
    public enum Section { General, Terminal, Ssh, Editor, Shortcuts, Sync, Credits }

    public enum CreditsPage { About, License, Security, Components }
}
