using System;
using System.IO;
using Priritro.App.Services;
using Priritro.Core.Localization;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;

namespace Priritro.App.Terminal;

/// <summary>
/// L'historique des commandes d'une session de terminal.
/// </summary>
/// <remarks>
/// Un historique par session de coffre déverrouillée. <see cref="CommandHistory"/> ne sait
/// rien du coffre ; c'est ici qu'il est chargé et enregistré.
/// <para/>
/// L'enregistrement est <i>différé</i> : une rafale de commandes ne réécrit le coffre
/// qu'une fois.
/// </remarks>
public static class TerminalHistory
{
    private static VaultSession? _session;
    private static Vault? _vault;
    private static CommandHistory? _history;

    /// <summary>
    /// Le dernier échec d'enregistrement, ou <c>null</c>.
    /// </summary>
    public static string? LastError { get; private set; }

    private static System.Windows.Threading.DispatcherTimer? _timer;

    /// <summary>
    /// L'historique de <paramref name="session"/> (<c>null</c> sans session déverrouillée).
    /// </summary>
    /// <remarks>
    /// Ne recharge qu'au changement de coffre : recharger à chaque terminal ouvert
    /// construirait une <i>autre</i> instance de l'historique.
    /// </remarks>
    public static CommandHistory? For(VaultSession session)
    {
        // A locked session gets no history.
        if (!session.IsUnlocked)
            return null;

        // Events are re-subscribed only for a new session object. The old one is unsubscribed
        // first so a lock never flushes twice.
        if (!ReferenceEquals(session, _session))
        {
            if (_session is not null)
            {
                _session.Locking -= OnLocking;
                _session.Locked -= OnLocked;
            }

            _session = session;
            session.Locking += OnLocking;
            session.Locked += OnLocked;
        }

        // History reloads when the session's vault changes, or after OnLocked cleared it.
        if (_history is null || !ReferenceEquals(_vault, session.Current))
        {
            _vault = session.Current;
            _history = CommandHistory.Load(_vault);
            _history.Changed += ScheduleSave;
        }

        return _history;
    }

    private static void ScheduleSave()
    {
        // Removing then adding Tick keeps exactly one handler. Stop then Start restarts the delay,
        // so commands 1 s apart delay the save until 5 s pass with no change.
        _timer ??= new() { Interval = SaveDelay };
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Stop();
        _timer.Start();
    }

    private static void OnTick(object? sender, EventArgs e) => Flush();

    /// <summary>
    /// Enregistre tout de suite ce qui attend encore.
    /// </summary>
    /// <remarks>
    /// Appelé aussi au verrouillage, avant que l'état ne soit effacé.
    /// </remarks>
    public static void Flush() => Flush(locking: false);

    private static void Flush(bool locking)
    {
        _timer?.Stop();

        var history = _history;
        if (history is not { IsDirty: true })
            return;

        var session = _session;
        // History is never written into a vault other than the one it was loaded from.
        if (session is not { IsUnlocked: true }
            || !ReferenceEquals(_vault, session.Current))
            return;

        // VaultChangedOnDiskException is recorded only while locking. Otherwise it is not caught
        // here.
        try
        {
            history.Save(session.Current!);
            LastError = null;
        }
        catch (Exception e) when ((e is IOException or System.UnauthorizedAccessException)
            && (locking || e is not VaultChangedOnDiskException))
        {
            LastError = L.F("Enregistrement de l'historique des commandes impossible : %@", SystemMessage.For(e));
        }
    }

    private static void OnLocking() => Flush(locking: true);

    private static void OnLocked(VaultSession.LockReason reason)
    {
        // OnLocking has already flushed. The pending timer stops so nothing saves into a locked
        // session, and the next For reloads.
        _timer?.Stop();
        _history = null;
        _vault = null;
    }

    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(5);
}
