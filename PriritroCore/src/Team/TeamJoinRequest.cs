using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Priritro.Core.Team;

/// <param name="Name">The request file's name on the relay.</param>
/// <param name="Hash">Cited from <see cref="TeamParsedFile.FileHash"/>, never re-derived — it is what an answer names this request by.</param>
/// <param name="Person">The applicant, as their request declared and signed it.</param>
/// <param name="Time">When the request was made.</param>
public sealed record TeamJoinRequest(string Name, byte[] Hash, TeamPublicIdentity Person, DateTimeOffset Time)
{
    /// <summary>The request's identifier: its file name.</summary>
    public string Id => Name;
}
