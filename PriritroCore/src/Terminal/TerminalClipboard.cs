namespace Priritro.Core.Terminal;

public enum ClipboardAction
{
    None,
    Copy,
    Paste,
    /// <summary>Open the context menu.</summary>
    Menu,
}

/// <summary>Decides what a key or click on the terminal means. Pure: the
/// clipboard and the terminal modes are the caller's business, so every
/// rule around them is testable.</summary>
public static class TerminalClipboard
{
    /// <summary>
    /// Windows virtual-key code of Insert.
    /// </summary>
    private const int VK_INSERT = 0x2D;

    /// <summary>Values of the right-click setting.</summary>
    public const string RightClickCopyPaste = "copyPaste";
    public const string RightClickMenu = "menu";
    public const string RightClickPaste = "paste";

    public static ClipboardAction ForKey(
        int vk, bool ctrl, bool shift, bool alt, bool hasSelection, bool sendCtrlCVToServer)
    {
        // Unmodified and Alt combinations are never clipboard keys; they go to the remote.
        if (alt || (!ctrl && !shift))
        {
            return ClipboardAction.None;
        }
        // Ctrl-Shift-C and V act regardless of selection or the send-to-server setting.
        if (ctrl && shift)
        {
            return vk switch
            {
                'C' => ClipboardAction.Copy,
                'V' => ClipboardAction.Paste,
                _ => ClipboardAction.None,
            };
        }
        if (vk == VK_INSERT)
        {
            // Ctrl-Insert copies only with a selection; Shift-Insert always pastes.
            if (!shift)
            {
                return hasSelection ? ClipboardAction.Copy : ClipboardAction.None;
            }
            return ClipboardAction.Paste;
        }
        // With the setting on, plain Ctrl-C and Ctrl-V go to the remote unchanged.
        if (!ctrl || sendCtrlCVToServer)
        {
            return ClipboardAction.None;
        }
        // Ctrl-C without a selection is left to the remote as an interrupt.
        return vk switch
        {
            'C' when hasSelection => ClipboardAction.Copy,
            'V' => ClipboardAction.Paste,
            _ => ClipboardAction.None,
        };
    }

    /// <summary>
    /// The right button always lands cleanly: the menu, an immediate paste,
    /// or copy-the-selection-else-paste.
    /// </summary>
    public static ClipboardAction ForRightClick(string setting, bool hasSelection) =>
        setting switch
        {
            RightClickMenu => ClipboardAction.Menu,
            RightClickPaste => ClipboardAction.Paste,
            _ => hasSelection ? ClipboardAction.Copy : ClipboardAction.Paste,
        };

    /// <summary>The newline is the command terminator, and a block of commands
    /// straight off a README is rarely the thing the user wanted typed.</summary>
    public static int Lines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n') is { Length: > 0 } trimmed
            ? trimmed.Count(c => c == '\n') + 1
            : 0;

    /// <summary>
    /// Multi-line pastes are held until the user agrees, unless the program has
    /// bracketed paste on - it then receives the paste as text, not as commands.
    /// </summary>
    public static bool NeedsConfirmation(string text, bool bracketedPaste, bool confirmSetting) =>
        confirmSetting && !bracketedPaste && Lines(text) > 1;

    /// <summary>What the confirmation dialog shows: the head of the text, with
    /// controls that would bite before the user reads them made visible.</summary>
    public static string Preview(string text, int maxLines = 8, int maxColumns = 120)
    {
        // Trimmed the same way as Lines, so a final newline adds no empty row.
        var all = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        var lines = all
            .Take(maxLines)
            .Select(l => new string(l.Select(c => char.IsControl(c) && c != '\t' ? '·' : c).ToArray()))
            .Select(l => l.Length > maxColumns ? l[..maxColumns] + "…" : l)
            .ToList();
        // Ten lines with maxLines 8 show eight rows and a closing "…".
        if (all.Length > maxLines)
        {
            lines.Add("…");
        }
        return string.Join('\n', lines);
    }
}
