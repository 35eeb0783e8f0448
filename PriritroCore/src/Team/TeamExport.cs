using Priritro.Core.Sessions;
using System.Text.Json;

namespace Priritro.Core.Team;

/// <summary>One session row as the dialogs list it.</summary>
public sealed class TeamSessionItem
{
    /// <summary>
    /// Delegates to the wrapped session, so it always matches Session.Id.
    /// </summary>
    public Guid Id => Session.Id;

    public required Session Session { get; init; }

    public string Path
    {
        get;
        init;
    } = "";

    public string Author
    {
        get;
        init;
    } = "";

    public long Modified
    {
        get;
        init;
    }

    public List<string> IgnoredOptions
    {
        get;
        init;
    } = [];
}

public sealed class TeamCredentialItem
{
    /// <summary>
    /// Delegates to the wrapped credential, so it always matches Credential.Id.
    /// </summary>
    public Guid Id => Credential.Id;

    public required Credential Credential { get; init; }

    public string Password
    {
        get;
        init;
    } = "";

    public string Path
    {
        get;
        init;
    } = "";

    public string Author
    {
        get;
        init;
    } = "";

    public long Modified
    {
        get;
        init;
    }
}

/// <summary>What a device stores for a folder it belongs to.</summary>
public sealed class TeamFolderLocal
{
    /// <summary>Pinned owner signing key. Null until pinned.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("ownerSigningKey")]
    public string? OwnerSigningKey
    {
        get;
        set;
    }

    /// <summary>Lowest head version accepted from now on.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("minVersion")]
    public int MinVersion
    {
        // A file without this property reads as 0.
        get;
        set;
    }

    /// <summary>Version of a backup that has been restored on this device.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("restoredAtVersion")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? RestoredAtVersion
    {
        // Omitted from the JSON while null, so an unrestored folder has no key.
        get;
        set;
    }

    /// <summary>Highest journal index already shown. Keyed by author id.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("journalSeen")]
    public Dictionary<string, int> JournalSeen
    {
        // When the property is absent from the JSON, the empty initializer is kept.
        get;
        set;
    } = [];

    /// <summary>Passwords the member was asked to change, with dates.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("toChange")]
    public List<TeamPasswordToChange> ToChange
    {
        get;
        set;
    } = [];
}

/// <summary>
/// The JSON names must stay as they are for stored files to keep loading. Record equality compares
/// the four stored properties.
/// </summary>
public sealed record TeamPasswordToChange
{
    [System.Text.Json.Serialization.JsonPropertyName("credentialID")]
    public string CredentialId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("credentialName")]
    public string CredentialName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("memberName")]
    public string MemberName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("date")]
    public long Date { get; set; }

    /// <summary>
    /// This is an alias of CredentialId and is not written, so the id is stored once.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Id => CredentialId;
}
