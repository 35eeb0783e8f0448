/*
 * Holds a member's team identity and persists it through ITeamSecrets. MemoryTeamSecrets is a
 * dictionary-backed store keyed by account name. TeamIdentity keeps the encryption secret, signing
 * seed and display name, and derives the public identity and member id from them on each access.
 * It round-trips through a small versioned JSON text, which Load and Save read and write under one
 * fixed account.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priritro.Core.Team;

/// <summary>Stockage des secrets d'équipe en mémoire.</summary>
public sealed class MemoryTeamSecrets : ITeamSecrets
{
    private readonly Dictionary<string, string> _items = new();

    /// <summary>
    /// Returns null for an account that was never saved or has been deleted.
    /// </summary>
    public string? Secret(string account) => _items.GetValueOrDefault(account);

    public bool Save(string text, string account)
    {
        _items[account] = text;
        // Saving in memory cannot fail, so the result is always true; Delete on a missing account
        // does nothing.
        return true;
    }

    public void Delete(string account) => _items.Remove(account);
}

/// <summary>Identité d'équipe : secret de chiffrement et graine de signature de 32 octets, nom d'affichage.</summary>
public sealed class TeamIdentity : IEquatable<TeamIdentity>
{
    public const string SecretAccount = "identite-equipe";

    public string Name { get; set; }
    public byte[] EncryptionSecret { get; }
    public byte[] SigningSeed { get; }

    public TeamIdentity(string name, byte[] encryptionSecret, byte[] signingSeed)
    {
        Name = name;
        EncryptionSecret = encryptionSecret;
        SigningSeed = signingSeed;
    }

    /// <summary>Lève TeamException si le nom est invalide.</summary>
    public static TeamIdentity Generate(string name)
    {
        string? clean = TeamPublicIdentity.CleanName(name);
        if (clean is null) throw new TeamException(TeamError.InvalidName);
        // The stored name is the trimmed value returned by CleanName, not the raw argument.
        return new TeamIdentity(clean, TeamCrypto.RandomKey(), TeamCrypto.RandomKey());
    }

    /// <summary>Des clés illisibles donnent des clés publiques vides au lieu d'une exception.</summary>
    public TeamPublicIdentity PublicIdentity
    {
        // Recomputed on every access, as are MemberId and MemberIdHex. With an empty key a member
        // id is still derived, over that empty key.
        get
        {
            byte[] encryptionKey;
            try { encryptionKey = TeamCrypto.EncryptionPublicKey(EncryptionSecret); }
            catch (TeamCryptoException) { encryptionKey = []; }
            byte[] signingKey;
            try { signingKey = TeamCrypto.SigningPublicKey(SigningSeed); }
            catch (TeamCryptoException) { signingKey = []; }
            return new TeamPublicIdentity(Name, encryptionKey, signingKey);
        }
    }

    public byte[] MemberId => PublicIdentity.MemberId;
    public string MemberIdHex => PublicIdentity.MemberIdHex;

    /// <summary>Secrets en hexadécimal dans un objet versionné.</summary>
    public string StoredText => JsonSerializer.Serialize(new Stored
    {
        Name = Name,
        Enc = TeamHex.Encode(EncryptionSecret),
        Sign = TeamHex.Encode(SigningSeed),
    });

    public static TeamIdentity? FromStoredText(string text)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(text);
            // Rejects a version other than 1, a JSON null, and any secret whose hex does not
            // decode to KeyLength bytes. Text without a "v" field reads as version 1, because
            // Stored defaults it.
            if (stored is not { V: 1 } || TeamHex.Decode(stored.Enc) is not { Length: TeamCrypto.KeyLength } enc
                || TeamHex.Decode(stored.Sign) is not { Length: TeamCrypto.KeyLength } sign) return null;
            // The name is taken as stored, without passing through CleanName.
            return new TeamIdentity(stored.Name, enc, sign);
        }
        catch (JsonException) { return null; }
    }

    public static TeamIdentity? Load(ITeamSecrets secrets)
    {
        string? text = secrets.Secret(SecretAccount);
        return text is null ? null : FromStoredText(text);
    }

    /// <summary>
    /// Writes under the single SecretAccount, so saving another identity replaces the one Load
    /// would return.
    /// </summary>
    public bool Save(ITeamSecrets secrets) => secrets.Save(StoredText, SecretAccount);

    public bool Equals(TeamIdentity? other) =>
        other is not null && Name == other.Name && EncryptionSecret.AsSpan().SequenceEqual(other.EncryptionSecret)
        && SigningSeed.AsSpan().SequenceEqual(other.SigningSeed);
    public override bool Equals(object? obj) => Equals(obj as TeamIdentity);
    public override int GetHashCode() => HashCode.Combine(Name, MemberIdHex);

    private sealed class Stored
    {
        [JsonPropertyName("v")] public int V { get; set; } = 1;
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("enc")] public string Enc { get; set; } = "";
        [JsonPropertyName("sign")] public string Sign { get; set; } = "";
    }
}
