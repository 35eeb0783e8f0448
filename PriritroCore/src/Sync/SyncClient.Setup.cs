/*
 * Describes a failed sync setup as an exception carrying the setup error kind, an optional key
 * error and a relay failure whose text the setup sheets can show. The secondary constructor builds
 * that failure when the caller gives none, choosing localized text from the kind and key error,
 * while the exception's own message follows the primary constructor's rule.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Priritro.Core.Localization;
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
    /// <summary>
    /// A passed Fault is used as is; otherwise PlusRequired reuses the controller's shared failure
    /// and any other kind gets a plain failure coded "setup:" plus the kind. For example,
    /// InvalidKey with WrongLength yields the length sentence under "setup:InvalidKey", while
    /// Message stays "InvalidKey".
    /// </summary>
    public SyncSetupException(SyncSetupErrorKind kind, SyncKeyError? keyError = null, RelayFailure? Fault = null)
        : this(kind, Fault ?? (kind is SyncSetupErrorKind.PlusRequired ? SyncController.PlusRequiredFailure
            : RelayFailure.Plain(Sentence(kind, keyError), "setup:" + kind)), keyError)
    {
    }

    /// <summary>What the setup and enter-key sheets say for a kind, after the key's own error where there is one.</summary>
    private static string Sentence(SyncSetupErrorKind kind, SyncKeyError? keyError) => (kind, keyError) switch
    {
        (SyncSetupErrorKind.InvalidKey, SyncKeyError.InvalidCharacter) => L.T("La clé contient un caractère qui n'en fait pas partie. Vérifiez-la et saisissez-la de nouveau."),
        (SyncSetupErrorKind.InvalidKey, SyncKeyError.WrongLength) => L.T("La clé n'a pas la bonne longueur : elle compte 14 groupes de quatre caractères."),
        (SyncSetupErrorKind.InvalidKey, SyncKeyError.CheckMismatch) => L.T("La clé est mal saisie : au moins un caractère est erroné. Vérifiez-la et saisissez-la de nouveau."),
        (SyncSetupErrorKind.InvalidKey, _) => L.T("Cette clé de synchronisation n'est pas valable."),
        (SyncSetupErrorKind.BoxEmpty, _) => L.T("Aucun appareil n'utilise cette clé : sa boîte de synchronisation est vide. Vérifiez la clé, ou créez-en une nouvelle."),
        (SyncSetupErrorKind.Vault, _) => L.T("La clé n'a pas pu être enregistrée dans le coffre de ce PC. Réessayez."),
        (SyncSetupErrorKind.RelayUnavailable, _) => RelayFailure.MessageFor(RelayProblem.ServerUnavailable, RelayContext.Sync),
        _ => RelayFailure.MessageFor(RelayProblem.Refused, RelayContext.Sync),
    };

    public SyncSetupErrorKind Kind { get; } = kind;

    public SyncKeyError? KeyError { get; } = keyError;
    /// <summary>
    /// Holds the text meant for the user, unlike Message, which for every kind but Rejected is only
    /// the enum name.
    /// </summary>
    public RelayFailure Failure { get; } = failure;
}
