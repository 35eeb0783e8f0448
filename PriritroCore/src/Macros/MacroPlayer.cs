using Priritro.Core.Tunnels;
using TextL = Priritro.Core.Localization.L;

namespace Priritro.Core.Macros;

/// <summary>
/// The sink a macro plays into: the tab it was started in, which may close underneath it.
/// </summary>
public interface IMacroTarget
{
    /// <summary>Whether the tab is still there to receive a macro.</summary>
    bool IsRunning { get; }

    /// <summary>Types <paramref name="text"/> into the terminal.</summary>
    void Send(string text);
}

/// <summary>
/// Plays a <see cref="Macro"/> into one tab — at most one at a time, so a second
/// one started by hand does not race the first.
/// </summary>
/// <remarks>
/// A pending start waits its delay and then, when asked to, for the shell to say it is
/// ready; it gives up as soon as the tab closes or the run is stopped.
/// </remarks>
public sealed class MacroPlayer
{
    /// <summary>How often a pending start checks whether the shell is up.</summary>
    public static readonly TimeSpan ReadyPoll = TimeSpan.FromMilliseconds(100);

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// The token source of the run in charge; each Run replaces it and Stop clears it.
    /// </summary>
    private CancellationTokenSource? _run;

    /// <summary><paramref name="delay"/> is what every wait goes through; <see cref="Task.Delay(TimeSpan, CancellationToken)"/> when none is given.</summary>
    public MacroPlayer(Func<TimeSpan, CancellationToken, Task>? delay = null) => _delay = delay ?? Task.Delay;

    /// <summary>The macro currently playing, or <c>null</c> when none is.</summary>
    public Macro? Playing { get; private set; }

    /// <summary>The tab the macro is playing into, or <c>null</c> when none is.</summary>
    public IMacroTarget? Target { get; private set; }

    /// <summary>Raised when <see cref="Playing"/> changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Plays at once, after stopping whatever was playing; nothing happens when the tab
    /// is no longer running.
    /// </summary>
    public Task Play(Macro macro, IMacroTarget target)
    {
        // The previous run is cancelled before the new one starts, so two never type into a tab
        // together.
        Stop();
        return target.IsRunning ? Run(macro, target, TimeSpan.Zero, ready: null) : Task.CompletedTask;
    }

    /// <summary>
    /// Plays after <paramref name="delay"/> and, when <paramref name="ready"/> is given, once it
    /// says the shell is up — by which time the tab may have closed.
    /// </summary>
    public Task PlayLater(Macro macro, IMacroTarget target, TimeSpan delay, Func<bool>? ready = null)
    {
        Stop();
        // There is no IsRunning check here; Run checks the tab only after its waits.
        return Run(macro, target, delay, ready);
    }

    /// <summary>Stops whatever is playing and forgets the target.</summary>
    public void Stop()
    {
        var run = _run;
        // _run is cleared before Cancel, so the cancelled run's finally block sees it is no longer
        // in charge and leaves the fields alone.
        _run = null;
        run?.Cancel();

        // Changed fires only when something was actually playing or targeted.
        if (Playing is null && Target is null) return;

        Playing = null;
        Target = null;
        Changed?.Invoke();
    }

    private async Task Run(Macro macro, IMacroTarget target, TimeSpan delay, Func<bool>? ready)
    {
        var run = new CancellationTokenSource();
        // Set before the first await, so a Stop straight after Play or PlayLater returns already
        // cancels this run.
        _run = run;
        var token = run.Token;
        try
        {
            if (delay > TimeSpan.Zero)
                await _delay(delay, token);

            // Past the delay, wait until the shell says it is up.
            if (ready is not null)
                while (!ready())
                {
                    // Checked on every poll, so a closed tab or a stop ends the wait within one
                    // ReadyPoll.
                    if (token.IsCancellationRequested || !target.IsRunning) return;
                    await _delay(ReadyPoll, token);
                }

            if (token.IsCancellationRequested || !target.IsRunning) return;

            // Playing and Target are set only once typing begins; during the waits they stay null.
            Playing = macro;
            Target = target;
            Changed?.Invoke();

            // A snapshot, so changing the macro's list mid-play neither throws nor changes which
            // steps play. The step objects themselves are shared.
            foreach (var step in macro.Steps.ToList())
            {
                // Checked before every step, so a stop between steps ends the run with nothing
                // more sent.
                if (token.IsCancellationRequested || !target.IsRunning) break;

                if (step.Kind == MacroStepKind.Text)
                {
                    // An empty text step sends nothing.
                    if (step.Text.Length > 0) target.Send(step.Text);
                }
                else if (step.Milliseconds > 0)
                {
                    // A pause of 0 plays as no pause.
                    await _delay(TimeSpan.FromMilliseconds(step.Milliseconds), token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A delay that is not yet due when the tab closes or the user chooses another macro
            // is not a playback failure, so it must not turn into an unobserved task fault.
        }
        finally
        {
            // Only the run still in charge winds itself down; otherwise a newer one has taken over.
            if (ReferenceEquals(_run, run))
            {
                _run = null;
                if (Playing is not null || Target is not null)
                {
                    Playing = null;
                    Target = null;
                    Changed?.Invoke();
                }
            }
        }
    }
}
