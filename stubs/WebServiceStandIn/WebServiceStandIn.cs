// STAND-IN: the product's web service (licence, updates, news, sync relay, team relay) cannot be had
// here. This small HTTPS server on 127.0.0.1 serves only the routes the core's clients call, for the
// tests, which host it in-process and hand its address and handler to the clients' constructors.
// Relay boxes live in memory. Relay writes ask for a licence and are refused with 402 unless the
// test that started the stand-in set AcceptWrites. Licence activation and validation always refuse.
// The update feed is signed with the stand-in's own Ed25519 key, which only tests hand to UpdateChecker.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NSec.Cryptography;

namespace Priritro.Stubs.WebService;

public sealed class WebServiceStandIn : IAsyncDisposable
{
    // The limits the client's texts give: sync 4 MiB a file, 10 devices and 40 MiB a box; team 16 MiB
    // an item, 2000 items and 200 MiB a folder. Objects go 365 days after their last write.
    private const int SyncFileLimit = 4 * 1_048_576, SyncDeviceLimit = 10;
    private const long SyncBoxLimit = 40L * 1_048_576;
    private const int TeamItemLimit = 16 * 1_048_576, TeamFileLimit = 2_000;
    private const long TeamBoxLimit = 200L * 1_048_576;
    private static readonly TimeSpan Retention = TimeSpan.FromDays(365);

    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;
    private readonly TimeProvider _clock;
    private readonly Key _feedKey = Key.Create(SignatureAlgorithm.Ed25519);
    private readonly Dictionary<string, Box> _boxes = [];
    private int _installs;

    /// <summary>The address to hand the clients as their base URL.</summary>
    public Uri BaseUrl { get; private set; } = null!;

    /// <summary>Relay writes are refused with 402 unless the test that started the stand-in sets this.</summary>
    public bool AcceptWrites { get; set; }

    /// <summary>The body served, signed, at api/v1/updates; 404 while null.</summary>
    public byte[]? UpdateFeed { get; set; }

    /// <summary>The body served at api/v1/news; 404 while null.</summary>
    public byte[]? NewsFeed { get; set; }

    /// <summary>The public half of the key that signs the update feed.</summary>
    public byte[] UpdatePublicKey => _feedKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);

    /// <summary>How many install reports arrived.</summary>
    public int Installs => Volatile.Read(ref _installs);

    private sealed class Box(string token)
    {
        public string Token { get; } = token;
        public Dictionary<string, (byte[] Data, DateTimeOffset Written)> Files { get; } = [];
    }

    private WebServiceStandIn(TimeProvider? clock)
    {
        _clock = clock ?? TimeProvider.System;
        _certificate = MakeCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(_certificate)));
        _app = builder.Build();
        MapRelay("sync", SyncPutAsync);
        MapRelay("team", TeamPutAsync);
        _app.MapPost("/api/v1/activate", () => Refuse(404, "unknown_code"));
        _app.MapPost("/api/v1/validate", () => Refuse(403, "invalid_token"));
        _app.MapPost("/api/v1/deactivate", () => Refuse(404, "not_activated"));
        _app.MapPost("/api/v1/install", () => { Interlocked.Increment(ref _installs); return Results.Ok(); });
        _app.MapGet("/api/v1/updates", (HttpResponse response) =>
        {
            if (UpdateFeed is not { } feed) return Refuse(404, "not_found");
            var signature = SignatureAlgorithm.Ed25519.Sign(_feedKey, feed);
            response.Headers["X-Priritro-Signature"] = Convert.ToBase64String(signature);
            return Results.Bytes(feed, "application/json");
        });
        _app.MapGet("/api/v1/news", () => NewsFeed is { } news ? Results.Bytes(news, "application/json") : Refuse(404, "not_found"));
    }

    /// <summary>Starts a stand-in on 127.0.0.1 on a free port, with a certificate made now.</summary>
    public static async Task<WebServiceStandIn> StartAsync(TimeProvider? clock = null)
    {
        var server = new WebServiceStandIn(clock);
        await server._app.StartAsync().ConfigureAwait(false);
        var address = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUrl = new Uri(address.Replace("[::]", "127.0.0.1", StringComparison.Ordinal) + "/");
        return server;
    }

    /// <summary>A handler that trusts this stand-in's certificate, and only it.</summary>
    public HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == _certificate.GetCertHashString() },
    };

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync().ConfigureAwait(false);
        _certificate.Dispose();
        _feedKey.Dispose();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    private static IResult Refuse(int status, string code) => Results.Json(new Dictionary<string, string> { ["error"] = code }, statusCode: status);

    private static bool IsHex32(string text) => text.Length == 32 && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    private static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private void MapRelay(string kind, Func<HttpRequest, Box, string, byte[], IResult> put)
    {
        var root = "/api/v1/" + kind + "/{box}";
        _app.MapGet(root, (HttpRequest request, string box) => WithBox(request, box, null, found =>
        {
            var files = found.Files.Select(pair => new Dictionary<string, object>
            {
                ["name"] = pair.Key,
                ["etag"] = Sha256Hex(pair.Value.Data),
                ["size"] = pair.Value.Data.Length,
                ["updatedAt"] = pair.Value.Written.ToString("O"),
                ["expiresAt"] = (pair.Value.Written + Retention).ToString("O"),
            });
            return Results.Json(new { files });
        }));
        _app.MapGet(root + "/{name}", (HttpRequest request, HttpResponse response, string box, string name) => WithBox(request, box, name, found =>
        {
            if (!found.Files.TryGetValue(name, out var file)) return Refuse(404, "not_found");
            response.Headers.ETag = "\"" + Sha256Hex(file.Data) + "\"";
            return Results.Bytes(file.Data, "application/octet-stream");
        }));
        _app.MapDelete(root + "/{name}", (HttpRequest request, string box, string name) =>
            WithBox(request, box, name, found => found.Files.Remove(name) ? Results.Ok() : Refuse(404, "not_found")));
        _app.MapPut(root + "/{name}", async (HttpRequest request, string box, string name) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer).ConfigureAwait(false);
            var data = buffer.ToArray();
            return WithBox(request, box, name, found =>
                string.IsNullOrEmpty(request.Headers["X-Priritro-License"]) || !AcceptWrites
                    ? Refuse(402, "plus_required")
                    : put(request, found, name, data));
        });
    }

    /// <summary>Checks the path and the bearer token, binding the token to the box on its first use,
    /// drops what outlived the retention, then runs the route under the lock.</summary>
    private IResult WithBox(HttpRequest request, string box, string? name, Func<Box, IResult> route)
    {
        if (!IsHex32(box) || name is not null && !IsHex32(name)) return Refuse(404, "not_found");
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || header.Length == 7) return Refuse(401, "unauthorized");
        var token = header[7..];
        lock (_boxes)
        {
            if (!_boxes.TryGetValue(box, out var found)) _boxes[box] = found = new Box(token);
            if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(found.Token), System.Text.Encoding.UTF8.GetBytes(token)))
                return Refuse(401, "unauthorized");
            var now = _clock.GetUtcNow();
            foreach (var stale in found.Files.Where(pair => now - pair.Value.Written >= Retention).Select(pair => pair.Key).ToList())
                found.Files.Remove(stale);
            return route(found);
        }
    }

    private IResult SyncPutAsync(HttpRequest request, Box box, string name, byte[] data)
    {
        if (data.Length > SyncFileLimit) return Refuse(413, "too_large");
        // If-Match names the version being replaced; without it the write is a create.
        var match = request.Headers.IfMatch.ToString().Replace("W/", "", StringComparison.Ordinal).Trim('"').ToLowerInvariant();
        var exists = box.Files.TryGetValue(name, out var current);
        if (match.Length == 0 ? exists : !exists || match != Sha256Hex(current.Data)) return Refuse(412, "conflict");
        if (!exists && box.Files.Count >= SyncDeviceLimit) return Refuse(409, "too_many_devices");
        if (Size(box, name) + data.Length > SyncBoxLimit) return Refuse(507, "quota_exceeded");
        box.Files[name] = (data, _clock.GetUtcNow());
        return Results.Json(new { etag = Sha256Hex(data) });
    }

    private IResult TeamPutAsync(HttpRequest request, Box box, string name, byte[] data)
    {
        // The team routes have no If-Match: the last writer wins.
        if (data.Length > TeamItemLimit) return Refuse(413, "too_large");
        if (!box.Files.ContainsKey(name) && box.Files.Count >= TeamFileLimit) return Refuse(409, "too_many_files");
        if (Size(box, name) + data.Length > TeamBoxLimit) return Refuse(507, "quota_exceeded");
        var now = _clock.GetUtcNow();
        box.Files[name] = (data, now);
        return Results.Json(new { etag = Sha256Hex(data), expiresAt = (now + Retention).ToString("O") });
    }

    /// <summary>The bytes the box holds besides the named file.</summary>
    private static long Size(Box box, string except) => box.Files.Where(pair => pair.Key != except).Sum(pair => (long)pair.Value.Data.Length);
}
