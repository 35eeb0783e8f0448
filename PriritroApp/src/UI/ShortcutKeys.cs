using System.Windows.Input;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

/// <summary>The bridge between WPF key events and a <see cref="KeyCombo"/>: the names a WPF Key has on our keyboard, how a pressed key is recorded, and how the menu and the event handler find an action for a keystroke.</summary>
internal static class ShortcutKeys
{
    // A WPF Key names the layout position, not the character, so punctuation is named
    // by what the key prints on the current layout.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);

    /// <summary>What the key prints without shift, for the punctuation a Western layout types.</summary>
    private static char Unshifted(Key key)
    {
        int vk = KeyInterop.VirtualKeyFromKey(key);
        // Map type 2 asks for the unshifted character of the virtual key. The mask drops the high
        // dead-key flag, and a result of 0 means the key has no character.
        return vk == 0 ? '\0' : char.ToLowerInvariant((char)(MapVirtualKeyW((uint)vk, 2) & 0x7fff));
    }

    /// <summary>The names a key answers to. The first one is what a new recording stores; a digit key also answers to what it prints when that differs.</summary>
    public static IReadOnlyList<string> Names(Key key)
    {
        // Letters and number-pad digits are named by their Key value, whatever the layout prints.
        // For example, Key.C is "c".
        if (key >= Key.A && key <= Key.Z)
        {
            return [((char)('a' + key - Key.A)).ToString()];
        }

        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            return [((char)('0' + key - Key.NumPad0)).ToString()];
        }

        if (key >= Key.F1 && key <= Key.F24)
        {
            // F1 to F24 are consecutive in the enum, so Key.F5 gives "f5".
            return ["f" + (key - Key.F1 + 1)];
        }

        switch (key)
        {
            case Key.Tab:
                return ["tab"];

            // The number-pad operators get fixed names before the layout lookup.
            case Key.Add:
                return ["+"];

            case Key.Subtract:
                return ["-"];

            case Key.Divide:
                return ["/"];
        }

        char unshifted = Unshifted(key);
        // Only characters in this list count. Any other character gives no printed name.
        string? printed = unshifted != '\0' && @"abcdefghijklmnopqrstuvwxyz0123456789[]\;',./-=+`".Contains(unshifted) ? unshifted.ToString() : null;
        if (key is >= Key.D0 and <= Key.D9)
        {
            string digit = ((char)('0' + key - Key.D0)).ToString();
            // If a digit key prints something else unshifted, for example "&", the result is ["1",
            // "&"]. A recording stores "1", and matching accepts either.
            return printed is not null && printed != digit ? [digit, printed] : [digit];
        }

        // An empty list means the key has no name, so Recorded returns null for it.
        return printed is not null ? [printed] : [];
    }

    /// <summary>The record for a physically pressed key; a key with no name is no key.</summary>
    public static KeyCombo? Recorded(Key key, ModifierKeys modifiers)
    {
        IReadOnlyList<string> names = Names(key);
        // Only Control, Shift and Alt are stored. The Windows key is dropped from a recording.
        return names.Count < 1 ? null : KeyCombo.Of(names[0], modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Alt));
    }

    /// <summary>True for the keys that only make up a shortcut together with another key.</summary>
    public static bool IsModifier(Key key)
    {
        // ImeProcessed, System and DeadCharProcessed are what WPF reports in place of the real
        // key, so they are treated like modifiers here.
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.ImeProcessed or Key.System or Key.DeadCharProcessed;
    }

    /// <summary>The action a keystroke calls, if any.</summary>
    public static ShortcutAction? Find(ShortcutMap map, Key key, ModifierKeys modifiers, Func<ShortcutAction, bool>? where)
    {
        // All of the key's names are passed, so a digit key matches under its digit or under what
        // it prints.
        return map.Find(Names(key), modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Alt), where);
    }

    /// <summary>How an action's keystroke is written, null when it has none.</summary>
    public static string? Text(ShortcutMap map, ShortcutAction action)
    {
        return map.Combo(action)?.Display;
    }

    /// <summary>The readable form joined behind a menu label.</summary>
    public static string WithShortcut(string label, ShortcutMap map, ShortcutAction action)
    {
        string? text = Text(map, action);
        return text is null ? label : label + " (" + text + ")";
    }
}
