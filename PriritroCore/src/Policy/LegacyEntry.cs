/*
 * Records the legacy algorithms accepted for a server, with first and last use times.
 */
using Priritro.Core.Ssh;

namespace Priritro.Core.Policy;

public sealed record LegacyEntry(IReadOnlyList<string> Algorithms, DateTime Since, DateTime LastUsed,
    IReadOnlyList<string>? SshExeOnly = null)
{
    /// <summary>
    /// Null becomes an empty list, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<string> SshExeOnlyNames => SshExeOnly ?? [];
}
