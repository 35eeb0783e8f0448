using System;
using System.Collections.Generic;

namespace Priritro.Core.Sync
{
    /// <summary>Vue typée d'un JSON de synchro. Les éléments bruts sont conservés tels
    /// quels pour être ré-émis à l'identique.</summary>
    public sealed class SyncDocument
    {
        public SyncDeviceInfo Device { get; init; } = new("", "", "", "");
        public ulong Counter { get; init; }
        /// <summary>
        /// Keys compare ordinally, the same ordering DocumentJson uses when writing "seen".
        /// </summary>
        public Dictionary<string, ulong> Seen { get; init; } = new(StringComparer.Ordinal);
        public IReadOnlyList<SyncItem> Items { get; init; } = [];
        public long Written { get; init; }
    }
}
