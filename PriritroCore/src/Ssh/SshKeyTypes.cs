namespace Priritro.Core.Ssh;

/// <summary>Le type de clé que <c>ssh-keygen</c> crée.</summary>
public enum KeyGenerationType
{
    Ed25519,
    Rsa4096,
    Ecdsa521,
    /// <summary>Clé de sécurité physique Ed25519 (<c>ed25519-sk</c>).</summary>
    SecurityKey,
    /// <summary>Clé de sécurité physique ECDSA (<c>ecdsa-sk</c>), pour les appareils sans Ed25519.</summary>
    SecurityKeyEcdsa,
    Ed25519SecurityKey = SecurityKey,
    SkEd25519 = SecurityKey,
    EcdsaSecurityKey = SecurityKeyEcdsa,
}

/// <summary>La force d'une clé, de la meilleure à la moins sûre.</summary>
public enum KeyStrength
{
    Excellent,
    Good,
    Replace,
    Weak = Replace,
    Unknown,
}

/// <summary>Les clés de sécurité physiques (FIDO) : <c>ed25519-sk</c> et <c>ecdsa-sk</c>.</summary>
public static class SecurityKeys
{
    private static readonly Lazy<bool> Supported = new(() => SupportsSecurityKeys(SshVersion()));

    /// <summary>True quand le ssh installé crée et utilise des clés de sécurité (OpenSSH 8.2 ou plus).</summary>
    public static bool OpenSshSupported => Supported.Value;

    public static bool IsSecurityKey(KeyGenerationType type)
        => type is KeyGenerationType.SecurityKey or KeyGenerationType.SecurityKeyEcdsa;

    /// <summary>Les types proposés : les clés de sécurité seulement si ssh les gère.</summary>
    public static IEnumerable<KeyGenerationType> Offered(bool openSshSupported)
        => Enum.GetValues<KeyGenerationType>().Distinct().Where(t => openSshSupported || !IsSecurityKey(t));

    /// <summary>True quand le fichier de clé (privée ou .pub) est celui d'une clé de sécurité physique.</summary>
    public static bool IsSecurityKeyFile(string path)
    {
        foreach (var file in new[] { path + ".pub", path })
        {
            try
            {
                if (!File.Exists(file)) continue;
                using var reader = new StreamReader(file);
                var first = reader.ReadLine() ?? "";
                if (first.StartsWith("sk-", StringComparison.Ordinal)) return true;
                // A private key in OpenSSH's format names its type inside the base64 body.
                if (first.Contains("OPENSSH PRIVATE KEY", StringComparison.Ordinal))
                {
                    var body = Convert.FromBase64String(string.Concat(reader.ReadToEnd().Split('\n')
                        .Where(l => !l.StartsWith("-----", StringComparison.Ordinal)).Select(l => l.Trim())));
                    return System.Text.Encoding.ASCII.GetString(body).Contains("sk-", StringComparison.Ordinal);
                }
                return false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }
        }
        return false;
    }

    private static string SshVersion()
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Launch.SshLaunch.SshExe, "-V")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process == null) return "";
            var text = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return text;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return ""; }
    }

    private static bool SupportsSecurityKeys(string version)
    {
        var match = System.Text.RegularExpressions.Regex.Match(version, @"OpenSSH_(?:for_Windows_)?(\d+)\.(\d+)");
        return match.Success && (int.Parse(match.Groups[1].Value) , int.Parse(match.Groups[2].Value)).CompareTo((8, 2)) >= 0;
    }
}
