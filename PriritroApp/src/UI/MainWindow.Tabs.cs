using System.Windows;
using Priritro.App.Sftp;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>Les commandes des menus d'onglet : dupliquer, rechercher.</summary>
public partial class MainWindow : Window
{
    /// <summary>Rouvre la session d'un onglet terminal dans un nouvel onglet, sans la marquer utilisée.</summary>
    private void DuplicateTab(Session session) => Open(session, persist: false);

    /// <summary>Rouvre la session d'un onglet RDP, VNC ou navigateur.</summary>
    private void DuplicateTab(IPageTab tab)
    {
        if (tab.Session is { } session) Open(session, persist: false);
    }

    /// <summary>Rouvre une session de fichiers (FTP, S3) avec une connexion à elle.</summary>
    private void DuplicateFileSession(FileSessionTab tab) => Open(tab.Session, persist: false);

    /// <summary>Montre l'onglet puis sa barre de recherche.</summary>
    private void FindInTab(TerminalTab tab)
    {
        Select(tab);
        tab.ShowSearch();
    }
}
