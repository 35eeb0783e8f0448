/*
 * Turns any exception thrown by a relay or sync request into a RelayFailure that holds a message
 * for the user, whether to retry, an optional action and a debug code. Make picks the branch from
 * the exception's type. A relay problem carried by the exception is mapped through MessageFor,
 * ActionFor and IsTransientProblem, all keyed on the same problem and context. Storage, file and
 * network exceptions get fixed texts or are reclassified. Anything else falls back to its own
 * message. RelayLog writes a failure's debug code and its run length to the diagnostics trace.
 */
namespace Priritro.Core.Relay;

/// <summary>What the user gets about a failed relay request : what is wrong, whether to try again, and an optional action.</summary>
/// <remarks>
/// The mapping keys on <see cref="RelayProblem"/> (what the server said), never on
/// <see cref="Sync.RelayErrorKind"/>, which cannot tell a refused access token from a
/// sync passphrase that did not open the box.
/// </remarks>
public sealed record RelayFailure(
    RelayProblem? Problem,
    string Message,
    RelayAction? Action,
    bool IsTransient,
    string DebugCode)
{
    /// <summary>The number of consecutive failures kept silent before one is shown.</summary>
    public const int VisibleAfterFailures = 2;

    /// <summary>The failure with no more information than a message ; no problem, no action, no retry.</summary>
    public static RelayFailure Plain(string message, string debugCode = "local")
        => new(null, message, null, false, debugCode);

    /// <summary>"1 minute" or "%lld minutes", rounded to whole minutes and never below one.</summary>
    public static string DelayText(TimeSpan delay)
    {
        // Rounds half away from zero and then raises the result to at least one. For example, 90
        // seconds is 1.5 minutes and becomes 2, while 20 seconds rounds to 0 and is raised to 1. A
        // zero or negative delay also reads as one minute.
        var minutes = Math.Max(1, (int)Math.Round(delay.TotalMinutes, MidpointRounding.AwayFromZero));
        // The singular case has its own plain string, so the format string is used only for two
        // minutes or more.
        return minutes == 1
            ? Localization.L.T("1 minute")
            : Localization.L.F("%lld minutes", minutes);
    }

    /// <summary>Turn whatever a request threw into what to say.</summary>
    public static RelayFailure Make(Exception error, RelayContext context, TimeSpan? retryIn = null)
    {
        // The property pattern matches only when the source actually holds a problem; a source
        // whose RelayProblem is null falls through to the later checks. The problem drives the
        // message, action and transience, while the debug code comes from the source. Only the
        // message uses retryIn.
        if (error is IRelayProblemSource { RelayProblem: { } failure })
            return new(failure.Problem, MessageFor(failure.Problem, context, retryIn),
                       ActionFor(failure.Problem, context), IsTransientProblem(failure.Problem), failure.DebugCode);
        // Only NotReachable and TooLarge are named; every other storage kind gets the unsafe-name
        // sentence and the storage:unsafe_name code.
        if (error is Sync.SyncStorageException storage)
            return storage.Kind switch
            {
                Sync.SyncStorageErrorKind.NotReachable =>
                    Plain(Localization.L.T("Le dossier de synchronisation est introuvable."), debugCode: "storage:not_reachable"),
                Sync.SyncStorageErrorKind.TooLarge =>
                    Plain(Localization.L.T("Un fichier de synchronisation est trop gros."), debugCode: "storage:too_large"),
                _ => Plain(Localization.L.T("Un nom de fichier reçu n'est pas valable : il est ignoré."),
                           debugCode: "storage:unsafe_name"),
            };
        // Only TooLarge gets a fixed sentence. Any other file kind shows the exception's own
        // message with the default "local" debug code and no retry.
        if (error is Sync.SyncFileException file)
            return file.Kind == Sync.SyncFileErrorKind.TooLarge
                ? Plain(Localization.L.T("Un fichier de synchronisation est trop gros."), debugCode: "file:too_large")
                : Plain(error.Message);
        // Transport failures are wrapped as an Offline relay exception that carries the
        // RelayNetworkFailure classification, and are then passed back through Make so they take
        // the same path as any other relay error. The context and retryIn pass through unchanged.
        if (error is HttpRequestException or System.Net.Sockets.SocketException or TimeoutException)
            return Make(new Sync.RelayException(Sync.RelayErrorKind.Offline,
                                                RelayNetworkFailure.Classify(error), ""), context, retryIn);
        // Any other exception still carries a sentence instead of surfacing as its own type name.
        return Plain(error.Message);
    }

    /// <summary>Worth repeating in a minute, without the user doing anything.</summary>
    public static bool IsTransientProblem(RelayProblem problem) => problem switch
    {
        RelayProblem.NoInternet or RelayProblem.ServerUnavailable or RelayProblem.BadReply
            or RelayProblem.Refused or RelayProblem.RateLimited or RelayProblem.NotFound or RelayProblem.Conflict => true,
        _ => false,
    };

    /// <summary>Needs the user to open something or enter something.</summary>
    public static RelayAction? ActionFor(RelayProblem problem, RelayContext context) => problem switch
    {
        RelayProblem.PlusRequired => RelayAction.OpenPlus,
        RelayProblem.InvalidToken when context == RelayContext.Sync => RelayAction.EnterNewKey,
        _ => null,
    };

    /// <summary>
    /// Picks one sentence per problem. For four problems the context chooses the wording:
    /// PlusRequired, InvalidToken, TooLarge and QuotaExceeded. For three others a retry delay
    /// chooses it: ServerUnavailable, BadReply and RateLimited name the automatic retry time when
    /// retryIn is given, and otherwise tell the user to try again in a few minutes.
    /// </summary>
    public static string MessageFor(RelayProblem problem, RelayContext context, TimeSpan? retryIn = null)
    {
        // Any context other than Sync gets the shared-folder or team-vault wording in the
        // context-dependent arms.
        var sync = context == RelayContext.Sync;
        // As a trace, ServerUnavailable with a 90-second retryIn gives DelayText "2 minutes" in
        // the %@ slot of the automatic-retry sentence. With no retryIn it gives the "réessayez
        // dans quelques minutes" sentence. Any problem not named here, Conflict among them,
        // reaches the default arm about another device writing at the same time.
        return problem switch
        {
            RelayProblem.NoInternet => Localization.L.T("Pas de connexion Internet. La synchronisation reprendra dès le retour du réseau."),
            RelayProblem.ServerUnavailable => retryIn is { } delay
                ? Localization.L.F("Le serveur de synchronisation d'Priritro ne répond pas pour le moment. Vos données restent sur ce PC ; nouvel essai automatique dans %@.", DelayText(delay))
                : Localization.L.T("Le serveur de synchronisation d'Priritro ne répond pas pour le moment. Vos données restent sur ce PC ; réessayez dans quelques minutes."),
            RelayProblem.BadReply => retryIn is { } delay
                ? Localization.L.F("La réponse du serveur de synchronisation n'a pas pu être lue. Vos données restent sur ce PC ; nouvel essai automatique dans %@.", DelayText(delay))
                : Localization.L.T("La réponse du serveur de synchronisation n'a pas pu être lue. Vos données restent sur ce PC ; réessayez dans quelques minutes."),
            RelayProblem.Refused => Localization.L.T("Le serveur de synchronisation a refusé la demande. Mettez Priritro à jour, puis réessayez."),
            RelayProblem.RateLimited => retryIn is { } delay
                ? Localization.L.F("Trop de demandes en peu de temps vers le serveur. Nouvel essai automatique dans %@.", DelayText(delay))
                : Localization.L.T("Trop de demandes en peu de temps vers le serveur. Réessayez dans quelques minutes."),
            RelayProblem.NotConfigured => Localization.L.T("L'adresse du serveur de synchronisation d'Priritro n'est pas valable. Mettez Priritro à jour."),
            RelayProblem.PlusRequired => sync
                ? Localization.L.T("La synchronisation fait partie d'Priritro+. Votre licence est absente, pas encore activée ou a été révoquée : ouvrez Priritro+ pour l'activer.")
                : Localization.L.T("Le coffre d'équipe fait partie d'Priritro+, sur votre ordinateur comme sur celui de chaque membre. Votre licence est absente, pas encore activée ou a été révoquée : ouvrez Priritro+ pour l'activer."),
            RelayProblem.InvalidToken => sync
                ? Localization.L.T("La clé de synchronisation ne correspond pas à cette boîte : elle est mal saisie, ou elle a été changée sur un autre appareil. Saisissez la nouvelle clé.")
                : Localization.L.T("Le serveur n'accepte plus votre accès à ce dossier partagé : un administrateur a peut-être changé sa clé. Demandez-lui un nouveau code d'invitation."),
            RelayProblem.NotFound => Localization.L.T("Un fichier n'est plus sur le serveur (il est effacé 365 jours après sa dernière écriture). Il sera renvoyé au prochain passage."),
            RelayProblem.TooLarge => sync
                ? Localization.L.T("Vos données de synchronisation dépassent la taille permise (4 Mio). Décochez ce que vous n'avez pas besoin de synchroniser, dans Réglages › Synchronisation.")
                : Localization.L.T("Cet élément est trop volumineux pour le coffre d'équipe (16 Mio au plus). Choisissez un fichier plus petit."),
            RelayProblem.TooManyDevices => Localization.L.T("Dix appareils utilisent déjà cette synchronisation : c'est le maximum. Retirez-en un depuis un appareil déjà synchronisé (Réglages › Synchronisation › Mes appareils)."),
            RelayProblem.TooManyFiles => Localization.L.T("Ce dossier partagé contient trop d'éléments pour le serveur (2 000 au plus). Retirez des sessions ou des identifiants dont vous n'avez plus besoin."),
            RelayProblem.QuotaExceeded => sync
                ? Localization.L.T("Le serveur n'a plus de place pour votre groupe d'appareils (40 Mio au plus). Réessayez plus tard ; si cela continue, décochez ce que vous n'avez pas besoin de synchroniser.")
                : Localization.L.T("Le serveur n'a plus de place pour ce dossier partagé (200 Mio au plus). Réessayez plus tard ; si cela continue, retirez des éléments du dossier."),
            _ => Localization.L.T("Un autre appareil a écrit en même temps que celui-ci. Priritro relit tout et réessaie."),
        };
    }
}

/// <summary>Keep a relay failure on the diagnostics trace.</summary>
public static class RelayLog
{
    /// <summary>Writes the failure's debug code and how many failures came in a row.</summary>
    public static void Record(RelayFailure failure, RelayContext context, int consecutive)
        => System.Diagnostics.Trace.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Priritro] relais {(context == RelayContext.Sync ? "sync" : "team")} : {failure.DebugCode} (échec {consecutive} de suite)"));
}
