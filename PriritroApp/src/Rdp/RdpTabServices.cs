using Priritro.Core.Rdp;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;

namespace Priritro.App.Rdp;

/// <summary>
/// Services transmis par la fenêtre à un onglet RD : relayés jusqu’aux onglets SSH des
/// tunnels automatiques (mot de passe du coffre, invites d’hôte, sessions mémorisées).
/// </summary>
public sealed record RdpTabServices(
	System.Windows.Window Owner,
	Func<Guid, SecretBuffer?> CredentialPassword,
	RdpPasswords Passwords,
	Func<string, ISshPrompts> SshPrompts,
	Func<IReadOnlyList<string>> TunnelOptions,
	bool UseSshLibrary,
	Func<IReadOnlyList<Session>> StoredSessions);
