using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>
/// Import-specific safety rules. <see cref="Sessions.SessionSafety"/> answers "will this launch unsafely?";
/// this answers "may an imported session be kept, and what does it carry that could bite later?".
/// </summary>
public static partial class ImportSafety
{
    /// <summary>
    /// Each of these is refused by IsSafeRdp when longer than 1024 characters or holding a control
    /// character; sharedFolders is a list and is checked on its own.
    /// </summary>
    private static readonly string[] RdpTextKeys =
        ["domain", "gateway", "gatewayUser", "gatewayDomain", "startProgram", "startDirectory",
            "loadBalanceInfo", "hyperVMachineID"];

    /// <summary>May the creators persist this session? Catches hostile DATA the launch guard doesn't know.</summary>
    public static bool IsImportable(Session session)
    {
        // The general validity check runs first, and the rules below only add checks it does not
        // make.
        if (!SessionSafety.IsValid(session)) { return false; }

        // a newline-bearing username still reaches the command line — the launch guard doesn't look at usernames
        if (ImportNames.HasControl(session.Username) || session.Username.Length > 1024) { return false; }

        // A blank browser host is accepted; only a non-blank host must be an http(s) address.
        if (session.Type == SessionType.Browser
            && session.Host.Trim().Length > 0
            && !IsWebAddress(session.Host))
        { return false; }

        // The S3 rules apply only to S3 sessions.
        if (session.Type == SessionType.S3 && !IsSafeS3(session)) { return false; }

        // A session with no RDP settings has nothing more to check.
        var rdp = RdpJson.Read(session);
        return rdp == null || IsSafeRdp(rdp);
    }

    /// <summary>
    /// Refuses RDP settings whose text fields are too long or carry control characters, and a gateway
    /// that is not a safe token.
    /// </summary>
    public static bool IsSafeRdp(JsonObject rdp)
    {
        foreach (var key in RdpTextKeys)
        {
            var text = RdpJson.Text(rdp, key);
            if (text.Length > 1024 || ImportNames.HasControl(text)) { return false; }
        }
        // The gateway passes the length and control-character test above and must also, once
        // trimmed, be a safe token.
        var gateway = RdpJson.Text(rdp, "gateway").Trim();
        if (gateway.Length > 0 && !SessionSafety.IsSafeToken(gateway)) { return false; }
        return RdpJson.Texts(rdp, "sharedFolders")
            .All(f => f.Length <= 1024 && !ImportNames.HasControl(f));
    }

    private static bool IsSafeS3(Session session)
    {
        if (session.Username.Length > 0 && !SessionSafety.IsSafeUser(session.Username)) { return false; }
        // Without an "s3" object in Extra, only the username is checked.
        if (session.Extra == null || !session.Extra.TryGetValue("s3", out var s3) || s3.ValueKind != JsonValueKind.Object)
        { return true; }
        // A missing or non-string region falls back to "us-east-1", which passes IsValidRegion. A
        // missing bucket becomes "", which IsValidBucketPath accepts.
        var region = s3.TryGetProperty("region", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : "us-east-1";
        var bucket = s3.TryGetProperty("bucket", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString()! : "";
        return IsValidRegion(region) && IsValidBucketPath(bucket);
    }

    /// <summary>Lowercase letters, digits and "-", at most 40 characters.</summary>
    public static bool IsValidRegion(string value) =>
        value.Length is > 0 and <= 40 && value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>A bucket and optional prefix; leading and trailing "/" are ignored.</summary>
    public static bool IsValidBucketPath(string value)
    {
        var path = value.Trim('/');
        // The limit counts UTF-8 bytes, so a non-ASCII prefix reaches it sooner than its character
        // count suggests. "//" is refused because it would leave an empty segment.
        if (Encoding.UTF8.GetByteCount(path) > 1024 || path.Contains("//")) { return false; }
        if (path.Length == 0) { return true; }
        var segments = path.Split('/');
        if (!IsValidBucketName(segments[0])) { return false; }
        // Only the first segment must be a bucket name. Later prefix segments may hold any
        // non-control character, but "." and ".." are refused.
        return segments.Skip(1).All(p => p != ".." && p != "." && !p.Any(char.IsControl));
    }

    private static bool IsValidBucketName(string name) =>
        name.Length is >= 3 and <= 255 && char.IsAsciiLetterOrDigit(name[0]) &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    // ---------------------------------------------------------------- web addresses ---

    /// <summary>Is this an http(s) address, with or without its scheme, that has a host?</summary>
    public static bool IsWebAddress(string text)
    {
        var s = text.Trim();
        if (s.Length > 2048 || s.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) { return false; }
        var schemeSeparator = s.IndexOf("://", StringComparison.Ordinal);
        if (schemeSeparator >= 0)
        {
            var scheme = s[..schemeSeparator].ToLowerInvariant();
            if (scheme is not ("http" or "https")) { return false; }
            return Uri.TryCreate(s, UriKind.Absolute, out var parsed) && parsed.Host.Length > 0;
        }

        // Schemeless input: a host[:port][/path]. If the start looks like a scheme, only a port may follow the colon.
        var schemeLike = SchemeLike().Match(s);
        // "host.example:8080/x" matches with a port and goes on to parsing, while
        // "javascript:alert" matches without one and is refused.
        if (schemeLike.Success && !schemeLike.Groups["port"].Success) { return false; }

        return Uri.TryCreate("http://" + s, UriKind.Absolute, out var bare) && bare.Host.Length > 0;
    }

    /// <summary>RFC 3986 scheme syntax followed by a colon and, optionally, a port.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9+.\-]*:(?<port>\d{1,5}(?:[/?#]|$))?")]
    private static partial Regex SchemeLike();

    /// <summary>Why this session may not be in a shared file, or nothing — for the Sessions settings tab.</summary>
    public static List<string> RiskyOptions(Session session)
    {
        var reasons = SessionSafety.RiskyOptions(session);
        // Only RDP sessions add RDP reasons; other types return the base list as it is.
        var rdp = session.Type == SessionType.Rdp ? RdpJson.Read(session) : null;
        if (rdp == null) { return reasons; }
        if (RdpJson.Bool(rdp, "redirectDrives"))
        { reasons.Add(L.T("partage des disques de ce PC (RDP)")); }
        if (RdpJson.Bool(rdp, "redirectPrinters"))
        { reasons.Add(L.T("partage des imprimantes de ce PC (RDP)")); }
        if (RdpJson.Bool(rdp, "redirectSmartCards"))
        { reasons.Add(L.T("partage des cartes à puce (RDP)")); }
        if (RdpJson.Text(rdp, "gateway").Trim().Length > 0)
        { reasons.Add(L.T("passerelle RDP")); }
        if (RdpJson.Text(rdp, "startProgram").Trim().Length > 0)
        { reasons.Add(L.T("programme lancé à l'ouverture (RDP)")); }
        if (RdpJson.Bool(rdp, "allowLegacySecurity"))
        { reasons.Add(L.T("chiffrement RDP classique")); }
        // NLA is reported only when useNLA is present and explicitly false; a missing or
        // non-boolean value adds nothing.
        if (rdp.TryGetPropertyValue("useNLA", out var nla)
            && nla is JsonValue nlaValue && nlaValue.TryGetValue<bool>(out var enabled) && !enabled)
        { reasons.Add(L.T("authentification réseau (NLA) désactivée (RDP)")); }
        return reasons;
    }

    /// <summary>"3 × partage des disques de ce PC (RDP), 1 × passerelle RDP" — for the export confirmation.</summary>
    public static string RiskSummary(IEnumerable<Session> sessions)
    {
        var counts = new Dictionary<string, int>();
        foreach (var session in sessions)
        {
            foreach (var reason in RiskyOptions(session))
            { counts[reason] = counts.GetValueOrDefault(reason) + 1; }
        }
        // Ordinal key order keeps the summary the same whatever the order of the sessions.
        return string.Join(", ", counts.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Value} × {p.Key}"));
    }

    /// <summary>Strips running programs and local file stores, keeps everything else.</summary>
    public static Session Neutralized(Session session)
    {
        var neutral = SessionSafety.Neutralized(session);
        var rdp = RdpJson.Read(neutral);
        if (rdp == null) { return neutral; }
        // Every option RiskyOptions reports is set to its harmless value here, so a neutralized
        // session yields no RDP reasons.
        rdp["redirectDrives"] = false;
        rdp["sharedFolders"] = new JsonArray();
        rdp["redirectPrinters"] = false;
        rdp["gateway"] = "";
        rdp["gatewaySeparateCredentials"] = false;
        rdp["gatewayUser"] = "";
        rdp["gatewayDomain"] = "";
        rdp["redirectSmartCards"] = false;
        rdp["startProgram"] = "";
        rdp["startDirectory"] = "";
        rdp["allowLegacySecurity"] = false;
        rdp["useNLA"] = true;
        RdpJson.Write(neutral, rdp);
        return neutral;
    }

    // ---------------------------------------------------------------- secrets in fields ---

    /// <summary>
    /// Secrets belong in the keychain, where they're encrypted — not in values copied to the clipboard
    /// and exported in the clear.
    /// </summary>
    public static void StripSecrets(Session session)
    {
        // All three Extra dictionaries are stripped, and each one becomes null when nothing is
        // left in it.
        session.Extra = StripSecrets(session.Extra);
        session.Ssh.Extra = StripSecrets(session.Ssh.Extra);
        session.Terminal.Extra = StripSecrets(session.Terminal.Extra);
    }

    /// <summary>Nothing left means null.</summary>
    private static Dictionary<string, JsonElement>? StripSecrets(Dictionary<string, JsonElement>? extra)
    {
        if (extra == null) { return null; }
        var kept = new Dictionary<string, JsonElement>();
        foreach (var (key, value) in extra)
        {
            // A secret-named key is dropped with its whole value. Only nested containers that hold
            // a secret key are rebuilt; all other values are kept as they are.
            if (LooksSecret(key)) { continue; }
            kept[key] = value.ValueKind is JsonValueKind.Object or JsonValueKind.Array && ContainsSecretKey(value)
                ? JsonSerializer.SerializeToElement(Strip(JsonNode.Parse(value.GetRawText())))
                : value;
        }
        return kept.Count == 0 ? null : kept;
    }

    private static bool ContainsSecretKey(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Any(p => LooksSecret(p.Name) || ContainsSecretKey(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(ContainsSecretKey),
        _ => false,
    };

    /// <summary>Removes every secret-named key from the tree, in place, and returns the same node.</summary>
    private static JsonNode? Strip(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The names are copied to a list first, because removing entries from a JsonObject
                // while enumerating it would throw.
                foreach (var name in obj.Select(p => p.Key).ToList())
                {
                    if (LooksSecret(name)) { obj.Remove(name); continue; }
                    Strip(obj[name]);
                }
                break;
            case JsonArray array:
                foreach (var item in array) { Strip(item); }
                break;
        }
        return node;
    }

    private static readonly string[] SecretWords =
        ["password", "passwd", "passphrase", "secret", "token", "privatekeydata"];

    public static bool LooksSecret(string key)
    {
        // The match is a case-insensitive substring, so "ApiToken" and "tokenExpiry" both count as
        // secret.
        var lower = key.ToLowerInvariant();
        // "password" alone catches "KeePassPassword" and "DbPassword"
        return SecretWords.Any(lower.Contains);
    }
}
