namespace Priritro.Core.Settings;

/// Why a key combination was not assigned to an action (<see cref="ShortcutOutcome"/>).
public enum ShortcutRefusal
{
    None,
    /// <summary>Another action already has it (<see cref="ShortcutOutcome.Owner"/>).</summary>
    Conflict,
    /// <summary>Windows or the app keeps it for itself.</summary>
    Reserved,
    /// <summary>The shell needs it (Ctrl+C, Ctrl+D, ...).</summary>
    ShellKey,
    NeedsModifier,
    /// <summary>A key that Windows cannot deliver as a shortcut.</summary>
    UnusableKey,
    /// <summary>Ctrl+Alt is AltGr on many keyboards: it types characters.</summary>
    AltGr,
    /// <summary>An editing key of the editor that cannot move.</summary>
    EditorFixed,
}

/// Where a shortcut acts: the whole app, or only the text editor.
public enum ShortcutScope
{
    App,
    Editor,
}
