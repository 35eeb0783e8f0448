namespace Priritro.Core.Palette;

/// <summary>
/// The state the command palette needs to build its actions.
/// </summary>
public sealed class PaletteActionState
{
    public bool MosaicActive { get; init; }

    /// <summary>The tools offered in the palette.</summary>
    public IReadOnlyList<PaletteTool> Tools { get; init; } = [];

    /// <summary>
    /// This is the only flag that defaults to true; the rest default to false or an empty list.
    /// </summary>
    public bool SidebarVisible { get; init; } = true;

    /// <summary>The macros offered in the palette.</summary>
    public IReadOnlyList<PaletteMacro> Macros { get; init; } = [];

    /// <summary>
    /// The tunnels that are configured but not open.
    /// </summary>
    public IReadOnlyList<PaletteTunnel> IdleTunnels { get; init; } = [];
}

/// <summary>
/// Records compare by value, so two tools with the same fields are equal.
/// </summary>
public sealed record PaletteTool(string Id, string MenuTitle, string Group, string Symbol, string TintKey);

public sealed record PaletteMacro(Guid Id, string Name);

public sealed record PaletteTunnel(Guid Id, string DisplayName, string Summary);
