using Priritro.Core.Launch;
using Priritro.Core.Sessions;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Tunnels;

/// <summary>
/// <para>
/// One port-forwarding tunnel, run by an <c>ssh</c> child process.
/// </para>
/// <para>
/// Tunnels live in their own record and their own store
/// (<see cref="TunnelStore"/>) rather than in <see cref="Session"/>.
/// </para>
/// </summary>
public sealed partial class Tunnel
{
  /// <summary>
  /// Invariant culture keeps ports as plain digits in every locale: 8080 never becomes "8 080" or
  /// "8,080" inside an ssh argument.
  /// </summary>
  static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Fields this version does not know, kept when the file is rewritten.
  /// </summary>
  [JsonExtensionData]
  public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonPropertyName("id")] public Guid Id { get; set; } = TunnelStore.NewId();
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("kind")] public TunnelKind Kind { get; set; } = TunnelKind.Local;
    [JsonPropertyName("listenHost")] public string ListenHost { get; set; } = "127.0.0.1";
    [JsonPropertyName("listenPort")] public int ListenPort { get; set; } = 8080;
    [JsonPropertyName("destinationHost")] public string DestinationHost { get; set; } = "localhost";
    [JsonPropertyName("destinationPort")] public int DestinationPort { get; set; } = 80;
    [JsonPropertyName("sshHost")] public string SshHost { get; set; } = "";
    [JsonPropertyName("sshPort")] public int SshPort { get; set; } = 22;
    [JsonPropertyName("sshUser")] public string SshUser { get; set; } = "";

    /// <summary>
    /// Path of a private key the tunnel offers. It is not passed when the
    /// tunnel uses a password.
    /// </summary>
    [JsonPropertyName("privateKeyPath")] public string PrivateKeyPath { get; set; } = "";

    /// <summary>
    /// The credential that holds the tunnel's password, or null when the
    /// tunnel has none.
    /// </summary>
    [JsonPropertyName("credentialID")] public Guid? CredentialId { get; set; }

  /// <summary>
  /// The tunnel's server as <c>user@host</c>, followed by the port when it
  /// is not 22.
  /// </summary>
  [JsonIgnore]
  public string SshTarget {
      // User "ops", host "gw", port 2222 gives "ops@gw:2222". No user and port 22 give just "gw".
      get => (SshUser.Length == 0 ? "" : SshUser + "@")
                       + SshHost + (SshPort == 22 ? "" : ":" + N(SshPort));
  }

  /// <summary>The line in the list: the forward, not the server behind it.</summary>
  [JsonIgnore]
  public string Summary {
      // A remote forward listens on the server, so its summary shows SshHost in place of
      // ListenHost. ListenPort 9000 to localhost:80 reads "gw:9000 → localhost:80".
      get => (Kind) switch
      {
          TunnelKind.Local => $"{ListenHost}:{N(ListenPort)} → {DestinationHost}:{N(DestinationPort)}",
          TunnelKind.Remote => $"{SshHost}:{N(ListenPort)} → {DestinationHost}:{N(DestinationPort)}",
          _ => "SOCKS " + ListenHost + ":" + N(ListenPort)
      };
  }

  /// <summary>The tunnel's own name, or its summary when it has none.</summary>
  [JsonIgnore]
  public string DisplayName => Name.Length != 0 ? Name : Summary;

  /// <summary>
  /// The full ssh argument vector for this tunnel.
  ///
  /// <para>
  /// -N runs no command, -T allocates no terminal. ExitOnForwardFailure turns
  /// a port already taken or an address ssh cannot bind into a connection
  /// that fails, instead of one that stays up while the listener serves
  /// nothing.
  /// </para>
  ///
  /// <para>
  /// With a password, StrictHostKeyChecking=yes refuses an unknown host key
  /// instead of asking about it.
  /// </para>
  ///
  /// <para>
  /// ServerAliveInterval lets a forward notice when the server has gone
  /// silent.
  /// </para>
  /// </summary>
  public List<string> SshArguments(IReadOnlyList<string>? legacyOptions = null,
                                   string? user = null)
  {
    // Every fixed option comes before the forward, the port, the key and the login.
    List<string> arguments =
        [..SshAgentChoice.IdentityAgentArguments, "-N", "-T", "-o", "ExitOnForwardFailure=yes",
         "-o", "ServerAliveInterval=30"];

    if (UsesPassword)
      arguments.AddRange(["-o", "StrictHostKeyChecking=yes",
                          "-o", "PreferredAuthentications=password,keyboard-interactive",
                          "-o", "NumberOfPasswordPrompts=1"]);
    else
      // A tunnel with no credential has nobody to answer, so ssh must fail
      // rather than ask.
      arguments.AddRange(["-o", "BatchMode=yes"]);

    switch (Kind)
    {
      case TunnelKind.Local:
        arguments.AddRange(["-L",
                            $"{ListenHost}:{N(ListenPort)}:{DestinationHost}:{N(DestinationPort)}"]);
        break;
      case TunnelKind.Remote:
        // No listen host is passed for -R, so ListenHost has no effect on a remote forward.
        arguments.AddRange(["-R",
                            $"{N(ListenPort)}:{DestinationHost}:{N(DestinationPort)}"]);
        break;
      default:
        // Dynamic forwards use only the listen side. IsValid skips the destination fields for them
        // too.
        arguments.AddRange(["-D", ListenHost + ":" + N(ListenPort)]);
        break;
    }

    // Port 22 is left implicit, as in SshTarget.
    if (SshPort != 22) arguments.AddRange(["-p", N(SshPort)]);

    // The key itself must be named, or it is never offered.
    if (PrivateKeyPath.Length > 0 && !UsesPassword)
      arguments.AddRange(["-i", SshLaunch.ExpandHome(PrivateKeyPath)]);

    // A non-empty user overrides SshUser. Null or "" falls back to it.
    string login = string.IsNullOrEmpty(user) ? SshUser : user!;
    if (login.Length > 0) arguments.AddRange(["-l", login]);

    // After every option, before the host.
    if (legacyOptions is not null) arguments.AddRange(legacyOptions);

    // Only the HOST is in the vector: the destination is the forward above.
    arguments.AddRange(["--", SshHost]);
    return arguments;
  }

  /// <summary>
  /// Whether every field the ssh arguments are built from is safe to pass.
  /// </summary>
  [JsonIgnore]
  public bool IsValid => SessionSafety.IsSafeToken(SshHost.Trim())
                         && SshHost == SshHost.Trim()
                         && (SshUser.Length == 0 || SessionSafety.IsSafeUser(SshUser))
                         && SessionSafety.IsSafeToken(ListenHost)
                         && (Kind == TunnelKind.Dynamic
                             || SessionSafety.IsSafeToken(DestinationHost))
                         && ListenPort is >= 1 and <= 65535
                         && SshPort is >= 1 and <= 65535
                         && (Kind == TunnelKind.Dynamic || DestinationPort is >= 1 and <= 65535)
                         && (PrivateKeyPath.Length == 0
                             || SessionSafety.IsSafePath(PrivateKeyPath));

    /// <summary>
    /// A deep-enough copy to edit without reaching back into the stored
    /// value. The extension data is copied too.
    /// </summary>
    public Tunnel Clone()
    {
      // MemberwiseClone shares the Extra dictionary, so the next line gives the copy its own. The
      // JsonElement values inside are not deep-copied.
      Tunnel copy = (Tunnel) MemberwiseClone();
      copy.Extra = Extra is null ? null : new Dictionary<string, JsonElement>(Extra);
      return copy;
    }

    /// <summary>
    /// The same serializer options as sessions, so both files share one naming and enum format.
    /// </summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Session.Json);

    public static Tunnel FromJson(ReadOnlySpan<byte> json)
    {
      // A JSON literal null deserializes to null and is turned into an error here.
      Tunnel tunnel = JsonSerializer.Deserialize<Tunnel>(json, Session.Json)
                      ?? throw new JsonException("Tunnel vide.");
        tunnel.Name ??= "";
        tunnel.ListenHost ??= "";
        tunnel.DestinationHost ??= "";
        tunnel.SshHost ??= "";
        tunnel.SshUser ??= "";
      tunnel.PrivateKeyPath ??= "";
      return tunnel;
    }
}
