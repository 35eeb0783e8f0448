using Priritro.Core.Net;
using Priritro.Core.Sessions;
using Priritro.Core.Settings;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;
using Priritro.Core.Vnc;

namespace Priritro.App.Vnc;

/// <summary>
/// Shell-provided services a <see cref="VncTab"/> needs. Passed as one value so
/// the tab's construction stays stable as this surface grows; the shell builds
/// it per open.
/// </summary>
public sealed record VncTabServices(
    System.Windows.Window Owner,
    Func<Guid, SecretBuffer> CredentialPassword,
    VncPasswords Passwords,
    Func<string, ISshPrompts> SshPrompts,
    Func<IReadOnlyList<string>> TunnelOptions,
    bool UseSshLibrary,
    ICertificatePins Pins,
    Func<CertificatePrompt, bool> AskCertificate,
    Func<AppSettings> Settings,
    Func<Session, bool> IsStored,
    Action<Session> SaveOptions,
    Func<IReadOnlyList<Session>> StoredSessions);
