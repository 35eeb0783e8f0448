namespace Priritro.Core.Sessions;

/// The symbols and tints a session can be given instead of its type's (<see cref="Session.Icon"/>,
/// <see cref="Session.IconTint"/>), in the order the picker shows them.
public static class SessionIcon
{
    /// <summary>Symbols by group; the group name is a French key of the interface text.</summary>
    public static IReadOnlyList<(string Group, IReadOnlyList<string> Symbols)> Groups { get; } =
    [
        ("Matériel", ["server.rack", "externaldrive", "internaldrive", "cylinder.split.1x2", "cpu", "memorychip",
            "shippingbox", "cube", "cloud", "icloud", "network", "wifi.router", "desktopcomputer", "laptopcomputer",
            "display", "tv", "printer", "gamecontroller", "camera", "antenna.radiowaves.left.and.right"]),
        ("Outils et actions", ["terminal", "curlybraces", "hammer", "wrench.and.screwdriver", "gearshape", "ladybug",
            "flask", "lock.shield", "key", "shield", "chart.bar", "waveform.path.ecg"]),
        ("Rangement", ["folder", "archivebox", "envelope"]),
        ("Lieux", ["globe", "house", "building.2", "briefcase"]),
        ("Signes, énergie et météo", ["star", "heart", "flag", "bookmark", "bolt", "flame", "leaf", "drop",
            "snowflake", "sun.max", "moon", "sparkles", "pawprint"]),
    ];

    public static IReadOnlyList<string> All { get; } = Groups.SelectMany(g => g.Symbols).ToList();

    /// <summary>Tint names, each the lower-case name of a <c>Sys.</c> colour of the theme.</summary>
    public static IReadOnlyList<string> Tints { get; } =
        ["red", "orange", "yellow", "green", "teal", "cyan", "blue", "indigo", "purple", "pink", "brown", "gray"];
}
