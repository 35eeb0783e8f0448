using Priritro.Core.Localization;
using Priritro.Core.Ssh;

namespace Priritro.Core.Terminal;

/// <summary>État exposé à la vue : de quoi poser le bouton d'action et choisir la couleur, sans connaître les codes.</summary>
public sealed record BannerState(BannerKind Kind, BannerTone Tone, string Text, string Detail = "", DateTimeOffset? RetryAt = null, DateTimeOffset? ExpiresAt = null)
{
    /// <summary>Annuler ne porte que sur une reconnexion en attente, la relance sur une fin de session ; seule la bannière d'information se ferme.</summary>
    public bool CanCancel => Kind == BannerKind.Reconnecting;
    public bool CanRestart => Kind == BannerKind.Ended;
    public bool CanDismiss => Kind == BannerKind.Info;
}

/// <summary>Orchestrateur de la bannière d'état d'une session Shell : fusionne les notices de l'hôte SSH, la reconnexion et la fin de session en une suite d'états pour la vue. Temps injecté : une bannière d'information expire par horodatage.</summary>
public sealed class SessionBanner
{
    public static readonly TimeSpan InfoDuration = TimeSpan.FromSeconds(12);

    private readonly TimeProvider _clock;
    private BannerState? _state;
    /// <summary>
    /// The last host problem outlives banner changes so that Reconnecting and Ended can show it as
    /// detail.
    /// </summary>
    private string _problem = "";
    private bool _problemIsError;
    private int _code, _attempt, _attempts;

    public SessionBanner(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _problem = "";
    }

    /// <summary>État à jour pour la vue : le temps restant d'un compte à rebours est recalculé au moment de la lecture.</summary>
    public BannerState? Current => _state is { } s ? s with { Text = TextOf(s) } : null;

    public event Action? Changed;

    // Reconnexion en attente : texte recalculé avec le temps restant ; sinon le texte posé
    private string TextOf(BannerState s) => s.Kind == BannerKind.Reconnecting && s.RetryAt is { } at
        ? ReconnectText(_code, _attempt, _attempts, Remaining(at))
        : s.Text;

    // Restant arrondi vers le haut, jamais négatif
    private int Remaining(DateTimeOffset at) => Math.Max(0, (int)Math.Ceiling((at - _clock.GetUtcNow()).TotalSeconds));

    /// <summary>
    /// The code goes in as text for %@, while the counts are passed as integers for %lld.
    /// </summary>
    private static string ReconnectText(int code, int attempt, int attempts, int seconds) =>
        L.F("Connexion perdue (code %@). Nouvelle tentative %lld/%lld dans %lld s.", code.ToString(), attempt, attempts, seconds);

    private void Set(BannerState? state)
    {
        _state = state;
        Changed?.Invoke();
    }

    private void Set(BannerKind kind, BannerTone tone, string text, string detail = "", DateTimeOffset? retryAt = null, DateTimeOffset? expiresAt = null)
        => Set(new BannerState(kind, tone, text, detail, retryAt, expiresAt));

    private bool Is(BannerKind kind) => _state?.Kind == kind;
    private void ClearIf(BannerKind kind) { if (Is(kind)) Set(null); }

    /// <summary>Notice de l'hôte SSH ; <paramref name="text"/> est déjà libellé.</summary>
    public void Notice(SshShellNotice kind, string text)
    {
        switch (kind)
        {
            case SshShellNotice.Progress:
                Set(BannerKind.Progress, BannerTone.Neutral, text);
                break;
            case SshShellNotice.ProgressDone:
                ClearIf(BannerKind.Progress);
                break;
            case SshShellNotice.Error:
                _problem = text;
                _problemIsError = true;
                // The error flag makes a later Ended use the error tone even when its own error
                // argument is false.
                Set(BannerKind.ProblemPersistent, BannerTone.Error, text);
                break;
            // Lost only records the problem without showing a banner. It surfaces as detail in
            // Reconnecting or Ended, with warning tone.
            case SshShellNotice.Lost:
                _problem = text;
                _problemIsError = false;
                break;
            case SshShellNotice.Silence:
                Set(BannerKind.Silence, BannerTone.Warning, text);
                break;
            case SshShellNotice.SilenceOver:
                ClearIf(BannerKind.Silence);
                break;
            case SshShellNotice.AgentWaiting:
                Set(BannerKind.AgentWaiting, BannerTone.Neutral, text);
                break;
            case SshShellNotice.AgentWaitDone:
                ClearIf(BannerKind.AgentWaiting);
                break;
            case SshShellNotice.Info:
                Set(BannerKind.Info, BannerTone.Neutral, text, expiresAt: _clock.GetUtcNow() + InfoDuration);
                break;
        }
    }

    public void Connected()
    {
        _problem = "";
        _problemIsError = false;
        // Clears the remembered problem so it no longer shows in later banners.
        if (_state is { Kind: not BannerKind.Info }) Set(null); // une info en cours reste affichée
    }

    public void Restarting()
    {
        _problem = "";
        _problemIsError = false;
        if (_state is not null) Set(null);
    }

    public void Reconnecting(int code, int attempt, int attempts, TimeSpan delay)
    {
        // Kept so Current can rebuild the countdown text on every read.
        _code = code;
        _attempt = attempt;
        _attempts = attempts;
        var at = _clock.GetUtcNow() + delay;
        // The countdown rounds up. Example: a 4.2 s delay first shows 5 s.
        Set(BannerKind.Reconnecting, BannerTone.Warning, ReconnectText(code, attempt, attempts, Remaining(at)), _problem, retryAt: at);
    }

    public void Ended(int? code, string? detail = null, bool error = false)
    {
        var text = code is { } c ? L.F("Session terminée (code %@)", c.ToString()) : L.T("Session terminée");
        // Empty parts are skipped. Example: problem "X" with no detail gives "X" with no stray
        // space.
        var extra = string.Join(" ", new[] { _problem, detail ?? "" }.Where(part => part.Length > 0));
        Set(BannerKind.Ended, error || _problemIsError ? BannerTone.Error : BannerTone.Warning, text, extra);
    }

    /// <summary>Bouton × : efface la bannière d'information seulement (jamais une fin de session)</summary>
    public void Dismiss()
    {
        if (_state is { CanDismiss: true }) Set(null);
    }

    /// <summary>Rappelé à cadence lente par le Shell : expiration de la bannière d'information et compte à rebours. True si l'affichage doit se redessiner.</summary>
    public bool Tick()
    {
        if (_state is not { } s) return false;
        // Only Info banners carry ExpiresAt. Set(null) already raises Changed, so it is not raised
        // again here.
        if (s.ExpiresAt is { } exp && _clock.GetUtcNow() >= exp) { Set(null); return true; }
        // A pending reconnect raises Changed on every tick so the view redraws the countdown.
        if (s.Kind == BannerKind.Reconnecting) { Changed?.Invoke(); return true; }
        return false;
    }
}
