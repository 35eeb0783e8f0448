using System.Text.Json;
using System.Text.Json.Nodes;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>Reads and writes the RDP client options a session carries, out of its <see
/// cref="Session.Extra"/> bag. One place names the <c>rdp</c> key and its keys, for
/// everything that shares a session with another app: a byte-for-byte round trip (the MSRDP
/// import), the options sheet, the editor, and the archive.</summary>
public static class RdpJson
{
    /// <summary>The <see cref="Session.Extra"/> key the object is stored under, the one the
    /// rdp:// driver reads.</summary>
    public const string Key = "rdp";

    /// <summary>The client's settings on, each under its own key, in the order the view
    /// groups them. What a new session, and a session with nothing valid stored, carries.
    /// Lookup keys (<c>loadBalanceInfo</c>, <c>hyperVMachineID</c>) and the gateway host are
    /// seeded with empty values.</summary>
    public static JsonObject Defaults() => new()
    {
        ["adminConsole"] = false,
        ["allowLegacySecurity"] = false,
        ["audio"] = "local",
        ["autoReconnect"] = true,
        ["commandAsControl"] = true,
        ["domain"] = "",
        ["entraID"] = false,
        ["fullScreen"] = false,
        ["gateway"] = "",
        ["gatewayDomain"] = "",
        ["gatewayMode"] = "always",
        ["gatewaySeparateCredentials"] = false,
        ["gatewayUser"] = "",
        ["hyperVMachineID"] = "",
        ["loadBalanceInfo"] = "",
        ["multiMonitor"] = false,
        ["redirectClipboard"] = true,
        ["redirectDrives"] = false,
        ["redirectPrinters"] = false,
        ["redirectSmartCards"] = false,
        ["resolution"] = "fitWindow",
        ["restrictedAdmin"] = false,
        ["retina"] = false,
        ["sharedFolders"] = new JsonArray(),
        ["smoothGraphics"] = true,
        ["startDirectory"] = "",
        ["startProgram"] = "",
        ["useNLA"] = true,
    };

    /// <summary>The object under <c>rdp</c> in one session, null when it has none (or its
    /// value isn't an object).</summary>
    public static JsonObject? Read(Session session)
    {
        // Extra is null on a session that never stored anything. A string or array under the key
        // reads as none, the same as a missing key.
        if (session.Extra is not null
            && session.Extra.TryGetValue(Key, out var element)
            && element.ValueKind == JsonValueKind.Object)
        {
            // Parsed again from the raw text, so the caller gets a mutable tree of its own. Edits
            // to it reach the session only through Write.
            return JsonNode.Parse(element.GetRawText()) as JsonObject;
        }
        return null;
    }

    /// <summary>The stored object, or the client's defaults when there is none, the fields a
    /// session that never stored any would have shown already filled in.</summary>
    public static JsonObject ReadOrDefault(Session session) => Read(session) ?? Defaults();

    /// <summary>Store the object back under its key, through the same canonical element form
    /// every other source uses, so its keys are written the way they arrived.</summary>
    public static void Write(Session session, JsonObject rdp)
    {
        // The bag is created on the first write. An existing one keeps its other keys.
        session.Extra ??= new Dictionary<string, JsonElement>();
        // Replaces whatever was stored under the key, valid or not. The element holds its own
        // copy, so later edits to the node don't reach the session.
        session.Extra[Key] = JsonSerializer.SerializeToElement(rdp)!;
    }

    /// <summary>One setting as a bool. True only for a real JSON true; false for anything
    /// else, however it arrived (a hand-edited or third-party archive may carry a "1").</summary>
    public static bool Bool(JsonObject rdp, string key)
        => rdp[key] is JsonValue { } v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>One setting as a string, "" when it is missing or isn't one.</summary>
    public static string Text(JsonObject rdp, string key)
        => rdp[key] is JsonValue { } v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : "";

    /// <summary>The entries of an array of strings, in document order; others skipped.
    /// Empty for a list that is missing or the wrong shape. Lengths are the caller's
    /// business.</summary>
    public static IEnumerable<string> Texts(JsonObject rdp, string key)
        => rdp[key] is JsonArray{ } array
            ? array.OfType<JsonValue>()
                .Where(v => v.GetValueKind() == JsonValueKind.String)
                .Select(v => v.GetValue<string>())
            : [];
}
