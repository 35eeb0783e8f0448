/*
 * Builds the colour sets that the source editors paint with and the names shown for each theme.
 * Label turns a theme id into its display text, and Palette turns the same id into an
 * EditorPalette record. An id that matches none of the six known themes gets the automatic label,
 * and Palette maps it to the dark or light palette depending on the Windows theme. Each palette
 * carries fixed colours for the editor chrome and a dictionary of colours per token kind.
 * EditorPalette.Color looks a token kind up in that dictionary and returns Foreground when the
 * kind has no entry.
 */
using Priritro.Core.Localization;
using Priritro.Core.Settings;

namespace Priritro.Core.Editor;

/// <summary>A set of syntax colours, ready to paint.</summary>
public sealed record EditorPalette(
    bool IsDark,
    uint Background,
    uint Foreground,
    uint Selection,
    uint CurrentLine,
    uint GutterBackground,
    uint GutterText,
    IReadOnlyDictionary<TokenKind, uint> Tokens
)
{
    /// <summary>The colour for a token, falling back to the plain foreground.</summary>
    public uint Color(TokenKind kind) => Tokens.TryGetValue(kind, out var color) ? color : Foreground;
}

/// <summary>Colour themes shared by every source editor in the app.</summary>
public static class EditorThemes
{
    /// <summary>
    /// The id list comes from the settings, so Label and Palette have to recognise every id it
    /// contains. Any id they do not match falls through to the automatic case.
    /// </summary>
    public static IReadOnlyList<string> All => EditorOptions.Themes;

    /// <summary>
    /// The comparison is exact and case-sensitive. "Dark" or a null id reaches the discard arm and
    /// is labelled as automatic.
    /// </summary>
    public static string Label(string id) => id switch
    {
        "light" => L.T("Priritro clair"),
        "dark" => L.T("Priritro sombre"),
        "monokai" => L.T("Monokai"),
        "dracula" => L.T("Dracula"),
        "solarizedLight" => L.T("Solarized clair"),
        "solarizedDark" => L.T("Solarized sombre"),
        _ => L.T("Automatique (suit le thème de Windows)"),
    };

    /// <param name="systemIsDark">Whether the Windows theme is dark, used only for the automatic setting.</param>
    public static EditorPalette Palette(string id, bool systemIsDark)
    {
        // Each case builds a new record and a new token dictionary on every call, so no two
        // callers share an instance.
        switch (id)
        {
            case "light":
                // Light palette, returned directly for "light" and also by the default case when
                // systemIsDark is false.
                return new(
                    IsDark: false,
                    Background: 0xFFFFFF,
                    Foreground: 0x1F2328,
                    Selection: 0xB6D6FD,
                    CurrentLine: 0xF3F6FA,
                    GutterBackground: 0xF6F8FA,
                    GutterText: 0x8C959F,
                    Tokens: Tokens(
                        comment: 0x6E7781,
                        str: 0x0A3069,
                        keyword: 0xCF222E,
                        number: 0x0550AE,
                        type: 0x953800,
                        variable: 0x8250DF,
                        property: 0x116329,
                        function: 0x8250DF,
                        tag: 0x116329,
                        attribute: 0x0550AE,
                        error: 0xCF222E,
                        warning: 0x9A6700)
                );
            case "dark":
                // Dark palette, returned directly for "dark" and also by the default case when
                // systemIsDark is true.
                return new(
                    IsDark: true,
                    Background: 0x12151A,
                    Foreground: 0xD4D7DD,
                    Selection: 0x264F78,
                    CurrentLine: 0x1B2027,
                    GutterBackground: 0x0F1318,
                    GutterText: 0x6E7681,
                    Tokens: Tokens(
                        comment: 0x8B949E,
                        str: 0xA5D6FF,
                        keyword: 0xFF7B72,
                        number: 0x79C0FF,
                        type: 0xFFA657,
                        variable: 0xD2A8FF,
                        property: 0x7EE787,
                        function: 0xD2A8FF,
                        tag: 0x7EE787,
                        attribute: 0x79C0FF,
                        error: 0xFF7B72,
                        warning: 0xE3B341)
                );
            case "monokai":
                // GutterBackground is the same value as Background, so the gutter does not stand
                // out from the text area. Function, property and attribute share one colour, as do
                // keyword, tag and error.
                return new(
                    IsDark: true,
                    Background: 0x272822,
                    Foreground: 0xF8F8F2,
                    Selection: 0x49483E,
                    CurrentLine: 0x3E3D32,
                    GutterBackground: 0x272822,
                    GutterText: 0x90908A,
                    Tokens: Tokens(
                        comment: 0x75715E,
                        str: 0xE6DB74,
                        keyword: 0xF92672,
                        number: 0xAE81FF,
                        type: 0x66D9EF,
                        variable: 0xFD971F,
                        property: 0xA6E22E,
                        function: 0xA6E22E,
                        tag: 0xF92672,
                        attribute: 0xA6E22E,
                        error: 0xF92672,
                        warning: 0xFD971F)
                );
            case "dracula":
                // GutterText and the comment colour are the same value. Function, property and
                // attribute share one colour, and keyword and tag share another.
                return new(
                    IsDark: true,
                    Background: 0x282A36,
                    Foreground: 0xF8F8F2,
                    Selection: 0x44475A,
                    CurrentLine: 0x303341,
                    GutterBackground: 0x282A36,
                    GutterText: 0x6272A4,
                    Tokens: Tokens(
                        comment: 0x6272A4,
                        str: 0xF1FA8C,
                        keyword: 0xFF79C6,
                        number: 0xBD93F9,
                        type: 0x8BE9FD,
                        variable: 0xFFB86C,
                        property: 0x50FA7B,
                        function: 0x50FA7B,
                        tag: 0xFF79C6,
                        attribute: 0x50FA7B,
                        error: 0xFF5555,
                        warning: 0xFFB86C)
                );
            case "solarizedDark":
                // Variable, property, function and tag all use one colour, so this palette does
                // not tell those kinds apart.
                return new(
                    IsDark: true,
                    Background: 0x002B36,
                    Foreground: 0x93A1A1,
                    Selection: 0x0A4553,
                    CurrentLine: 0x073642,
                    GutterBackground: 0x002B36,
                    GutterText: 0x586E75,
                    Tokens: Tokens(
                        comment: 0x586E75,
                        str: 0x2AA198,
                        keyword: 0x859900,
                        number: 0xD33682,
                        type: 0xB58900,
                        variable: 0x268BD2,
                        property: 0x268BD2,
                        function: 0x268BD2,
                        tag: 0x268BD2,
                        attribute: 0x93A1A1,
                        error: 0xDC322F,
                        warning: 0xCB4B16)
                );
            case "solarizedLight":
                // The token colours are the same as solarizedDark except for comment and
                // attribute. The background and foreground values are the ones that sit in swapped
                // roles in the dark variant.
                return new(
                    IsDark: false,
                    Background: 0xFDF6E3,
                    Foreground: 0x586E75,
                    Selection: 0xE0DAC5,
                    CurrentLine: 0xEEE8D5,
                    GutterBackground: 0xFDF6E3,
                    GutterText: 0x93A1A1,
                    Tokens: Tokens(
                        comment: 0x93A1A1,
                        str: 0x2AA198,
                        keyword: 0x859900,
                        number: 0xD33682,
                        type: 0xB58900,
                        variable: 0x268BD2,
                        property: 0x268BD2,
                        function: 0x268BD2,
                        tag: 0x268BD2,
                        attribute: 0x657B83,
                        error: 0xDC322F,
                        warning: 0xCB4B16)
                );
            default:
                // The recursive call passes "dark" or "light", and both match a case above, so it
                // recurses only one level. For example, Palette("auto", true) returns the "dark"
                // palette with IsDark true.
                return Palette(systemIsDark ? "dark" : "light", systemIsDark);
        }
    }

    /// <summary>
    /// Fills exactly the twelve kinds listed. EditorPalette.Color resolves any other TokenKind to
    /// Foreground. The call sites pass every argument by name, which stops two colours from being
    /// swapped by position.
    /// </summary>
    static Dictionary<TokenKind, uint> Tokens(
        uint comment, uint str, uint keyword, uint number, uint type, uint variable,
        uint property, uint function, uint tag, uint attribute, uint error, uint warning
    ) => new()
    {
        [TokenKind.Comment] = comment,
        [TokenKind.String] = str,
        [TokenKind.Keyword] = keyword,
        [TokenKind.Number] = number,
        [TokenKind.Type] = type,
        [TokenKind.Variable] = variable,
        [TokenKind.Property] = property,
        [TokenKind.Function] = function,
        [TokenKind.Tag] = tag,
        [TokenKind.Attribute] = attribute,
        [TokenKind.Error] = error,
        [TokenKind.Warning] = warning,
    };
}
