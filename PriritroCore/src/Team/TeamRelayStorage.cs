/*
 * Keeps a team's encrypted files in a relay box over HTTP, where each public operation is one GET,
 * PUT or DELETE on the box URL or on a per-file URL built from the file's 32-character stem. Every
 * request goes through SendAsync, which adds the bearer token and caps the time and reply size;
 * Failure turns any status other than success into a TeamRelayException kind. ListFilesAsync
 * replaces the in-memory listing and drops cached contents whose etag changed. ReadAsync and
 * WriteAsync fill a cache keyed by file name with a SHA-256 tag, so a later read can skip the
 * network. MaintainAsync uses the listing from the latest list or write to pick envelopes near
 * expiry and rewrite them.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Priritro.Core.Relay;
using Priritro.Core.Sync;
using Priritro.Core.Updates;

namespace Priritro.Core.Team;

/// <summary>
/// One phone of a team, reached through the relay. Only encrypted
/// envelopes are sent to the relay, and the relay never knows what is in them.
///
/// What it adds to the rules every place shares: the whole operation sits under a total and an
/// idle timeout, the reply to a write is bounded and then distrusted, and a listing whose
/// envelope expires within a week has the entry renewed from the copy read or the copy in memory.
/// </summary>
public sealed class TeamRelayStorage : ITeamStorage, IDisposable
{
    public string DisplayName => "priritro.app";

    /// <summary>
    /// Size caps: MaximumListSize and MaximumReplySize bound reply bodies, MaximumFiles bounds the
    /// listing array, and MaximumBytesPerListing bounds the bytes ReadAsync may fetch between two
    /// listings.
    /// </summary>
    public const int MaximumListSize = 1_048_576;
    public const int MaximumReplySize = 65_536;
    public const int MaximumFiles = 2_000;
    public const long MaximumBytesPerListing = 256L * 1_048_576;

    public static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(180);
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// Read once at the start of each SendAsync, so changing it affects only later requests.
    /// </summary>
    internal (TimeSpan Total, TimeSpan Idle) Timeouts { get; set; } = (TotalTimeout, IdleTimeout);

    /// <summary>
    /// Builds a TeamRelayHub around a new TeamRelayLink made from the same arguments the public
    /// constructor takes.
    /// </summary>
    public static TeamRelayHub Create(
        Func<string?> license,
        HttpMessageHandler? handler = null,
        Func<Uri?>? baseUrl = null,
        string? version = null,
        TimeProvider? clock = null) =>
        new(new TeamRelayLink(handler, license, baseUrl, version, clock));

    /// <summary>
    /// Etag is the empty string when the listing gave none, and ReadAsync then never serves that
    /// file from the cache.
    /// </summary>
    private sealed record Entry(int Size, string Etag, DateTimeOffset? UpdatedAt, DateTimeOffset? ExpiresAt);
    private sealed record Reply(int Status, byte[] Body, string? ETag);

    private readonly Lock _lock = new();
    /// <summary>
    /// File name to (SHA-256 hex tag, bytes); entries are stored and handed out as copies, so
    /// callers never share the cached array.
    /// </summary>
    private readonly Dictionary<string, (string Etag, byte[] Content)> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced wholesale by ListFilesAsync and edited in place by WriteAsync and DeleteAsync;
    /// every access holds _lock.
    /// </summary>
    private Dictionary<string, Entry> _listing = new(StringComparer.Ordinal);

    private readonly TeamCrypto.RelayAddress _address;
    private readonly TeamRelayLink _link;
    /// <summary>
    /// True only for the public constructor, which creates its own link, so Dispose leaves a shared
    /// link open.
    /// </summary>
    private readonly bool _ownsLink;
    /// <summary>
    /// Bytes fetched by ReadAsync since the last listing, reset to zero by ListFilesAsync.
    /// </summary>
    private long _downloaded;

    public TeamRelayStorage(
        TeamCrypto.RelayAddress address,
        Func<string?> license,
        HttpMessageHandler? handler = null,
        Func<Uri?>? baseUrl = null,
        string? version = null,
        TimeProvider? clock = null)
        : this(address, new TeamRelayLink(handler, license, baseUrl, version, clock), ownsLink: true)
    {
    }

    internal TeamRelayStorage(
        TeamCrypto.RelayAddress address,
        TeamRelayLink link,
        bool ownsLink = false)
    {
        _address = address;
        _link = link;
        _ownsLink = ownsLink;
    }

    public void Dispose()
    {
        if (_ownsLink) _link.Dispose();
    }

    private static string Stem(string name)
    {
        if (!TeamFileCodec.IsTeamFileName(name)) throw new SyncStorageException(SyncStorageErrorKind.UnsafeName);
        // Only the first 32 characters go into the URL, so a listing stem plus ".eukteam" maps
        // back to the same request path.
        return name[..32];
    }

    private Uri UrlFor(string? stem)
    {
        var baseUrl = _link.BaseUrl();
        if (baseUrl is null || !UpdateConfig.IsAllowed(baseUrl)) throw new TeamRelayException(TeamRelayErrorKind.NotConfigured);
        // The trailing slash is trimmed so a base URL with or without one yields a single slash
        // before "api".
        var url = $"{baseUrl.AbsoluteUri.TrimEnd('/')}/api/v1/team/{_address.Box}";
        if (stem is not null) url += "/" + stem;
        return new Uri(url);
    }

    private async Task<Reply> SendAsync(HttpMethod method, string? stem, int limit, byte[]? body = null, bool license = false)
    {
        using var request = new HttpRequestMessage(method, UrlFor(stem));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _address.Token);
        request.Headers.UserAgent.ParseAdd(UpdateChecker.UserAgent(_link.Version));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // Only writes ask for the license; when none is held the request is refused with
        // PlusRequired before anything is sent.
        if (license)
        {
            var held = _link.License();
            if (held is null || held.Length == 0) throw new TeamRelayException(TeamRelayErrorKind.PlusRequired);
            request.Headers.TryAddWithoutValidation("X-Priritro-License", held);
        }
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }
        // The total timer runs for the whole call, while the idle timer is restarted after the
        // headers arrive and after each chunk, so a stalled body fails after 15 seconds even
        // though 180 remain.
        var (total, idleLimit) = Timeouts;
        using var totalSource = new CancellationTokenSource(total);
        using var idle = new CancellationTokenSource(idleLimit);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(totalSource.Token, idle.Token);
        try
        {
            using var response = await _link.Http.SendAsync(request, linked.Token).ConfigureAwait(false);
            idle.CancelAfter(idleLimit);
            var content = await ReadLimitedAsync(response.Content, limit, () => idle.CancelAfter(idleLimit), linked.Token)
                .ConfigureAwait(false);
            if (content is null) throw new TeamRelayException(TeamRelayErrorKind.TooLarge);
            var etag = response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null;
            return new Reply((int)response.StatusCode, content, etag);
        }
        catch (OperationCanceledException)
        {
            throw new TeamRelayException(TeamRelayErrorKind.Offline, RelayNetworkFailure.Unreachable("timeout"));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new TeamRelayException(TeamRelayErrorKind.Offline, RelayNetworkFailure.Classify(ex));
        }
    }

    private static async Task<byte[]?> ReadLimitedAsync(HttpContent content, int limit, Action received, CancellationToken cancel)
    {
        // An advertised Content-Length over the limit is rejected unread; otherwise the real byte
        // count is checked while streaming.
        if (content.Headers.ContentLength is { } advertised && advertised > limit) return null;
        await using var stream = await content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0)
        {
            // With a 65,536 limit and full 16,384-byte chunks, the fourth chunk reaches exactly
            // 65,536 and is kept, and any further byte returns null.
            if (buffer.Length + read > limit) return null;
            buffer.Write(chunk, 0, read);
            received();
        }
        return buffer.ToArray();
    }

    private static TeamRelayException Failure(int status, byte[] body)
    {
        // A 409 with another error code falls to Protocol; 5xx is Offline with the status as
        // detail; any other status is Protocol with the parsed code or, e.g., "http_418".
        var code = ErrorCode(body);
        return status switch
        {
            409 when code == "too_many_files" => new TeamRelayException(TeamRelayErrorKind.TooManyFiles),
            409 when code == "too_many_devices" => new TeamRelayException(TeamRelayErrorKind.TooManyDevices),
            507 => new TeamRelayException(TeamRelayErrorKind.QuotaExceeded),
            401 => new TeamRelayException(TeamRelayErrorKind.Unauthorized),
            402 => new TeamRelayException(TeamRelayErrorKind.PlusRequired),
            404 => new TeamRelayException(TeamRelayErrorKind.NotFound),
            412 => new TeamRelayException(TeamRelayErrorKind.Conflict),
            413 => new TeamRelayException(TeamRelayErrorKind.TooLarge),
            429 => new TeamRelayException(TeamRelayErrorKind.RateLimited),
            >= 500 and <= 599 => new TeamRelayException(TeamRelayErrorKind.Offline, null, status.ToString(CultureInfo.InvariantCulture)),
            _ => new TeamRelayException(TeamRelayErrorKind.Protocol, null, code ?? "http_" + status.ToString(CultureInfo.InvariantCulture)),
        };
    }

    private static string? ErrorCode(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var parsed = document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var element)
                && element.ValueKind is JsonValueKind.String ? element.GetString() : null;
            // Only a code of 1 to 40 ASCII letters, digits or underscores is kept; anything else,
            // and an unparsable or empty body, gives null.
            return parsed is { Length: > 0 and <= 40 } && parsed.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
                ? parsed : null;
        }
        catch (JsonException) { return null; }
    }

    public static string? BareETag(string? header)
    {
        // Strips the weak prefix and quotes and lowercases, so W/"AB12" becomes "ab12"; blank
        // input or bare quotes give null.
        var text = header?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (text.StartsWith("W/", StringComparison.Ordinal)) text = text[2..];
        text = text.Trim('"');
        return text.Length == 0 ? null : text.ToLowerInvariant();
    }

    /// <summary>
    /// Lowercase only, which is why etags are lowercased before they are compared with it.
    /// </summary>
    private static bool IsHex(string text, int length) =>
        text.Length == length && text.All(c => char.IsAsciiHexDigitLower(c));

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String ? property.GetString() : null;

    private static DateTimeOffset? Date(JsonElement element, string name) =>
        Text(element, name) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value : null;

    private static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public async Task<IReadOnlyList<TeamRemoteFile>> ListFilesAsync()
    {
        var reply = await SendAsync(HttpMethod.Get, null, MaximumListSize).ConfigureAwait(false);
        if (reply.Status != 200) throw Failure(reply.Status, reply.Body);
        JsonDocument document;
        try { document = JsonDocument.Parse(reply.Body); }
        catch (JsonException) { throw new TeamRelayException(TeamRelayErrorKind.InvalidResponse); }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("files", out var files)
                || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() > MaximumFiles)
                throw new TeamRelayException(TeamRelayErrorKind.InvalidResponse);
            var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var item in files.EnumerateArray())
            {
                // Each item names its stem in "name" or, failing that, "device"; items without a
                // 32-character lowercase hex stem are skipped.
                var stem = Text(item, "name") ?? Text(item, "device");
                if (stem is null || !IsHex(stem, 32)) continue;
                // A missing, non-integer or negative size becomes 0.
                var size = item.TryGetProperty("size", out var sizeElement)
                    && sizeElement.ValueKind == JsonValueKind.Number && sizeElement.TryGetInt32(out var parsed) && parsed >= 0 ? parsed : 0;
                // A repeated stem overwrites the earlier item, so the last one in the array wins.
                result[stem + ".eukteam"] = new Entry(size, Text(item, "etag")?.ToLowerInvariant() ?? "", Date(item, "updatedAt"), Date(item, "expiresAt"));
            }
            if (result.Count > MaximumFiles) throw new TeamRelayException(TeamRelayErrorKind.InvalidResponse);
            using (_lock.EnterScope())
            {
                _listing = result;
                _downloaded = 0;
                // A cached copy survives only while the new listing still has the file with the
                // same tag, so a changed file is fetched again.
                foreach (var name in _cache.Keys.ToList())
                    if (!result.TryGetValue(name, out var entry) || entry.Etag != _cache[name].Etag) _cache.Remove(name);
            }
            var list = new List<TeamRemoteFile>();
            // Sorted by ordinal name, so the order does not depend on the relay's array order.
            list.AddRange(result.Select(p => new TeamRemoteFile(p.Key, p.Value.Size, p.Value.UpdatedAt)).OrderBy(f => f.Name, StringComparer.Ordinal));
            return list;
        }
    }

    public async Task<byte[]> ReadAsync(string name)
    {
        var stem = Stem(name);
        string? etag;
        using (_lock.EnterScope())
        {
            // The cache is used only when the current listing has a non-empty tag equal to the
            // cached SHA-256, so a file not in the listing is always fetched.
            etag = _listing.TryGetValue(name, out var entry) ? entry.Etag : null;
            if (etag is not null && etag.Length > 0 && _cache.TryGetValue(name, out var cached) && cached.Etag == etag)
                return (byte[])cached.Content.Clone();
        }
        var reply = await SendAsync(HttpMethod.Get, stem, TeamFileCodec.MaximumFileSize).ConfigureAwait(false);
        if (reply.Status == 404)
        {
            // A vanished file also loses its cached copy before TeamFileNotFoundException is
            // thrown.
            using (_lock.EnterScope()) _cache.Remove(name);
            throw new TeamFileNotFoundException();
        }
        if (reply.Status != 200) throw Failure(reply.Status, reply.Body);
        var digest = Sha256Hex(reply.Body);
        var tag = BareETag(reply.ETag);
        // A 64-character hex ETag must equal the SHA-256 of the body; any other ETag form is not
        // checked.
        if (tag is not null && IsHex(tag, 64) && tag != digest) throw new TeamRelayException(TeamRelayErrorKind.InvalidResponse);
        using (_lock.EnterScope())
        {
            // The budget is charged before caching, so a read that crosses 256 MiB throws TooLarge
            // and caches nothing.
            _downloaded += reply.Body.Length;
            if (_downloaded > MaximumBytesPerListing) throw new TeamRelayException(TeamRelayErrorKind.TooLarge);
            _cache[name] = (digest, reply.Body);
        }
        return (byte[])reply.Body.Clone();
    }

    public async Task WriteAsync(byte[] data, string name)
    {
        var stem = Stem(name);
        // Oversized content is refused locally, so it is never uploaded.
        if (data.Length > TeamFileCodec.MaximumFileSize) throw new TeamRelayException(TeamRelayErrorKind.TooLarge);
        var reply = await SendAsync(HttpMethod.Put, stem, MaximumReplySize, data, license: true).ConfigureAwait(false);
        if (reply.Status != 200) throw Failure(reply.Status, reply.Body);
        string? serverEtag = null;
        DateTimeOffset? expires = null;
        try
        {
            using var document = JsonDocument.Parse(reply.Body);
            serverEtag = Text(document.RootElement, "etag")?.ToLowerInvariant();
            expires = Date(document.RootElement, "expiresAt");
        }
        catch (JsonException) { }
        // The tag comes from the JSON "etag" if it is 64 hex digits, else from the ETag header
        // under the same rule, else from hashing the data locally; a non-JSON reply still
        // succeeds.
        var digest = serverEtag is not null && IsHex(serverEtag, 64) ? serverEtag : (BareETag(reply.ETag) is { } tag && IsHex(tag, 64) ? tag : Sha256Hex(data));
        using (_lock.EnterScope())
        {
            // Updating both cache and listing lets a following ReadAsync or MaintainAsync use this
            // copy without listing again; the update time is the local clock.
            _cache[name] = (digest, (byte[])data.Clone());
            _listing[name] = new Entry(data.Length, digest, _link.Clock.GetUtcNow(), expires);
        }
    }

    public async Task DeleteAsync(string name)
    {
        var stem = Stem(name);
        // Local state is dropped whatever the status, and a 404 counts as success because the file
        // is gone either way.
        var reply = await SendAsync(HttpMethod.Delete, stem, MaximumReplySize).ConfigureAwait(false);
        using (_lock.EnterScope())
        {
            _cache.Remove(name);
            _listing.Remove(name);
        }
        if (reply.Status != 200 && reply.Status != 404) throw Failure(reply.Status, reply.Body);
    }

    /// <summary>
    /// Renew every envelope of this link whose expiry falls within the renewal window, from the
    /// copy read or the copy in memory.
    /// </summary>
    public async Task MaintainAsync()
    {
        // Example: at noon on a given day, an entry expiring before noon seven days later is
        // renewed; entries with no expiry never are.
        var limit = _link.Clock.GetUtcNow() + RenewalWindow;
        List<string> candidates;
        using (_lock.EnterScope())
            candidates = _listing.Where(p => p.Value.ExpiresAt is { } expires && expires < limit).Select(p => p.Key).Order(StringComparer.Ordinal).ToList();
        foreach (var name in candidates)
        {
            byte[] content;
            // A file that cannot be read is skipped rather than ending the pass.
            try { content = await ReadAsync(name).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { continue; }
            try { await WriteAsync(content, name).ConfigureAwait(false); }
            catch (TeamRelayException relay) when (relay.Kind == TeamRelayErrorKind.PlusRequired) { return; }
            catch (Exception ex) when (ex is not OperationCanceledException) { continue; }
        }
    }
}
