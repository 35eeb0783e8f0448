using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Priritro.Core.Sessions;

namespace Priritro.Core.Vnc;

/// <summary>Per-session options for opening a VNC server, kept in
/// <see cref="Session.Extra"/>. Unknown keys inside the section are
/// ignored.</summary>
public sealed class VncOptions
{
    /// <summary>The <c>Session.Extra</c> key this lives under.</summary>
    public const string Key = "vnc";

    /// <summary>How the remote screen is placed in the client window.</summary>
    public VncViewMode View { get; set; } = VncViewMode.Fit;

    /// <summary>JPEG quality hint 0-9. Higher is sharper but heavier.</summary>
    public int Quality { get; set; } = 6;

    /// <summary>Compression hint 0-9. Higher trades server CPU for bandwidth.</summary>
    public int Compression { get; set; } = 2;

    /// <summary>Send no input to the server; watch only.</summary>
    public bool ViewOnly { get; set; }

    /// <summary>Refuse to connect unless the connection is encrypted.</summary>
    public bool RequireEncryption { get; set; }

    /// <summary>
    /// Starts from the defaults and reads each key on its own, so a missing, mistyped or
    /// out-of-range key keeps its default instead of failing the whole section.
    /// </summary>
    public static VncOptions Read(Session session)
    {
        var options = new VncOptions();
        if (session.Extra == null
            || !session.Extra.TryGetValue(Key, out var section)
            || section.ValueKind != JsonValueKind.Object)
        {
            return options;
        }

        // Re-parsed into a node tree so keys can be looked up by name; the object-kind check above
        // means this normally succeeds.
        if (JsonNode.Parse(section.GetRawText()) is not JsonObject json)
        {
            return options;
        }

        // Any unrecognised view name falls back to Fit.
        if (json["view"] is JsonValue view && view.GetValueKind() == JsonValueKind.String)
        {
            options.View = view.GetValue<string>() switch
            {
                "real" => VncViewMode.Real,
                "resize" => VncViewMode.Resize,
                _ => VncViewMode.Fit,
            };
        }

        // A fraction or a number outside int keeps the default; an int is clamped, so 12 becomes 9
        // and -3 becomes 0.
        if (json["quality"] is JsonValue quality
            && quality.GetValueKind() == JsonValueKind.Number
            && quality.TryGetValue<int>(out var qualityValue))
        {
            options.Quality = Math.Clamp(qualityValue, 0, 9);
        }

        if (json["compression"] is JsonValue compression
            && compression.GetValueKind() == JsonValueKind.Number
            && compression.TryGetValue<int>(out var compressionValue))
        {
            options.Compression = Math.Clamp(compressionValue, 0, 9);
        }

        // Only a JSON true sets this; false, "true" or a missing key leave it false.
        if (json["viewOnly"] is JsonValue viewOnly && viewOnly.GetValueKind() == JsonValueKind.True)
        {
            options.ViewOnly = true;
        }

        if (json["requireEncryption"] is JsonValue requireEncryption
            && requireEncryption.GetValueKind() == JsonValueKind.True)
        {
            options.RequireEncryption = true;
        }

        return options;
    }

    /// <summary>Replace this option set inside the session's
    /// <see cref="Session.Extra"/>, leaving unrelated sections alone.</summary>
    public void Write(Session session)
    {
        var section = new JsonObject
        {
            ["view"] = ViewName(View),
            ["quality"] = Quality,
            ["compression"] = Compression,
            ["viewOnly"] = ViewOnly,
        };
        // Written only when set; Read treats absence as false, so the value survives a round trip.
        if (RequireEncryption)
        {
            section["requireEncryption"] = true;
        }

        session.Extra ??= [];
        // The whole section is replaced, so keys Read ignores are dropped from it.
        session.Extra[Key] = JsonSerializer.SerializeToElement(section, (JsonSerializerOptions?)null);
    }

    /// <summary>
    /// Must stay the inverse of the names Read accepts; an undefined enum value is written as
    /// "fit".
    /// </summary>
    public static string ViewName(VncViewMode mode) => mode switch
    {
        VncViewMode.Real => "real",
        VncViewMode.Resize => "resize",
        _ => "fit",
    };
}
