using System.Text.Json.Serialization;

namespace Priritro.Core.Team;

/// <summary>Point d'ancrage du journal : numéro de séquence et empreinte.</summary>
public sealed record TeamAnchor
{
	/// <summary>
	/// Both fields are required, so a partial anchor fails to deserialize.
	/// </summary>
	[JsonPropertyName("seq")] [JsonRequired] public required int Seq { get; init; }
	[JsonPropertyName("hash")] [JsonRequired] public required string Hash { get; init; }
}

/// <summary>Trace d'un membre retiré. Ses clés publiques sont recopiées avec son rôle et ses droits.</summary>
public sealed record TeamRemovedMember
{
	[JsonPropertyName("id")] [JsonRequired] public required string Id { get; init; }
	[JsonPropertyName("name")] [JsonRequired] public required string Name { get; init; }
	[JsonPropertyName("enc")] [JsonRequired] public required string Enc { get; init; }
	[JsonPropertyName("sign")] [JsonRequired] public required string Sign { get; init; }
	[JsonPropertyName("role")] [JsonRequired] public required TeamRole Role { get; init; }
	[JsonPropertyName("at")] [JsonRequired] public required long At { get; init; }
	/// <summary>
	/// Rights and Journal may be absent. Rights only counts for the Member role, and a Member
	/// record without it resolves to no rights.
	/// </summary>
	[JsonPropertyName("rights")] public List<string>? Rights { get; init; }
	[JsonPropertyName("journal")] public TeamAnchor? Journal { get; init; }
}
