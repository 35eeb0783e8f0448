using System.Text.Json.Serialization;

namespace Priritro.Core.Tunnels;

public sealed partial class Tunnel
{
    /// <summary>A tunnel with a credential signs in with its password; one without uses keys or the agent.</summary>
    [JsonIgnore]
    public bool UsesPassword => CredentialId is not null;
}
