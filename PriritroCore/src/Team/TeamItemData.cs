using System.Text.Json;
using System.Text.Json.Nodes;

using Priritro.Core.Import;
using Priritro.Core.Sessions;

namespace Priritro.Core.Team;

/// <summary>
/// The encrypted payloads of organization items, built from the domain models.
/// Passwords travel in clear inside the item.
/// </summary>
public static class TeamItemData
{
	public static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

	public static JsonElement ForSession(Session session)
	{
		var safe = ImportSafety.Neutralized(session);
		safe.LastUsed = null;
		safe.StartupMacroId = null;    // an id from one device means nothing on another
		safe.Folder = "";
		using var doc = JsonDocument.Parse(safe.ToJson());
		// Cloning detaches the element from the document, which is disposed on return and would
		// otherwise leave the element unreadable.
		return doc.RootElement.Clone();
	}

	public static JsonElement ForCredential(Credential credential, string password)
	{
		var node = JsonSerializer.SerializeToNode(credential, Session.Json) as JsonObject
			?? throw new TeamException(TeamError.InvalidItem, null, "identifiant");
		// Set after serialization, so the shared item holds the password in clear whatever the
		// credential itself serializes.
		node["password"] = password;
		using var doc = JsonDocument.Parse(node.ToJsonString());
		return doc.RootElement.Clone();
	}
}
