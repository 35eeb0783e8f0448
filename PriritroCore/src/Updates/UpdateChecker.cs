using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Vault;

namespace Priritro.Core.Updates;

/// Verifies that the application knows about a newer version.
///
/// The response carries an Ed25519 signature in a header, and the body is
/// accepted only if that signature checks out. Without that check, an
/// attacker in the middle (a local or SSH proxy, for example) could point
/// to a fake "update" and execute arbitrary code with the credentials held
/// by the application. The public key lives in <see cref="UpdateConfig"/>,
/// not in the feed.
///
/// The body is read with an explicit limit: its size has no legitimate
/// reason to exceed a few kilobytes, and trusting Content-Length would
/// leave an open memory exhaustion vector.
public sealed class UpdateChecker
{
    /// Delay before giving up: checking for updates happens at startup, and a
    /// release channel that does not answer must never keep the utility waiting.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly HttpMessageInvoker _http;
    private readonly string? _cacheFile;
    private readonly Func<Uri?> _feedUrl;
    private readonly Func<byte[]?> _publicKey;
    private readonly TimeProvider _clock;

    /// The verified feed with the highest obsolescence limit, kept from prior sessions.
    private (UpdateFeed Feed, string Body, string? Signature)? _highest;

    public UpdateChecker(string currentVersion, HttpMessageHandler? handler = null,
                         string? cacheFile = null, Func<Uri?>? feedUrl = null,
                         Func<byte[]?>? publicKey = null, TimeProvider? clock = null)
    {
        CurrentVersion = currentVersion;
        _http = new HttpMessageInvoker(handler ?? CreateHandler(), disposeHandler: true);
        _cacheFile = cacheFile ?? Path.Combine(AppPaths.DataDirectory, "mises-a-jour.json");
        // Resolved at check time, not at construction: the check is the only
        // place where that decision is made, and a test that replaces the
        // configuration afterwards would otherwise hit the published feed.
        _feedUrl = feedUrl ?? (() => UpdateConfig.FeedUrl);
        _publicKey = publicKey ?? (() => UpdateConfig.PublicKey);
        _clock = clock ?? TimeProvider.System;
        LoadCache();
    }

    public string CurrentVersion { get; }

    public bool IsConfigured => _feedUrl() is not null;

    /// Latest decision known from verified feeds: current, optional, or required.
    public RequiredUpdate? Required { get; private set; }

    /// The handler exposed as such, so that tests can build on the same settings.
    public static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = Timeout,
        SslOptions = new System.Net.Security.SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        },
    };

    /// Identifies the application, its version and its platform to the server.
    public static string UserAgent(string version) => $"Priritro/{version} (Windows)";

    /// Most recent check, kept for the interface.
    public DateTimeOffset? LastCheck { get; private set; }

    /// <summary>
    /// Throws NotConfigured for a missing address and for any address that fails the HTTPS rule, so
    /// plain HTTP never reaches the network here.
    /// </summary>
    public async Task<UpdateOutcome> CheckAsync(bool isPlus = false, string? licenseToken = null,
                                                CancellationToken cancel = default)
    {
        var url = _feedUrl();
        if (url is null || !UpdateConfig.IsAllowed(url))
        {
            throw new UpdateException(UpdateErrorKind.NotConfigured);
        }

        string? signature;
        byte[] raw;
        // Linked to the caller's token, so either the caller or the 15-second limit stops the
        // request.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            timeout.CancelAfter(Timeout);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd(UserAgent(CurrentVersion));
                // Asks intermediaries not to answer from a stored copy, so each check sees the
                // feed as served now.
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true,
                };
                // The Authorization header is sent only when a license token is supplied.
                if (licenseToken is not null)
                {
                    request.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", licenseToken);
                }

                using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
                // Redirects are not followed by the handler, so a 3xx arrives here and is rejected
                // like any other status than 200.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new UpdateException(UpdateErrorKind.Network, L.T("réponse inattendue"));
                }
                // Only the first header value is used; a missing header yields null, which
                // verification rejects.
                signature = response.Headers.TryGetValues("X-Priritro-Signature", out var values)
                    ? values.FirstOrDefault() : null;
                // UpdateFeed.MaximumSize = 256,000 bytes at most; a larger body gives null and becomes
                // InvalidFeed.
                raw = await ReadLimitedAsync(response.Content, UpdateFeed.MaximumSize, timeout.Token)
                          .ConfigureAwait(false)
                      ?? throw new UpdateException(UpdateErrorKind.InvalidFeed);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // Reached only when the 15-second limit fired; a cancellation requested by the
                // caller propagates unchanged.
                throw new UpdateException(UpdateErrorKind.Network, L.T("délai dépassé"));
            }
            catch (HttpRequestException e)
            {
                throw new UpdateException(UpdateErrorKind.Network, NetworkReason(e));
            }
            catch (IOException)
            {
                throw new UpdateException(UpdateErrorKind.Network, L.T("réponse inattendue"));
            }

        }
        var feed = UpdateFeed.Decode(raw, signature, _publicKey());
        // Set only after Decode returns, so a feed that fails to decode leaves the previous check
        // time.
        LastCheck = _clock.GetUtcNow();
        // Decide reads _highest as it stood before this response; this feed is passed to it
        // separately.
        Required = Decide(feed);
        // The threshold may sit in the signed feed itself, not in the file that
        // served it. Keep only verified higher versions; otherwise a lower signed
        // version could erase a required update recovered from the local cache.
        var limit = feed.ObsoleteUpTo;
        // An unparseable limit is never kept, the same rule LoadHighest applies when reading it
        // back.
        if (limit is not null && VersionNumber.Parse(limit) is not null
            && UpdateRules.HigherLimit(_highest?.Feed.ObsoleteUpTo, limit) == limit)
        {
            _highest = (feed, Convert.ToBase64String(raw), signature);
        }
        // Only a body that Decode accepted gets here, so the cache holds nothing that failed to
        // decode.
        SaveCache(raw, signature);
        return UpdateRules.Outcome(feed, CurrentVersion, isPlus, _clock.GetUtcNow(), UpdateRules.EarlyAccessDays);
    }

    /// The decision combines the current feed with the highest verified limit
    /// seen so far. Otherwise the reading order of response, cache and highest
    /// signed limit could change the decision.
    private RequiredUpdate? Decide(UpdateFeed feed)
    {
        var stale = _highest is { } h ? UpdateRules.Requirement(h.Feed, CurrentVersion) : null;
        return UpdateRules.Requirement(feed, CurrentVersion, stale, _highest?.Feed.ObsoleteUpTo).Requirement;
    }

    /// The archive is taken only from the update server itself: a reply that came from another
    /// scheme, host or port is refused before its body is read.
    internal static void RequireUpdateServer(HttpResponseMessage response, Uri? apiBase)
    {
        var from = response.RequestMessage?.RequestUri;
        if (apiBase is null || from is null || !UpdateConfig.IsAllowed(from)
            || Uri.Compare(from, apiBase, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw UpdateInstallException.Download(L.T("l'archive ne vient pas du serveur de mises à jour"));
        }
    }

    /// A reason, not only a code: "insecure connection" or "server unreachable"
    /// tells a user whether the problem lies with the network or the server.
    internal static string NetworkReason(HttpRequestException e)
    {
        // The inner chain is walked first, so a TLS or socket cause takes precedence over
        // HttpRequestError.
        for (var cause = e as Exception; cause is not null; cause = cause.InnerException)
        {
            if (cause is AuthenticationException) return L.T("connexion non sécurisée");
            if (cause is System.Net.Sockets.SocketException) return L.T("serveur injoignable");
        }
        return e.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                => L.T("serveur injoignable"),
            HttpRequestError.SecureConnectionError => L.T("connexion non sécurisée"),
            _ => L.T("réponse inattendue"),
        };
    }

    /// The size is controlled while reading, not only through the header: a
    /// streamed body may have no declared length at all.
    internal static async Task<byte[]?> ReadLimitedAsync(HttpContent content, int limit, CancellationToken cancel)
    {
        // A declared length over the limit is rejected before any byte is read.
        if (content.Headers.ContentLength is { } declared && declared > limit)
        {
            return null;
        }
        await using var stream = await content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never exceeds the limit; a body of exactly the
            // limit is accepted.
            if (buffer.Length + read > limit)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        // An empty body returns an empty array, not null.
        return buffer.ToArray();
    }

    private void LoadCache()
    {
        try
        {
            var file = new FileInfo(_cacheFile!);
            // 1000 * 1024 = 1,024,000 bytes. Two base64 copies of a 256,000-byte body take 341,336
            // characters each, 682,672 together, well under the cap.
            if (!file.Exists || file.Length > 1000 * 1024)
            {
                return;
            }
            var cache = JsonSerializer.Deserialize<Cache>(File.ReadAllBytes(_cacheFile!));
            // A JSON literal null deserializes to null, and a cache without its body has nothing to
            // verify; both leave the state empty.
            if (cache is null || cache.Body is null)
            {
                return;
            }
            // Re-verified each time: the file is trivially writable, and a
            // forged cache must not be able to impose its own update state.
            var feed = UpdateFeed.Decode(Convert.FromBase64String(cache.Body), cache.Signature, _publicKey());
            // Must precede Decide, which reads it. If the main body throws above, the highest
            // entry is not loaded either.
            _highest = LoadHighest(cache);
            LastCheck = cache.CheckedAt;
            // LastCheck comes from the file, but Required only from the re-verified body.
            Required = Decide(feed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                      or FormatException or UpdateException or NotSupportedException)
        {
            // A damaged cache is not a damaged utility: we start over without
            // the residual update state, which is advisory by design.
        }
    }

    private (UpdateFeed Feed, string Body, string? Signature)? LoadHighest(Cache cache)
    {
        // Both values are required; a highest entry without its signature is dropped.
        if (cache.HighestBody is not { } body || cache.HighestSignature is not { } signature)
        {
            return null;
        }

        try
        {
            var feed = UpdateFeed.Decode(Convert.FromBase64String(body), signature, _publicKey());
            return VersionNumber.Parse(feed.ObsoleteUpTo) is null ? null : (feed, body, signature);
        }
        catch (Exception e) when (e is FormatException or UpdateException)
        {
            return null;
        }
    }

    private void SaveCache(byte[] body, string? signature)
    {
        try
        {
            // The highest entry is written again on every save, so it survives a later, lower
            // feed.
            var (highestBody, highestSignature) = _highest is { } h
                ? (h.Body, h.Signature)
                : ((string?)null, (string?)null);
            // CheckAsync sets LastCheck before calling this; the clock is only a fallback.
            var cache = new Cache(LastCheck ?? _clock.GetUtcNow(), Convert.ToBase64String(body), signature,
                                  highestBody, highestSignature);
            AtomicFile.Write(_cacheFile!, JsonSerializer.SerializeToUtf8Bytes(cache));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Ignorable: the next session checks again.
        }
    }

    /// The signature does not cover this file — it would be useless: the file
    /// is writable and trivially forged, which is why it is re-verified on
    /// reading.
    private sealed record Cache(DateTimeOffset CheckedAt, string Body, string? Signature,
                                string? HighestBody = null, string? HighestSignature = null);
}
