namespace Priritro.Core.Palette;

/// <summary>A Settings subcategory the command bar can open on: a main tab, or a credits page.</summary>
/// <param name="Tab">The index of the main tab, 0–4.</param>
/// <param name="Credits">The credits page to open.</param>
public readonly record struct PaletteSettingsPage(int? Tab, PaletteCreditsPage? Credits)
{
    /// <summary>
    /// Exactly one of Tab and Credits is set. The other is always null.
    /// </summary>
    public static PaletteSettingsPage OfTab(int tab) => new(tab, null);
    public static PaletteSettingsPage OfCredits(PaletteCreditsPage page) => new(null, page);
}
