using System.Net;
using System.Text;
using NSec.Cryptography;
using Priritro.Core.Updates;

namespace Priritro.Core.Tests.Updates;

public class UpdateCheckerTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 20, 12, 0, 0, TimeSpan.Zero);

    private static UpdateRelease Release(string version, int daysAgo) =>
        new(version, Now.AddDays(-daysAgo), new Uri($"https://downloads.example/{version}"));

    [Fact]
    public void VersionsCompareByNumberAndAReleaseOpensToEveryoneAfterTheEarlyAccess()
    {
        Assert.True(VersionNumber.Parse("1.10")! > VersionNumber.Parse("1.9")!);
        Assert.Equal(0, VersionNumber.Parse("1.4")!.CompareTo(VersionNumber.Parse("1.4.0")));
        var feed = new UpdateFeed([Release("2.1", 40), Release("2.2", 5)], null);

        var plus = Assert.IsType<UpdateOutcome.Available>(UpdateRules.Outcome(feed, "2.0", isPlus: true, Now));
        var free = Assert.IsType<UpdateOutcome.Available>(UpdateRules.Outcome(feed, "2.0", isPlus: false, Now));
        var waiting = Assert.IsType<UpdateOutcome.ComingSoon>(UpdateRules.Outcome(feed, "2.1", isPlus: false, Now));

        Assert.Equal(("2.2", true), (plus.Release.Version, plus.Early));
        Assert.Equal(("2.1", false), (free.Release.Version, free.Early));
        Assert.Equal(Now.AddDays(10), waiting.On);
        Assert.IsType<UpdateOutcome.UpToDate>(UpdateRules.Outcome(feed, "2.2", isPlus: true, Now));
    }

    [Fact]
    public void AVersionAtOrBelowTheLimitMustUpdateAndALowerLimitLaterDoesNotLiftIt()
    {
        var feed = new UpdateFeed([Release("2.3", 30), Release("2.5", 2), Release("2.4", 9)], "2.3");

        Assert.Equal("2.5", UpdateRules.Requirement(feed, "2.3")?.Release.Version);
        Assert.Null(UpdateRules.Requirement(feed, "2.4"));
        var (kept, limit) = UpdateRules.Requirement(feed with { ObsoleteUpTo = "2.0" }, "2.3", null, "2.3");
        Assert.Equal(("2.5", "2.3"), (kept?.Release.Version, limit));
    }

    [Fact]
    public async Task AFeedIsTakenOnlyWithTheSignatureOfTheKeyItWasGiven()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var body = Encoding.UTF8.GetBytes(
            """{"releases":[{"version":"9.0","publishedAt":"2026-01-01T00:00:00Z","url":"https://downloads.example/9.0"}]}""");
        var signature = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, body));
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var cache = Path.Combine(Directory.CreateTempSubdirectory("priritro-updates-").FullName, "cache.json");
        UpdateChecker Checker(byte[] served) => new("1.0", new Feed(served, signature), cache,
            () => new Uri("https://updates.test/api/v1/updates"), () => publicKey);

        var forged = (byte[])body.Clone();
        forged[^5] = (byte)'1';
        var refused = await Assert.ThrowsAsync<UpdateException>(() => Checker(forged).CheckAsync());
        var outcome = await Checker(body).CheckAsync();

        Assert.Equal(UpdateErrorKind.InvalidFeed, refused.Kind);
        Assert.Equal("9.0", Assert.IsType<UpdateOutcome.Available>(outcome).Release.Version);
        // A cache without its body is started over, not a failed start.
        await File.WriteAllTextAsync(cache, """{"CheckedAt":"2026-01-01T00:00:00+00:00"}""");
        Assert.Null(Checker(body).LastCheck);
        Directory.Delete(Path.GetDirectoryName(cache)!, true);
    }

    /// <summary>Answers every request with the same body and signature header.</summary>
    private sealed class Feed(byte[] body, string signature) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
            response.Headers.Add("X-Priritro-Signature", signature);
            return Task.FromResult(response);
        }
    }
}
