using System.Text;
using Priritro.Core.News;
using Priritro.Core.Plus;
using Priritro.Core.Updates;
using Priritro.Stubs.WebService;

namespace Priritro.Core.Tests.WebService;

/// <summary>The licence, update and news clients against the web-service stand-in on 127.0.0.1.</summary>
public sealed class WebServiceClientsTests : IAsyncLifetime
{
    private WebServiceStandIn _server = null!;
    private readonly string _directory = Directory.CreateTempSubdirectory("priritro-web").FullName;

    public async Task InitializeAsync() => _server = await WebServiceStandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task ActivationIsRefusedWithTheServiceCodeAndNothingIsStored()
    {
        var client = new LicenseClient(_server.CreateHandler(), () => _server.BaseUrl, device: "test-device", version: "1.0.0");
        var manager = new LicenseManager(_directory, client: client);

        var error = await Assert.ThrowsAsync<LicenseClientException>(() => manager.ActivateAsync("ABCD-EFGH"));

        Assert.Equal(LicenseClientErrorKind.Server, error.Kind);
        Assert.Equal("unknown_code", error.Code);
        Assert.False(manager.IsPlus);
        Assert.Empty(Directory.GetFiles(_directory));
        await client.ReportInstallAsync();
        Assert.Equal(1, _server.Installs);
    }

    [Fact]
    public async Task AFeedSignedByTheServiceOffersItsNewerRelease()
    {
        _server.UpdateFeed = Encoding.UTF8.GetBytes("""
            {"releases":[{"version":"2.1.0","publishedAt":"2026-01-05T10:00:00Z","url":"https://example.org/notes"}]}
            """);
        var checker = new UpdateChecker("2.0.0", _server.CreateHandler(), Path.Combine(_directory, "feed.json"),
            () => new Uri(_server.BaseUrl, "api/v1/updates?platform=windows"), () => _server.UpdatePublicKey);

        var outcome = await checker.CheckAsync();

        var available = Assert.IsType<UpdateOutcome.Available>(outcome);
        Assert.Equal("2.1.0", available.Release.Version);
    }

    [Fact]
    public async Task NewsRefreshKeepsTheItemsOfTheLanguage()
    {
        _server.NewsFeed = Encoding.UTF8.GetBytes("""
            {"items":[{"id":"n1","fr":"Nouvelle version","en":"New version","until":"2999-01-01"},
                      {"id":"n2","fr":"Ancienne","en":"Old","until":"2000-01-01"}]}
            """);
        var client = new NewsClient("1.0.0", _server.CreateHandler(), () => _server.BaseUrl, () => false);

        Assert.True(await client.RefreshAsync());

        Assert.Equal("n1", Assert.Single(client.Items).Id);
    }
}
