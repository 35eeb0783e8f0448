/*
 * Lists the third-party components shipped with the application, each as an immutable record of
 * name, version, role, licence, licence file name and project address. The only member beyond the
 * record's own is the static All list, which holds one entry per component in a fixed order. Roles
 * and some licence labels go through L.T, while names, versions and file names are plain strings.
 * Where a component has no version number, Version holds a dash rather than an empty value.
 */
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>Un composant tiers livré avec le logiciel : nom, version, rôle, licence, fichier de licence et page du projet.</summary>
public sealed record ThirdPartyComponent(string Name, string Version, string Role, string License, string File, string Url)
{
    /// <summary>
    /// Being an expression-bodied property, All builds a new list on every read, so each L.T call
    /// runs again and the roles and licence labels reflect the language in effect at that moment; a
    /// caller that keeps the list keeps the older translations. File names are not unique:
    /// LICENSE-WindowsTerminal serves two entries and LICENSE-DotNet two others, so anything keyed
    /// by File would see duplicates, whereas every Name differs. A licence passed through L.T may
    /// come back translated, so License is display text rather than a stable identifier.
    /// </summary>
    public static IReadOnlyList<ThirdPartyComponent> All =>
    [
        new("Microsoft.Terminal.Wpf", "1.25.260303002", L.T("Contrôle de terminal de Windows Terminal"), "MIT", "LICENSE-WindowsTerminal", "https://github.com/microsoft/terminal"),
        new("Microsoft.Windows.Console.ConPTY", "1.24.260710001", L.T("Pseudo-console de Windows (conpty.dll et OpenConsole.exe)"), "MIT", "LICENSE-WindowsTerminal", "https://github.com/microsoft/terminal"),
        new("NSec", "26.4.0", L.T("Chiffrement du coffre (Argon2id, XChaCha20-Poly1305)"), "MIT", "LICENSE-NSec", "https://nsec.rocks"),
        new("libsodium", "1.0.22", L.T("Bibliothèque cryptographique utilisée par NSec"), "ISC", "LICENSE-libsodium", "https://libsodium.org"),
        new("Inter", "4.1", L.T("Police de l'interface"), "SIL OFL 1.1", "LICENSE-Inter", "https://rsms.me/inter/"),
        new("DejaVu Sans Mono", "2.37", L.T("Police du terminal"), L.T("Bitstream Vera"), "LICENSE-DejaVu", "https://dejavu-fonts.github.io"),
        new("Twemoji Mozilla", "0.7.0", L.T("Drapeaux du terminal (réduite aux drapeaux et renommée « Priritro Flags » ; dessins Twemoji © Twitter, Inc et contributeurs)"), L.T("CC-BY 4.0 (dessins), Apache-2.0 (police)"), "LICENSE-Twemoji", "https://github.com/mozilla/twemoji-colr"),
        new("Tmds.Ssh", "0.26.0", L.T("Connexion SSH (modifiée : authentification keyboard-interactive ajoutée)"), "MIT", "LICENSE-TmdsSsh", "https://github.com/tmds/Tmds.Ssh"),
        new("BouncyCastle.Cryptography", "2.7.0", L.T("Algorithmes cryptographiques utilisés par Tmds.Ssh"), "MIT", "LICENSE-BouncyCastle", "https://www.bouncycastle.org"),
        new("Microsoft.Extensions.Logging.Abstractions", "10.0.12", L.T("Journal de Tmds.Ssh"), "MIT", "LICENSE-DotNet", "https://github.com/dotnet/runtime"),
        new("Phosphor Icons", "2.1.1", L.T("Icônes de l'interface"), "MIT", "LICENSE-Phosphor", "https://phosphoricons.com"),
        new("Font Logos", "-", L.T("Logos des distributions dans la barre de surveillance"), L.T("Domaine public (Unlicense)"), "LICENSE-FontLogos", "https://github.com/Lukas-W/font-logos"),
        new("Fluent UI System Icons", "-", L.T("Icônes de l'interface (écrans pas encore repris)"), "MIT", "LICENSE-FluentSystemIcons", "https://github.com/microsoft/fluentui-system-icons"),
        new("Inno Setup", "6.7.3", L.T("Installateur et programme de désinstallation"), L.T("Licence Inno Setup"), "LICENSE-InnoSetup", "https://jrsoftware.org/isinfo.php"),
        new("AvalonEdit", "6.3.1.120", L.T("Zone de texte de l'éditeur intégré"), "MIT", "LICENSE-AvalonEdit", "https://github.com/icsharpcode/AvalonEdit"),
        new("Microsoft.Web.WebView2", "1.0.4258.31", L.T("Navigateur intégré (SDK de WebView2 ; le moteur Edge est celui de Windows)"), L.T("BSD 3 clauses"), "LICENSE-WebView2", "https://aka.ms/webview"),
        new("noVNC", "1.7.0", L.T("Client VNC de l'onglet VNC (livré tel quel, jamais modifié ; avec pako et des.js)"), L.T("MPL 2.0 (pako : MIT, des.js : type BSD)"), "LICENSE-noVNC", "https://github.com/novnc/noVNC"),
        new("FluentFTP", "55.0.0", L.T("Client FTP et FTPS"), "MIT", "LICENSE-FluentFTP", "https://github.com/robinrodricks/FluentFTP"),
        new("System.IO.Ports", "10.0.12", L.T("Sessions sur port série (COM)"), "MIT", "LICENSE-DotNet", "https://github.com/dotnet/runtime"),
        new("Serveur X11 (XWin, X.Org)", "21.1.25", L.T("Serveur X11 intégré pour le X11 forwarding (compilé pour Priritro, correctifs dans le dépôt)"), L.T("MIT/X11 et licences voisines (HPND, SGI, BSD)"), "LICENSE-XOrgServer", "https://www.x.org"),
        new("Bibliothèques X.Org du serveur X11", "-", L.T("libxcb 1.17.0, libXau, xtrans, libfontenc, libXfont2, libxkbfile, xkbcomp 1.5.0, libX11 (sous-ensemble), xcb-util, en-têtes xorgproto 2026.1"), L.T("MIT/X11 et licences voisines"), "LICENSE-XOrgLibraries", "https://www.x.org"),
        new("pixman", "0.46.4", L.T("Dessin du serveur X11"), "MIT", "LICENSE-pixman", "https://www.pixman.org"),
        new("FreeType", "2.14.3", L.T("Polices du serveur X11 (licence FreeType, FTL : « Portions of this software are copyright © The FreeType Project (www.freetype.org). All rights reserved. »)"), L.T("Licence FreeType (FTL)"), "LICENSE-FreeType", "https://freetype.org"),
        new("zlib", "1.3.2", L.T("Compression du serveur X11"), "zlib", "LICENSE-zlib", "https://zlib.net"),
        new("xkeyboard-config", "2.48", L.T("Dispositions du clavier du serveur X11"), L.T("MIT/X11 et licences voisines"), "LICENSE-xkeyboard-config", "https://www.freedesktop.org/wiki/Software/XKeyboardConfig"),
        new("mingw-w64 et winpthreads", "15.0.0", L.T("Bibliothèque d'exécution C liée dans le serveur X11"), L.T("Domaine public, ZPL, MIT, BSD"), "LICENSE-mingw-w64", "https://www.mingw-w64.org"),
        new("LLVM (compiler-rt, libunwind)", "20261020", L.T("Bibliothèques d'exécution liées dans le serveur X11 (compilé avec llvm-mingw)"), L.T("Apache-2.0 avec exceptions LLVM"), "LICENSE-LLVM", "https://github.com/mstorsjo/llvm-mingw")
    ];
}
