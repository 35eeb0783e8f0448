using System.Text.Json.Serialization;

namespace Priritro.Core.Sessions;

/// Informations d'identification. Le mot de passe n'est jamais l'un de ces champs : il est rangé dans
/// la cave, sous la clé de cet identifiant.
public sealed class Credential
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("domain")] public string Domain { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";

    /// <summary>
    /// Both set gives "Name - Username"; otherwise whichever of the two is set.
    /// </summary>
    [JsonIgnore] public string Label => Name.Length != 0 ? Username.Length != 0 ? $"{Name} - {Username}" : Name : Username;

    /// <summary>
    /// JSON properties this class does not know land here and are written back on the next save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
