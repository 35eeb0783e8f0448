namespace Priritro.Core.Ssh;

using Priritro.Core.Localization;

/// <summary>Clé SSH trouvée sur le disque.</summary>
public sealed record SshKeyInfo
{
    public required string Path { get; init; }
    /// <summary>
    /// File name of Path, extension included.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>Le fichier nu est une clé privée, le .pub la clé publique.</summary>
    public bool HasPrivate { get; init; }
    public string PublicPath { get; init; }

    public string Type { get; init; } = "";
    public int Bits { get; init; }
    public string Fingerprint { get; init; } = "";
    public string Comment { get; init; } = "";

    /// <summary>Null : le format ne le dit pas.</summary>
    public bool? HasPassphrase { get; init; }
    public bool InAgent { get; init; }

    /// <summary>Clé de sécurité physique : la clé privée ne quitte jamais l'appareil, il faut le toucher à chaque connexion.</summary>
    public bool IsSecurityKey => Type.EndsWith("-SK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Recomputed from Type and Bits on each read; an RSA key with Bits 0 rates Replace.
    /// </summary>
    public KeyStrength Strength => SshKeyAudit.Strength(Type, Bits);
}

/// <summary>Une clé chargée dans l'agent SSH.</summary>
public sealed record AgentKey(string PublicLine, string Type, int Bits, string Fingerprint, string Comment);

public static class KeyGenerationTypes
{
    /// <summary>
    /// Any value outside the named cases falls to ECDSA 521 here, in Arguments and in
    /// DefaultFileName; keep the three switches in step when adding a type.
    /// </summary>
    public static string Label(this KeyGenerationType type) => type switch
    {
        KeyGenerationType.Ed25519 => L.T("Ed25519 (recommandé)"),
        KeyGenerationType.Rsa4096 => L.T("RSA 4096 bits (compatibilité)"),
        KeyGenerationType.SecurityKey or KeyGenerationType.SecurityKeyEcdsa => L.T("Clé de sécurité physique (YubiKey…)"),
        _ => L.T("ECDSA 521 bits"),
    };

    /// <summary>
    /// -t picks the key type; -b is passed only for RSA and ECDSA, the two whose size is chosen
    /// here.
    /// </summary>
    public static string[] Arguments(this KeyGenerationType type) => type switch
    {
        KeyGenerationType.Ed25519 => ["-t", "ed25519"],
        KeyGenerationType.Rsa4096 => ["-t", "rsa", "-b", "4096"],
        KeyGenerationType.SecurityKey => ["-t", "ed25519-sk"],
        KeyGenerationType.SecurityKeyEcdsa => ["-t", "ecdsa-sk"],
        _ => ["-t", "ecdsa", "-b", "521"],
    };

    /// <summary>
    /// OpenSSH's default identity file name for each type.
    /// </summary>
    public static string DefaultFileName(this KeyGenerationType type) => type switch
    {
        KeyGenerationType.Ed25519 => "id_ed25519",
        KeyGenerationType.Rsa4096 => "id_rsa",
        KeyGenerationType.SecurityKey => "id_ed25519_sk",
        KeyGenerationType.SecurityKeyEcdsa => "id_ecdsa_sk",
        _ => "id_ecdsa",
    };
}

public sealed class SshKeyException(string message) : Exception(message);
