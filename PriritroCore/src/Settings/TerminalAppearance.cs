namespace Priritro.Core.Settings;

/// <summary>
/// View-friendly terminal appearance: a <see cref="TerminalThemeColors"/> color scheme
/// plus font settings, as computed by <see cref="TerminalThemes.For"/>.
/// </summary>
public sealed record TerminalAppearance(
    TerminalThemeColors Theme,
    string FontName,
    double FontSize);
