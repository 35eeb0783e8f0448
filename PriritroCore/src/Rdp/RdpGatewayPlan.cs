namespace Priritro.Core.Rdp;

/// <summary>The gateway settings of a remote desktop connection.</summary>
public sealed record RdpGatewayPlan(string Hostname, uint UsageMethod, uint CredSharing, string User, string Domain);
