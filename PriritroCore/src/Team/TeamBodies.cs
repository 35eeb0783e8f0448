using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Team;

/// <summary>Le contenu chiffré d'un fichier « members » : une version de la liste des membres d'un dossier.</summary>
public sealed class TeamMembersBody
{
    [JsonPropertyName("version")] [JsonRequired] public int Version { get; set; }
    [JsonPropertyName("epoch")] [JsonRequired] public int Epoch { get; set; }
    /// <summary>La version qui a ouvert l'époque en cours.</summary>
    [JsonPropertyName("epochStart")] [JsonRequired] public int EpochStart { get; set; }
    /// <summary>Quand cette version a été écrite, en millisecondes Unix.</summary>
    [JsonPropertyName("written")] [JsonRequired] public long Written { get; set; }
    [JsonPropertyName("folder")] [JsonRequired] public TeamFolderMeta Folder { get; set; } = null!;
    [JsonPropertyName("members")] [JsonRequired] public List<TeamMember> Members { get; set; } = [];
    [JsonPropertyName("removed")] [JsonRequired] public List<TeamRemovedMember> Removed { get; set; } = [];
    /// <summary>Le secret de la boîte du dossier sur le relais, 32 octets en hexadécimal.</summary>
    [JsonPropertyName("relay")] [JsonRequired] public string Relay { get; set; } = "";

    /// <summary>Le membre de cet identifiant, ou null.</summary>
    public TeamMember? Member(string id) => Members.FirstOrDefault(m => m.Id == id);

    /// <summary>Les propriétaires, dans l'ordre de la liste.</summary>
    [JsonIgnore] public List<TeamMember> Owners => Members.Where(m => m.Role == TeamRole.Owner).ToList();

    /// <summary>Le premier propriétaire de la liste.</summary>
    [JsonIgnore] public TeamMember? Owner => Members.FirstOrDefault(m => m.Role == TeamRole.Owner);

    /// <summary>
    /// La clé publique de signature d'un membre, ou d'un membre retiré (son journal reste lisible
    /// jusqu'à son départ) ; null si l'identifiant n'est pas connu ou que la clé ne se lit pas.
    /// </summary>
    public byte[]? SigningKey(string id) =>
        TeamHex.Decode(Member(id)?.Sign ?? Removed.FirstOrDefault(r => r.Id == id)?.Sign);
}

/// <summary>Le contenu chiffré d'un fichier « item » : une version d'une session, d'un identifiant ou d'un sous-dossier.</summary>
public sealed class TeamItemBody
{
    [JsonPropertyName("id")] [JsonRequired] public string Id { get; set; } = "";
    /// <summary><c>session</c>, <c>credential</c> ou <c>folder</c>.</summary>
    [JsonPropertyName("type")] [JsonRequired] public string Type { get; set; } = "";
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("data")] public JsonElement? Data { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    /// <summary>En millisecondes Unix ; chaque version dépasse la précédente.</summary>
    [JsonPropertyName("modified")] [JsonRequired] public long Modified { get; set; }
    /// <summary>Les champs qu'un client plus récent a ajoutés, gardés tels quels.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>Le contenu chiffré d'une demande de suppression du dossier.</summary>
public sealed class TeamDeletionBody
{
    [JsonPropertyName("v")] [JsonRequired] public int V { get; set; } = 1;
    [JsonPropertyName("time")] [JsonRequired] public long Time { get; set; }
}

/// <summary>Une entrée signée du journal d'un membre.</summary>
public sealed class TeamJournalPayload
{
    /// <summary>Longueur au-delà de laquelle un texte d'entrée est coupé à l'affichage.</summary>
    public const int MaximumText = 200;

    [JsonPropertyName("seq")] [JsonRequired] public int Seq { get; set; }
    /// <summary>SHA-256 hexadécimal de l'entrée précédente de l'auteur, 64 zéros pour la première.</summary>
    [JsonPropertyName("prev")] [JsonRequired] public string Prev { get; set; } = "";
    [JsonPropertyName("time")] [JsonRequired] public long Time { get; set; }
    [JsonPropertyName("action")] [JsonRequired] public string Action { get; set; } = "";
    /// <summary>La version des membres sous laquelle l'entrée a été écrite.</summary>
    [JsonPropertyName("mv")] [JsonRequired] public int Mv { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("item")] public string? Item { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("target")] public string? Target { get; set; }
    [JsonPropertyName("targetName")] public string? TargetName { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("rights")] public List<string>? Rights { get; set; }
    /// <summary>Les dernières entrées connues des autres membres : id → ancre.</summary>
    [JsonPropertyName("anchors")] public Dictionary<string, TeamAnchor>? Anchors { get; set; }

    /// <summary>Une copie dont les textes venus d'un autre membre tiennent dans <see cref="MaximumText"/>.</summary>
    public TeamJournalPayload Bounded()
    {
        static string? Cut(string? text) => text is { Length: > MaximumText } ? text[..MaximumText] : text;
        var copy = (TeamJournalPayload)MemberwiseClone();
        copy.Action = Cut(Action)!;
        copy.Platform = Cut(Platform);
        copy.Item = Cut(Item);
        copy.Name = Cut(Name);
        copy.Target = Cut(Target);
        copy.TargetName = Cut(TargetName);
        copy.Role = Cut(Role);
        return copy;
    }
}
