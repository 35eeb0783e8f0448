/*
 * Describes one member in the encrypted team content. TeamRights.Of combines the member's role and
 * stored rights into its effective rights. The hex public keys decode into a public identity,
 * whose member id is compared with Id.
 */
using System.Text.Json.Serialization;

namespace Priritro.Core.Team;

/// <summary>Un membre dans le contenu chiffré de l'équipe.</summary>
public sealed record TeamMember
{
	[JsonPropertyName("id")] [JsonRequired] public required string Id { get; init; }
	[JsonPropertyName("name")] [JsonRequired] public required string Name { get; init; }
	[JsonPropertyName("enc")] [JsonRequired] public required string Enc { get; init; }
	[JsonPropertyName("sign")] [JsonRequired] public required string Sign { get; init; }
	[JsonPropertyName("role")] [JsonRequired] public required TeamRole Role { get; init; }
	[JsonPropertyName("added")] [JsonRequired] public required long Added { get; init; }
	[JsonPropertyName("addedBy")] [JsonRequired] public required string AddedBy { get; init; }
	[JsonPropertyName("rights")] public List<string>? Rights { get; init; }

	/// <summary>
	/// Owner, Admin and the Connect profiles ignore the stored Rights. Member uses them, and null
	/// Rights gives an empty set.
	/// </summary>
	[JsonIgnore]
	public HashSet<string> EffectiveRights => new(TeamRights.Of(Role, Rights));

	public bool Has(string right) => EffectiveRights.Contains(right);

	[JsonIgnore]
	public TeamPublicIdentity? PublicIdentity
	{
		get
		{
			byte[]? enc = TeamHex.Decode(Enc), sign = TeamHex.Decode(Sign);
			return enc == null || sign == null ? null : new(Name, enc, sign);
		}
	}

	[JsonIgnore] public bool HasConsistentId => PublicIdentity?.MemberIdHex == Id;
}
