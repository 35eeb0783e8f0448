/*
 * Maps a `PaletteGroup` to its localized header; any group other than Sessions and Actions gets
 * the settings title.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Palette;

/// <summary>Display titles of the palette groups.</summary>
public static class PaletteGroups
{
    public static string Title(this PaletteGroup group) => group switch
    {
        PaletteGroup.Sessions => L.T("Sessions"),
        PaletteGroup.Actions => L.T("Actions"),
        _ => L.T("Réglages"),
    };
}
