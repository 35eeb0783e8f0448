/*
 * Defines six opaque RGB brand colors: Deep and Deeper for the tile background, three leaf shades,
 * and Stem for the branch stroke drawn by PriritroMark.
 */
using System.Windows.Media;

namespace Priritro.App.UI;

public static class BrandColors
{
    public static readonly Color Deep = Color.FromRgb(0x0F, 0x2B, 0x26);
    public static readonly Color Deeper = Color.FromRgb(0x08, 0x1C, 0x18);
    public static readonly Color LeafLight = Color.FromRgb(0xC2, 0xDE, 0xCF);
    public static readonly Color Leaf = Color.FromRgb(0x9C, 0xC8, 0xB3);
    public static readonly Color LeafDark = Color.FromRgb(0x6F, 0xA5, 0x91);
    public static readonly Color Stem = Color.FromRgb(0xD9, 0xA6, 0x8C);
}
