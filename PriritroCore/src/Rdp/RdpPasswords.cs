using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Priritro.Core.Vault;

namespace Priritro.Core.Rdp;

/// <summary>
/// The passwords a connection was made with, kept in the vault so that a reconnect
/// carries the same user.
/// </summary>
public sealed class RdpPasswords
{
    readonly Vault.Vault _vault;
    readonly TimeProvider _clock;

    public RdpPasswords(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The account a stored password belongs to: <c>domain\user@host:port</c>.
    /// </summary>
    public static string Account(string user, string domain, string host, int port)
        => $@"{(domain.Trim().Length > 0 ? domain.Trim() + @"\" : "")}{user.Trim()}@{host.Trim().ToLowerInvariant()}:{port.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// What the item is filed under: the session id itself, or — for the gateway’s
    /// password — an id derived from it.
    /// </summary>
    public static Guid ItemId(Guid sessionId, bool gateway)
    {
        if (!gateway) return sessionId;

        // Deterministic, so a session always maps to the same gateway item. The uppercase "D" form
        // fixes the hashed text.
        Span<byte> h = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(sessionId.ToString("D").ToUpperInvariant() + "/rdp-gateway"), h);
        // Forces the top nibble of the third GUID field to 8, the version for a custom UUID. Only
        // the first 16 hash bytes are kept.
        h[7] = (byte)((h[7] & 0x0F) | 0x80);
        return new(h[..16]);
    }

    public SecretBuffer? Password(Guid sessionId, bool gateway, string account)
    {
        // A deleted item, or one with no data, gives null.
        if (_vault.Contents.Get("secret", ItemId(sessionId, gateway)) is not { Deleted: false, Data: { } data })
            return null;

        string? storedAccount = null;
        SecretBuffer? password = null;

        try
        {
            var reader = new Utf8JsonReader(data.ReadOnlySpan);

            while (reader.Read())
            {
                // Only top-level properties count. Same-named keys inside nested objects are
                // skipped.
                if (reader.TokenType is not JsonTokenType.PropertyName || reader.CurrentDepth != 1) continue;

                if (reader.ValueTextEquals("account"u8))
                {
                    reader.Read();
                    storedAccount = reader.TokenType is JsonTokenType.String ? reader.GetString() : null;
                }
                else if (reader.ValueTextEquals("value"u8))
                {
                    reader.Read();

                    if (reader.TokenType is JsonTokenType.String)
                    {
                        // If "value" appears twice, the last one wins and the earlier buffer is
                        // freed.
                        password?.Dispose();

                        // Unescaped, the value is never longer than its raw bytes, so this
                        // never fails for want of room — and nothing is ever copied through
                        // a managed `string`.
                        var staged = SecretBuffer.Allocate(reader.HasValueSequence ? (int)reader.ValueSequence.Length : reader.ValueSpan.Length);
                        int written = reader.CopyString(staged.Span);
                        // CopyString reports the unescaped length. An exact fit keeps the staged
                        // buffer, and otherwise only the used prefix is copied out.
                        password = written == staged.Length ? staged : SecretBuffer.CopyOf(staged.ReadOnlySpan[..written]);
                        if (!ReferenceEquals(password, staged)) staged.Dispose();
                    }
                }
            }
        }
        catch (JsonException)
        {
            password?.Dispose();
            return null;
        }

        // The account is compared ordinally, ignoring case. A password saved for another account,
        // or with no account, is never returned.
        if (password is not null && string.Equals(storedAccount, account, StringComparison.OrdinalIgnoreCase))
            return password;

        password?.Dispose();
        return null;
    }

    public void Remember(Guid sessionId, bool gateway, string account, ReadOnlySpan<byte> password)
    {
        // Sized for worst-case escaping at six bytes per character, plus 128 for braces and names.
        using var w = new ZeroingBufferWriter(128 + account.Length * 6 + password.Length * 6);
        // The inner using disposes the JSON writer, flushing it before the buffer is read below.
        using (var json = new Utf8JsonWriter(w))
        {
            json.WriteStartObject();
            json.WriteString("account", account);
            json.WriteString("value", password);
            json.WriteEndObject();
        }

        _vault.Contents.Put(new()
        {
            Id = ItemId(sessionId, gateway),
            Kind = "secret",
            Modified = _clock.GetUtcNow(),
            Data = w.ToSecretBuffer(),
        });

        _vault.Save();
    }

    /// <summary>
    /// Drops a session’s entries — <b>both</b> of them, whether or not the session is
    /// configured for a gateway — and saves the vault if anything was removed.
    /// </summary>
    public void Forget(Guid sessionId)
    {
        if (ForgetItems(_vault.Contents, sessionId, _clock.GetUtcNow()))
            _vault.Save();
    }

    /// <summary>
    /// <see cref="Forget"/> without the save. Returns whether anything was actually
    /// removed, so callers can avoid a pointless rewrite.
    /// </summary>
    public static bool ForgetItems(VaultContents contents, Guid sessionId, DateTimeOffset now)
    {
        bool removed = false;

        // Both ids are checked whatever the session's gateway setting, so a stale gateway password
        // is also dropped.
        foreach (var id in new[] { ItemId(sessionId, gateway: false), ItemId(sessionId, gateway: true) })
        {
            // Items already deleted don't count as removed, so no needless save follows.
            if (contents.Get("secret", id) is { Deleted: false })
            {
                contents.Delete("secret", id, now);
                removed = true;
            }
        }

        return removed;
    }
}
