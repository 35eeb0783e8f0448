using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Priritro.App.UI;

public static class MonospaceFonts
{
    public const string Default = "DejaVu Sans Mono";
    public const string FlagsFont = "Priritro Flags";
    /// <summary>
    /// Checked once per process, next to the executable.
    /// </summary>
    private static readonly Lazy<bool> HasFlagsFont = new(() => File.Exists(
        Path.Combine(AppContext.BaseDirectory, "PriritroFlags.ttf")));

    private static readonly string[] Bundled = [Default];

    private static IReadOnlyList<string>? _names;
    /// <summary>
    /// Scanned on first read and cached. Fonts installed later are not listed.
    /// </summary>
    public static IReadOnlyList<string> Names => _names ??= Find();

    private static List<string> Find()
    {
        // Case-insensitive set: drops names that differ only by case and keeps the list sorted.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in Fonts.SystemFontFamilies)
        {
            try
            {
                var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                if (!typeface.TryGetGlyphTypeface(out var glyph)) continue;

                // Monospace means every cell has the same width. Measure a
                // narrow and a wide character ("i" versus "W"); anything with
                // unequal advance widths is not monospace.
                if (!glyph.CharacterToGlyphMap.TryGetValue('i', out var narrow)
                    || !glyph.CharacterToGlyphMap.TryGetValue('W', out var wide)) continue;
                // The 0.001 tolerance absorbs rounding in the advance widths.
                if (Math.Abs(glyph.AdvanceWidths[narrow] - glyph.AdvanceWidths[wide]) > 0.001) continue;

                var source = family.Source;
                if (source.StartsWith('@') || glyph.Symbol) continue;   // vertical faces and symbol fonts
                names.Add(source);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // One unreadable family must not take the list down with it.
            }
        }
        // Added after the scan so bundled faces are listed even when not installed. The set drops
        // a duplicate if one is installed.
        foreach (var bundled in Bundled) names.Add(bundled);
        return [.. names];
    }

    private static bool IsBundled(string name) => Bundled.Contains(name, StringComparer.OrdinalIgnoreCase);

    public static string Resolve(string name)
    {
        // Bundled names pass without a system lookup. Any other unknown name falls back to
        // Default.
        if (IsBundled(name)) return name;
        return Fonts.SystemFontFamilies.Any(f => string.Equals(f.Source, name, StringComparison.OrdinalIgnoreCase))
            ? name
            : Default;
    }

    /// <summary>Append the flags font to a terminal family so country-flag
    /// sequences render.</summary>
    public static string ForTerminal(string resolvedName)
        => HasFlagsFont.Value ? $"{resolvedName}, {FlagsFont}" : resolvedName;

    /// <summary>Build a family from an installed name or a bundled one. Bundled
    /// faces are given as a pack URI with a fragment naming the face.</summary>
    public static FontFamily Family(string name)
    {
        if (!IsBundled(name)) return new FontFamily(name);
        // The fragment selects the face inside Resources/Fonts in the application package.
        return new FontFamily(new Uri("pack://application:,,,/"), $"./Resources/Fonts/#{name}");
    }
}
