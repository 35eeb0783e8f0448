namespace Priritro.Core.Vault;

/// <summary>Le type d'une enveloppe, tel qu'écrit (un octet) dans le fichier du coffre.</summary>
public enum EnvelopeType : byte
{
    Password = 1,
    RecoveryKey = 2,
}

/// <summary>Quand le coffre se referme de lui-même (voir <see cref="VaultLockModes"/>).</summary>
public enum VaultLockMode
{
    IdleMinutes,
    AppRestart,
    ComputerRestart,
    AppOrComputerRestart,
    Never,
}

/// <summary>Pourquoi un coffre ne s'est pas ouvert.</summary>
public enum VaultUnlockFailure
{
    /// <summary>Mauvais mot de passe ou mauvaise clé de secours.</summary>
    WrongSecret,
    /// <summary>Le fichier a été modifié en dehors de Priritro.</summary>
    Tampered,
    /// <summary>Le coffre n'a pas de clé de secours.</summary>
    NoRecoveryKey,
}

/// <summary>Le coffre ne s'est pas ouvert : <see cref="Failure"/> dit pourquoi.</summary>
public sealed class VaultUnlockException(VaultUnlockFailure failure, string message) : Exception(message)
{
    public VaultUnlockFailure Failure { get; } = failure;
}

/// <summary>Le coffre n'a pas pu être écrit sur le disque ; rien n'a changé.</summary>
public sealed class VaultWriteException(string message, Exception inner) : IOException(message, inner);

/// <summary>Le fichier du coffre a changé sur le disque depuis son ouverture : rien n'a été écrit.</summary>
public sealed class VaultChangedOnDiskException(string message) : IOException(message);
