using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Updates;

namespace Priritro.Core.Plus;

/// <summary>A failure of the licence service, already worded for the user.</summary>
public sealed class LicenseClientException : Exception
{
    public LicenseClientException(LicenseClientErrorKind kind, string? detail = null) : base(Describe(kind, detail))
    {
        Kind = kind;
        // Only a Server failure keeps its detail as Code. An Offline detail is reason text and
        // must never be mistaken for a server code.
        if (kind == LicenseClientErrorKind.Server) Code = detail;
    }

    public LicenseClientErrorKind Kind { get; }

    /// <summary>The server's stable error code, or <c>null</c> when the failure is the network's. Distinguishes a refusal from an outage: a revocation has to survive going offline.</summary>
    public string? Code { get; }

    /// <summary>
    /// A Server code not listed here is shown raw in the generic refusal, including the "http_" +
    /// status fallback.
    /// </summary>
    private static string Describe(LicenseClientErrorKind kind, string? detail) => kind switch
    {
        LicenseClientErrorKind.NotConfigured => L.T("Le serveur de licences n'est pas encore en ligne."),
        LicenseClientErrorKind.Offline => L.F("Impossible de joindre le serveur (%@).", detail ?? ""),
        LicenseClientErrorKind.InvalidResponse => L.T("La réponse du serveur n'est pas valide."),
        _ => detail switch
        {
            "invalid_code" or "unknown_code" => L.T("Ce code n'existe pas. Vérifiez-le (EUK-XXXX-XXXX-XXXX-XXXX)."),
            "revoked" => L.T("Cette licence a été révoquée. Écrivez à l'auteur."),
            "too_many_devices" => L.T("Cette licence est déjà activée sur le nombre maximal d'appareils. Désactivez-la sur l'un d'eux, ou écrivez à l'auteur."),
            "rate_limited" => L.T("Trop d'essais. Réessayez dans quelques minutes."),
            "invalid_token" or "not_activated" => L.T("Cette licence n'est plus activée sur ce PC."),
            _ => L.F("Le serveur a refusé la demande (%@).", detail ?? "")
        }
    };
}

/// <summary>Talks to the licence service: activates a code, returns a signed token, and re-validates it.</summary>
public sealed class LicenseClient
{
    /// <summary>
    /// 64 * 1024 = 65,536 bytes, the most of a response body ever read.
    /// </summary>
    public const int MaximumResponseSize = 64 * 1024;
    public const string Platform = "windows";

    private readonly HttpMessageInvoker _http;
    private readonly Func<Uri?> _baseUrl;
    private readonly string _version;
    private string? _device;

    /// <param name="handler">Injectable for tests.</param>
    /// <param name="baseUrl">Injectable for tests; defaults to <see cref="UpdateConfig.ApiBaseUrl"/>, so the licence server has a single address for every platform.</param>
    public LicenseClient(HttpMessageHandler? handler = null, Func<Uri?>? baseUrl = null, string? device = null, string? version = null)
    {
        _http = new HttpMessageInvoker(handler ?? UpdateChecker.CreateHandler());
        // The address is read again on every call, so IsConfigured and each request see its
        // current value.
        _baseUrl = baseUrl ?? (() => UpdateConfig.ApiBaseUrl);
        _device = device;
        _version = version ?? LicenseConfig.AppVersion;
    }

    /// <summary>Lower-case hex SHA-256 of this machine's stable identifier. Read once.</summary>
    public string Device => _device ??= DeviceIdentity.Hash;

    public bool IsConfigured => _baseUrl() is not null;

    /// <summary>A fresh Base64Url nonce, to be kept and checked against the response.</summary>
    public static string MakeNonce() => PlusLicense.ToBase64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

    /// <summary>Activates a purchase code and returns the signed token carrying the entitlement.</summary>
    public Task<string> ActivateAsync(string code, string nonce, CancellationToken cancel = default) => TokenAsync(
        "api/v1/activate",
        [("code", code), ("device", Device), ("label", DeviceIdentity.Label),
         ("version", _version), ("platform", Platform), ("nonce", nonce)],
        cancel);

    /// <summary>Re-validates an already activated token, presented in the request body (never in a URL).</summary>
    public Task<string> ValidateAsync(string token, string nonce, CancellationToken cancel = default) => TokenAsync(
        "api/v1/validate",
        [("token", token), ("device", Device), ("version", _version), ("platform", Platform), ("nonce", nonce)],
        cancel);

    /// <summary>Releases the activation slot, so another machine can activate the same code.</summary>
    public async Task DeactivateAsync(string token, CancellationToken cancel = default)
        => _ = await PostAsync("api/v1/deactivate", [("token", token), ("device", Device)], cancel).ConfigureAwait(false);

    /// <summary>Reports a first launch to the counter. No identifier, no nonce to keep.</summary>
    public async Task ReportInstallAsync(CancellationToken cancel = default)
        => _ = await PostAsync("api/v1/install", [("version", _version), ("platform", Platform)], cancel).ConfigureAwait(false);

    /// <summary>
    /// Any 200 reply with no string "token" at the root, including one that is not JSON, becomes
    /// InvalidResponse. The token is not verified here; LicenseManager.Store verifies it before
    /// saving.
    /// </summary>
    private async Task<string> TokenAsync(string route, (string, string)[] body, CancellationToken cancel)
    {
        byte[] data = await PostAsync(route, body, cancel).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(data);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("token", out var token)
                && token.ValueKind == JsonValueKind.String && token.GetString() is { } value)
                return value;
        }
        catch (JsonException) { }
        throw new LicenseClientException(LicenseClientErrorKind.InvalidResponse);
    }

    /// <summary>POSTs the fields as one JSON object and returns the bounded response body, on HTTP 200 only.</summary>
    private async Task<byte[]> PostAsync(string route, (string, string)[] fields, CancellationToken cancel)
    {
        // The trailing slash is trimmed and the route appended, so ".../v2/" gives
        // ".../v2/api/v1/activate". An address that IsAllowed refuses is reported as
        // NotConfigured, not as a network failure.
        if (_baseUrl() is not { } baseUrl || !Uri.TryCreate($"{baseUrl.AbsoluteUri.TrimEnd('/')}/{route}", UriKind.Absolute, out var uri) || !UpdateConfig.IsAllowed(uri))
            throw new LicenseClientException(LicenseClientErrorKind.NotConfigured);

        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.UserAgent.ParseAdd(UpdateChecker.UserAgent(_version));
        // Each answer is bound to a fresh nonce, so a cached response must never be reused.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        request.Content = new ByteArrayContent(Body(fields));
        request.Content.Headers.ContentType = new("application/json");

        // The timeout is linked to the caller's token, so either one cancels the request. The
        // filter below tells them apart by testing only the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(UpdateChecker.Timeout);
        try
        {
            using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            // The body is read before the status is checked, so a refusal still yields its error
            // code. A null body on 200 is InvalidResponse.
            byte[]? data = await UpdateChecker.ReadLimitedAsync(response.Content, MaximumResponseSize, timeout.Token).ConfigureAwait(false);
            int status = (int)response.StatusCode;
            if (status == 200) return data ?? throw new LicenseClientException(LicenseClientErrorKind.InvalidResponse);
            // With no readable code, a 503 becomes "http_503". That Code is not null, but it is
            // not a removing code, so at launch it keeps the licence.
            throw new LicenseClientException(LicenseClientErrorKind.Server, ErrorCode(data) ?? "http_" + status);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only the timeout becomes Offline. A cancellation by the caller propagates unchanged.
            throw new LicenseClientException(LicenseClientErrorKind.Offline, L.T("délai dépassé"));
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseClientException(LicenseClientErrorKind.Offline, UpdateChecker.NetworkReason(ex));
        }
        catch (IOException)
        {
            // An IOException raised while reading the reply also counts as Offline.
            throw new LicenseClientException(LicenseClientErrorKind.Offline, L.T("réponse inattendue"));
        }
    }

    /// <summary>The request body: one flat JSON object of strings, which keeps every <see cref="PostAsync"/> caller a list of pairs.</summary>
    private static byte[] Body(IEnumerable<(string, string)> fields)
    {
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            foreach (var (name, value) in fields) writer.WriteString(name, value);
            writer.WriteEndObject();
        }
        // This runs after the writer's using block has flushed it; reading earlier could miss
        // buffered bytes.
        return memory.ToArray();
    }

    /// <summary>The server's error code, from the body it sends with every refusal.</summary>
    private static string? ErrorCode(byte[]? data)
    {
        if (data is null) return null;
        try
        {
            using var document = JsonDocument.Parse(data);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!document.RootElement.TryGetProperty("error", out var value) || value.ValueKind != JsonValueKind.String) return null;
            string? code = value.GetString();
            // A code is accepted only with 1 to 40 ASCII letters, digits or underscores. Anything
            // else is dropped and the "http_" fallback is used, so server text never reaches the
            // message unfiltered.
            return code is { Length: > 0 and <= 40 } && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? code : null;
        }
        catch (JsonException) { return null; }
    }
}
