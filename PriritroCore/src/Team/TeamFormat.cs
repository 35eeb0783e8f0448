using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Localization;

namespace Priritro.Core.Team;

/// <summary>
/// Raw and Parse must stay exact inverses. Raw sends any undeclared enum value to connect-hidden.
/// </summary>
public static class TeamRoles
{
	/// <summary>Valeurs du protocole en clair, jamais localisées.</summary>
	public static string Raw(this TeamRole role) => role switch
	{
		TeamRole.Owner => "owner",
		TeamRole.Admin => "admin",
		TeamRole.Member => "member",
		TeamRole.Connect => "connect",
		_ => "connect-hidden"
	};

	/// <summary>
	/// Case-sensitive exact match. Null or unknown text gives null, which the converter turns into
	/// a JsonException.
	/// </summary>
	public static TeamRole? Parse(string? raw) => raw switch
	{
		"owner" => TeamRole.Owner,
		"admin" => TeamRole.Admin,
		"member" => TeamRole.Member,
		"connect" => TeamRole.Connect,
		"connect-hidden" => TeamRole.ConnectHidden,
		_ => null
	};

	public static bool IsAdministrative(this TeamRole role) =>
			role is TeamRole.Owner or TeamRole.Admin;

	/// <summary>Profils antérieurs aux droits individuels : Admin et les profils « Se connecter ».</summary>
	public static bool IsLegacy(this TeamRole role) =>
			role is TeamRole.Admin or TeamRole.Connect or TeamRole.ConnectHidden;

	/// <summary>
	/// Only Owner is labelled administrator. Admin and the legacy profiles show as member.
	/// </summary>
	public static string Label(this TeamRole role) => role switch
	{
		TeamRole.Owner => L.T("Administrateur"),
		_ => L.T("Membre")
	};
}

/// <summary>
/// Les seuls droits propres à Priritro Teams. Des chaînes et non une énumération :
/// le protocole reste lisible, et un droit inconnu est conservé tel quel.
/// </summary>
public static class TeamRights
{
	public const string Connect = "connect";
	public const string Passwords = "passwords";
	public const string Create = "create";
	public const string Edit = "edit";
	public const string Delete = "delete";
	public const string Invite = "invite";
	public const string Remove = "remove";
	public const string Rights = "rights";

	/// <summary>
	/// The order here is the canonical order Ordered applies, so reordering it changes signed
	/// folders.
	/// </summary>
	public static readonly IReadOnlyList<string> All = [Connect, Passwords, Create, Edit, Delete, Invite, Remove, Rights];
	public static readonly IReadOnlyList<string> Default = [Connect];
	public static readonly IReadOnlyList<string> Content = [Connect, Passwords, Create, Edit, Delete];
	public static readonly IReadOnlyList<string> Writing = [Create, Edit, Delete];

	/// <summary>Droits appliqués : un propriétaire les a tous, un Admin ceux du contenu ; les profils « Se connecter » ont un plafond.</summary>
	public static IReadOnlyList<string> Of(TeamRole role, IReadOnlyList<string>? rights) => role switch
	{
		TeamRole.Owner => All,
		TeamRole.Admin => Content,
		TeamRole.Connect => [Connect, Passwords],
		TeamRole.ConnectHidden => [Connect],
		_ => rights ?? Array.Empty<string>()
	};

	/// <summary>Les droits appliqués, en ensemble.</summary>
	public static HashSet<string> Effective(TeamRole role, IReadOnlyList<string>? rights) =>
		Of(role, rights).ToHashSet(StringComparer.Ordinal);

	/// <summary>Ordre canonique, stable d'une clé à l'autre : le dossier doit signer pareil chez tout le monde.</summary>
	public static List<string> Ordered(IEnumerable<string> rights)
	{
		// Duplicates are dropped and the first occurrence kept. For example,
		// ["x","edit","connect","edit"] becomes ["connect","edit","x"].
		var set = rights.Distinct(StringComparer.Ordinal).ToList();
		var result = new List<string>();
		// Known rights follow All's order, whatever the input order.
		result.AddRange(All.Where(set.Contains));
		result.AddRange(set.Where(r => !All.Contains(r))); /// Droit inconnu d'un prochain client : conservé tel quel.
		return result;
	}

	/// <summary>
	/// A right with no label shows its raw wire name.
	/// </summary>
	public static string Label(string right) => right switch
	{
		Connect => L.T("Se connecter aux sessions"),
		Passwords => L.T("Voir et copier les mots de passe"),
		Create => L.T("Créer des sessions et des identifiants"),
		Edit => L.T("Modifier et ranger les sessions et les identifiants"),
		Delete => L.T("Supprimer des sessions et des identifiants"),
		Invite => L.T("Ajouter des membres"),
		Remove => L.T("Retirer des membres"),
		Rights => L.T("Modifier les droits des membres"),
		_ => right
	};
}

public sealed class TeamRoleConverter : JsonConverter<TeamRole>
{
	/// <summary>
	/// A JSON null gives a null string here and so also throws.
	/// </summary>
	public override TeamRole Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
			TeamRoles.Parse(reader.GetString()) ?? throw new JsonException("Rôle inconnu.");

	public override void Write(Utf8JsonWriter writer, TeamRole value, JsonSerializerOptions options) =>
			writer.WriteStringValue(value.Raw());
}

/// <summary>Un dossier d'Equipes.</summary>
public sealed record TeamFolderMeta
{
	/// <summary>
	/// A missing property fails deserialization because of JsonRequired.
	/// </summary>
	[JsonPropertyName("id")] [JsonRequired] public required string Id { get; init; }
	[JsonPropertyName("name")] [JsonRequired] public required string Name { get; init; }
	[JsonPropertyName("team")] [JsonRequired] public required string Team { get; init; }
	[JsonPropertyName("created")] [JsonRequired] public required long Created { get; init; }
}
