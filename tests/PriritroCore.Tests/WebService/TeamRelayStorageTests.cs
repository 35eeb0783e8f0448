using System.Text;
using Priritro.Core.Team;
using Priritro.Stubs.WebService;

namespace Priritro.Core.Tests.WebService;

/// <summary>The team relay client against the web-service stand-in on 127.0.0.1.</summary>
public sealed class TeamRelayStorageTests : IAsyncLifetime
{
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly ManualClock _clock = new();
    private readonly byte[] _secret = TeamCrypto.RandomKey();
    private WebServiceStandIn _server = null!;
    private const string Name = "0123456789abcdef0123456789abcdef.eukteam";

    public async Task InitializeAsync() => _server = await WebServiceStandIn.StartAsync(_clock);

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private TeamRelayStorage Storage(string tokenLabel = "priritro-team/v1/relay-token") =>
        new(TeamCrypto.RelayAddressOf(_secret, "priritro-team/v1/relay-id", tokenLabel), () => "EUKPLUS1.licence",
            _server.CreateHandler(), () => _server.BaseUrl, "1.0.0", _clock);

    [Fact]
    public async Task WrittenItemsAreListedReadAndRenewedBeforeTheyExpire()
    {
        _server.AcceptWrites = true;
        using var storage = Storage();
        var data = Encoding.UTF8.GetBytes("sealed team item");

        await storage.WriteAsync(data, Name);
        Assert.Equal(data.Length, Assert.Single(await storage.ListFilesAsync()).Size);
        Assert.Equal(data, await storage.ReadAsync(Name));

        // Close to the end of its retention the item is written again, so it outlives its first expiry.
        _clock.Now += TimeSpan.FromDays(360);
        using var later = Storage();
        await later.ListFilesAsync();
        await later.MaintainAsync();
        _clock.Now += TimeSpan.FromDays(10);
        Assert.Equal(data, await Storage().ReadAsync(Name));
    }

    [Fact]
    public async Task WritesWithoutAcceptedLicenceAndForeignTokensAreRefused()
    {
        using var storage = Storage();
        var refused = await Assert.ThrowsAsync<TeamRelayException>(() => storage.WriteAsync([1, 2, 3], Name));
        Assert.Equal(TeamRelayErrorKind.PlusRequired, refused.Kind);

        await storage.ListFilesAsync();
        using var intruder = Storage("another-token-label");
        var unauthorized = await Assert.ThrowsAsync<TeamRelayException>(() => intruder.ListFilesAsync());
        Assert.Equal(TeamRelayErrorKind.Unauthorized, unauthorized.Kind);
    }
}
