using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Settings;

/// The result of assigning a shortcut to an action. Refusal is None when it is assigned.
public sealed record ShortcutOutcome(ShortcutRefusal Refusal, ShortcutAction? Owner = null)
{
    public bool Assigned => Refusal == ShortcutRefusal.None;
    /// <summary>
    /// One shared instance, returned by every successful Assign.
    /// </summary>
    public static readonly ShortcutOutcome Done = new(ShortcutRefusal.None);
}

/// <summary>
/// A per-action keyboard shortcut map: built-in shortcut id → combination.
/// Only the changes are stored, so new actions added later appear with their defaults.
/// </summary>
public sealed class ShortcutMap
{
    [JsonPropertyName("overrides")]
    public Dictionary<string, KeyCombo> Overrides { get; set; } = new();

    /// <summary>
    /// Actions whose combination has been removed. They have none: neither their default nor an old
    /// override applies. Separate from Overrides: removing an entry from Overrides would give the action
    /// back its default.
    /// </summary>
    [JsonPropertyName("cleared")]
    public List<string> Cleared { get; set; } = new();

    /// Any field this version does not know: kept so it is not lost.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// <summary>
    /// Cleared wins over any override and over the default. An override with ⌘, or with a key
    /// outside the allowed set, is ignored: {command: true, key: "k"} stored for keyManager yields
    /// Ctrl+Shift+K.
    /// </summary>
    public KeyCombo? Combo(ShortcutAction action)
    {
        if (Cleared.Contains(action.Id)) return null;
        // A combination this version cannot type from a Windows keyboard falls back to the default.
        return Overrides.TryGetValue(action.Id, out KeyCombo? ov) && ov is not null && ov.IsUsableOnWindows
            ? ov : action.DefaultCombo;
    }

    /// <summary>
    /// True for a removed combination as well as a changed one.
    /// </summary>
    public bool IsCustomized(ShortcutAction action) => Cleared.Contains(action.Id) || Overrides.ContainsKey(action.Id);

    [JsonIgnore]
    public bool IsDefault => Overrides.Count == 0 && Cleared.Count == 0;

    /// <summary>The action, other than <paramref name="excluding"/>, that already has this combination, or null.</summary>
    public ShortcutAction? Owner(KeyCombo combo, ShortcutAction? excluding = null) =>
        ShortcutAction.All.FirstOrDefault(a => a != excluding && Combo(a) is { } current && current.SameAs(combo));

    /// <summary>Combinations that can never be assigned: clipboard, select all, undo and redo, and the like.</summary>
    public static readonly IReadOnlyList<KeyCombo> Reserved =
    [
        KeyCombo.Of("c", ctrl: true), KeyCombo.Of("v", ctrl: true), KeyCombo.Of("x", ctrl: true),
        KeyCombo.Of("a", ctrl: true), KeyCombo.Of("z", ctrl: true), KeyCombo.Of("y", ctrl: true),
        KeyCombo.Of("z", ctrl: true, shift: true), KeyCombo.Of("c", ctrl: true, shift: true),
        KeyCombo.Of("v", ctrl: true, shift: true), KeyCombo.Of(",", ctrl: true), KeyCombo.Of("f4", alt: true),
    ];

    /// <summary>The editor's fixed keys: an editor shortcut cannot be rebound onto them.</summary>
    public static readonly IReadOnlyList<KeyCombo> EditorFixed =
    [
        KeyCombo.Of("/", ctrl: true),
        KeyCombo.Of("]", ctrl: true),
        KeyCombo.Of("[", ctrl: true),
        KeyCombo.Of("g", ctrl: true),
        KeyCombo.Of("k", ctrl: true),
        KeyCombo.Of("f3", ctrl: true),
        KeyCombo.Of("k", ctrl: true, shift: true),
    ];

    /// The keys Ctrl alone may take: the other Ctrl combinations stay with the shell.
    private static readonly HashSet<string> CtrlAloneKeys = ["tab", "=", "+", "-", "0"];

    /// <summary>Why a combination cannot be assigned to an action: none, or the reason to show.</summary>
    public static ShortcutRefusal Check(KeyCombo combo, ShortcutAction action)
    {
        // Order matters: the usable-key, reserved and AltGr checks come before the scope branch,
        // so no action, editor or not, can take Ctrl+C or Ctrl+Alt.
        if (!combo.IsUsableOnWindows) return ShortcutRefusal.UnusableKey;
        if (Reserved.Any(r => r.SameAs(combo))) return ShortcutRefusal.Reserved;
        // On most international layouts Ctrl+Alt is AltGr.
        if (combo.Ctrl && combo.Alt && !combo.Shift) return ShortcutRefusal.AltGr;
        if (action.Scope == ShortcutScope.Editor)
        {
            // Editor scope accepts Alt alone with any key. App scope limits Alt alone to function
            // keys.
            if (!combo.Ctrl && !combo.Alt) return ShortcutRefusal.NeedsModifier;
            if (EditorFixed.Any(r => r.SameAs(combo))) return ShortcutRefusal.EditorFixed;
            return ShortcutRefusal.None;
        }
        // App actions are refused too without Ctrl or Alt: Shift+F5 is NeedsModifier.
        if (!combo.Ctrl && !combo.Alt) return ShortcutRefusal.NeedsModifier;
        // Alt belongs to the prompt as well (word motions, deletion), so only function keys are accepted with it.
        if (combo.Alt && !combo.Ctrl)
            return KeyCombo.IsFunctionKey(combo.Key) ? ShortcutRefusal.None : ShortcutRefusal.ShellKey;
        // Ctrl alone stays free for the shell and the programs run in it, bar a few keys and the function keys.
        if (combo.Ctrl && !combo.Shift && !combo.Alt && !CtrlAloneKeys.Contains(combo.Key) && !KeyCombo.IsFunctionKey(combo.Key))
            return ShortcutRefusal.ShellKey;
        return ShortcutRefusal.None;
    }

    /// <summary>Assigns a combination: the refusal, or the action that already has that combination.</summary>
    public ShortcutOutcome Assign(KeyCombo combo, ShortcutAction action)
    {
        ShortcutRefusal refusal = Check(combo, action);
        if (refusal != ShortcutRefusal.None) return new(refusal);
        // Excluding the action itself lets it be given its current combination again. Owner goes
        // through Combo, so cleared actions own nothing. It compares with SameAs, so Ctrl++
        // conflicts with zoomIn.
        ShortcutAction? owner = Owner(combo, action);
        if (owner is not null) return new(ShortcutRefusal.Conflict, owner);
        // The action must leave Cleared first, or Combo would keep returning null despite the new
        // override.
        Cleared.Remove(action.Id);
        // Assigning the action's own default stores no override.
        if (action.DefaultCombo?.Equals(combo) == true) Overrides.Remove(action.Id);
        else Overrides[action.Id] = combo;
        return ShortcutOutcome.Done;
    }

    /// Removes the combination: the action has none until one is assigned again.
    public void Clear(ShortcutAction action)
    {
        Overrides.Remove(action.Id);
        // Only an action with a default needs an entry. Without a default, removing the override
        // already leaves the action unbound.
        if (action.DefaultCombo is not null && !Cleared.Contains(action.Id)) Cleared.Add(action.Id);
    }

    /// <summary>
    /// Back to the default, whether the combination was changed or removed.
    /// </summary>
    public void Reset(ShortcutAction action)
    {
        Overrides.Remove(action.Id);
        Cleared.Remove(action.Id);
    }
    public void ResetAll()
    {
        Overrides.Clear();
        Cleared.Clear();
    }

    /// <summary>The builtin shortcut a keystroke corresponds to, or null.</summary>
    public ShortcutAction? Find(IReadOnlyCollection<string> keyNames, bool ctrl, bool shift, bool alt, Func<ShortcutAction, bool> where)
    {
        // No key resolved, or AltGr: never a shortcut.
        if (keyNames.Count == 0 || (ctrl && alt && !shift)) return null;
        // The first match in All order wins. keyNames must be lower-case, as Key is: "F5" would
        // not match f5.
        foreach (ShortcutAction action in ShortcutAction.All)
        {
            if (!where(action)) continue;
            KeyCombo? combo = Combo(action);
            if (combo is not null && combo.Matches(keyNames, ctrl, shift, alt)) return action;
        }
        return null;
    }

    /// Bounds the stored entries and lower-cases the keys: used after reading a file.
    public ShortcutMap Normalized()
    {
        // A corrupted or hostile file must not add thousands of entries.
        Overrides = (Overrides ?? new())
            .Where(p => p.Key is { Length: > 0 and <= 64 } && p.Value is not null)
            .Take(256)
            .ToDictionary(p => p.Key, p => p.Value with { Key = (p.Value.Key ?? "").ToLowerInvariant() });
        // Distinct runs before Take, so up to 256 different ids survive. Ids longer than 64 are
        // dropped, as in Overrides.
        Cleared = (Cleared ?? new()).Where(c => c is { Length: > 0 and <= 64 }).Distinct().Take(256).ToList();
        // Changes this instance and returns it, so it can follow deserialization in one
        // expression.
        return this;
    }

    /// <summary>A copy, so the dialog works on it until it is saved.</summary>
    public ShortcutMap Clone() => new()
    {
        Overrides = new((Overrides ?? new())),
        Cleared = (Cleared ?? new()).ToList(),
        Extra = Extra is null ? null : new((System.Collections.Generic.IDictionary<string, JsonElement>)Extra),
    };
}
