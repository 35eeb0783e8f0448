/*
 * Reads licence text embedded in the assembly and builds a long security summary, both as plain
 * strings for the interface. Load turns a short name into a manifest resource name, opens that
 * resource from the assembly that declares LegalText, decodes it as UTF-8 and normalises its line
 * endings. Licence picks the French or English resource from L.IsFrench and hands it to Load.
 * Security takes a fixed list of paragraphs, passes each one through L.T and joins them with a
 * blank line between them. Both properties are expression-bodied and keep no cache, so every read
 * runs the work again and picks up the current value of L.IsFrench.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Textes juridiques embarqués dans l’app : la licence (française ou anglaise selon la langue
/// de l’interface) et le résumé de sécurité, traduit.
/// </summary>
public static class LegalText
{
    /// <summary>Lit un texte juridique embarqué (suffixe -en pour la version anglaise).</summary>
    public static string Load(string file)
    {
        using Stream? stream = typeof(LegalText).Assembly
            .GetManifestResourceStream("Licenses/" + file + ".txt");

        // GetManifestResourceStream returns null when no resource has that exact name, for example
        // when the text file was not embedded in the build. The method then returns a fallback
        // sentence passed through L.T instead of throwing, so callers always get a string to show.
        // They cannot tell this message apart from real licence text, though. The using
        // declaration accepts a null stream, so this early return is fine. When the stream exists,
        // it is disposed when the method ends.
        if (stream is null) return L.T("Texte de licence introuvable dans cette version.");

        // This StreamReader constructor still looks for a byte order mark, so a UTF-8 BOM at the
        // start of the file is consumed and not left as an invisible character at the head of the
        // text. Disposing the reader also disposes the stream. The stream's own using declaration
        // then disposes it a second time, which Stream allows.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Windows line endings become single newlines, so the text has the same separators as the
        // "\n\n" joins in Security no matter how the file was saved. For example, "Line
        // one\r\nLine two\r\n" becomes "Line one\nLine two" once Trim removes the trailing
        // newline. A lone "\r" is not changed. Trim also removes leading spaces and blank lines,
        // so the text starts at its first visible character.
        return reader.ReadToEnd().Replace("\r\n", "\n").Trim();
    }

    /// <summary>
    /// When L.IsFrench is true this reads the resource "Licenses/LICENCE.txt", and otherwise
    /// "Licenses/LICENCE-en.txt". Any language other than French therefore gets the English text,
    /// and there is no third choice. Because this is a computed property with no stored value, each
    /// read opens and decodes the resource again. Switching languages takes effect on the next
    /// read, with nothing to reset. If either file is missing from the assembly, only that language
    /// shows the fallback message from Load, while the other still loads normally.
    /// </summary>
    public static string Licence => L.IsFrench ? Load("LICENCE") : Load("LICENCE-en");

    /// <summary>Résumé lisible de la politique de sécurité, traduit paragraphe par paragraphe.</summary>
    public static string Security => string.Join("\n\n", [
        L.T("CE QU'PRIRITRO FAIT, ET NE FAIT PAS"),

        L.T("• Aucun suivi. Pas de compte, pas de statistiques d'usage, pas de publicité. Priritro ne contacte le site de son auteur que dans quatre cas : un compteur d'installations, envoyé une seule fois au tout premier lancement (le numéro de version et la plateforme, rien d'autre : ni identifiant, ni nom de PC, ni licence ; le site n'en garde que le total par jour, par version et par plateforme) ; la liste des versions, à chaque lancement et depuis Aide › Rechercher les mises à jour… ; la licence Priritro+ si vous en avez une ; et la synchronisation entre vos ordinateurs et le coffre d'équipe (facultatifs, réservés à Priritro+), qui passent par le relais d'priritro.app."),

        L.T("• Synchronisation et coffre d'équipe (facultatifs, Priritro+). Vos sessions, identifiants et réglages sont chiffrés sur vos appareils avant de partir (XChaCha20-Poly1305, avec une clé que seuls vos appareils, ou les membres du dossier partagé, possèdent). Ils transitent par le serveur d'priritro.app, qui ne peut ni les lire ni les modifier sans que ce soit détecté, et en efface chaque fichier 365 jours au plus après sa dernière écriture. Le serveur voit la taille et la date des fichiers, leur nombre et l'adresse IP de la requête, jamais un nom de serveur, une session ou un mot de passe. Il n'y a pas de compte : la boîte et le droit d'y écrire sont dérivés de la clé de synchronisation ou du secret du dossier partagé. Sans la clé et sans vos appareils, personne ne peut récupérer vos données."),

        L.T("• Mises à jour. La liste des versions est une requête sans information sur votre PC (avec Priritro+, elle présente le jeton de licence pour recevoir les versions en avance). Elle est lue à chaque lancement, même si vous désactivez les propositions de mise à jour : l'auteur peut y déclarer une version périmée (faille de sécurité, par exemple), et l'app demande alors de la mettre à jour avant de continuer. La liste est signée (Ed25519) : une liste modifiée en route est refusée. Rien n'est téléchargé ni installé sans votre accord, et l'installateur est vérifié (empreinte SHA-256 donnée par la liste signée) avant d'être lancé."),

        L.T("• Vos connexions. Toutes les autres sont celles que vous ouvrez, directement de ce PC, sans relais : vos serveurs (SSH, SFTP, FTP, S3, RDP, VNC…), le paquet Wake-on-LAN que vous envoyez, et l'analyse du réseau local quand vous la lancez."),

        L.T("• Priritro+ : ce qui est échangé. À l'activation, l'app envoie au site le code d'achat, une empreinte de votre PC (un hachage, jamais l'identifiant de la machine), le nom du PC et la version d'Priritro, en HTTPS. Le site répond par un jeton signé, lié à ce PC et à la demande ; l'app vérifie elle-même la signature et n'enregistre pas le code. Elle revoit la licence à chaque lancement quand le PC est en ligne ; hors ligne, ou si le site est injoignable, rien ne change. Aucune fonction de sécurité ni de connexion ne dépend de la licence."),

        L.T("• Coffre chiffré. Sessions, identifiants, mots de passe, tunnels et réglages sont rangés dans un seul fichier chiffré (XChaCha20-Poly1305), qui s'ouvre avec votre mot de passe maître (dérivé par Argon2id) ou avec votre clé de secours : rien n'est écrit en clair sur le disque, et le mot de passe maître n'est enregistré nulle part. Le coffre se verrouille après l'inactivité choisie dans les réglages, et quand Windows se verrouille ou se met en veille. L'export .priritro ne contient aucun mot de passe. L'historique des commandes n'enregistre pas celles qui contiennent un mot de passe ou un jeton, ni celles qui commencent par une espace."),

        L.T("• SSH et SFTP. Priritro tient lui-même une seule connexion SSH par session (bibliothèque Tmds.Ssh, MIT) : le terminal, le SFTP et les onglets dupliqués en sont des canaux, d'où une seule confirmation. Votre fichier .ssh\\config et vos fichiers known_hosts s'appliquent ; une clé de serveur inconnue vous est montrée avec son empreinte SHA256, une clé changée est refusée. Vos clés restent dans votre agent SSH (agent de Windows, Bitwarden, 1Password…) ou dans votre dossier .ssh. Pour une option que cette connexion ne gère pas (ProxyCommand, clés FIDO ou PKCS#11), la session passe par l'OpenSSH de Windows (ssh.exe), qui reçoit un mot de passe enregistré par une aide interne à l'app (SSH_ASKPASS), par un canal réservé à votre compte, jamais par un argument ni par une variable d'environnement. Les tunnels tournent en arrière-plan sans jamais demander de mot de passe (BatchMode) : ils s'authentifient par clé ou par l'agent."),

        L.T("• X11. Priritro embarque son propre serveur X (celui d'X.Org, licence MIT, compilé pour Priritro) : rien n'est à installer. Il ne démarre qu'à la première application graphique d'une session qui demande le X11 forwarding (jamais si le serveur distant refuse le X11), tourne sans fenêtre ni icône à lui et s'arrête avec Priritro. Il n'écoute que sur 127.0.0.1 (jamais sur votre réseau : le pare-feu de Windows n'a rien à autoriser) et n'accepte un client que s'il présente un cookie secret (MIT-MAGIC-COOKIE-1) tiré au hasard à chaque lancement, rangé dans un fichier réservé à votre compte et jamais écrit dans un journal ni dans une ligne de commande. Avec « X11 forwarding (-Y) », le serveur distant a un accès complet à ce serveur X : il peut lire le contenu des autres fenêtres X, les touches qu'on y tape et le presse-papiers partagé avec Windows ; ne l'activez que pour un serveur de confiance. Avec -X dans les options ssh de la session, il ne reçoit qu'un accès restreint (extension SECURITY, 20 minutes), que certaines applications ne supportent pas."),

        L.T("• S3. Les requêtes sont signées (AWS Signature V4) avec votre clé secrète, qui n'est jamais écrite dans un fichier ; elles passent en HTTPS par défaut, et aucune redirection n'est suivie. Un certificat non reconnu (NAS, MinIO local) n'est retenu qu'après votre accord, empreinte à l'appui, et son changement est signalé. Un lien présigné donne accès à un fichier à quiconque le possède, jusqu'à son expiration."),

        L.T("• RDP. Le client est celui de Windows (contrôle Bureau à distance, mstscax.dll, signé par Microsoft). NLA (CredSSP) est utilisée par défaut. Le certificat du serveur est vérifié par Windows : s'il n'est pas reconnu, Windows le montre, empreinte comprise, avant d'aller plus loin. Le mot de passe enregistré n'est remis qu'à la connexion vers l'hôte de la session. Ce qui est partagé est choisi par session : le presse-papiers (désactivable), les dossiers seulement ceux que vous choisissez, les imprimantes et les cartes à puce seulement si vous les activez ; ni micro, ni USB, ni ports série. Tant que le presse-papiers est partagé, le serveur peut lire ce que vous copiez sur le PC, comme avec tout client RDP : désactivez-le pour un serveur auquel vous ne faites pas confiance."),

        L.T("• FTP, Telnet et VNC. Ces protocoles ne sont pas chiffrés (le mot de passe VNC est seulement brouillé), c'est une limite des protocoles : préférez SSH et SFTP, le FTPS (TLS explicite), ou le VNC par une passerelle SSH."),

        L.T("• Client VNC. L'onglet VNC utilise noVNC (licence MPL 2.0, livré tel quel et jamais modifié ; ses empreintes SHA-256 sont contrôlées avant chaque ouverture) dans le navigateur intégré de Windows (WebView2), sans barre ni menu de navigateur : la page est celle d'Priritro, servie par l'app, elle ne peut ni naviguer ailleurs, ni ouvrir de fenêtre, ni joindre le réseau. Un relais de l'app relie cette page au serveur : il n'écoute que sur 127.0.0.1 (jamais sur le réseau, aucune fenêtre du pare-feu), sur un port aléatoire, avec un jeton à usage unique, pour un seul client, et se ferme avec l'onglet. Le mot de passe va à la page dans un message au moment où le serveur le demande : jamais dans une adresse, un journal ni l'historique. Si le serveur propose VeNCrypt, le relais négocie TLS lui-même et vous montre l'empreinte d'un certificat inconnu, comme pour FTPS et S3."),

        L.T("• Données sur votre PC. Le coffre est dans %APPDATA%\\Priritro (coffre.eukvault, sa copie de sécurité coffre.eukvault.bak et le compteur d'essais deverrouillage.json), un dossier réservé à votre compte (droits de Windows limités à votre utilisateur, sans héritage). Tant que « Verrouiller le coffre » vaut « Au redémarrage de l'ordinateur » (par défaut) ou « Jamais », la clé du coffre est aussi gardée, chiffrée par Windows pour votre compte, dans %LOCALAPPDATA%\\Priritro\\cle-memorisee.json : un programme lancé sous votre compte Windows pourrait s'en servir ; « Verrouiller » l'efface. Pour tout supprimer : désinstallez Priritro (Paramètres › Applications) en cochant « Supprimer aussi mes données », ou supprimez ces dossiers."),

        L.T("• Autonome. Toutes les bibliothèques nécessaires, .NET compris, sont livrées avec l'app : rien n'est téléchargé ni installé à côté, et l'installation se fait pour votre compte, sans droits d'administrateur. Le serveur X11 en fait partie, et ses fichiers sont contrôlés (SHA-256) avant chaque lancement."),

        L.T("PROTECTIONS CONTRE LES SERVEURS ET LES FICHIERS HOSTILES"),

        L.T("• Pas d'injection dans les commandes. Un nom d'hôte ou d'utilisateur qui ressemble à une option (« -oProxyCommand=… ») est refusé, et ssh reçoit « -- » avant l'hôte : rien de ce qui est saisi ou importé ne peut être pris pour une option. Un canal d'agent personnalisé doit être un canal nommé local (\\\\.\\pipe\\…)."),

        L.T("• Sessions importées. Une session reçue d'un fichier (.priritro, .mxtsessions, Termius, .rdp, .vnc) perd par défaut ce qui agit sans votre accord : transfert de l'agent SSH, X11, options ssh libres, commande exécutée sur ce PC ou à la connexion, macro au démarrage ; pour le RDP, dossiers et imprimantes partagés, cartes à puce, programme à lancer, passerelle et ses identifiants. Vous êtes prévenu et pouvez les garder si vous faites confiance au fichier. Une session « série » doit viser un port COM, une session « navigateur » une adresse HTTP(S)."),

        L.T("• Noms de fichiers d'un serveur. Un serveur SFTP, FTP ou S3 malveillant ne peut pas faire écrire hors du dossier choisi (« ..\\..\\script.cmd ») : ces noms sont écartés ou neutralisés."),

        L.T("• Fichiers reçus. Un fichier reçu par SFTP, FTP ou S3 est marqué comme venu d'Internet (Mark of the Web), comme un téléchargement d'Edge : Windows SmartScreen et le mode protégé d'Office le contrôlent avant sa première ouverture."),

        L.T("• Mot de passe enregistré. Il n'est envoyé qu'une seule fois, au compte prévu sur l'hôte de la session, jamais à un hôte de rebond ni à un autre compte ; un code de vérification en deux étapes, une phrase de passe de clé ou un deuxième essai vous sont toujours demandés. Ce qui est tapé à une invite de mot de passe n'est jamais enregistré dans une macro."),

        L.T("• Terminal. Le serveur ne peut ni lire ni modifier votre presse-papiers (OSC 52 désactivé), ni afficher d'images dans le terminal (Sixel, Kitty, iTerm2)."),

        L.T("• Composants. Tout ce qui est embarqué est sous licence permissive (noVNC, le client VNC : MPL 2.0, livré tel quel et vérifié par empreintes avant chaque ouverture d'un onglet VNC), figé à une version précise dont l'empreinte est vérifiée à chaque compilation (packages.lock.json) ; la bibliothèque SSH est compilée depuis sa source, gardée dans le dépôt avec la liste de nos changements. Le contrôle de terminal et ConPTY sont des fichiers signés par Microsoft ; le client Bureau à distance (mstscax.dll) est celui de Windows, signé par Microsoft. Le serveur X11 est compilé depuis les sources officielles d'X.Org, avec un contrôle automatique qui échoue si le moindre fichier GPL ou LGPL est lu à la compilation ou livré. Aucun composant GPL ni LGPL."),

        L.T("VÉRIFIER PAR VOUS-MÊME"),

        L.T("• Empreinte. Comparez le SHA-256 de l'installateur reçu (dans PowerShell : Get-FileHash $env:USERPROFILE\\Downloads\\Priritro-*-windows.exe) avec celui affiché sur priritro.app/telecharger. C'est la vérification qui compte."),

        L.T("• Signature. L'installateur et l'app ne sont pas encore signés par un certificat de signature de code (Authenticode) : c'est pour cela que Windows SmartScreen peut afficher « Windows a protégé votre ordinateur » au premier lancement (Informations complémentaires › Exécuter quand même). L'empreinte est donc la vérification à faire."),

        L.T("• Réseau. Un pare-feu applicatif (simplewall, GlassWire…) montre qu'Priritro n'ouvre aucune connexion sans action de votre part, en dehors des trois cas décrits en tête : compteur du premier lancement, liste des versions au lancement et, avec Priritro+, vérification de la licence."),

        L.T("• Droits. Priritro tourne avec vos droits d'utilisateur, sans élévation, et n'est pas isolé dans un bac à sable (AppContainer) : il lance un terminal local et OpenSSH, comme Windows Terminal.")
    ]);
}
