/*
 * Carries a relay failure out of a sync pass as an exception, built from a kind, an optional
 * network failure and a detail text. Those three values drive both the user message and the
 * mapping to a relay problem with a debug code.
 */
using Priritro.Core.Relay;

namespace Priritro.Core.Sync;

/// <summary>Toutes les erreurs du chemin relais, distinguées pour l'utilisateur.</summary>
public sealed class RelayException(RelayErrorKind kind, RelayNetworkFailure? network = null, string detail = "")
: SyncPassAbortingException($"Relais : {kind}", null), IRelayProblemSource
{
	/// <summary>
	/// Selects the relay problem; any kind not listed in the switch maps to Conflict with code
	/// "etag_mismatch".
	/// </summary>
	public RelayErrorKind Kind { get; } = kind;
	/// <summary>
	/// Read only for Offline: NoInternet turns it into NoNetwork, and its DebugCode becomes the
	/// code, falling back to RelayNetworkFailure.Unreachable("unknown") when null.
	/// </summary>
	public RelayNetworkFailure? Network { get; } = network;
	/// <summary>
	/// Appended to the debug code for Unavailable and Server, so an Unavailable detail "503" gives
	/// "http_503"; empty by default.
	/// </summary>
	public string Detail { get; } = detail;

	/// <summary>
	/// Replaces the base text "Relais : {kind}" with the message RelayFailure builds for the sync
	/// context.
	/// </summary>
	public override string Message =>
		Priritro.Core.Relay.RelayFailure.Make(this, Priritro.Core.Relay.RelayContext.Sync).Message;

	/// <summary>Problème du relais équivalent, quand l'erreur vient de là.</summary>
	public (RelayProblem Problem, string DebugCode)? RelayProblem => Kind switch
	{
		RelayErrorKind.NotConfigured => (global::Priritro.Core.Relay.RelayProblem.NotConfigured, "not_configured"),
		RelayErrorKind.Offline => (Network is { NoInternet: true } ? global::Priritro.Core.Relay.RelayProblem.NoNetwork : global::Priritro.Core.Relay.RelayProblem.Offline,
			(Network ?? RelayNetworkFailure.Unreachable("unknown")).DebugCode),
		RelayErrorKind.Unavailable => (global::Priritro.Core.Relay.RelayProblem.ServerUnavailable, "http_" + Detail),
		RelayErrorKind.Server => (global::Priritro.Core.Relay.RelayProblem.Refused, "server:" + Detail),
		RelayErrorKind.InvalidResponse => (global::Priritro.Core.Relay.RelayProblem.BadReply, "invalid_response"),
		RelayErrorKind.Unauthorized => (global::Priritro.Core.Relay.RelayProblem.InvalidToken, "invalid_token"),
		RelayErrorKind.NotFound => (global::Priritro.Core.Relay.RelayProblem.NotFound, "not_found"),
		RelayErrorKind.TooLarge => (global::Priritro.Core.Relay.RelayProblem.TooLarge, "too_large"),
		RelayErrorKind.RateLimited => (global::Priritro.Core.Relay.RelayProblem.RateLimited, "rate_limited"),
		RelayErrorKind.QuotaExceeded => (global::Priritro.Core.Relay.RelayProblem.QuotaExceeded, "quota_exceeded"),
		RelayErrorKind.TooManyDevices => (global::Priritro.Core.Relay.RelayProblem.TooManyDevices, "too_many_devices"),
		RelayErrorKind.PlusRequired => (global::Priritro.Core.Relay.RelayProblem.PlusRequired, "plus_required"),
		_ => (global::Priritro.Core.Relay.RelayProblem.Conflict, "etag_mismatch"),
	};
}
