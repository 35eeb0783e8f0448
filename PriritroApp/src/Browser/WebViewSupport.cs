using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Priritro.Core;

namespace Priritro.App.Browser;

// WebView2 (Chrome embarqué). C'est un composant du SYSTÈME
// (« Microsoft Edge WebView2 Runtime »), qu'Priritro n'embarque pas : s'il manque ou ne
// démarre pas, on affiche ce message au lieu d'un crash.
internal static class WebViewSupport
{
    public const string DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    // Ce qui relève de WebView2 lui-même (absence, version faite pour un autre Chrome, DLL
    // chargée depuis un dossier pas à nous) — à distinguer des autres exceptions d'initialisation,
    // qui n'en disent rien.
    public static bool IsStartFailure(Exception e)
        => e is WebView2RuntimeNotFoundException or COMException or InvalidOperationException
            or IOException or UnauthorizedAccessException or ArgumentException
            or DllNotFoundException or BadImageFormatException or EntryPointNotFoundException;

    // Composant absent ou mal chargé (DLL introuvable, bad image, entry point introuvable).
    public static bool IsMissing(Exception e)
        => e is WebView2RuntimeNotFoundException or DllNotFoundException
            or BadImageFormatException or EntryPointNotFoundException;

    public static string MissingMessage => Priritro.Core.Localization.L.T("Le composant WebView2 de Microsoft n'est pas installé sur ce PC. Priritro ne l'installe pas tout seul : installez « Microsoft Edge WebView2 Runtime » depuis la page de Microsoft, puis rouvrez cet onglet.");

    public static string FailedMessage(Exception e)
        => Priritro.Core.Localization.L.F("Le composant WebView2 de Microsoft n'a pas pu démarrer : %@", Priritro.Core.Browser.BrowserText.Clean(e.Message, 300));

    /// <summary>
    /// Only a missing runtime gets the fixed install message; any other start failure shows its
    /// exception text, cleaned with a limit of 300.
    /// </summary>
    public static string MessageFor(Exception e)
        => IsMissing(e) ? MissingMessage : FailedMessage(e);

    public static void OpenDownloadPage()
    {
        // If no browser can open the page, the request does nothing rather than crash.
        try
        {
            // UseShellExecute is needed to open a URL in the default browser; without it .NET
            // tries to run the URL as a program. The returned process, possibly null, is not used,
            // so it is disposed at once.
            Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }
}
