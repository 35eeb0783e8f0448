using Priritro.Core.Relay;
using Priritro.Core.Sync;

namespace Priritro.Core.Tests.Sync;

public class RelayFailureTests
{
    [Fact]
    public async Task SyncRelayErrorsMapToTheTeamsProblems()
    {
        var offline = RelayFailure.Make(new RelayException(RelayErrorKind.Offline, RelayNetworkFailure.None), RelayContext.Sync);
        Assert.Equal(RelayProblem.NoInternet, offline.Problem);
        Assert.True(offline.IsTransient);

        // The storage reports a 5xx reply as ServerError with the status as detail.
        var server = RelayFailure.Make(new RelayException(RelayErrorKind.ServerError, null, "503"), RelayContext.Sync);
        Assert.Equal(RelayProblem.ServerUnavailable, server.Problem);
        Assert.Equal("http_503", server.DebugCode);

        // A relay whose port refuses the connection is told and retried as a server that does not answer.
        var closed = new Uri($"https://127.0.0.1:{LocalPort.Free()}/");
        var refused = RelayFailure.Make(await Assert.ThrowsAsync<RelayException>(() =>
            new RelaySyncStorage(SyncKeyMaterial.Generate(), () => "licence", null, () => closed).ListFilesAsync()), RelayContext.Sync);
        Assert.True(refused.IsTransient);
        Assert.Equal(RelayFailure.MessageFor(RelayProblem.ServerUnavailable, RelayContext.Sync), refused.Message);
    }
}
