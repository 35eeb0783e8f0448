using System.Runtime.InteropServices;
using System.Windows;

namespace Priritro.App.Terminal;

/// <summary>
/// Accès au presse-papiers qui ne fait pas tomber <see cref="Microsoft.Terminal.Wpf.TerminalControl"/>.
/// </summary>
/// <remarks>
/// Le presse-papiers peut être momentanément verrouillé par un autre programme : on rend
/// <c>false</c> ou <c>null</c> au lieu de laisser l'exception remonter.
/// </remarks>
internal static class TerminalClipboardAccess
{
    /// <summary>
    /// Écrit <paramref name="text"/> dans le presse-papiers. <c>false</c> s'il était protégé.
    /// </summary>
    public static bool SetText(string text)
    {
        // COMException is itself an ExternalException. Both give false, and other exceptions
        // propagate.
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// Le texte du presse-papiers, ou <c>null</c> s'il n'y a pas de texte ou qu'on ne peut pas
    /// le lire.
    /// </summary>
    public static string? GetText()
    {
        try
        {
            // Without text on the clipboard the result is null, not an empty string.
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch (COMException)
        {
            return null;
        }
        catch (ExternalException)
        {
            return null;
        }
    }
}
