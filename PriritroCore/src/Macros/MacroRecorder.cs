using Priritro.Core.Sessions;
using Priritro.Core.Terminal;

namespace Priritro.Core.Macros;

/// <summary>
/// Turns what was typed into a terminal into the steps a macro should replay —
/// text and pauses, in order, with the pauses the timestamps recorded.
/// </summary>
public sealed class MacroRecorder
{
    /// <summary>Gaps shorter than this, in milliseconds, are not recorded as pauses.</summary>
    public const int PauseThreshold = 600;

    /// <summary>One pause never outruns the patience of whoever replays it.</summary>
    public const int PauseCap = 10000;

    private readonly List<MacroStep> _steps = [];
    private DateTimeOffset? _lastEvent;

    /// <summary>What has been recorded so far, in order.</summary>
    public IReadOnlyList<MacroStep> Steps => _steps;

    /// <summary>Whether there is nothing to play back.</summary>
    public bool IsEmpty => _steps.Count == 0;

    /// <summary>
    /// Appends what was just sent at the moment it was sent: the pause the gap deserves if it
    /// is long enough, then the characters — merged into the text step before it, since a
    /// macro is one continuous typing stream.
    /// </summary>
    public void Record(string text, DateTimeOffset now)
    {
        // Empty input adds nothing and does not move the clock, so the next gap still counts from
        // the last real text.
        if (text.Length == 0) return;

        if (_lastEvent is { } previous)
        {
            // Clamped before the cast so a huge gap cannot overflow; a clock that went backwards
            // gives a negative gap, which never makes a pause.
            var gapMs = (int)Math.Clamp((now - previous).TotalMilliseconds, int.MinValue, int.MaxValue);
            // Gaps round to the nearest 100 ms: 649 ms gives 600, 650 gives 700, and 25 s is
            // capped at 10,000.
            if (gapMs >= PauseThreshold)
            {
                // Rounded to the nearest 100 ms and capped.
                _steps.Add(MacroStep.OfSleep(Math.Min(PauseCap, ((gapMs + 50) / 100) * 100)));
            }
        }
        _lastEvent = now;

        // Text after a pause starts a new step; otherwise it joins the text before.
        if (_steps.Count > 0 && _steps[^1].Kind == MacroStepKind.Text)
            _steps[^1].Text += text;
        else
            _steps.Add(MacroStep.OfText(text));
    }
}
