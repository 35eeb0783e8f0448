using Priritro.Core.Localization;

namespace Priritro.Core.Sessions;

/// Le type d'une session : ce qui l'ouvre.
public enum SessionType
{
    Ssh,
    Sftp,
    Scp,
    Ftp,
    S3,
    Rdp,
    Vnc,
    Telnet,
    Mosh,
    /// <summary>Port série : COM dans <see cref="Session.Host"/>, débit dans <see cref="Session.Port"/>.</summary>
    Serial,
    /// <summary>Terminal local ; <see cref="SshOptions.RemoteCommand"/> y est lancé sur ce PC.</summary>
    Shell,
    /// <summary>Page web : l'adresse dans <see cref="Session.Host"/>.</summary>
    Browser,
    UserCommand,
    SshTunnel,
    SshDynamic,
}

/// Ce que chaque type de session sait de lui-même.
public static class SessionTypeInfo
{
    /// <summary>The type's word in quick connect (« ssh hôte ») and imports: its name in lower case.</summary>
    public static string RawValue(SessionType type) => type.ToString().ToLowerInvariant();

    /// <summary>The name shown for the type.</summary>
    public static string Label(SessionType type) => type switch
    {
        SessionType.Ssh => "SSH",
        SessionType.Sftp => "SFTP",
        SessionType.Scp => "SCP",
        SessionType.Ftp => "FTP",
        SessionType.S3 => "S3",
        SessionType.Rdp => "RDP",
        SessionType.Vnc => "VNC",
        SessionType.Telnet => "Telnet",
        SessionType.Mosh => "Mosh",
        SessionType.Serial => L.T("Série"),
        SessionType.Shell => L.T("Terminal"),
        SessionType.Browser => L.T("Web"),
        SessionType.UserCommand => L.T("Commande"),
        SessionType.SshTunnel => L.T("Tunnel SSH"),
        SessionType.SshDynamic => L.T("Proxy SOCKS"),
        _ => type.ToString(),
    };

    /// <summary>The port a new session of this type starts on; for a serial port, the speed in bauds.</summary>
    public static int DefaultPort(SessionType type) => type switch
    {
        SessionType.Ssh or SessionType.Sftp or SessionType.Scp or SessionType.Mosh
            or SessionType.SshTunnel or SessionType.SshDynamic => 22,
        SessionType.Ftp => 21,
        SessionType.S3 => 443,
        SessionType.Rdp => 3389,
        SessionType.Vnc => 5900,
        SessionType.Telnet => 23,
        SessionType.Serial => 9600,
        _ => 0,
    };

    /// <summary>Whether the Windows app has something that opens this type.</summary>
    public static bool IsAvailableOnWindows(SessionType type) => type is SessionType.Ssh or SessionType.Sftp
        or SessionType.Ftp or SessionType.S3 or SessionType.Rdp or SessionType.Vnc or SessionType.Telnet
        or SessionType.Serial or SessionType.Shell or SessionType.Browser;
}

/// What a multi-selection context menu entry does (see <see cref="SidebarSelection"/>).
public enum SidebarSelectionAction
{
    Separator,
    Open,
    MoveTo,
    ToggleFavorites,
    Export,
    Delete,
}

/// A session value that could be read as an option or a shell command: the session is refused.
public sealed class SessionSafetyException(string field, string value)
    : Exception(L.F("Valeur refusée pour %@ : %@", field, value))
{
    public string Field { get; } = field;
    public string Value { get; } = value;
}
