using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Priritro.Core.Vnc;

/// <summary>
/// Settings and limits for the relay between the browser client and the VNC
/// server.
/// </summary>
public sealed class VncRelayOptions
{
    /// <summary>
    /// Required; there is no default handshake.
    /// </summary>
    public required RfbHandshakeOptions Handshake { get; init; }

    /// <summary>Dials the server and returns the raw, unauthenticated
    /// stream.</summary>
    public required Func<CancellationToken, Task<Stream>> ConnectServer { get; init; }

    public TimeSpan ClientWait { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long a connection may stay unauthenticated.</summary>
    public TimeSpan UnauthenticatedTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Unauthenticated connections allowed at once.</summary>
    public int MaxUnauthenticatedConnections { get; init; } = 16;

    /// <summary>Cap on the opening HTTP request.</summary>
    public int MaxRequestBytes { get; init; } = 4096;

    /// <summary>Refusals allowed within <see cref="RefusalWindow"/> before
    /// the relay backs off.</summary>
    public int RefusalLimit { get; init; } = 10;

    /// <summary>
    /// With the defaults, 10 refusals are allowed in any 10 seconds before the back-off starts.
    /// </summary>
    public TimeSpan RefusalWindow { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan RefusalCooldown { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Required with no default, so every relay must be given an origin.
    /// </summary>
    public required string AllowedOrigin { get; init; }

    public Action<string>? Log { get; init; }
}
