/*
 * Runs the relay sync client against a local web service that starts before each test, accepts
 * writes, and is disposed after it. Every client comes from one helper that passes a key, a
 * licence string, the server's handler and its base URL. The tests cover a full file round trip, a
 * write conflict between two clients sharing a key, and a box already bound to another bearer
 * token.
 */
using Priritro.Core.Sync;
using Priritro.Stubs.WebService;

namespace Priritro.Core.Tests.WebService;

/// <summary>The sync relay client against the web-service stand-in on 127.0.0.1.</summary>
public sealed class RelaySyncStorageTests : IAsyncLifetime
{
    private WebServiceStandIn _server = null!;
    private readonly SyncKeyMaterial _key = SyncKeyMaterial.Generate();
    /// <summary>
    /// Every test uses this one file name, so the replace and conflict steps act on the same entry.
    /// </summary>
    private const string Name = "0123456789abcdef0123456789abcdef.euksync";

    public async Task InitializeAsync()
    {
        _server = await WebServiceStandIn.StartAsync();
        _server.AcceptWrites = true;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private RelaySyncStorage Storage(SyncKeyMaterial key) => new(key, () => "EUKPLUS1.licence", _server.CreateHandler(), () => _server.BaseUrl);

    [Fact]
    public async Task FilesAreWrittenListedReadReplacedAndDeleted()
    {
        using var storage = Storage(_key);
        await storage.WriteAsync([1, 2, 3], Name);
        Assert.Equal(3, Assert.Single(await storage.ListFilesAsync()).Size);
        await storage.WriteAsync([4, 5], Name);
        Assert.Equal([4, 5], await storage.ReadAsync(Name));

        await storage.DeleteAsync(Name);
        Assert.Empty(await storage.ListFilesAsync());
    }

    [Fact]
    public async Task AWriteOverAnotherDevicesNewerCopyIsAConflict()
    {
        using var first = Storage(_key);
        using var second = Storage(_key);
        await first.WriteAsync(Counter(1), Name);
        // This listing gives the second client its view of the file at counter 1, and the first
        // client's next write then makes that view stale.
        await second.ListFilesAsync();
        await first.WriteAsync(Counter(5), Name);

        // The relay answers 412; the client re-reads, finds a higher counter and gives up its write.
        var error = await Assert.ThrowsAsync<RelayException>(() => second.WriteAsync(Counter(2), Name));
        Assert.Equal(RelayErrorKind.Conflict, error.Kind);
        Assert.Equal(Counter(5), await second.ReadAsync(Name));
    }

    [Fact]
    public async Task ABoxBoundToAnotherTokenRefusesTheClient()
    {
        // Another party used the box first, so the relay bound it to that token.
        using (var other = new HttpClient(_server.CreateHandler()))
        {
            // A direct GET with a different bearer token claims the box id derived from the same
            // key before the client under test connects.
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_server.BaseUrl, "api/v1/sync/" + _key.RelayBoxId));
            request.Headers.Authorization = new("Bearer", "another-token");
            (await other.SendAsync(request)).EnsureSuccessStatusCode();
        }
        using var storage = Storage(_key);

        var error = await Assert.ThrowsAsync<RelayException>(() => storage.ListFilesAsync());
        Assert.Equal(RelayErrorKind.Unauthorized, error.Kind);
    }

    /// <summary>A file body whose big-endian counter sits at offset 32, where the client compares it.</summary>
    private static byte[] Counter(ulong counter)
    {
        var data = new byte[72];
        // Only these eight bytes are set and the rest stay zero, so two bodies differ only in
        // their counter.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(32), counter);
        return data;
    }
}
