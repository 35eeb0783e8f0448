using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Settings;

/// <summary>
/// One file-opening destination : built-in viewer/editor, the system default
/// program, or a chosen app. Records the kind and, for <see cref="App"/>, its path.
/// </summary>
public sealed class FileOpenChoice
{
    /// <summary>
    /// These strings are the stored values of Kind. Normalized accepts only these three for the
    /// default choice.
    /// </summary>
    public const string BuiltIn = "builtIn";
    public const string SystemDefault = "system";
    public const string App = "app";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = BuiltIn;

    /// <summary>Executable path, only meaningful when <see cref="Kind"/> is <see cref="App"/>.</summary>
    [JsonPropertyName("appPath")]
    public string? AppPath { get; set; }

    /// <summary>
    /// Keeps JSON properties this class doesn't declare, so they are written back on save instead
    /// of being lost.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public FileOpenChoice Clone()
    {
        // MemberwiseClone would share the Extra dictionary, so it is replaced with a copy.
        // Changing the clone's extras then leaves the original untouched.
        FileOpenChoice copy = (FileOpenChoice)MemberwiseClone();
        copy.Extra = Extra is null ? null : new Dictionary<string, JsonElement>(Extra);
        return copy;
    }
}

/// <summary>
/// The user's remembered file-opening destinations: one choice for every
/// extension (<see cref="DefaultChoice"/>), extendable with per-extension overrides
/// (<see cref="Rules"/>), together with whether the files-asked question has been
/// answered at least once (hasChosen).
/// </summary>
public sealed class FileOpenPolicy
{
    [JsonPropertyName("hasChosen")]
    public bool HasChosen { get; set; }

    [JsonPropertyName("defaultChoice")]
    public FileOpenChoice DefaultChoice { get; set; } = new();

    [JsonPropertyName("rules")]
    public Dictionary<string, FileOpenChoice> Rules { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Cleans obviously inconsistent values in place and returns this instance: a missing
    /// or unknown default destination kind falls back to the built-in one.
    /// </summary>
    public FileOpenPolicy Normalized()
    {
        // A JSON "defaultChoice": null overrides the initializer, so null is possible after
        // reading.
        DefaultChoice ??= new FileOpenChoice();
        // Only the default choice's kind is checked here; rule values are left as read.
        if (DefaultChoice.Kind is not (FileOpenChoice.BuiltIn or FileOpenChoice.SystemDefault or FileOpenChoice.App))
            DefaultChoice = new FileOpenChoice();
        // As with DefaultChoice, "rules": null in the JSON leaves this null despite the
        // initializer.
        Rules ??= [];
        // Migrate values written by older versions on read.
        Editor.FileOpenRules.MigrateFromOlderVersion(this);
        return this;
    }

    public FileOpenPolicy Clone()
    {
        FileOpenPolicy copy = (FileOpenPolicy)MemberwiseClone();
        // Tolerates nulls so a policy can be cloned before Normalized has run. Each rule is cloned
        // too, so editing the copy never changes the original's choices.
        copy.DefaultChoice = (DefaultChoice ?? new FileOpenChoice()).Clone();
        copy.Rules = (Rules ?? []).ToDictionary(r => r.Key, r => r.Value.Clone());
        copy.Extra = Extra is null ? null : new Dictionary<string, JsonElement>(Extra);
        return copy;
    }
}
