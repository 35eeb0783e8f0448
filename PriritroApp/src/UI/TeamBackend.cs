// The seam between the App UI and Priritro.Core.Team.

namespace Priritro.App.UI;

using System.Net.Http;
using Priritro.Core.Relay;
using Priritro.Core.Team;

internal static class TeamBackend
{
    // Overrides the relay the App talks to; left null in production.
    public static Func<ITeamRelay>? RelayFactory { get; set; }

    // Uses the override when one is set, otherwise the relay from TeamRelayStorage.
    public static ITeamRelay CreateRelay(Func<string?> licenseToken) =>
        RelayFactory?.Invoke()
        ?? TeamRelayStorage.Create(licenseToken);

    // Maps a relay exception onto a relay failure.
    public static RelayFailure Translate(Exception error) => TeamController.FailureFor(error);
}
