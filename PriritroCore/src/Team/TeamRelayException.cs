/*
 * Represents a failed team relay operation as an error kind, an optional network failure and a
 * free-text detail, and maps these onto the shared relay problem categories with a short debug
 * code. Its message is not the one passed to the base constructor but is produced by
 * RelayFailure.Make from this object in the team context.
 */
using Priritro.Core.Relay;

namespace Priritro.Core.Team;

public sealed class TeamRelayException : Exception, IRelayProblemSource
{
    public TeamRelayErrorKind Kind { get; }
    public RelayNetworkFailure? Network { get; }
    /// <summary>
    /// Defaults to an empty string; only the Unavailable and Server kinds put it into the debug
    /// code.
    /// </summary>
    public string Detail { get; }

    public TeamRelayException(TeamRelayErrorKind kind, RelayNetworkFailure? network = null, string detail = "")
        : base($"Relais d'équipe : {kind}")
    {
        Kind = kind;
        Network = network;
        Detail = detail;
    }

    public override string Message => RelayFailure.Make(this, RelayContext.Team).Message;

    /// <summary>
    /// Offline splits on the network failure: NoInternet keeps that failure's code, anything else
    /// becomes Unreachable, falling back to an "unknown" failure when none was given. Unavailable
    /// with Detail "503" yields "http_503". Kinds not listed fall to Conflict with "etag_mismatch".
    /// This switch never yields null.
    /// </summary>
    public (RelayProblem Problem, string DebugCode)? RelayProblem => Kind switch
    {
        TeamRelayErrorKind.NotConfigured => (Relay.RelayProblem.NotConfigured, "not_configured"),
        TeamRelayErrorKind.Offline => Network is { NoInternet: true }
            ? (Relay.RelayProblem.NoInternet, Network.Value.DebugCode)
            : (Relay.RelayProblem.Unreachable, (Network ?? RelayNetworkFailure.Unreachable("unknown")).DebugCode),
        TeamRelayErrorKind.Unavailable => (Relay.RelayProblem.ServerUnavailable, "http_" + Detail),
        TeamRelayErrorKind.Server => (Relay.RelayProblem.Refused, "server:" + Detail),
        TeamRelayErrorKind.InvalidResponse => (Relay.RelayProblem.BadReply, "invalid_response"),
        TeamRelayErrorKind.Unauthorized => (Relay.RelayProblem.InvalidToken, "invalid_token"),
        TeamRelayErrorKind.NotFound => (Relay.RelayProblem.NotFound, "not_found"),
        TeamRelayErrorKind.TooLarge => (Relay.RelayProblem.TooLarge, "too_large"),
        TeamRelayErrorKind.RateLimited => (Relay.RelayProblem.RateLimited, "rate_limited"),
        TeamRelayErrorKind.QuotaExceeded => (Relay.RelayProblem.QuotaExceeded, "quota_exceeded"),
        TeamRelayErrorKind.TooManyFiles => (Relay.RelayProblem.TooManyFiles, "too_many_files"),
        TeamRelayErrorKind.TooManyDevices => (Relay.RelayProblem.TooManyDevices, "too_many_devices"),
        TeamRelayErrorKind.PlusRequired => (Relay.RelayProblem.PlusRequired, "plus_required"),
        _ => (Relay.RelayProblem.Conflict, "etag_mismatch"),
    };
}
