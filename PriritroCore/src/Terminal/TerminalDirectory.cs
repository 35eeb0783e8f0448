
namespace Priritro.Core.Terminal;

/// <summary>
/// What the autocomplete may treat as a directory to suggest paths under.
/// When in doubt the answer is no - the fallback is an empty source, never a
/// wrong suggestion.
/// </summary>
public static class TerminalDirectory
{
    /// <summary>
    /// The path in an OSC 7 <c>file://</c> URL (or a bare path), unescaped
    /// from the <c>%XX</c> form. Null when there is no path after the host.
    /// <para>
    /// What a shell sends is still text any program can print, so a path that
    /// is not absolute, is overly long or carries a control character is
    /// refused rather than escaped.
    /// </para>
    /// </summary>
    public static string? PathFromUri(string uri)
    {
        var text = uri;
        if (text.StartsWith("file://", StringComparison.Ordinal))
        {
            text = text["file://".Length..];
            var slash = text.IndexOf('/');
            if (slash < 0)
            {
                return null; // file://HOST with no path
            }
            text = text[slash..];
        }
        // The length limit applies to the escaped text, before unescaping.
        if (!text.StartsWith('/') || text.Length > 4096)
        {
            return null;
        }
        string path;
        try
        {
            path = Uri.UnescapeDataString(text);
        }
        catch (UriFormatException)
        {
            // On failure the escaped text is kept as it stands and still passes the control check.
            path = text;
        }
        // Checked after unescaping, so an escaped control character is refused too.
        return path.Any(char.IsControl) ? null : path;
    }

    /// <summary>The path without a trailing separator - only the root alone
    /// keeps its own - and with a leading <c>/private</c> dropped, so two
    /// spellings of one directory compare equal.</summary>
    public static string Comparable(string path)
    {
        // "/" stays "/", and "/private/tmp/" becomes "/tmp".
        var trimmed = path.Length > 1 && path.EndsWith('/') ? path[..^1] : path;
        return trimmed.StartsWith("/private/", StringComparison.Ordinal)
            ? trimmed["/private".Length..]
            : trimmed;
    }

    /// <summary>
    /// A shell prompt on the cursor's row, alone - nothing after the cursor,
    /// no pending wrap, not on the alternate screen.
    /// </summary>
    public static bool IsIdleAtShellPrompt(TerminalScreen screen)
    {
        // A pending wrap or column 0 cannot be a prompt waiting alone.
        if (screen.IsAlternate || screen.CursorX <= 0 || screen.PendingWrap)
        {
            return false;
        }
        var text = screen.ScreenText(screen.CursorY, 0, screen.CursorX, trimRight: true);
        return screen.RestOfLineIsEmpty() && TerminalPrompts.LooksLikeCommandPrompt(text);
    }
}
