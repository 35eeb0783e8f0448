/*
 * Rates an SSH key from its type string and bit size, gives a localized label and explanation for
 * that rating, and counts the sessions that point at a given key file. Strength and Reason test
 * the type in the same order, so a rating and its explanation agree.
 */
namespace Priritro.Core.Ssh;

using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

/// <summary>Évalue la force d'une clé SSH à partir de son type et de sa taille.</summary>
public static class SshKeyAudit
{
    public static string Label(this KeyStrength strength) => strength switch
    {
        KeyStrength.Excellent => L.T("Excellent"),
        KeyStrength.Good => L.T("Bien"),
        KeyStrength.Replace => L.T("À remplacer"),
        _ => L.T("À vérifier"),
    };

    public static KeyStrength Strength(string type, int bits)
    {
        string t = type.ToUpperInvariant();
        // The security-key suffix is tested first, so "ED25519-SK" or "ECDSA-SK" is rated
        // Excellent instead of falling through to Unknown.
        if (t.EndsWith("-SK", StringComparison.Ordinal))
        {
            return KeyStrength.Excellent;
        }

        // Only RSA depends on size: 2048 bits gives Replace, 3072 or more gives Good.
        return t switch
        {
            "ED25519" or "ECDSA" => KeyStrength.Good,
            "RSA" => bits >= 3072 ? KeyStrength.Good : KeyStrength.Replace,
            "DSA" => KeyStrength.Replace,
            _ => KeyStrength.Unknown,
        };
    }

    public static string Reason(string type, int bits)
    {
        string t = type.ToUpperInvariant();
        if (t.EndsWith("-SK", StringComparison.Ordinal))
        {
            return L.T("Clé de sécurité physique : la clé privée ne quitte jamais l'appareil, il faut le toucher à chaque connexion.");
        }

        return t switch
        {
            "ED25519" => L.T("Ed25519 : le type recommandé aujourd'hui."),
            "ECDSA" => L.T("ECDSA : correct. Ed25519 est plus simple et plus répandu."),
            "RSA" => bits >= 3072
                ? L.F("RSA de %@ bits : correct. Ed25519 est plus simple et plus rapide.", bits)
                : L.F("RSA de %@ bits : trop court pour durer. Créez une clé Ed25519 à la place.", bits),
            "DSA" => L.T("DSA est abandonné par OpenSSH : créez une clé Ed25519 à la place."),
            _ => L.T("Type de clé qu'Priritro ne sait pas évaluer."),
        };
    }

    /// <summary>Comparé en forme complète : une session peut désigner la même clé avec ~ ou un chemin relatif.</summary>
    public static int SessionCount(string keyPath, IEnumerable<Session> sessions)
    {
        string target = Normalized(keyPath);
        // Sessions with no key path are skipped, and paths are compared ignoring case.
        return sessions.Count(s => s.Ssh.PrivateKeyPath.Length > 0
            && string.Equals(Normalized(s.Ssh.PrivateKeyPath), target, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalized(string path)
    {
        try
        {
            // Trimming the trailing backslash lets "C:\keys\id\" and "C:\keys\id" compare equal.
            return Path.GetFullPath(SshLaunch.ExpandHome(path.Trim())).TrimEnd('\\');
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // If the path can't be resolved, the trimmed text is used so the comparison can still
            // go ahead.
            return path.Trim();
        }
    }
}
