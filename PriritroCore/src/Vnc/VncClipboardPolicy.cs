namespace Priritro.Core.Vnc;

/// <summary>
/// Decides whether remote clipboard text is pushed to the host's clipboard.
/// <para>
/// Keyboard shortcuts are routed to whichever profile is focused, so receiving into
/// every cached session would overwrite the user's current clipboard with that
/// session's last copy without any action on their part.
/// </para>
/// </summary>
public static class VncClipboardPolicy
{
    /// <summary>Longest clipboard text accepted, in characters.</summary>
    public const int MaxChars = 1_000_000;

    /// <summary>Whether remote clipboard text is pushed to the host's clipboard.</summary>
    /// <param name="viewOnly">Frontends enforce the session's input policy before syncing.</param>
    /// <param name="visible">A connected view that is not showing keeps its session cached; it
    /// must not be able to overwrite the user's current clipboard in the background.</param>
    /// <param name="lastExchanged">What was last pushed or received: the same text must neither
    /// be copied again nor fed back over the wire.</param>
    public static bool AcceptServerText(
        bool viewOnly,
        bool connected,
        bool visible,
        string? text,
        string? lastExchanged)
    {
        // The policy checks come first. View-only, disconnected and hidden sessions never write
        // the clipboard, whatever the text.
        if (viewOnly || !connected || !visible) return false;
        // Null or empty text has nothing to copy. Length counts UTF-16 chars, so MaxChars limits
        // characters, not bytes.
        if (string.IsNullOrEmpty(text) || text.Length > MaxChars) return false;
        // An ordinal comparison. A null lastExchanged never matches, since text is non-null here.
        if (text == lastExchanged) return false;
        return true;
    }
}
