using Priritro.Core.Vault;

namespace Priritro.App.Rdp;

/// <summary>Credentials typed into the shell's own logon dialog: user, domain, password and whether to
/// remember them. In-memory only, never persisted.</summary>
public sealed record RdpTypedCredentials(string? User, string? Domain, SecretBuffer Password, bool Remember) : IDisposable
{
    public void Dispose()
    {
        // A with-expression copy shares this SecretBuffer, so disposing either copy disposes both.
        Password.Dispose();
    }
}
