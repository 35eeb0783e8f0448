using Priritro.Core.Ssh;
using Priritro.Core.Vault;

namespace Priritro.Core.Terminal;

/// <summary>Une réponse d'un assistant d'invite SSH (<c>SSH_ASKPASS</c>). <see cref="Answer"/> est le secret exact à retourner ; <see cref="Cancel"/> fait avorter la connexion.</summary>
public sealed record AskPassAnswer(SecretBuffer? Answer)
{
    /// <summary>Indique l'annulation de l'invite : le client SSH abandonne la connexion.</summary>
    public static readonly AskPassAnswer Cancel = new((SecretBuffer?)null);
}
