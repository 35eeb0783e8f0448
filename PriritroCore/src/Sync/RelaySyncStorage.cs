using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Priritro.Core.Relay;
using Priritro.Core.Updates;

namespace Priritro.Core.Sync;

/// <summary>
/// Sync storage on the relay: one opaque object per device under a shared box, addressed by the device id.
/// </summary>
public sealed class RelaySyncStorage : ISyncStorage, IDisposable
{
    public string DisplayName
    {
        get => "relay.example";
    }

    public const int MaximumFileSize = 4 * 1024 * 1024;
    public const int MaximumListSize = 256 * 1024;
    public const int MaximumReplySize = 64 * 1024;
    public const int MaximumDevices = 16;

    private readonly string _box;
    private readonly string _token;
    private readonly Func<Uri?> _baseUrl;
    private readonly HttpMessageInvoker _http;
    private readonly string _version;
    private readonly Func<string?> _license;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, string> _etags = [];

    // The bytes and the ETag of the last GET / PUT for each name — lets the engine's read of the file it
    // just copied from disk ride an already-held body instead of a second round trip.
    private readonly Dictionary<string, (string ETag, byte[] Body)> _cache = [];

    public RelaySyncStorage(SyncKeyMaterial key, Func<string?> license, HttpMessageHandler? handler = null, Func<Uri?>? baseUrl = null, string? version = null)
    {
        _box = key.RelayBoxId;
        _token = key.RelayToken;
        _license = license;
        _baseUrl = baseUrl ?? (() => UpdateConfig.ApiBaseUrl);
        _version = version ?? Plus.LicenseConfig.AppVersion;
        _http = new HttpMessageInvoker(handler ?? UpdateChecker.CreateHandler());
    }

    public void Dispose()
        => _http.Dispose();

    /// The NotConfigured gate: a missing address, or one the update config does not allow, is refused.
    private Uri UrlFor(string? name = null)
    {
        var host = _baseUrl()
            ?? throw new RelayException(RelayErrorKind.NotConfigured, null);

        if (!UpdateConfig.IsAllowed(host))
            throw new RelayException(RelayErrorKind.NotConfigured, null);

        // The trailing slash is trimmed so a base with or without one yields a single slash before
        // "api".
        var url = host.AbsoluteUri.TrimEnd('/') + "/api/v1/sync/" + _box;

        if (name is not null)
        {
            // A name the folder storage would already refuse never becomes a URL either.
            var device = SyncFileCodec.DeviceIdFromFileName(name)
                ?? throw new SyncStorageException(SyncStorageErrorKind.UnsafeName);

            url += "/" + device;
        }

        return new(url);
    }

    private HttpRequestMessage Request(HttpMethod method, Uri url)
    {
        var request = new HttpRequestMessage(method, url)
        {
            Headers =
            {
                Authorization = new("Bearer", _token),
            },
        };

        request.Headers.UserAgent.ParseAdd(UpdateChecker.UserAgent(_version));
        // no-store and no-cache keep intermediaries from answering with a stale listing or body.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };

        return request;
    }

    private sealed record Reply(int Status, byte[] Body, string? ETag);

    /// One request, one hard cap: a body that is not small enough is abandoned before it is buffered.
    private async Task<Reply> SendAsync(HttpRequestMessage request, int limit, CancellationToken cancel)
    {
        // The request is disposed on every exit, including the throws below.
        using var _ = request;

        // The host is checked again at send time because _baseUrl may change between building the
        // URL and sending.
        if (request.RequestUri is not { } target || !UpdateConfig.IsAllowed(target))
            throw new RelayException(RelayErrorKind.NotConfigured, null);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(UpdateChecker.Timeout);

        try
        {
            using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var body = await UpdateChecker.ReadLimitedAsync(response.Content, limit, timeout.Token).ConfigureAwait(false)
                ?? throw new RelayException(RelayErrorKind.TooLarge, null);

            return new((int)response.StatusCode, body, response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The caller did not cancel — the per-request timeout fired (a stalled connection).
            throw new RelayException(RelayErrorKind.Offline, RelayNetworkFailure.Unreachable("timeout"));
        }
        catch (Exception error) when (error is HttpRequestException or IOException)
        {
            throw new RelayException(RelayErrorKind.Offline, RelayNetworkFailure.Classify(error));
        }
    }

    private static RelayException Failure(int status, byte[] body)
    {
        var code = ErrorCode(body);

        // A 409 without the too_many_devices code, and any other unlisted 4xx, become
        // InvalidResponse. 507 is matched before the general 5xx range.
        var kind = status switch
        {
            401                    => RelayErrorKind.Unauthorized,
            402                    => RelayErrorKind.PlusRequired,
            404                    => RelayErrorKind.NotFound,
            409 when code == "too_many_devices" => RelayErrorKind.TooManyDevices,
            412                    => RelayErrorKind.Conflict,
            413                    => RelayErrorKind.TooLarge,
            429                    => RelayErrorKind.RateLimited,
            507                    => RelayErrorKind.QuotaExceeded,
            >= 500 and <= 599      => RelayErrorKind.ServerError,
            _                      => RelayErrorKind.InvalidResponse,
        };

        // A server error carries its status; an unexpected answer carries the relay's code, or the status.
        return kind switch
        {
            RelayErrorKind.ServerError     => new(kind, null, status.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            RelayErrorKind.InvalidResponse => new(kind, null, code ?? "http_" + status.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _                              => new(kind, null),
        };
    }

    /// The error code from the standard error body — at most 40 ASCII letters, digits or underscores.
    /// Anything else is ignored.
    private static string? ErrorCode(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);

            if (document.RootElement is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("error", out var element)
                && element.ValueKind == JsonValueKind.String
                && element.GetString() is { Length: > 0 and <= 40 } code
                && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            {
                return code;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// An ETag with the quotes, a weak marker and letter case taken off, so it compares with a sha256 hex.
    public static string? BareETag(string? header)
    {
        var tag = header?.Trim();

        if (string.IsNullOrEmpty(tag))
            return null;

        if (tag.StartsWith("W/", StringComparison.Ordinal))
            tag = tag[2..];

        // The length check keeps a lone quote character from being sliced away. For example,
        // W/"ABC" becomes abc.
        if (tag.Length >= 2 && tag.StartsWith('"') && tag.EndsWith('"'))
            tag = tag[1..^1];

        return tag.ToLowerInvariant();
    }

    /// <summary>
    /// Only lower-case hex passes, so callers lowercase first where they can.
    /// </summary>
    private static bool IsHex(string text, int length)
        => text.Length == length && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public async Task<IReadOnlyList<SyncRemoteFile>> ListFilesAsync(CancellationToken cancel = default)
    {
        var reply = await SendAsync(Request(HttpMethod.Get, UrlFor()), MaximumListSize, cancel).ConfigureAwait(false);

        if (reply.Status != 200)
            throw Failure(reply.Status, reply.Body);

        JsonDocument document;

        try
        {
            document = JsonDocument.Parse(reply.Body);
        }
        catch (JsonException)
        {
            throw new RelayException(RelayErrorKind.InvalidResponse, null);
        }

        using (document)
        {
            if (document.RootElement is not { ValueKind: JsonValueKind.Object } root
                || !root.TryGetProperty("files", out var files)
                || files.ValueKind != JsonValueKind.Array)
            {
                throw new RelayException(RelayErrorKind.InvalidResponse, null);
            }

            var result = new List<SyncRemoteFile>();
            var tags = new Dictionary<string, string>();

            foreach (var entry in files.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object)
                    continue;

                var device = Text(entry, "device") ?? Text(entry, "name");
                var etag = Text(entry, "etag")?.ToLowerInvariant();

                // Entries with an unusable device or ETag are skipped, not fatal. The device id is
                // not lowercased first, so an upper-case id is skipped.
                if (device is null || !IsHex(device, 32) || etag is null || !IsHex(etag, 64))
                    continue;

                // A missing or non-integer size reports long.MaxValue rather than zero.
                var size = entry.TryGetProperty("size", out var size_) && size_.ValueKind == JsonValueKind.Number && size_.TryGetInt64(out var bytes)
                    ? bytes
                    : long.MaxValue;

                DateTimeOffset? modified = Text(entry, "updatedAt") is { } updated
                    && DateTimeOffset.TryParse(updated, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed
                    : null;

                var name = SyncFileCodec.FileName(device);

                result.Add(new(name, size, modified));
                tags[name] = etag;
            }

            // More devices than a box may hold means a broken response.
            if (result.Count > MaximumDevices)
                throw new RelayException(RelayErrorKind.InvalidResponse, null);

            lock (_lock)
            {
                // Names missing from this listing lose their held ETag, so a later write to them
                // goes out without If-Match, as a create.
                _etags.Clear();

                foreach (var (name, tag) in tags)
                    _etags[name] = tag;

                foreach (var name in _cache.Keys.ToList())
                {
                    // Cached bodies survive only if still listed with the same ETag.
                    if (!tags.TryGetValue(name, out var tag) || tag != _cache[name].ETag)
                        _cache.Remove(name);
                }
            }

            // A stable order keeps the engine's reads — and their failures — in the same order on every
            // machine.
            var ordered = new List<SyncRemoteFile>();
            // The ordering is ordinal, which is independent of culture.
            ordered.AddRange(result.OrderBy(f => f.Name, StringComparer.Ordinal));

            return ordered.AsReadOnly();
        }
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public async Task<byte[]> ReadAsync(string name, CancellationToken cancel = default)
    {
        var url = UrlFor(name);

        lock (_lock)
        {
            // A held body is served only while the last listing or write names the same ETag. A
            // listing that changed the tag forces a fresh GET.
            if (_etags.TryGetValue(name, out var tag) && _cache.TryGetValue(name, out var held) && held.ETag == tag)
                return held.Body;
        }

        var reply = await SendAsync(Request(HttpMethod.Get, url), MaximumFileSize, cancel).ConfigureAwait(false);

        if (reply.Status != 200)
            throw Failure(reply.Status, reply.Body);

        if (reply.Body.Length > MaximumFileSize)
            throw new RelayException(RelayErrorKind.TooLarge, null);

        // The relay's ETag is the sha256 of these exact bytes; a stated one that differs is refused.
        var actual = SyncCrypto.Hex(SyncCrypto.Sha256(reply.Body));
        var stated = BareETag(reply.ETag);

        // A missing ETag header is accepted. Only a stated one that disagrees with the body's hash
        // fails.
        if (stated is not null && stated != actual)
            throw new RelayException(RelayErrorKind.InvalidResponse, null);

        lock (_lock)
        {
            // The cache is keyed by the computed hash, not the header, so a later comparison with
            // a listing's hex tag is exact.
            _cache[name] = (actual, reply.Body);
            _etags[name] = actual;
        }

        return reply.Body;
    }

    public async Task WriteAsync(byte[] data, string name, CancellationToken cancel = default)
    {
        var target = UrlFor(name);

        if (data.Length > MaximumFileSize)
            throw new RelayException(RelayErrorKind.TooLarge, null);

        string? held;

        // The ETag is read once. A null one sends the first PUT without If-Match.
        lock (_lock)
            held = _etags.GetValueOrDefault(name);

        var attempt = 0;

        while (true)
        {
            var request = Request(HttpMethod.Put, target);

            // Content is rebuilt on every attempt because SendAsync disposes the request and its
            // content.
            request.Content = new ByteArrayContent(data)
            {
                Headers = { ContentType = new("application/octet-stream") },
            };

            // The licence rides the write as a header, not in the URL.
            var key = _license();

            if (key is { Length: > 0 })
                request.Headers.TryAddWithoutValidation("X-Priritro-License", key);

            if (held is not null)
                request.Headers.TryAddWithoutValidation("If-Match", "\"" + held + "\"");

            var reply = await SendAsync(request, MaximumReplySize, cancel).ConfigureAwait(false);

            if (reply.Status == 200)
            {
                string? fresh = null;

                try
                {
                    using var document = JsonDocument.Parse(reply.Body);
                    // Text on a non-object root throws InvalidOperationException, so it is caught
                    // alongside a parse failure.
                    fresh = Text(document.RootElement, "etag")?.ToLowerInvariant();
                }
                catch (JsonException)
                {
                }
                catch (InvalidOperationException)
                {
                }

                if (fresh is null || !IsHex(fresh, 64))
                    throw new RelayException(RelayErrorKind.InvalidResponse, null);

                // Only bytes whose hash matches the relay's own ETag are remembered as this device's last
                // written ones.
                var stored = SyncCrypto.Hex(SyncCrypto.Sha256(data)) == fresh;

                lock (_lock)
                {
                    _etags[name] = fresh;

                    if (stored)
                        _cache[name] = (fresh, data);
                }

                return;
            }

            // Only one retry follows a 412. A second 412, or any other non-200 status, goes to
            // Failure, so a write never loops on a moving target.
            if (reply.Status != 412 || attempt > 0)
                throw Failure(reply.Status, reply.Body);

            // Refreshing runs a full listing, which rebuilds _etags, and may read the file. The
            // ETag it returns becomes the If-Match of the single retry.
            held = await RefreshedETagAsync(name, data, cancel).ConfigureAwait(false);
            attempt++;
        }
    }

    private async Task<string?> RefreshedETagAsync(string name, byte[] data, CancellationToken cancel)
    {
        var listing = await ListFilesAsync(cancel).ConfigureAwait(false);

        // The file is gone: the retry goes out as a create.
        if (listing.All(f => f.Name != name))
            return null;

        // The relay already holds the same or a newer generation: that is a conflict, not an overwrite.
        if (CounterOf(await ReadAsync(name, cancel).ConfigureAwait(false)) is { } theirs
            && CounterOf(data) is { } ours
            && theirs >= ours)
        {
            throw new RelayException(RelayErrorKind.Conflict, null);
        }

        // ReadAsync has just set _etags[name] to the hash of the body it checked. This returns
        // that, or the listing's tag when the cached body was reused.
        lock (_lock)
            return _etags.GetValueOrDefault(name);
    }

    /// The generation counter of a sync file, read big-endian at offset 32; null for a file shorter than
    /// 72 bytes.
    public static ulong? CounterOf(byte[] file)
        => file.Length < SyncFileCodec.HeaderLength
            ? null
            : BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(32, 8));

    public async Task DeleteAsync(string name, CancellationToken cancel = default)
    {
        var target = UrlFor(name);

        var reply = await SendAsync(Request(HttpMethod.Delete, target), MaximumReplySize, cancel).ConfigureAwait(false);

        // Local state is forgotten before the status is checked, so even a failed delete drops the
        // held ETag and body.
        lock (_lock)
        {
            _etags.Remove(name);
            _cache.Remove(name);
        }

        // A 404 counts as success, because the object is already gone.
        if (reply.Status != 200 && reply.Status != 404)
            throw Failure(reply.Status, reply.Body);
    }
}
