using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Priritro.Core.Settings;

using Priritro.Core.Localization;
using System.Text.Json.Serialization;

/// <summary>
/// A keyboard shortcut: an optional combination of modifiers plus a key.
///
/// The fields are lowercase (`command`, `control`, `option`, `shift`) in the stored shortcut map.
/// </summary>
public sealed record KeyCombo
{
    /// <summary>
    /// Used when reading JSON. Unlike Of, it leaves the key as written, so Normalized lower-cases
    /// it after a file is read.
    /// </summary>
    public KeyCombo() { }

    /// <summary>The key, in lower case: a character of <see cref="AllowedCharacters"/>, `tab`, or a function key «f1» to «f24».</summary>
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    /// <summary>⌘ on macOS. A combination that uses it cannot be typed on Windows.</summary>
    [JsonPropertyName("command")]
    public bool Command { get; init; }

    [JsonPropertyName("shift")]
    public bool Shift { get; init; }

    /// <summary>Option on macOS, Alt on Windows: it is the same key, under its local name.</summary>
    [JsonPropertyName("option")]
    public bool Option { get; init; }

    [JsonPropertyName("control")]
    public bool Control { get; init; }

    /// <summary>Any field this version does not know: kept so it is not lost.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// Lower-cases the key, because IsAllowedKey, IsFunctionKey and Matches compare against
    /// lower-case names: Of("F5") stores "f5". Command is never set here.
    /// </summary>
    public static KeyCombo Of(string key, bool ctrl = false, bool shift = false, bool alt = false) =>
        new() { Key = key.ToLowerInvariant(), Control = ctrl, Shift = shift, Option = alt };

    /// <summary>
    /// Aliases under the Windows names. JSON ignores them so they are not written beside control
    /// and option.
    /// </summary>
    [JsonIgnore] public bool Ctrl => Control;
    [JsonIgnore] public bool Alt => Option;

    /// <summary>The keys a shortcut can be built on.</summary>
    public const string AllowedCharacters = "abcdefghijklmnopqrstuvwxyz0123456789[]\\;',./-=+`";

    /// <summary>True if the key is usable in a shortcut.</summary>
    public static bool IsAllowedKey(string? key) =>
        key is { Length: 1 } && AllowedCharacters.Contains(key[0])
        || key == "tab"
        || IsFunctionKey(key);

    /// <summary>True for «f1» to «f24», the function keys.</summary>
    public static bool IsFunctionKey(string? key) =>
        key is { Length: >= 2 and <= 3 } && key[0] == 'f'
            && int.TryParse(key.AsSpan(1), out int n) && n is >= 1 and <= 24
            && key[1] != '0'; // "f01" is not a key

    /// <summary>True for a single letter.</summary>
    [JsonIgnore]
    public bool IsLetter => Key is { Length: 1 } && Key[0] is >= 'a' and <= 'z';

    /// <summary>True if the key works from a Windows keyboard: a <see cref="Command"/> shortcut has no key on Windows.</summary>
    [JsonIgnore]
    public bool IsUsableOnWindows => !Command && IsAllowedKey(Key);

    /// <summary>ctrl+= and ctrl++ are the same shortcut: on almost every layout it is the zoom-in key.</summary>
    private static string Canonical(string key) => key == "+" ? "=" : key;

    /// <summary>Same shortcut, treating + and = as one key.</summary>
    public bool SameAs(KeyCombo other) =>
        Command == other.Command && Shift == other.Shift && Option == other.Option && Control == other.Control
        && Canonical(Key) == Canonical(other.Key);

    /// <summary>True if the keystroke is exactly this shortcut.</summary>
    public bool Matches(IEnumerable<string> keyNames, bool ctrl, bool shift, bool alt) =>
        IsUsableOnWindows && Control == ctrl && Shift == shift && Option == alt
        && keyNames.Any(n => Canonical(n) == Canonical(Key));

    /// <summary>Its parts: ⌘, then Ctrl, then Shift, then Alt, then the key.</summary>
    public IReadOnlyList<string> Parts()
    {
        // The order is fixed, so a combination always displays the same way. Of("tab", ctrl: true,
        // shift: true) gives Ctrl, the localized Shift name, then Tab.
        List<string> parts = [];
        if (Command) parts.Add("⌘");
        if (Control) parts.Add("Ctrl");
        if (Shift) parts.Add(L.T("Maj"));
        if (Option) parts.Add("Alt");
        parts.Add(KeyLabel(Key));
        return parts;
    }

    [JsonIgnore]
    public string Display => string.Join("+", Parts());

    /// <summary>
    /// A hyphen is shown as a minus sign. Any other key is upper-cased, so "f5" reads F5 and "[" is
    /// unchanged.
    /// </summary>
    public static string KeyLabel(string key) => key switch
    {
        "tab" => "Tab",
        "-" => "−",
        _ when IsFunctionKey(key) => key.ToUpperInvariant(),
        _ => key.ToUpperInvariant()
    };

    /// <summary>Equal when the key and the modifiers are: <see cref="Extra"/> is not compared.</summary>
    public bool Equals(KeyCombo? other) =>
        other is not null && Key == other.Key && Command == other.Command && Shift == other.Shift
        && Option == other.Option && Control == other.Control;

    /// <summary>
    /// Hashes the same fields Equals compares. Equality is exact: Ctrl+= and Ctrl++ are unequal
    /// here, though SameAs treats them as one.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, Command, Shift, Option, Control);
}
