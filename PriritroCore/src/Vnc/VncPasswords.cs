/*
 * Keeps VNC passwords for a session only, by delegating to the RDP password store under an account
 * name built from user, host and port.
 */
using System;
using Priritro.Core.Rdp;
using Priritro.Core.Vault;

namespace Priritro.Core.Vnc;

/// <summary>Session-only VNC password memory, kept in the RDP password store
/// outside the vault.</summary>
public sealed class VncPasswords(RdpPasswords store)
{
    /// <summary>
    /// The empty second argument gives VNC entries the same account format that
    /// RdpPasswords.Account produces.
    /// </summary>
    public static string Account(string user, string host, int port) =>
        RdpPasswords.Account(user, "", host, port);

    /// <summary>
    /// A lookup finds a password only when given the same user, host and port it was remembered
    /// with, since both derive the account through Account.
    /// </summary>
    public SecretBuffer? Password(Guid sessionId, string user, string host, int port) =>
        store.Password(sessionId, false, Account(user, host, port));

    public void Remember(Guid sessionId, string user, string host, int port, ReadOnlySpan<byte> password) =>
        store.Remember(sessionId, false, Account(user, host, port), password);

    public void Forget(Guid sessionId) => store.Forget(sessionId);
}
