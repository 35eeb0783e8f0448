/*
 * Maps team exceptions to a RelayFailure for the UI: a missing licence offers Plus, team and
 * invite-code errors keep a plain message, a missing file is transient not-found, and anything
 * else goes to the generic relay mapping.
 */
using Priritro.Core.Relay;

namespace Priritro.Core.Team;

/// <summary>Couche UI des erreurs team : sans licence → offre Plus.</summary>
public static class TeamFailure
{
	/// <summary>
	/// Arm order matters: the NeedsLicense pattern must come before the general TeamException
	/// pattern, which would otherwise match it first.
	/// </summary>
	public static RelayFailure For(Exception error, TimeSpan? retryIn = null) => error switch
	{
		TeamException { Error: TeamError.NeedsLicense } =>
			new(RelayProblem.PlusRequired,
					RelayFailure.MessageFor(RelayProblem.PlusRequired, RelayContext.Team, retryIn),
					RelayAction.OpenPlus, false, "needs_license"),
		TeamException te =>
			RelayFailure.Plain(te.Message,
					te.Error == TeamError.InvitationCode ? "invite_code" : "team_error"),
		TeamInviteCodeException ci =>
			RelayFailure.Plain(TeamException.MessageOf(TeamError.InvitationCode, ci.Error), "invite_code"),
		TeamFileNotFoundException =>
			new(RelayProblem.NotFound,
					RelayFailure.MessageFor(RelayProblem.NotFound, RelayContext.Team, retryIn),
					Action: null, IsTransient: true, DebugCode: "not_found"),
		_ => RelayFailure.Make(error, RelayContext.Team, retryIn)
	};

	public static string Message(Exception error) => For(error).Message;

	public static bool IsTransient(Exception error) => For(error).IsTransient;
}
