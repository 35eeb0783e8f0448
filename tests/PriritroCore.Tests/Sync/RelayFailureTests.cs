using Priritro.Core.Relay;
using Priritro.Core.Sync;

namespace Priritro.Core.Tests.Sync;

public class RelayFailureTests
{
    [Fact]
    public void SyncRelayErrorsMapToTheTeamsProblems()
    {
        var offline = RelayFailure.Make(new RelayException(RelayErrorKind.Offline, RelayNetworkFailure.None), RelayContext.Sync);
        Assert.Equal(RelayProblem.NoInternet, offline.Problem);
        Assert.True(offline.IsTransient);

        // The storage reports a 5xx reply as ServerError with the status as detail.
        var server = RelayFailure.Make(new RelayException(RelayErrorKind.ServerError, null, "503"), RelayContext.Sync);
        Assert.Equal(RelayProblem.ServerUnavailable, server.Problem);
        Assert.Equal("http_503", server.DebugCode);
    }
}
