namespace Priritro.Core.Sync;

public static class SyncMerge
{
    public const string ConflictSuffix = " (conflit)";

    // Fusionne des versions candidates item par item : seules les versions au
    // champ modifie le plus recent comptent, triees par appareil puis par compteur
    // (decroissants) ; les contenus identiques ne sont gardes qu'une fois.
    public static Result Merge(IEnumerable<SyncItem> candidates)
    {
        var groups = new Dictionary<string, List<SyncItem>>(StringComparer.Ordinal);
        foreach (var c in candidates)
        {
            if (!groups.TryGetValue(c.Id, out var g)) groups[c.Id] = g = new List<SyncItem>();
            g.Add(c);
        }

        var winners = new Dictionary<string, SyncItem>(StringComparer.Ordinal);
        var extras = new List<SyncItem>();
        var conflicts = new List<Conflict>();

        foreach (var (id, versions) in groups)
        {
            // Only versions tied at the newest timestamp compete; older ones drop out.
            var newest = versions.Max(v => v.Modified);
            var distinct = new List<SyncItem>();
            foreach (var item in versions
                .Where(v => v.Modified == newest)
                .OrderByDescending(v => v.Device, StringComparer.Ordinal)
                .ThenByDescending(v => v.Counter))
            {
                // Equal contents keep the first seen, which is the highest device, then the
                // highest counter.
                if (!distinct.Any(d => d.SameContent(item))) distinct.Add(item);
            }

            // une version non supprimee prime sur une suppression au meme horodatage
            var live = distinct.Where(d => !d.Deleted).ToList();
            // If every newest version is deleted, the deletion wins.
            var chosen = live.Count > 0 ? live[0] : distinct[0];
            winners[id] = chosen;

            if (live.Count > 1)
            {
                // With several copied losers, only the last copy id is recorded; it stays null
                // when none is copied.
                string? copyForConflict = null;
                foreach (var loser in live.Skip(1)
                    .Where(l => SyncItemType.CopiedOnConflict.Contains(l.Type)))
                {
                    var copy = ConflictCopy(loser);
                    extras.Add(copy);
                    copyForConflict = copy.Id;
                }
                conflicts.Add(new Conflict(id, copyForConflict));
            }
        }

        // les copies ne remplacent l'existant que si aucune version plus recente
        // n'existe et que le gagnant actuel est plus ancien.
        foreach (var copy in extras)
        {
            // A copy yields to any candidate with a later timestamp under its id.
            if (!groups.TryGetValue(copy.Id, out var existing) || !existing.Any(e => e.Modified > copy.Modified))
            {
                // On equal timestamps the existing winner stays.
                if (!winners.TryGetValue(copy.Id, out var current) || current.Modified < copy.Modified)
                    winners[copy.Id] = copy;
            }
        }

        // Sorted so the output does not depend on input order.
        return new Result(winners, conflicts.OrderBy(c => c.ItemId, StringComparer.Ordinal).ToList());
    }

    // le loser devient une copie marquee ; id DERIVE du loser : le meme
    // conflit observe par 3 devices produit un seul fichier, pas trois.
    public static SyncItem ConflictCopy(SyncItem loser)
    {
        var id = ConflictId(loser.Id, loser.Device, loser.Modified);
        var data = loser.Data;
        if (data?.AsObject is { } d)
        {
            // A new dictionary leaves the loser's data untouched; non-object data is kept as is.
            var o = new Dictionary<string, SyncValue>(d, StringComparer.Ordinal);
            var name = d.TryGetValue("name", out var n) ? n.AsString ?? "" : "";
            // "Notes" becomes "Notes (conflit)"; a missing or empty name gives "(conflit)".
            o["name"] = SyncValue.Of(name.Length == 0 ? "(conflit)" : name + ConflictSuffix);
            // Only an existing string id is rewritten, so it points at the copy.
            if (d.TryGetValue("id", out var refId) && refId.AsString is not null)
                o["id"] = SyncValue.Of(id);
            data = SyncValue.Of(o);
        }
        return new SyncItem(id, loser.Type, loser.Modified, 0UL, loser.Device, false, data);
    }

    public static string ConflictId(string itemId, string device, long modified) =>
        DerivedId("conflict", $"{itemId}/{device}/{SyncFileCodec.Number(modified)}");

    // identifiant stable DERIVE : hex sha-256 tronque 128 bits dans la forme UUID.
    public static string DerivedId(string kind, string name)
    {
        // 16 hash bytes give 32 hex characters, split 8-4-4-4-12; kind keeps namespaces apart.
        var full = SyncCrypto.Hex(SyncCrypto.Sha256(
            System.Text.Encoding.UTF8.GetBytes("priritro-sync/id/" + kind + "/" + name)).AsSpan(0, 16));
        return $"{full[..8]}-{full.Substring(8, 4)}-{full.Substring(12, 4)}-{full.Substring(16, 4)}-{full[20..]}";
    }

    public sealed record Conflict(string ItemId, string? CopyId);

    public sealed record Result(
        IReadOnlyDictionary<string, SyncItem> Winners,
        IReadOnlyList<Conflict> Conflicts);
}
