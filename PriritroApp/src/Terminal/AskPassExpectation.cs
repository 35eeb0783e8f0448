namespace Priritro.App.Terminal;

/// <summary>Ce que l'assistant d'invite d'un ssh.exe lancé par l'app doit s'attendre à recevoir.</summary>
public enum AskPassExpectation
{
    /// <summary>Aucune invite : le programme ne demande rien (série, local, SFTP sans identifiant).</summary>
    None,
    /// <summary>Le mot de passe enregistré, puis d'autres invites tapées par l'utilisateur.</summary>
    PasswordThenMore,
    /// <summary>Un transfert de données : le mot de passe enregistré seul, sans terminal où taper.</summary>
    DataTransfer,
    /// <summary>L'authentification seule, sans mot de passe enregistré.</summary>
    AuthenticationOnly,
}
