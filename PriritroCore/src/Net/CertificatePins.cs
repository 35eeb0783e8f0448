/*
 * Decides whether a TLS server certificate is accepted. The system's own validation comes first,
 * then a SHA-256 fingerprint remembered per host and port, then an optional prompt; accepting the
 * prompt stores the new fingerprint. Pin stores are keyed by CertificateTrust.Key and keep
 * fingerprints either in a session dictionary or as a JSON map inside a vault item that is
 * rewritten and saved on every pin. A separate proposal store can hold a fingerprint recorded
 * elsewhere. Pinning a server clears its proposal, and the prompt carries a proposal only when it
 * differs from the presented certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Vault;

namespace Priritro.Core.Net;

/// <summary>A server certificate the application does not know.</summary>
public sealed record CertificatePrompt(string Host, int Port, string Fingerprint, string? Previous, string Reason,
    string? Proposed = null);

/// <summary>Fingerprints (sha-256) of the certificates accepted for S3/FTP-S and VNC-over-TLS servers.</summary>
public interface ICertificatePins
{
    /// <summary>
    /// Returns the fingerprint pinned under the server's key, or null when there is none; Validate
    /// compares it with FingerprintText output.
    /// </summary>
    string? Fingerprint(string host, int port);

    /// <summary>
    /// Stores the fingerprint as accepted for the server, replacing any earlier one under the same
    /// key.
    /// </summary>
    void Pin(string host, int port, string fingerprint);

    /// <summary>Accepted fingerprints, per "host:port".</summary>
    IReadOnlyDictionary<string, string> All() => new Dictionary<string, string>();

    /// <summary>Fingerprint still awaiting the user's OK on another device, for this server.</summary>
    string? Proposed(string host, int port) => null;
}

/// <summary>Session-only proposals (tests, command line tools).</summary>
public sealed class MemoryHostKeyProposals : IHostKeyProposals
{
    private readonly Dictionary<string, string> _entries = [];

    public IReadOnlyDictionary<string, string> All() => _entries;

    public void Remove(string entryKey) => _entries.Remove(entryKey.ToLowerInvariant());

    /// <summary>
    /// Returns false and changes nothing in two cases: the key already holds this same fingerprint,
    /// or the key is new and 500 entries are already stored. A different fingerprint for a known
    /// key replaces the old one even at that cap.
    /// </summary>
    public bool Propose(string entryKey, string fingerprint)
    {
        var key = entryKey.ToLowerInvariant();
        if (_entries.TryGetValue(key, out var known) ? known == fingerprint : _entries.Count >= 500)
        {
            return false;
        }
        _entries[key] = fingerprint;
        return true;
    }
}

/// <summary>Session-only store (tests, command line tools).</summary>
public sealed class MemoryCertificatePins : ICertificatePins
{
    private readonly Dictionary<string, string> _pins = [];
    /// <summary>
    /// Serializes lookups, pins and snapshots made from several threads.
    /// </summary>
    private readonly Lock _lock = new();

    public string? Fingerprint(string host, int port)
    {
        lock (_lock)
        {
            return _pins.GetValueOrDefault(CertificateTrust.Key(host, port));
        }
    }

    public void Pin(string host, int port, string fingerprint)
    {
        lock (_lock)
        {
            _pins[CertificateTrust.Key(host, port)] = fingerprint;
        }
    }

    public IReadOnlyDictionary<string, string> All()
    {
        lock (_lock)
        {
            // Copies under the lock, so callers can enumerate the result while other threads pin.
            return new Dictionary<string, string>(_pins);
        }
    }
}

/// <summary>Pinned fingerprints inside the vault (saved encrypted with each change).</summary>
/// <param name="kind">Vault item kind (S3 or FTP server).</param>
/// <param name="id">Fixed identifier of the item (see <see cref="S3ItemId"/>, <see cref="FtpItemId"/>).</param>
public sealed class VaultCertificatePins(Vault.Vault vault, string kind, Guid id, IHostKeyProposals? proposals = null) : ICertificatePins
{
    /// <summary>
    /// Each store kind uses one fixed item id, so its whole pin map lives in a single vault item
    /// that is found again on every load.
    /// </summary>
    public static readonly Guid S3ItemId = Guid.Parse("00000000-0000-4000-8000-00000000E0E4");
    public static readonly Guid FtpItemId = Guid.Parse("00000000-0000-4000-8000-00000000E0E5");
    public static readonly Guid VncItemId = Guid.Parse("00000000-0000-4000-8000-00000000E0E6");
    public static readonly Guid S3ProposedItemId = Guid.Parse("00000000-0000-4000-8000-00000000E5A3");
    public const string S3Kind = "s3KnownHosts";
    public const string FtpKind = "ftpKnownHosts";
    public const string VncKind = "vncKnownHosts";
    public const string S3ProposedKind = "s3KnownHostsProposed";
    private readonly Lock _lock = new();

    /// <summary>
    /// Only the S3 store gets a proposal store. The FTP and VNC stores keep the null default, so
    /// their Proposed returns null and their Pin removes nothing.
    /// </summary>
    public static VaultCertificatePins S3(Vault.Vault vault) => new(vault, S3Kind, S3ItemId, S3Proposals(vault));
    public static VaultHostKeyProposals S3Proposals(Vault.Vault vault) => new(vault, S3ProposedKind, S3ProposedItemId);
    public static VaultCertificatePins Ftp(Vault.Vault vault) => new(vault, FtpKind, FtpItemId);
    public static VaultCertificatePins Vnc(Vault.Vault vault) => new(vault, VncKind, VncItemId);

    /// <summary>
    /// Reads the map from the vault afresh on every call. A missing or deleted item, JSON that
    /// fails to parse, or a JSON null each give an empty map.
    /// </summary>
    private Dictionary<string, string> Load()
    {
        var item = vault.Contents.Get(kind, id);
        var bytes = item is { Deleted: false, Data: { } secret } ? secret : null;
        if (bytes is null)
        {
            return [];
        }
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(bytes.ReadOnlySpan) ?? [];
            // Drops entries with keys over 300 characters or values not in FingerprintText's
            // format, so only well-formed fingerprints reach Validate and the dialog.
            return map.Where(p => p.Key.Length <= 300 && CertificateTrust.IsFingerprint(p.Value)).ToDictionary(p => p.Key, p => p.Value);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public string? Fingerprint(string host, int port)
    {
        lock (_lock)
        {
            return Load().GetValueOrDefault(CertificateTrust.Key(host, port));
        }
    }

    public IReadOnlyDictionary<string, string> All()
    {
        lock (_lock)
        {
            return Load();
        }
    }

    public string? Proposed(string host, int port)
    {
        lock (_lock)
        {
            return proposals?.All().GetValueOrDefault(CertificateTrust.Key(host, port));
        }
    }

    public void Pin(string host, int port, string fingerprint)
    {
        lock (_lock)
        {
            // The user's choice now settles this server, so its pending proposal is cleared before
            // the pin is written.
            proposals?.Remove(CertificateTrust.Key(host, port));
            var map = Load();
            map[CertificateTrust.Key(host, port)] = fingerprint;
            // Ordinal sorting makes the same set of pins serialize to the same bytes whatever
            // their insertion order.
            var json = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, string>(map, StringComparer.Ordinal));
            // Replaces the whole item with the new map and a current timestamp, and Save then
            // writes the vault so the pin persists.
            vault.Contents.Put(new VaultItem { Id = id, Kind = kind, Modified = DateTimeOffset.UtcNow, Data = SecretBuffer.CopyOf(json) });
            vault.Save();
        }
    }
}

public static class CertificateTrust
{
    /// <summary>Key for a server: the host in lowercase, then the port.</summary>
    public static string Key(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

    /// <summary>
    /// Hashes the certificate's raw bytes and writes the 32 hash bytes as uppercase hex pairs
    /// joined by colons; 32 pairs plus 31 colons give the 95 characters IsFingerprint requires.
    /// </summary>
    public static string FingerprintText(X509Certificate certificate)
    {
        var hash = SHA256.HashData(certificate.GetRawCertData());
        return string.Join(':', hash.Select(b => b.ToString("X2")));
    }

    /// <summary>Exactly the format produced by <see cref="FingerprintText"/> (64 hexadecimal digits, separated by ':').</summary>
    public static bool IsFingerprint(string? text)
        => text is { Length: 95 } && text.Split(':') is { Length: 32 } groups
           && groups.All(p => p.Length == 2 && p.All(Uri.IsHexDigit));

    /// <summary>
    /// Joins one localized phrase per error flag that is set, in a fixed order, and falls back to a
    /// generic phrase when none of the three is set.
    /// </summary>
    public static string Reason(System.Net.Security.SslPolicyErrors errors)
    {
        var reasons = new List<string>();
        if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable))
        {
            reasons.Add(L.T("aucun certificat présenté"));
        }
        if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors))
        {
            reasons.Add(L.T("autorité de certification inconnue, certificat auto-signé ou expiré"));
        }
        if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            reasons.Add(L.T("le certificat est fait pour un autre nom que celui du serveur"));
        }
        return reasons.Count == 0 ? L.T("certificat non reconnu") : string.Join(", ", reasons);
    }

    /// <summary>Validates a server certificate. System rules first; otherwise, opt-in through <paramref name="ask"/> (pinned on confirmation).</summary>
    public static bool Validate(X509Certificate? certificate, System.Net.Security.SslPolicyErrors errors,
        string host, int port, ICertificatePins pins, Func<CertificatePrompt, bool>? ask)
    {
        // A certificate the system accepts without error is taken without looking at the pins.
        if (errors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }
        // Without a certificate there is nothing to fingerprint or pin, so the connection is
        // refused.
        if (certificate is null)
        {
            return false;
        }
        var fingerprint = FingerprintText(certificate);
        var pinned = pins.Fingerprint(host, port);
        // A match with the pinned fingerprint accepts the certificate whatever the system errors
        // were.
        if (pinned == fingerprint)
        {
            return true;
        }
        if (ask is null)
        {
            return false;
        }
        // A proposal equal to the presented fingerprint is left out of the prompt; only a
        // differing one is passed, so the dialog can warn about it.
        var proposed = pins.Proposed(host, port);
        var accepted = ask(new CertificatePrompt(host, port, fingerprint, pinned, Reason(errors),
            proposed != fingerprint ? proposed : null));
        if (accepted)
        {
            // Nothing is written on refusal, so any earlier pin stays in place.
            pins.Pin(host, port, fingerprint);
        }
        return accepted;
    }

    /// <summary>Texts of the certificate dialog: title, explanation, checkbox label.</summary>
    public static (string Title, string Explanation, string Remember) PromptTexts(CertificatePrompt request)
    {
        // A prevous fingerprint in the prompt means the pinned certificate changed, and this
        // selects the warning title, explanation and checkbox label.
        var changed = request.Previous is not null;
        var title = changed ? L.F("Le certificat de %@ a changé", request.Host) : L.F("Certificat de %@ non reconnu", request.Host);
        var explanation = new System.Text.StringBuilder(changed
            ? L.T("Ce serveur présente un autre certificat que celui que vous aviez accepté. Si vous n'avez pas changé son certificat, quelqu'un se fait peut-être passer pour lui.\n\n")
            : L.F("Le système ne reconnaît pas ce certificat (%@). C'est courant pour un NAS ou un MinIO à la maison. N'acceptez que si vous reconnaissez l'empreinte ci-dessous.\n\n", request.Reason));
        explanation.Append(L.F("Empreinte SHA-256 :\n%@", request.Fingerprint));
        if (request.Previous is { } previous)
        {
            explanation.Append(L.F("\n\nEmpreinte acceptée avant :\n%@", previous));
        }
        if (request.Proposed is { } proposed)
        {
            explanation.Append(L.F("\n\nUn autre de vos appareils a retenu une autre empreinte pour ce serveur :\n%@\n\nN'acceptez que si vous savez pourquoi elle a changé.", proposed));
        }
        return (title, explanation.ToString(), changed ? L.T("Accepter ce nouveau certificat") : L.T("Faire confiance à ce certificat"));
    }
}
