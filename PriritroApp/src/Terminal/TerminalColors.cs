/*
 * Converts 0xRRGGBB theme colours into WPF colours and the terminal control's theme, and maps font
 * sizes.
 */
using System.Linq;
using System.Windows;
using Priritro.App.UI;
using Priritro.Core;
using Priritro.Core.Localization;
using Priritro.Core.Settings;
using Priritro.Core.Terminal;
using Microsoft.Terminal.Wpf;

namespace Priritro.App.Terminal;

public static class TerminalColors
{
    /// <summary>
    /// Swaps red and blue into 0x00BBGGRR order, so 0x10231F becomes 0x1F2310.
    /// </summary>
    private static uint ColorRef(uint rgb) => ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);

    public static System.Windows.Media.Color ToColor(uint rgb) =>
        System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// The macOS terminal size is in points; WPF's point and PostScript's
    /// differ — the 75% ratio yields the same number of columns.
    public static short Points(double macSize) =>
        (short)Math.Clamp(Math.Round(macSize * 0.75, MidpointRounding.AwayFromZero), 5, 32);

    /// <summary>
    /// Only the "priritro" theme with exactly 0x10231F gets 0x14231F; every other theme keeps its
    /// background.
    /// </summary>
    public static uint Background(TerminalThemeColors theme) =>
        theme.Id is "priritro" && theme.Background == 0x10231F
            ? 0x14231F : theme.Background;

    /// <summary>
    /// Every colour goes through ColorRef, the background after Background's substitution; the ANSI
    /// entries keep their order.
    /// </summary>
    public static TerminalTheme Create(TerminalThemeColors theme) => new()
    {
        DefaultBackground = ColorRef(Background(theme)),
        DefaultForeground = ColorRef(theme.Foreground),
        DefaultSelectionBackground = ColorRef(theme.Selection),
        CursorStyle = CursorStyle.BlinkingBar,
        ColorTable = theme.Ansi.Select(ColorRef).ToArray(),
    };
}
