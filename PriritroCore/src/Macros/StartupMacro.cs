using Priritro.Core.Sessions;
using TextL = Priritro.Core.Localization.L;

namespace Priritro.Core.Macros;

/// <summary>
/// The rules for starting a macro with a tab.
/// </summary>
public static class StartupMacro
{
    /// <summary>
    /// How long the macro may wait, in seconds. A delay is what lets a shell come up before a
    /// macro types into it.
    /// </summary>
    public const double MaxDelay = 120;

    /// <summary>Where the field snaps and where the arrow keys move it.</summary>
    public const double DelayStep = 0.5;

    /// <summary>What a session shows at before its delay is touched — enough for a shell and its prompt to come up.</summary>
    public const double DefaultDelay = 2;

    /// <summary>
    /// The session types that hand keystrokes to a shell, so that a macro started with a tab
    /// can type into it.
    /// </summary>
    public static bool Applies(SessionType type) => type is SessionType.Ssh or SessionType.Telnet
        or SessionType.SshTunnel or SessionType.SshDynamic or SessionType.UserCommand;

    /// <summary>
    /// The macro a new tab runs and the delay before it, or <c>null</c> when it should run no
    /// macro at all — none was chosen, the one chosen is gone, or it has no steps.
    /// </summary>
    public static (Macro Macro, TimeSpan Delay)? For(Session? session, IEnumerable<Macro> macros)
    {
        Guid id;
        // A session with no chosen macro, or no session at all, starts nothing.
        if (session?.StartupMacroId is { } chosen) id = chosen;
        else return null;

        // The first macro with that identity is used; one with no steps starts nothing.
        var macro = macros.FirstOrDefault(m => m.Id == id);
        if (macro == null || macro.Steps.Count == 0) return null;

        // A stored value can be anything a hand-edited file says, so it is brought
        // back to a playable one rather than rejected.
        var seconds = double.IsFinite(session!.StartupMacroDelay)
            ? Math.Clamp(session.StartupMacroDelay, 0, MaxDelay)
            : DefaultDelay;
        // The delay is clamped to 0–120 s and a non-finite one replaced by the default: -5 plays
        // at once, 300 waits 120 s, NaN waits 2 s.
        return (macro, TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// One notch of the field, saturating at the two ends. A count rather than a fixed step, so
    /// a stored value off the grid is still only one notch away.
    /// </summary>
    public static double Step(double seconds, int direction)
        => Math.Clamp(Math.Round((seconds + direction * DelayStep) / DelayStep) * DelayStep, 0, MaxDelay);

    /// <summary>The field's caption.</summary>
    public static string DelayText(double seconds) => seconds == 0
        ? TextL.T("Lancer tout de suite")
        : TextL.F("Attendre %@ s avant de la lancer", seconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
}
