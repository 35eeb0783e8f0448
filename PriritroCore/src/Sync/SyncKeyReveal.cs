/*
 * Pairs a reveal outcome with optional key material, null by default.
 */
namespace Priritro.Core.Sync;

public sealed record SyncKeyReveal(SyncKeyReveal.Outcome Result, SyncKeyMaterial? Key = null)
{
    public enum Outcome { Denied, Missing, Key }
}
