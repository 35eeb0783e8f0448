using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Priritro.Core.Localization;
using Tmds.Ssh;

namespace Priritro.Core.Ssh;

/// <summary>
/// Registre unique des algorithmes hérités (legacy) qu'Priritro accepte en repli, et des
/// utilitaires de réessai automatique.
/// </summary>
/// <remarks>
/// Toute la chaîne de sécurité (échec de négociation, exigence du profil, réessai, ssh.exe) part de
/// ce même registre, fourni par Tmds.Ssh.
/// </remarks>
public static partial class LegacyAlgorithms
{
    /// <summary>
    /// Relances maximales pour un couple algorithme incompatible / legacy précis qui
    /// revient malgré un binaire ssh.exe déjà adapté.
    /// </summary>
    public const int MaximumSshExeRelaunches = 4;

    /// <summary>Tous les algorithmes hérités connus (KEX, ciphers, MAC, host key, client key).</summary>
    public static IReadOnlyList<string> All => SshClientSettings.AllLegacyAlgorithms;

    /// <summary>MAC hérités traités à part, réservés au chemin ssh.exe.</summary>
    public static IReadOnlyList<string> SshExeOnlyMacs { get; } =
        [
            "hmac-sha1-etm@openssh.com",
            "hmac-sha1",
        ];

    /// <summary>
    /// Ne garde, dans l'ordre de <see cref="SshExeOnlyMacs"/>, que les MAC présents parmi les noms donnés.
    /// </summary>
    public static System.Collections.Generic.List<string> SanitizeSshExeOnly(
        System.Collections.Generic.IEnumerable<string> names)
    {
        // Nulls are dropped and matching is ordinal. The result follows SshExeOnlyMacs order, not
        // input order, and holds each name at most once, so ["hmac-sha1", "hmac-sha1", "x"] gives
        // ["hmac-sha1"].
        var offered = names.Where(n => n != null).ToHashSet(StringComparer.Ordinal);
        return SshExeOnlyMacs.Where(offered.Contains).ToList();
    }

    /// <summary>Vérifie qu'un algorithme appartient au registre connu (identifiant sûr à transmettre en option).</summary>
    public static bool IsKnown(string name) => name != null && All.Contains(name, StringComparer.Ordinal);

    /// <summary>Ne garde que les algorithmes du registre connu, ordre préservé (rejette doublons et inconnus).</summary>
    public static System.Collections.Generic.List<string> Sanitize(System.Collections.Generic.IEnumerable<string> names)
    {
        // The output follows the order of All, not the caller's order. Duplicates and unknown
        // names vanish because only All is enumerated.
        var known = names.Where(n => n != null).ToHashSet(StringComparer.Ordinal);
        return All.Where(known.Contains).ToList();
    }

    /// <summary>Déballe les <see cref="Tmds.Ssh.SshNoCommonAlgorithmException"/> enveloppées dans une <see cref="AggregateException"/> de connexion.</summary>
    public static Tmds.Ssh.SshNoCommonAlgorithmException? FindNoCommon(Exception error)
    {
        // Only the InnerException chain is walked, and the outermost match is returned. For an
        // AggregateException that chain goes through its first inner exception only, so later
        // siblings are never searched.
        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
        {
            if (cause is Tmds.Ssh.SshNoCommonAlgorithmException no)
            {
                return no;
            }
        }
        return null;
    }

    /// <summary>
    /// Liste d'algorithmes à essayer pour un réessai hérité : les algorithmes hérités proposés
    /// par le serveur et connus du registre.
    /// </summary>
    public static System.Collections.Generic.List<string> RetryList(Tmds.Ssh.SshNoCommonAlgorithmException error) =>
        Sanitize(error.LegacyAlgorithmsOfferedByServer);

    private static IEnumerable<(string Label, IReadOnlyList<string> Options)> Categories
    {
        get
        {
            yield return ("KexAlgorithms", SshClientSettings.LegacyKeyExchangeAlgorithms);
            yield return ("Ciphers", SshClientSettings.LegacyEncryptionAlgorithms);
            yield return ("MACs", SshClientSettings.LegacyMacAlgorithms);
            yield return ("HostKeyAlgorithms", SshClientSettings.LegacyServerHostKeyAlgorithms);
            yield return ("PubkeyAcceptedAlgorithms", SshClientSettings.LegacyClientKeyAlgorithms);
        }
    }

    /// <summary>Message de refus de négociation de ssh.exe : catégorie refusée et offre du serveur.</summary>
    [GeneratedRegex(@"Unable to negotiate with [^\n]{1,300}?: no matching (key exchange method|host key type|cipher|MAC) found\.\s*Their offer: ([^\n]*)")]
    private static partial Regex Refusal();

    /// <summary>
    /// Extrait de ssh.exe la chaîne d'algorithme exacte qu'il refuse au serveur (catégorie exacte +
    /// reprise propre par option <c>-o</c>, le seul format qu'il accepte depuis la ligne de commande,
    /// un <c>ssh_config</c> isolé ou la combinaison des deux).
    /// </summary>
    public static SshExeRefusal? ParseSshExeOutput(string? output)
    {
        // This cheap ordinal pre-check lets output without a refusal skip cleaning and the regex.
        // Null or empty input gives null.
        if (string.IsNullOrEmpty(output) || !output.Contains("Unable to negotiate", StringComparison.Ordinal))
        {
            return null;
        }
        // Les caractères de contrôle de la console restent dans la sortie capturée et
        // empêcheraient le motif de correspondre : on nettoie ici au seul endroit où
        // la sortie est lue.
        string text = HostKeyOutput.Clean(output);
        // When the output holds several refusals, the last one in the text decides.
        Match? match = null;
        foreach (Match found in Refusal().Matches(text))
        {
            match = found;
        }
        if (match is null)
        {
            return null;
        }
        // The regex captures only four alternatives, so the default arm is reached only by "MAC".
        SshExeCategory category = match.Groups[1].Value switch
        {
            "key exchange method" => SshExeCategory.KeyExchange,
            "host key type" => SshExeCategory.HostKey,
            "cipher" => SshExeCategory.Cipher,
            _ => SshExeCategory.Mac,
        };

        // Borne et filtre les jetons avant tout, le préfixe peut venir d'un serveur hostile
        // (catégorie KEX/host-key/cipher) et remonte, côté ssh.exe uniquement, jusque dans la
        // demande d'approbation de repli hérité.
        List<string> tokens = [.. match.Groups[2].Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(n => n.Length <= 128 && n.All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '@' or '/'))
            .Take(256)];
        // Legacy keeps only names found both in the registry and in the refused category's legacy
        // list, in registry order. A legacy KEX name inside a cipher offer is therefore dropped.
        List<string> legacy = [.. Sanitize(tokens)
            .Where(n => CategoryOptions(category).Contains(n))];
        // Offered carries every filtered token, modern or unknown ones included. SshExeOnly is
        // filled only for a MAC refusal and is empty otherwise.
        return new SshExeRefusal(category, tokens, legacy,
            category == SshExeCategory.Mac ? SanitizeSshExeOnly(tokens) : []);
    }

    /// <summary>
    /// HostKey reaches the default arm and maps to the server host-key list.
    /// </summary>
    private static IReadOnlyList<string> CategoryOptions(SshExeCategory category) => category switch
    {
        SshExeCategory.KeyExchange => SshClientSettings.LegacyKeyExchangeAlgorithms,
        SshExeCategory.Cipher => SshClientSettings.LegacyEncryptionAlgorithms,
        SshExeCategory.Mac => SshClientSettings.LegacyMacAlgorithms,
        _ => SshClientSettings.LegacyServerHostKeyAlgorithms,
    };

    /// <summary>
    /// Options <c>-o</c> de ssh.exe qui ajoutent à son offre, catégorie par catégorie, les algorithmes
    /// hérités retenus et les MAC réservés à ssh.exe (par exemple <c>-o KexAlgorithms=+diffie-hellman-group14-sha1</c>).
    /// </summary>
    public static List<string> SshExeOptions(IEnumerable<string> algorithms, IEnumerable<string> sshExeOnly)
    {
        var known = Sanitize(algorithms);
        var macs = SanitizeSshExeOnly(sshExeOnly);
        List<string> options = [];
        foreach (var (label, names) in Categories)
        {
            List<string> chosen = [.. names.Where(known.Contains), .. label == "MACs" ? macs : []];
            if (chosen.Count > 0)
                options.AddRange(["-o", $"{label}=+{string.Join(",", chosen)}"]);
        }
        return options;
    }

    /// <summary>Ligne récapitulative, communs à l'approbation Tmds et au prompt ssh.exe.</summary>
    public static string Line(System.Collections.Generic.IEnumerable<string> algorithms) =>
        L.F("Ce serveur n'accepte que d'anciens algorithmes (%@) : connexion faite avec eux.",
            string.Join(", ", Sanitize(algorithms)));
}

/// <summary>La catégorie d'algorithmes que ssh.exe refuse au serveur.</summary>
public enum SshExeCategory { KeyExchange, HostKey, Cipher, Mac }

/// <summary>
/// Résultat interne du parseur ssh.exe : <see cref="Offered"/> (les jetons du message, filtrés) et
/// <see cref="Legacy"/> (leur croisement avec le registre et la catégorie refusée seulement).
/// </summary>
public sealed record SshExeRefusal(
    SshExeCategory Category,
    IReadOnlyList<string> Offered,
    IReadOnlyList<string> Legacy,
    IReadOnlyList<string> SshExeOnly);
