using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Sessions;

/// Une session enregistrée : où et comment se connecter. Le mot de passe n'y est jamais : il est
/// rangé dans le coffre, sous l'identifiant de <see cref="CredentialId"/>.
public sealed class Session
{
    /// <summary>
    /// The JSON options every stored model shares: enums are written as their camel-case name
    /// (<c>"ssh"</c>, <c>"virtualHosted"</c>), the names <c>S3Options.FromJson</c> reads.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("type")] public SessionType Type { get; set; } = SessionType.Ssh;
    /// <summary>Chemin du dossier, « » à la racine.</summary>
    [JsonPropertyName("folder")] public string Folder { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; } = 22;
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("ssh")] public SshOptions Ssh { get; set; } = new();
    [JsonPropertyName("terminal")] public TerminalOptions Terminal { get; set; } = new();
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("lastUsed")] public DateTimeOffset? LastUsed { get; set; }
    [JsonPropertyName("credentialID")] public Guid? CredentialId { get; set; }
    [JsonPropertyName("startupMacroID")] public Guid? StartupMacroId { get; set; }
    /// <summary>Secondes entre l'ouverture et la macro de démarrage.</summary>
    [JsonPropertyName("startupMacroDelay")] public double StartupMacroDelay { get; set; } = 2;
    /// <summary>Symbole choisi pour la session ; null = celui de son type.</summary>
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    /// <summary>Teinte choisie (« blue ») ; null = celle de son type.</summary>
    [JsonPropertyName("iconTint")] public string? IconTint { get; set; }

    /// <summary>
    /// JSON properties this class does not know (<c>rdp</c>, <c>ftpSecure</c>, <c>s3</c>, ...) land
    /// here and are written back on the next save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>The name, or the host when it has none.</summary>
    [JsonIgnore] public string DisplayName => Name.Trim().Length != 0 ? Name : Host;

    /// <summary>The title of the session's tab: its display name, or its type when that is empty.</summary>
    [JsonIgnore] public string TabTitle => DisplayName.Length != 0 ? DisplayName : SessionTypeInfo.Label(Type);

    /// <summary>A new session of <paramref name="type"/> in <paramref name="folder"/>, on its type's default port.</summary>
    public static Session New(SessionType type, string folder) => new()
    {
        Type = type,
        Folder = folder,
        Port = SessionTypeInfo.DefaultPort(type),
    };

    public static Session FromJson(ReadOnlySpan<byte> json)
        => JsonSerializer.Deserialize<Session>(json, Json) ?? throw new JsonException("Session vide.");

    public static Session FromJson(byte[] json) => FromJson((ReadOnlySpan<byte>)json);

    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>A deep copy, through JSON, so no option object is shared.</summary>
    public Session Clone() => FromJson(ToJson());
}

/// Options SSH (et des types qui lancent OpenSSH) d'une session.
public sealed class SshOptions
{
    /// <summary>Hôtes de rebond, séparés par des virgules (<c>-J</c>).</summary>
    [JsonPropertyName("jumpHost")] public string JumpHost { get; set; } = "";
    [JsonPropertyName("privateKeyPath")] public string PrivateKeyPath { get; set; } = "";
    /// <summary>Options OpenSSH ajoutées telles quelles à la ligne de commande.</summary>
    [JsonPropertyName("extraArguments")] public string ExtraArguments { get; set; } = "";
    [JsonPropertyName("agentForwarding")] public bool AgentForwarding { get; set; }
    [JsonPropertyName("x11Forwarding")] public bool X11Forwarding { get; set; }
    [JsonPropertyName("compression")] public bool Compression { get; set; }
    /// <summary>Commande lancée à la connexion (sur ce PC pour un terminal local).</summary>
    [JsonPropertyName("remoteCommand")] public string RemoteCommand { get; set; } = "";
    /// <summary>0 = pas de keepalive propre à la session.</summary>
    [JsonPropertyName("keepAliveSeconds")] public int KeepAliveSeconds { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public SshOptions Clone()
        => JsonSerializer.Deserialize<SshOptions>(JsonSerializer.SerializeToUtf8Bytes(this, Session.Json), Session.Json)!;
}

/// Apparence du terminal propre à une session ; null = le réglage global.
public sealed class TerminalOptions
{
    [JsonPropertyName("fontName")] public string? FontName { get; set; }
    [JsonPropertyName("fontSize")] public double? FontSize { get; set; }
    [JsonPropertyName("theme")] public string? Theme { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
