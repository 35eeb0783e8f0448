namespace Priritro.Core.Team;

/// <summary>Ce qu'une opération d'équipe refuse ; <see cref="TeamException.MessageOf"/> en donne le texte.</summary>
public enum TeamError
{
    AlreadyMember,
    AlreadyRequested,
    CannotChangeOwner,
    Conflict,
    FolderUnreachable,
    Forbidden,
    InvalidItem,
    InvalidName,
    InvitationCode,
    InvitationExpired,
    InvitationUnknown,
    InvitationUsed,
    Keychain,
    NeedsLicense,
    NoSuccessor,
    NotAMember,
    NotAllowed,
    ReadOnly,
    RestoredCopy,
    TooLarge,
    Unavailable,
    UnknownMember,
}

/// <summary>Le défaut d'un code d'invitation tapé.</summary>
public enum TeamInviteCodeError
{
    InvalidCharacter,
    WrongLength,
    /// <summary>The same defect as WrongLength: the code does not hold eight symbols.</summary>
    NotEightCharacters = WrongLength,
}

/// <summary>Pourquoi une demande ou une réponse d'invitation n'a pas été acceptée.</summary>
public enum TeamInvitationError
{
    Malformed,
    NotForMe,
    Refused,
}

/// <summary>Ce que le relais d'équipe a répondu, classé.</summary>
public enum TeamRelayErrorKind
{
    NotConfigured,
    Offline,
    Unauthorized,
    NotFound,
    Conflict,
    TooLarge,
    QuotaExceeded,
    RateLimited,
    PlusRequired,
    TooManyDevices,
    TooManyFiles,
    Server,
    InvalidResponse,
    Unavailable,
    Protocol,
}

/// <summary>Ce que la lecture d'un dossier a trouvé d'anormal.</summary>
public enum TeamIssueCode
{
    AfterDeparture,
    AuthorUnauthorized,
    JournalChain,
    JournalTruncated,
    Malformed,
    Modified,
    NewerFormat,
    OwnerMismatch,
    Rollback,
    Signature,
    StaleEpoch,
    Transition,
    UnsafeContent,
    Vanished,
}

/// <summary>Un constat de lecture : le fichier en cause et, selon le code, une précision (un membre, des versions).</summary>
public sealed record TeamIssue(TeamIssueCode Code, string File, string Detail = "");
