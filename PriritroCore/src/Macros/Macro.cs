using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Localization;
using Priritro.Core.Tunnels;
using TextL = Priritro.Core.Localization.L;

namespace Priritro.Core.Macros;

/// <summary>
/// A recorded action — either text to send into a session, or a pause.
/// </summary>
public sealed class MacroStep
{
    /// <summary>
    /// Every new step gets its own identity; Duplicate gives copied steps fresh ones so the two
    /// macros share none.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("kind")]
    public MacroStepKind Kind { get; set; }

    /// <summary>The text to send to the shell. Only meaningful for <see cref="MacroStepKind.Text"/>.</summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    /// <summary>
    /// Read only for Sleep steps. FromJson raises a negative stored value to 0.
    /// </summary>
    [JsonPropertyName("milliseconds")]
    public int Milliseconds { get; set; }

    /// <summary>Unknown keys and the newer variants of the step union, kept so an edit never drops them.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static MacroStep OfText(string text) =>
        new() { Kind = MacroStepKind.Text, Text = text };

    public static MacroStep OfSleep(int milliseconds) =>
        new() { Kind = MacroStepKind.Sleep, Milliseconds = milliseconds };

    /// <summary>What the list shows for this step.</summary>
    [JsonIgnore]
    public string Display => Kind == MacroStepKind.Sleep
        ? TextL.F("Pause %lld ms", Milliseconds)
        : MacroText.Readable(Text);

    public MacroStep Clone()
    {
        // Text is an immutable string and Id a value, so the memberwise copy is enough for them;
        // Extra gets its own dictionary so adding or removing keys on one side leaves the other
        // alone.
        var clone = (MacroStep)MemberwiseClone();
        clone.Extra = Extra == null ? null : new Dictionary<string, JsonElement>(Extra);
        return clone;
    }
}

/// <summary>
/// An ordered list of text to send and pauses to play into a running session —
/// the answer to a shell that is slow to come up, or a prompt that wants the same
/// fifteen lines every time.
/// </summary>
/// <remarks>
/// A macro is stored whole in the vault, as every other sensitive item is, because
/// a macro is exactly what someone scripts a password through and then forgets.
/// </remarks>
public sealed class Macro
{
    /// <summary>
    /// MacroStore reads a creation time back out of this identity with TunnelStore.CreatedAt to
    /// order its list.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = TunnelStore.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("steps")]
    public List<MacroStep> Steps { get; set; } = [];

    /// <summary>Unknown keys, so a newer build's fields survive an older build saving the vault.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>How long the whole macro takes, in milliseconds.</summary>
    [JsonIgnore]
    public long Duration => Steps.Where(s => s.Kind == MacroStepKind.Sleep)
        .Sum(s => (long)s.Milliseconds);

    /// <summary>How many actions it has, as the list shows it. French leaves zero singular, English does not.</summary>
    [JsonIgnore]
    public string StepCountText => TextL.F("%lld étape%@", Steps.Count,
        (TextL.IsFrench ? Steps.Count > 1 : Steps.Count != 1) ? "s" : "");

    public Macro Clone()
    {
        var clone = (Macro)MemberwiseClone();
        // Steps are cloned one by one, so editing the copy's steps never reaches the instance the
        // store holds.
        clone.Steps = Steps.Select(s => s.Clone()).ToList();
        clone.Extra = Extra == null ? null : new Dictionary<string, JsonElement>(Extra);
        return clone;
    }

    /// <summary>A copy with a fresh identity, for "Duplicate".</summary>
    public Macro Duplicate()
    {
        var copy = Clone();
        // A new macro identity makes Upsert add the duplicate instead of replacing the original.
        copy.Id = TunnelStore.NewId();
        copy.Name = Name + TextL.T(" (copie)");
        foreach (var step in copy.Steps) step.Id = Guid.NewGuid();
        return copy;
    }

    /// <summary>Scales every pause by <paramref name="factor"/> — the same script, slower or faster.</summary>
    public void ScaleSleeps(double factor)
    {
        // Truncated, then clamped before the cast, so a huge factor stops at int.MaxValue and a
        // negative one gives 0. For example, 1500 ms × 1.5 is 2250 ms, and 1000 ms × 0.3333 is 333
        // ms.
        foreach (var step in Steps.Where(s => s.Kind == MacroStepKind.Sleep))
            step.Milliseconds = (int)Math.Clamp(Math.Truncate(step.Milliseconds * factor),
                0, int.MaxValue);
    }

    /// <summary>The form the vault stores it in.</summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Sessions.Session.Json);

    public static Macro FromJson(ReadOnlySpan<byte> json)
    {
        // A document that is the JSON literal null deserializes to null and is rejected here.
        var macro = JsonSerializer.Deserialize<Macro>(json, Sessions.Session.Json)
            ?? throw new JsonException("Macro vide.");
        // Explicit nulls in the document override the initializers, so they are put back to empty
        // values.
        macro.Name ??= "";
        macro.Steps ??= [];
        // A null entry in the steps array makes the whole macro unreadable rather than being
        // dropped.
        if (macro.Steps.Any(s => s == null)) throw new JsonException("Étape vide.");
        foreach (var step in macro.Steps)
        {
            step.Text ??= "";
            step.Milliseconds = Math.Max(0, step.Milliseconds);
        }

        return macro;
    }
}
