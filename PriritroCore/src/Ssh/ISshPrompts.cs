using Priritro.Core.Vault;

namespace Priritro.Core.Ssh;

/// <summary>Ce que la connexion intégrée demande à l'utilisateur ; l'application le fournit.</summary>
public interface ISshPrompts
{
    /// <summary>Un secret (mot de passe, phrase de passe, code) ; <c>null</c> si l'utilisateur annule.</summary>
    Task<string?> AskSecretAsync(string prompt, AskPassKind kind, CancellationToken token);

    /// <summary>Une clé de serveur inconnue : true si l'utilisateur l'accepte.</summary>
    Task<bool> ConfirmUnknownHostAsync(string host, int port, string keyType, string sha256Fingerprint, CancellationToken token);
}

/// <summary>La nature d'une question SSH, qui décide de la forme de la fenêtre.</summary>
public enum AskPassKind
{
    Login,
    /// <summary>Le mot de passe enregistré a été refusé.</summary>
    Retry,
    Secret,
    /// <summary>Oui ou non sur une clé de serveur inconnue.</summary>
    AcceptHostKey,
    Confirm = AcceptHostKey,
    RetryPassword = Retry,
}
