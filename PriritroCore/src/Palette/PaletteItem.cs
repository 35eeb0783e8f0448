namespace Priritro.Core.Palette;

using Priritro.Core.Settings;

/// <summary>
/// One row in the palette's list.
///
/// <see cref="PaletteSource"/> builds a palette per query, so <see cref="Id"/> gives
/// the selection a handle that survives the rows being rebuilt.
/// </summary>
public sealed record PaletteItem(
    string Id,
    PaletteGroup Group,
    PaletteCommand Command,
    string Title,
    string Symbol)
{
    /// <summary>Secondary line — a session's connection address, an action's shortcut name.</summary>
    public string? Subtitle { get; init; }

    /// <summary>Right-aligned detail — the connection type tag, the frequency label.</summary>
    public string? Trailing { get; init; }

    /// <summary>
    /// Palette accent the row's identifier glyph is tinted to, by convention so the
    /// view carries no colour of its own — defaulting to <c>Sys.Gray</c>.
    /// </summary>
    public string TintKey { get; init; } = "Sys.Gray";

    /// <summary>Extra match terms that aren't shown — a group's member names, say.</summary>
    public IReadOnlyList<string> Keywords { get; init; } = [];

    /// <summary>Recency input: when <see cref="Command"/> was last run, if ever.</summary>
    public DateTimeOffset? LastUsed { get; init; }

    /// <summary>
    /// The chord that runs this item, shown in the row's hotkey slot. For a session
    /// that's its <see cref="ShortcutAction.OpenSession"/> chord, not its individual
    /// connect chord — palette rows are never attachment rows (see
    /// <see cref="PaletteSource.SessionItems"/>).
    /// </summary>
    public ShortcutAction? Shortcut { get; init; }

    /// <summary>
    /// Whether this item's command  uses a terminal — a session tab, a tunnel
    /// (which is an SSH process), an SSH-kind tool — and so shows
    /// <see cref="ExpertSettings.Chrome.FontSize"/> as its
    /// shortcut readout instead of any chord caps. Such an item has no
    /// <see cref="PaletteItem.Shortcut"/> chord to show: zoom is the global
    /// Cmd+/Cmd- key, handled in the view rather than as a chord.
    /// </summary>
    public bool UsesTerminal { get; init; }
}
