using System;
using System.Collections.Generic;
using System.Linq;

namespace Priritro.Core.Settings;

/// <summary>
/// Pure logic of the customizable shortcut ribbon (SPEC.md section 5.8): the
/// pinned tools, filtered (unknown ids — from a newer or older version — are not shown)
/// and deduplicated, plus the pin/unpin toggle. The ordered list is persisted in
/// <c>ui-state.json</c> as <c>ribbonPins</c>.
/// </summary>
public static class RibbonPins
{
    /// <summary>Every tool the ribbon can show, as a flat list of ids.</summary>
    public static readonly IReadOnlyList<string> Ids =
        ["terminal", "tunnels", "passwords", "keys", "scanner", "capture", "wol", "ping", "traceroute", "dns", "ports"];

    /// <summary>
    /// The pins with the given tool toggled: unpinned if present, appended (bottom) if
    /// not.
    /// </summary>
    public static List<string> Toggled(string id, IEnumerable<string> pins)
    {
        // Materialized once so a lazy sequence isn't enumerated twice. Unpinning removes every
        // occurrence of the id, not just the first.
        List<string> current = pins.ToList();
        return current.Contains(id)
            ? current.Where(p => p != id).ToList()
            : [..current, id];
    }

    /// <summary>
    /// The pins that should actually be shown : known ids only, first occurrence
    /// preserved, duplicates dropped.
    /// </summary>
    public static List<string> Visible(
        IEnumerable<string> pins,
        IEnumerable<string> known)
    {
        // Ordinal comparison: an id differing only in case counts as unknown.
        HashSet<string> tools = new(known, StringComparer.Ordinal);
        HashSet<string> seen = new(StringComparer.Ordinal);
        // OfType drops null entries. Only known ids reach seen.Add, so e.g. ["ping", "x", "ping",
        // "dns"] gives ["ping", "dns"].
        return pins.OfType<string>()
            .Where(id => tools.Contains(id) && seen.Add(id))
            .ToList();
    }

    /// <summary>
    /// An arbitrary/older value (a <c>ui-state.json</c> edited by hand, a newer
    /// version's data): only non-empty ids of at most 64 characters, up to 64 entries.
    /// </summary>
    public static List<string> Normalized(IEnumerable<string>? pins)
        => (pins ?? [])
            .OfType<string>()
            .Where(p => p.Length is > 0 and <= 64)
            .Take(64)
            .ToList();
}
