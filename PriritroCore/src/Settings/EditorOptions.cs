using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Settings;

/// <summary>
/// <para>Préférences de l'éditeur de texte intégré (<c>Priritro.Editor</c>) :
/// police et taille, largeur de tabulation, thème de coloration, et des bascules
/// (retrait automatique, numéros de ligne, ligne courante mise en
/// valeur, coloration syntaxique, saut de ligne final). Persistées dans le coffre avec
/// le reste des préférences.</para>
/// </summary>
public sealed class EditorOptions
{
    /// <summary>
    /// The editor allows up to 40, unlike the terminal's 32.
    /// </summary>
    public const double MinFontSize = 8d;
    public const double MaxFontSize = 40d;

    /// <summary>Thèmes proposés ; « auto » emprunte le thème de l'éditeur aux couleurs claires ou sombres du système.</summary>
    public static readonly IReadOnlyList<string> Themes =
        ["auto", "light", "dark", "monokai", "dracula", "solarizedLight", "solarizedDark"];

    public static readonly IReadOnlyList<int> TabWidths = [2, 3, 4, 8];

    [JsonPropertyName("theme")] public string Theme { get; set; } = "auto";
    [JsonPropertyName("fontName")] public string FontName { get; set; } = AppSettings.DefaultFontName;
    [JsonPropertyName("fontSize")] public double FontSize { get; set; } = 13;
    [JsonPropertyName("tabWidth")] public int TabWidth { get; set; } = 4;
    [JsonPropertyName("insertSpaces")] public bool InsertSpaces { get; set; } = true;
    [JsonPropertyName("autoIndent")] public bool AutoIndent { get; set; } = true;
    [JsonPropertyName("wordWrap")] public bool WordWrap { get; set; }

    /// <summary>Nettoyage à la sauvegarde — opt-in, jamais imposé.</summary>
    [JsonPropertyName("trimTrailingWhitespaceOnSave")] public bool TrimTrailingWhitespaceOnSave { get; set; }
    [JsonPropertyName("ensureFinalNewlineOnSave")] public bool EnsureFinalNewlineOnSave { get; set; }

    /// <summary>
    /// Champs d'une version plus récente — miroir de <see cref="AppSettings"/> :
    /// conservés à chaque (ré)écriture.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    [JsonPropertyName("lineNumbers")] public bool LineNumbers { get; set; } = true;
    [JsonPropertyName("highlightCurrentLine")] public bool HighlightCurrentLine { get; set; } = true;
    [JsonPropertyName("syntaxHighlighting")] public bool SyntaxHighlighting { get; set; } = true;

    public EditorOptions Normalized()
    {
        // The check is ordinal and case-sensitive, so "Dark" becomes "auto".
        if (!Themes.Contains(Theme)) Theme = "auto";
        FontName = string.IsNullOrWhiteSpace(FontName) ? AppSettings.DefaultFontName : FontName.Trim();
        // NaN or infinity falls back to 13, then the size is clamped to 8–40.
        FontSize = System.Math.Clamp(double.IsFinite(FontSize) ? FontSize : 13, MinFontSize, MaxFontSize);
        // Only 2, 3, 4 and 8 are accepted. Any other width becomes 4.
        if (!TabWidths.Contains(TabWidth)) TabWidth = 4;
        return this;
    }

    public EditorOptions Clone()
    {
        // Every other member is a value type or a string, so copying Extra is enough to separate
        // the copy from the original.
        var copy = (EditorOptions)MemberwiseClone();
        copy.Extra = Extra is null ? null : new Dictionary<string, JsonElement>(Extra);
        return copy;
    }
}
