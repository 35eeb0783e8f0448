namespace Priritro.Core.Relay;

/// <summary>What the relay server said went wrong, as the user is told it.</summary>
/// <remarks>
/// The sync path names two of these differently: <see cref="NoNetwork"/> is <see cref="NoInternet"/>
/// and <see cref="Offline"/> is <see cref="Unreachable"/>. A relay that can't be reached is told and
/// retried as one that does not answer: <see cref="Unreachable"/> is <see cref="ServerUnavailable"/>.
/// </remarks>
public enum RelayProblem
{
    NotConfigured,
    NoInternet,
    ServerUnavailable,
    BadReply,
    Refused,
    RateLimited,
    PlusRequired,
    InvalidToken,
    NotFound,
    TooLarge,
    TooManyDevices,
    TooManyFiles,
    QuotaExceeded,
    Conflict,
    NoNetwork = NoInternet,
    Unreachable = ServerUnavailable,
    Offline = Unreachable,
}

/// <summary>Which relay a request went to: the wording differs between the two.</summary>
public enum RelayContext
{
    Sync,
    Team,
}

/// <summary>What the user can do about a relay failure.</summary>
/// <remarks><see cref="Plus"/>, <see cref="Choose"/> and <see cref="OpenManagement"/> all open Priritro+.</remarks>
public enum RelayAction
{
    OpenPlus,
    EnterNewKey,
    Plus = OpenPlus,
    Choose = OpenPlus,
    OpenManagement = OpenPlus,
}

/// <summary>An error that the relay server described.</summary>
public interface IRelayProblemSource
{
    /// <summary>The problem and its debug code, or null when the error says nothing about the server.</summary>
    (RelayProblem Problem, string DebugCode)? RelayProblem { get; }
}
