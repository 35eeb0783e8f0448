using System.Collections.Concurrent;
using System.Text.Json;
using Priritro.Core.Relay;
using Priritro.Core.Sessions;
using Priritro.Core.Vault;

namespace Priritro.Core.Sync;

/// <summary>
/// Only Rejected uses the relay's text, falling back to "refus"; other kinds use the enum name.
/// </summary>
public sealed class SyncSetupException(
    SyncSetupErrorKind kind, RelayFailure failure, SyncKeyError? keyError = null)
    : Exception(kind is SyncSetupErrorKind.Rejected ? (failure.Message ?? "refus") : kind.ToString())
{
    public SyncSetupException(SyncSetupErrorKind kind, SyncKeyError? keyError = null, RelayFailure? Fault = null)
        : this(kind, Fault ?? (kind is SyncSetupErrorKind.PlusRequired ? SyncController.PlusRequiredFailure
            : RelayFailure.Plain(kind.ToString(), "setup:" + kind)), keyError)
    {
    }

    public SyncSetupErrorKind Kind { get; } = kind;

    public SyncKeyError? KeyError { get; } = keyError;
    public RelayFailure Failure { get; } = failure;
}
