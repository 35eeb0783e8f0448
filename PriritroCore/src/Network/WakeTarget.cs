/*
 * A machine to wake, stored as JSON; FromJson normalizes the fields after deserializing and
 * rejects entries that cannot be used.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Sessions;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.Core.Network;

public sealed class WakeTarget
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = TunnelStore.NewId();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("mac")]
    public string Mac { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>Adresse de diffusion. Vide pour passer par les interfaces locales.</summary>
    [JsonPropertyName("broadcast")]
    public string Broadcast { get; set; } = "";

    [JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : Mac;

    public byte[] ToJson()
        => JsonSerializer.SerializeToUtf8Bytes(this, Session.Json);

    public static WakeTarget FromJson(ReadOnlySpan<byte> json)
    {
        var target = JsonSerializer.Deserialize<WakeTarget>(json, Session.Json)
            ?? throw new JsonException("Machine vide.");

        // A JSON null can overwrite the initializers, so each string is reset to empty; the name
        // is cut to 200 UTF-16 units, host and broadcast are trimmed.
        target.Name = Limit(target.Name ?? "", 200);
        target.Host = (target.Host ?? "").Trim();
        target.Broadcast = (target.Broadcast ?? "").Trim();
        target.Mac ??= "";

        // These throw FormatException, one of the types WakeOnLanStore catches to count an
        // unreadable entry; limits apply after trimming, so a 65-character broadcast is rejected.
        if (WakeOnLan.ParseMac(target.Mac) is null)
            throw new FormatException("Adresse MAC illisible.");

        if (target.Host.Length > 255 || target.Broadcast.Length > 64)
            throw new FormatException("Valeur trop longue.");

        return target;
    }

    private static string Limit(string text, int max)
        => text.Length <= max ? text : text[..max];
}
