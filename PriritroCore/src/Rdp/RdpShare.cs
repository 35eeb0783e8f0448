namespace Priritro.Core.Rdp;

/// <summary>
/// A folder shared with the remote session: the path the user chose, and its target.
/// </summary>
public sealed record RdpShare(string Chosen, string Target);
