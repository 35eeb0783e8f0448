using System;
using Priritro.Core.Vault;

namespace Priritro.App.Vnc;

// Compte et mot de passe saisis à l'ouverture : le mot de passe voyage dans un SecretBuffer
// possédé par ces identifiants, libéré avec eux.
public sealed record VncTypedCredentials(
    string User,
    SecretBuffer Password,
    bool Remember) : IDisposable
{
    /// <summary>
    /// Disposing the credentials also releases the password buffer they own.
    /// </summary>
    public void Dispose() => Password.Dispose();
}
