using System;
using System.Collections.Generic;
using System.Linq;
using Priritro.Core.Import;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
namespace Priritro.Core.Rdp;
/// <summary>Options qui composent une connexion RDP.</summary>
public sealed record RdpConnectPlan
{
    /// <summary>Plage de tailles de bureau acceptée par mstsc.</summary>
    public const int MinSize = 200, MaxSize = 8192;
    public required string Server { get; init; }
    public required int Port { get; init; }
    public string UserName { get; init; } = "";
    public string Domain { get; init; } = "";
    /// <summary>Taille du bureau distant demandée. Sans résolution imposée, on demande la taille de la zone disponible : aucune mise à l'échelle n'est à prévoir, et la session s'adapte quand la fenêtre est agrandie.</summary>
    public int DesktopWidth { get; init; }
    /// <summary>
    /// For clamps again after a fixed resolution. Through FitSize the width is also made even, so
    /// 1367 becomes 1366.
    /// </summary>
    public int DesktopHeight { get; init; }
    /// <summary>
    /// For always sets this to the opposite of FitWindow. A fixed resolution is scaled into the
    /// window, and no resolution makes the desktop follow the window.
    /// </summary>
    public bool SmartSizing { get; init; }
    public bool FitWindow { get; init; }
    /// <summary>Facteur d'échelle du bureau distant, en pourcent (200 = rendu deux fois plus grand).</summary>
    public uint DesktopScaleFactor { get; init; } = 100;
    /// <summary>
    /// DeviceScale steps: 124 gives 100, 125 gives 140, 175 gives 180. By contrast, DesktopScale
    /// maps 0 to 100 and 600 to 500.
    /// </summary>
    public uint DeviceScaleFactor { get; init; } = 100;
    public bool FullScreen { get; init; }
    public bool UseMultimon { get; init; }
    public bool RedirectClipboard { get; init; }
    public bool RedirectPrinters { get; init; }
    public bool RedirectSmartCards { get; init; }
    /// <summary>Lettres « X: » de lecteurs à rediriger. Vide : aucun.</summary>
    public IReadOnlyList<string> Drives { get; init; } = [];
    /// <summary>
    /// For maps Remote to 1, None to 2, and any other choice to 0.
    /// </summary>
    public uint AudioRedirectionMode { get; init; }
    /// <summary>Session console du serveur.</summary>
    public bool ConnectToAdministerServer { get; init; }
    /// <summary>
    /// For forces this on when a Hyper-V machine id is set, even with NLA off.
    /// </summary>
    public bool EnableCredSspSupport { get; init; } = true;
    /// <summary>
    /// For always sets 2, whatever the options.
    /// </summary>
    public uint AuthenticationLevel { get; init; } = 2;
    public bool NegotiateSecurityLayer { get; init; } = true;
    public bool EnableAutoReconnect { get; init; }
    /// <summary>
    /// For never sets this, so it stays 20.
    /// </summary>
    public int MaxReconnectAttempts { get; init; } = 20;
    /// <summary>Passerelle RD Gateway ; null : connexion directe.</summary>
    public RdpGatewayPlan? Gateway { get; init; }
    /// <summary>Authentification Microsoft Entra ID.</summary>
    public bool EnableRdsAadAuth { get; init; }
    /// <summary>Mode « administrateur restreint » : aucune authentification réutilisable dans la session.</summary>
    public bool RestrictedLogon { get; init; }
    public string StartProgram { get; init; } = "";
    /// <summary>
    /// For leaves this empty when StartProgram is empty, whatever the start directory holds.
    /// </summary>
    public string WorkDir { get; init; } = "";
    public string LoadBalanceInfo { get; init; } = "";
    /// <summary>Identifiant de la machine virtuelle Hyper-V à laquelle se connecter.</summary>
    public string Pcb { get; init; } = "";
    /// <summary>
    /// For sets this only together with Pcb, when a Hyper-V id is present.
    /// </summary>
    public string AuthenticationServiceClass { get; init; } = "";
    /// <summary>Comportement de la combinaison Windows dans la session.</summary>
    public int KeyboardHookMode { get; init; } = 1;
    /// <summary>
    /// For sets this only when no password is stored and Entra ID is off.
    /// </summary>
    public bool NeedsPassword { get; init; }
    /// <summary>Plan de connexion d'après les choix consignés dans la session et sa fiche : hôte et port, identité, affichage et redirections locales, authentification, gestion de session, passerelle RD Gateway, programme au démarrage, répartition de charge.</summary>
    /// <param name="server">Cible de la connexion, déjà résolue.</param>
    /// <param name="area">Dimensions disponibles où le client se placera (client utile de la fenêtre, ou écran actif en plein écran) — la résolution locale lorsqu'aucune taille fixe n'est choisie.</param>
    /// <param name="scalePercent">Échelle d'affichage souhaitée, en pourcent.</param>
    /// <param name="drives">Lecteurs locaux candidats à la redirection.</param>
    /// <param name="multiMonitor">Plein écran sur tous les écrans.</param>
    public static RdpConnectPlan For(Session session, RdpOptions options, string server, int port, string user, string domain, bool hasPassword, (int Width, int Height) area, int scalePercent, IEnumerable<string> drives, bool multiMonitor) => new()
    {
        Server = server, Port = port, UserName = user, Domain = domain,
        // Les propriétés sont bornées comme la fiche : une session fabriquée ne demande pas une surface géante au poste.
        DesktopWidth = Math.Clamp((RdpOptions.ResolutionSize(options.Resolution) ?? FitSize(area.Width, area.Height)).Width, MinSize, MaxSize),
        DesktopHeight = Math.Clamp((RdpOptions.ResolutionSize(options.Resolution) ?? FitSize(area.Width, area.Height)).Height, MinSize, MaxSize),
        FitWindow = RdpOptions.ResolutionSize(options.Resolution) is null,
        SmartSizing = RdpOptions.ResolutionSize(options.Resolution) is not null,
        DesktopScaleFactor = DesktopScale(scalePercent), DeviceScaleFactor = DeviceScale(scalePercent),
        FullScreen = options.FullScreen || multiMonitor, UseMultimon = multiMonitor,
        RedirectClipboard = options.RedirectClipboard, RedirectPrinters = options.RedirectPrinters,
        RedirectSmartCards = options.RedirectSmartCards,
        Drives = options.RedirectDrives ? [.. drives.Where(IsVirtualLetter).Distinct()] : [],
        AudioRedirectionMode = options.Audio switch { RdpAudio.Remote => 1u, RdpAudio.None => 2u, _ => 0u },
        ConnectToAdministerServer = options.AdminConsole,
        EnableCredSspSupport = options.UseNla || options.HyperVMachineId.Trim().Length > 0,
        AuthenticationLevel = 2u,
        // Pas de négociation de la couche de sécurité avec une machine virtuelle Hyper-V.
        NegotiateSecurityLayer = options.HyperVMachineId.Trim().Length <= 0,
        EnableAutoReconnect = options.AutoReconnect,
        Gateway = options.Gateway.Trim() is { Length: > 0 } gateway
            ? new(gateway, (uint)(options.GatewayMode == RdpGatewayMode.ExceptLocal ? 2 : 1), (uint)(options.GatewaySeparateCredentials ? 0 : 1),
                options.GatewaySeparateCredentials ? options.GatewayUser.Trim() : "", options.GatewaySeparateCredentials ? options.GatewayDomain.Trim() : "") : null,
        EnableRdsAadAuth = options.EntraId,
        RestrictedLogon = options.RestrictedAdmin,
        StartProgram = options.StartProgram.Trim(),
        WorkDir = options.StartProgram.Trim().Length > 0 ? options.StartDirectory.Trim() : "",
        LoadBalanceInfo = options.LoadBalanceInfo.Trim(),
        Pcb = options.HyperVMachineId.Trim().Length > 0 ? options.HyperVMachineId.Trim() : "",
        AuthenticationServiceClass = options.HyperVMachineId.Trim().Length > 0 ? "Microsoft Virtual Console Service" : "",
        NeedsPassword = !hasPassword && !options.EntraId,
    };
    /// <summary>Taille de bureau utile d'une fenêtre client : bornée à la plage de mstsc, largeur paire.</summary>
    public static (int Width, int Height) FitSize(int width, int height) => (Math.Clamp(width & ~1, MinSize, MaxSize), Math.Clamp(height, MinSize, MaxSize));

    /// <summary>Pourcentage d'au moins 100 et d'au plus 500 ; 100 si la valeur est nulle ou négative.</summary>
    public static uint DesktopScale(int percent) => (uint)Math.Clamp(percent <= 0 ? 100 : percent, 100, 500);

    /// <summary>140 à partir de 125 %, 180 à partir de 175 %, sinon 100.</summary>
    public static uint DeviceScale(int percent) => percent >= 175 ? 180u : percent >= 125 ? 140u : 100u;

    /// <summary>
    /// Only the two-character form "X:" with an uppercase letter from D to Z passes, so A:, B:, C:
    /// and lowercase letters are never redirected. Distinct then removes repeats, such as "E:"
    /// listed twice.
    /// </summary>
    private static bool IsVirtualLetter(string drive) => drive.Length == 2 && drive[1] == ':' && drive[0] >= 'D' && drive[0] <= 'Z';

    /// <summary>Lettre de lecteur locale nommée par un contrôle d'état fixé (« name = B: », « size = B: / 79.64 TB »). null si le nom de contrôle ne désigne pas un lecteur.</summary>
    public static string? DriveLetterOf(string controlName)
    {
        // Stopping at index + 1 < Length keeps index + 1 in range, so an empty or one-character
        // name returns null. The first match wins: "size = b: / 79.64 TB" gives "B:", while "ab:"
        // is skipped.
        for (var index = 0; index + 1 < controlName.Length; index++)
            if (char.IsAsciiLetter(controlName[index]) && controlName[index + 1] == ':'
                && (index == 0 || !char.IsAsciiLetterOrDigit(controlName[index - 1])))   // pas une lettre au milieu d'un mot
                return $"{char.ToUpperInvariant(controlName[index])}:";
        return null;
    }
    /// <summary>Impropriété qui ferait échouer le lancement, ou null.</summary>
    public static string? Check(Session session)
    {
        // A host made only of whitespace counts as empty.
        if (session.Host.Trim().Length == 0) return L.T("Aucun hôte n'est renseigné pour cette session.");
        // Any SessionSafetyException becomes the returned message instead of propagating. It runs
        // after the host check, so a blank host is reported first.
        try { SessionSafety.Validate(session); } catch (SessionSafetyException issue) { return issue.Message; }
        // The rejected user name is shown as "…" rather than echoed back. A name of exactly 1024
        // characters still passes.
        if (ImportNames.HasControl(session.Username) || session.Username.Length > 1024)
            return L.F("« %@ » n'est pas une valeur valide pour « %@ » (caractère interdit ou tiret en première position).", "…", L.T("Utilisateur"));
        // Toute valeur RDP de la session est contrôlée.
        if (RdpJson.Read(session) is { } doc && !ImportSafety.IsSafeRdp(doc))
            return L.F("« %@ » n'est pas une valeur valide pour « %@ » (caractère interdit ou tiret en première position).", "…", "RDP");
        // null means the session can be launched.
        return null;
    }
}
