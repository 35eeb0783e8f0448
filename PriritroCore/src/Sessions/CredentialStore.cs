/*
 * Keeps an in-memory list of credentials, sorted by name, in step with the vault. Each
 * credential's JSON is stored under kind "credential" and its password under kind "secret", both
 * keyed by the credential's Guid; the password is wrapped in a JSON object with a "value"
 * property. The constructor reads the live credential items once. After that, each mutating method
 * updates the list and the vault together and saves the vault; every one except PurgeSecret then
 * raises Changed. Passwords are decoded only on request, into a SecretBuffer.
 */
using System.Text.Json;
using Priritro.Core.Vault;

namespace Priritro.Core.Sessions;

/// Les identifiants partagés, rangés dans la cave : leurs informations en clair sous les clés
/// « credential », leurs mots de passe sous les clés « secret ».
public sealed class CredentialStore
{
    private readonly Vault.Vault _vault;
    private readonly TimeProvider _clock;
    private readonly List<Credential> _credentials = [];

    public event Action? Changed;

    public CredentialStore(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
        foreach (VaultItem item in vault.Contents.Live("credential"))
        {
            try
            {
                // Only a JsonException is swallowed, so one malformed item is skipped without
                // stopping the rest from loading; any other exception propagates.
                Credential? c = JsonSerializer.Deserialize<Credential>(item.Data.ReadOnlySpan, Session.Json);
                if (c != null) _credentials.Add(c);
            }
            catch (JsonException) { }
        }
        Sort();
    }

    public IReadOnlyList<Credential> Credentials => _credentials;

    /// <summary>
    /// A null id returns null at once, without scanning the list.
    /// </summary>
    public Credential? Get(Guid? id) => id is { } v ? _credentials.FirstOrDefault(c => c.Id == v) : null;

    public bool HasPassword(Guid id)
    {
        // A deleted secret item counts as having no password.
        return _vault.Contents.Get("secret", id) is { Deleted: false };
    }

    public HashSet<Guid> IdsWithPassword()
    {
        var ids = new HashSet<Guid>();
        foreach (Guid id in _vault.Contents.Live("secret").Select(i => i.Id)) ids.Add(id);
        return ids;
    }

    /// Le mot de passe de l'identifiant, ou null s'il n'en a pas.
    public SecretBuffer? Password(Guid id)
    {
        VaultItem? item = _vault.Contents.Get("secret", id);
        if (item is not { Deleted: false, Data: { } data }) return null;
        // Takes the first property token named "value" it meets and copies the string token that
        // follows it.
        var reader = new System.Text.Json.Utf8JsonReader(data.ReadOnlySpan);
        while (reader.Read())
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName && reader.ValueTextEquals("value"))
            {
                reader.Read();
                var buffer = SecretBuffer.Allocate(reader.HasValueSequence ? (int)reader.ValueSequence.Length : reader.ValueSpan.Length);
                int written = reader.CopyString(buffer.Span);
                if (written == buffer.Length) return buffer;

                // When unescaping shrinks the text, only the written prefix is copied into an
                // exact-size buffer, and the oversized one is disposed.
                var result = SecretBuffer.CopyOf(buffer.ReadOnlySpan[..written]);
                buffer.Dispose();
                return result;
            }
        }
        return null;
    }

    public void Upsert(Credential credential, ReadOnlySpan<byte> password, bool setPassword)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        int existing = _credentials.FindIndex(c => c.Id == credential.Id);
        // Replacing by Id keeps each Guid in the list at most once.
        if (existing >= 0) _credentials[existing] = credential; else _credentials.Add(credential);
        Sort();
        _vault.Contents.Put(new VaultItem
        {
            Id = credential.Id, Kind = "credential", Modified = now,
            Data = SecretBuffer.CopyOf(JsonSerializer.SerializeToUtf8Bytes(credential, Session.Json)),
        });
        // When setPassword is false, the password span is ignored and any stored secret is left
        // untouched, so editing the details keeps the existing password.
        if (setPassword)
        {
            using var buffer = new ZeroingBufferWriter(64 + password.Length * 6);
            var writer = new System.Text.Json.Utf8JsonWriter(buffer);
            writer.WriteStartObject();
            writer.WriteString("value", password);
            writer.WriteEndObject();
            writer.Flush();
            _vault.Contents.Put(new VaultItem { Id = credential.Id, Kind = "secret", Modified = now, Data = buffer.ToSecretBuffer() });
        }
        // One save covers both puts.
        _vault.Save();
        Changed?.Invoke();
    }

    public void Remove(Guid id)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        _credentials.RemoveAll(c => c.Id == id);
        _vault.Contents.Delete("credential", id, now);
        _vault.Contents.Delete("secret", id, now);
        _vault.Save();
        Changed?.Invoke();
    }

    /// Retire l'identifiant de la liste en supprimant aussi son enregistrement stocké, mais GARDE son
    /// mot de passe.
    public void RemoveKeepingSecret(Guid id)
    {
        _credentials.RemoveAll(c => c.Id == id);
        _vault.Contents.Delete("credential", id, _clock.GetUtcNow());
        _vault.Save();
        Changed?.Invoke();
    }

    public void PurgeSecret(Guid id)
    {
        if (_credentials.Any(c => c.Id == id)) return;   // élément de liste non supprimé : on s'arrête là
        VaultItem? item = _vault.Contents.Get("secret", id);
        // Returns early when there is no live secret, which avoids a needless vault save.
        if (item is null || item.Deleted) return;
        _vault.Contents.Delete("secret", id, _clock.GetUtcNow());
        _vault.Save();
    }

    /// <summary>
    /// The comparison is culture-aware and ignores case. List.Sort is unstable, so credentials with
    /// equal names may change order.
    /// </summary>
    private void Sort() => _credentials.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
}
