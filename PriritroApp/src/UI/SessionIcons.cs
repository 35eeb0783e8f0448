/*
 * Maps a session, or just its type, to three things the UI draws: a symbol name, a tint colour
 * taken from application resources, and a glyph resource name. A session's own Icon or IconTint
 * wins when set; otherwise the per-type defaults apply. Colours resolve through the running
 * application's resources, and gray is used when there is no application or the key does not hold
 * a Color. Each brush accessor builds and freezes a new brush on every call rather than caching
 * one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Priritro.Core.Sessions;

namespace Priritro.App.UI;

/// <summary>
/// Symbol, tint and glyph are independent mappings. A type's glyph comes from Glyph(SessionType),
/// not from looking up Symbol(type) in the glyph table; for example, Vnc gives the symbol
/// "rectangle.on.rectangle" but the glyph "ScreenShare".
/// </summary>
public static class SessionIcons
{
    // What's drawn for a session: its own icon when it has one, that
    // type's symbol when it doesn't.
    public static string Symbol(Session session) => session.Icon ?? Symbol(session.Type);

    /// <summary>
    /// An enum value outside these cases draws as "terminal", the same as Shell.
    /// </summary>
    public static string Symbol(SessionType type) => type switch
    {
        SessionType.Shell => "terminal",
        SessionType.Telnet => "network",
        SessionType.Rdp => "display",
        SessionType.Vnc => "rectangle.on.rectangle",
        SessionType.Sftp => "folder.badge.gearshape",
        SessionType.Ftp => "folder",
        SessionType.S3 => "externaldrive.connected.to.line.below",
        SessionType.Serial => "cable.connector",
        SessionType.UserCommand => "apple.terminal",
        SessionType.Mosh => "antenna.radiowaves.left.and.right",
        SessionType.Browser => "globe",
        _ => "terminal",
    };

    /// <summary>
    /// Resolves in two stages, key then colour. For example, IconTint "teal" becomes "Sys.Teal"
    /// when that resource is a Color and "Sys.Gray" when it is not. If even "Sys.Gray" is missing,
    /// SysColor still returns Colors.Gray.
    /// </summary>
    public static Color Tint(Session session) => SysColor(TintKey(session));

    /// <summary>
    /// Ignores any per-session IconTint; only the type's default key is used.
    /// </summary>
    public static Color Tint(SessionType type) => SysColor(TintKey(type));

    // A set tint names its resource key; an empty or unknown one falls back
    // to gray, no tint at all to the type's colour.
    public static string TintKey(Session session) => session.IconTint is { } tint
        ? (tint.Length > 0 && Application.Current?.TryFindResource(KeyOf(tint)) is Color ? KeyOf(tint) : "Sys.Gray")
        : TintKey(session.Type);

    /// <summary>
    /// Sftp and Ftp share orange, and Telnet shares gray with the fallback case. A tint of gray
    /// does not tell these apart.
    /// </summary>
    public static string TintKey(SessionType type) => type switch
    {
        SessionType.Shell => "Sys.Blue",
        SessionType.Telnet => "Sys.Gray",
        SessionType.Rdp => "Sys.Cyan",
        SessionType.Vnc => "Sys.Purple",
        SessionType.Sftp or SessionType.Ftp => "Sys.Orange",
        SessionType.S3 => "Sys.Yellow",
        SessionType.Serial => "Sys.Brown",
        SessionType.UserCommand => "Sys.Green",
        SessionType.Mosh => "Sys.Teal",
        SessionType.Browser => "Sys.Indigo",
        _ => "Sys.Gray",
    };

    // Tints are stored lowercase ("blue"); their resource keys are
    // capitalised under Sys. ("Sys.Blue").
    private static string KeyOf(string tint) => "Sys." + char.ToUpperInvariant(tint[0]) + tint[1..];

    /// <summary>
    /// Gives Colors.Gray in three cases: there is no current Application, the key is not found, or
    /// the resource is not a Color (for example, a Brush under that key).
    /// </summary>
    private static Color SysColor(string key) =>
        Application.Current?.TryFindResource(key) is Color c ? c : Colors.Gray;

    // An icon with a known glyph draws as that glyph; any other icon draws
    // as its type's glyph.
    public static string Glyph(Session session) =>
        session.Icon is { } icon && Symbols.TryGetValue(icon, out var glyph) ? glyph : Glyph(session.Type);

    /// <summary>
    /// Keys are the icon names stored on sessions, and values are glyph resource names. The default
    /// comparer makes lookup case-sensitive. An icon not listed here, such as
    /// "rectangle.on.rectangle", falls through to the type's glyph in Glyph(session).
    /// </summary>
    private static readonly Dictionary<string, string> Symbols = new()
    {
        // Hardware:
        ["server.rack"]          = "SymServer",
        ["externaldrive"]        = "SymExternalDrive",
        ["internaldrive"]        = "SymInternalDrive",
        ["cylinder.split.1x2"]   = "SymDatabase",
        ["cpu"]                  = "SymCpu",
        ["memorychip"]           = "SymMemory",
        ["shippingbox"]          = "SymBox",
        ["cube"]                 = "SymCube",
        ["cloud"]                = "Cloud",
        ["icloud"]               = "SymCloudCheck",
        ["network"]              = "SymNetwork",
        ["wifi.router"]          = "SymRouter",
        ["desktopcomputer"]      = "SymDesktopTower",
        ["laptopcomputer"]       = "SymLaptop",
        ["display"]              = "Desktop",
        ["tv"]                   = "SymTv",
        ["printer"]              = "SymPrinter",
        ["gamecontroller"]       = "SymGamepad",
        ["camera"]               = "SymCamera",
        ["antenna.radiowaves.left.and.right"] = "SymAntenna",
        // Tools & actions:
        ["terminal"]             = "Console",
        ["curlybraces"]          = "SymBraces",
        ["hammer"]               = "SymToolbox",
        ["wrench.and.screwdriver"] = "SymWrenchScrewdriver",
        ["gearshape"]            = "SymGear",
        ["ladybug"]              = "SymBug",
        ["flask"]                = "SymBeaker",
        ["lock.shield"]          = "SymShieldLock",
        ["key"]                  = "Key",
        ["shield"]               = "SymShield",
        ["chart.bar"]            = "SymChart",
        ["waveform.path.ecg"]    = "SymPulse",
        // Storage & containers:
        ["folder"]               = "FolderOutline",
        ["archivebox"]           = "SymArchive",
        ["envelope"]             = "SymMail",
        // World & places:
        ["globe"]                = "Globe",
        ["house"]                = "Home",
        ["building.2"]           = "SymBuilding",
        ["briefcase"]            = "SymBriefcase",
        // Signs, energy & weather:
        ["star"]                 = "SymStar",
        ["heart"]                = "SymHeart",
        ["flag"]                 = "SymFlag",
        ["bookmark"]             = "SymBookmark",
        ["bolt"]                 = "SymBolt",
        ["flame"]                = "SymFlame",
        ["leaf"]                 = "SymLeaf",
        ["drop"]                 = "SymDrop",
        ["snowflake"]            = "SymSnowflake",
        ["sun.max"]              = "SymSun",
        ["moon"]                 = "SymMoon",
        ["sparkles"]             = "SymSparkles",
        ["pawprint"]             = "SymPaw",
    };

    /// <summary>
    /// An unknown type gets "Console", the same glyph as Shell and UserCommand.
    /// </summary>
    public static string Glyph(SessionType type) => type switch
    {
        SessionType.Shell or SessionType.UserCommand => "Console",
        SessionType.Telnet or SessionType.Browser => "Globe",
        SessionType.Rdp => "Desktop",
        SessionType.Vnc => "ScreenShare",
        SessionType.Sftp => "FolderSync",
        SessionType.Ftp => "FolderOutline",
        SessionType.S3 => "Cloud",
        SessionType.Serial => "Plug",
        SessionType.Mosh => "Cellular",
        _ => "Console",
    };

    // A frozen brush over the tint.
    public static Brush Color(Session session) => Frozen(Tint(session));

    /// <summary>
    /// Allocates a new frozen brush on every call, so callers comparing brushes by reference will
    /// never see them as equal.
    /// </summary>
    public static Brush Color(SessionType type) => Frozen(Tint(type));

    // Brushes for the Side.Folder and Side.Star resources, with fallbacks.
    public static Brush Folder =>
        Frozen(Application.Current?.TryFindResource("Side.Folder") is Color c ? c : Colors.Goldenrod);

    /// <summary>
    /// A property getter that builds a fresh brush on each read, falling back to Gold when
    /// "Side.Star" is not a Color resource.
    /// </summary>
    public static Brush Star =>
        Frozen(Application.Current?.TryFindResource("Side.Star") is Color c ? c : Colors.Gold);

    private static SolidColorBrush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        // Freezing makes the brush read-only and usable from threads other than the one that
        // created it. Any later attempt to change its Color throws.
        brush.Freeze();
        return brush;
    }
}
