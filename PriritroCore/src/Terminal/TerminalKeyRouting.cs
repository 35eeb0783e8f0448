using Priritro.Core.Settings;
using Priritro.Core.Split;

namespace Priritro.Core.Terminal;

/// <summary>
/// What a terminal keystroke means to the terminal view, as opposed to what
/// it sends to the process - the part of key handling that needs no live
/// emulator, a PTY or a window to test.
/// </summary>
public static class TerminalKeyRouting
{
    /// <summary>
    /// Tab goes to the process unless Alt is held or an application shortcut already took it.
    /// </summary>
    public const int VkTab = 0x09;
    /// <summary>
    /// Only Ctrl-Backspace without Shift or Alt is the word erase; nano gets ESC DEL, other
    /// programs ^W.
    /// </summary>
    public const int VkBack = 0x08;
    /// <summary>
    /// Paging moves height - 1 rows: top 100, height 25, direction -1 gives 76, clamped to 0
    /// through size - height.
    /// </summary>
    public const int VkPageUp = 0x21;
    /// <summary>
    /// Only Shift alone pages the scrollback, and never on the alternate screen.
    /// </summary>
    public const int VkPageDown = 0x22;

    /// <summary>What the Ctrl-_ undo key sends.</summary>
    public const string UndoInput = "\x1f";

    /// <summary>Ctrl-Space, which sends NUL.</summary>
    public static bool IsNulKey(int vk, bool ctrl, bool alt) =>
        vk == 0x20 && ctrl && !alt;

    /// <summary>Ctrl-Backspace, which erases the word before the cursor.</summary>
    public static bool IsDeleteWordKey(int vk, bool ctrl, bool shift, bool alt) =>
        vk == VkBack && ctrl && !shift && !alt;

    /// <summary>The word-erase bytes: readline's ^W, or Meta-Backspace for nano,
    /// which binds no ^W word erase.</summary>
    public static string DeleteWordInput(bool nano) => nano ? "\u001b\u007f" : "\u0017";

    /// <summary>Whether the screen shows GNU nano: its title bar, or the
    /// help and exit hints on its bottom rows.</summary>
    public static bool LooksLikeNano(string titleRow, IEnumerable<string> bottomRows)
    {
        // The title-row check alone is enough.
        if (titleRow.TrimStart().StartsWith("GNU nano", StringComparison.Ordinal))
        {
            return true;
        }
        // Joined with a space so the two hints may sit on different rows.
        var bottom = string.Join(' ', bottomRows);
        return bottom.Contains("^G Help", StringComparison.Ordinal)
            && bottom.Contains("^X Exit", StringComparison.Ordinal);
    }

    /// <summary>Ctrl-_, the undo binding of the shell's line editor.</summary>
    public static bool IsUndoKey(bool ctrl, bool alt, char plainChar) =>
        ctrl && !alt && plainChar == '_';

    /// <summary>
    /// Whether an application shortcut should take a plain Tab away from the
    /// remote process. Ctrl-Tab / Ctrl-Shift-Tab are the common case, but the
    /// binding is whatever the user has set.
    /// </summary>
    public static ShortcutAction? AppShortcutForTab(ShortcutMap map, bool ctrl, bool shift, bool alt) =>
        map.Find(["tab"], ctrl, shift, alt,
            a => a.Scope == ShortcutScope.App);

    /// <summary>
    /// Whether a key the toolkit would otherwise take for itself goes to the
    /// process: Tab unless Alt is held (Alt-Tab is the window manager's), and
    /// the navigation keys - unless an application shortcut already handled it.
    /// </summary>
    public static bool SendsToProcess(int vk, bool alt, bool appHandled) =>
        !appHandled && ((vk == VkTab && !alt) || IsNavigationKey(vk));

    /// <summary>Page Up through the arrow keys.</summary>
    public static bool IsNavigationKey(int vk) => vk is >= VkPageUp and <= 0x28; // VK_DOWN

    /// <summary>What a keystroke asks of a finished session.</summary>
    public enum EndKey
    {
        None,
        /// <summary>Return or keypad Enter - dismiss the strip.</summary>
        Close,
        /// <summary>R or r - relaunch the strip's connection.</summary>
        Restart,
    }

    /// <summary>A bracketed paste is never a key.</summary>
    public static EndKey EndKeyOf(string data)
    {
        // Checked first, so a paste holding "\r" or "r" neither closes nor restarts.
        if (data.Contains("\x1b[200~", StringComparison.Ordinal))
        {
            return EndKey.None;
        }
        // Only an exact "\r", "r" or "R" counts; anything longer is no key.
        return MultiExec.ForBroadcast(data) switch
        {
            "\r" => EndKey.Close,
            "r" or "R" => EndKey.Restart,
            _ => EndKey.None,
        };
    }

    /// <summary>
    /// What shift<c>-PageUp/PageDown</c> means: scrollback paging, <c>-1</c>
    /// up, <c>1</c> down, <c>0</c> left to the remote. Nothing on the
    /// alternate screen - there the remote owns them.
    /// </summary>
    public static int ScrollbackDirection(int vk, bool ctrl, bool shift, bool alt, bool alternateScreen) =>
        shift && !ctrl && !alt && !alternateScreen
            ? vk switch
            {
                VkPageUp => -1,
                VkPageDown => 1,
                _ => 0,
            }
            : 0;

    /// <summary>Where paging by <paramref name="height"/> rows lands: always
    /// overlapping the old view by the one line whose loss loses your place.</summary>
    public static int PageScrollTop(int top, int height, int size, int direction) =>
        Math.Clamp(top + direction * Math.Max(1, height - 1), 0, Math.Max(0, size - height));
}
