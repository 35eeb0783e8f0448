namespace Priritro.Core.Vault;

/// <summary>
/// Lecture et écriture du mode de verrouillage du coffre dans les réglages.
/// </summary>
public static class VaultLockModes
{
    /// <summary>
    /// These strings are what the settings store; renaming one makes existing settings fall back to
    /// Default.
    /// </summary>
    public const string IdleMinutesValue = "minutes";
    public const string AppRestartValue = "app";
    public const string ComputerRestartValue = "ordinateur";
    public const string AppOrComputerRestartValue = "app-ou-ordinateur";
    public const string NeverValue = "jamais";

    public const VaultLockMode Default = VaultLockMode.ComputerRestart;

    /// <summary>
    /// Null, empty or unknown input yields Default (ComputerRestart).
    /// </summary>
    public static VaultLockMode Parse(string? value) => value switch
    {
        IdleMinutesValue => VaultLockMode.IdleMinutes,
        AppRestartValue => VaultLockMode.AppRestart,
        ComputerRestartValue => VaultLockMode.ComputerRestart,
        AppOrComputerRestartValue => VaultLockMode.AppOrComputerRestart,
        NeverValue => VaultLockMode.Never,
        _ => Default,
    };

    /// <summary>
    /// Enum values that are not defined are written as ComputerRestartValue, which Parse reads back
    /// as Default.
    /// </summary>
    public static string ToValue(VaultLockMode mode) => mode switch
    {
        VaultLockMode.IdleMinutes => IdleMinutesValue,
        VaultLockMode.AppRestart => AppRestartValue,
        VaultLockMode.ComputerRestart => ComputerRestartValue,
        VaultLockMode.AppOrComputerRestart => AppOrComputerRestartValue,
        VaultLockMode.Never => NeverValue,
        _ => ComputerRestartValue,
    };

    /// <summary>Vrai si ce mode referme le coffre après un temps d'inactivité.</summary>
    public static bool LocksWhenAway(VaultLockMode mode) => mode == VaultLockMode.IdleMinutes;

    /// <summary>Vrai si ce mode conserve la clé d'un lancement de
    /// l'application à l'autre.</summary>
    public static bool RemembersKey(VaultLockMode mode) => mode is VaultLockMode.ComputerRestart or VaultLockMode.Never;
}
