/*
 * Settings for an RFB handshake: target host and port, optional certificate pins, a callback
 * deciding on a presented certificate, whether TLS is allowed or required, a 30-second default
 * server timeout and an optional log.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Priritro.Core.Net;

namespace Priritro.Core.Vnc;

public sealed class RfbHandshakeOptions
{
    public required string Host { get; init; }
    public required int Port { get; init; }
    public ICertificatePins? Pins { get; init; }
    public Func<CertificatePrompt, bool>? AskCertificate { get; init; }
    public bool AllowTls { get; init; } = true;
    public bool RequireTls { get; init; }
    public TimeSpan ServerTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public Action<string>? Log { get; init; }
}
