using Priritro.Core.Split;
using Priritro.Core.Terminal;
using Priritro.Core.Tunnels;
using TextL = Priritro.Core.Localization.L;

namespace Priritro.Core.Macros;

/// <summary>
/// What recording needs to know about the keys typed into a tab: whether they answer a
/// secret prompt, and the form they go out in.
/// </summary>
public static class MacroInput
{
    /// <summary>
    /// <c>true</c> when a passphrase prompt is up on <paramref name="screen"/> and what the user is
    /// typing now answers it — what turns a recorded line into a password step.
    /// </summary>
    public static bool IsAtSecretPrompt(TerminalScreen screen)
    {
        // A full-screen program on the alternate screen, or a cursor at the first column, never
        // counts as a secret prompt. Only the text left of the cursor on its row is tested.
        if (screen.IsAlternate || screen.CursorX <= 0) return false;
        return TerminalPrompts.IsSecretPrompt(screen.ScreenText(screen.CursorY, 0, screen.CursorX, true));
    }

    /// <summary>
    /// What a recorded key becomes this tab's way: the same carriage return a broadcast sends,
    /// so the text recorded is the text that types out.
    /// </summary>
    public static string Typed(string data) => MultiExec.ForBroadcast(data);
}
