using System.Text;

namespace Priritro.Core.Terminal;

/// <summary>
/// What the terminal pane does with each keystroke while autocomplete is on.
/// The pane stays dumb: it calls <see cref="UserTyped"/>, paints the two
/// overlays, and lets <see cref="Accept"/> or <see cref="Cycle"/> answer Tab
/// or the arrows.
/// </summary>
public sealed class TerminalAutocomplete
{
    /// <summary>Read lazily so the settings page can switch it without passing a handle around.</summary>
    public Func<bool> IsEnabled { get; set; } = () => true;

    /// <summary>
    /// Feeds the history even while the ghost is off. Turning the ghost off
    /// does not mean turning learning off with it.
    /// </summary>
    public Func<bool> IsRecording { get; set; } = () => true;

    /// <summary>The history the suggestions and later sessions read from.</summary>
    public CommandHistory? History { get; set; }

    /// <summary>Host label recorded with each command, matching the server-detail panel.</summary>
    public string Host { get; set; } = "local";

    /// <summary>Directories under the pane, for the <c>cd</c>/<c>$…</c> path source.</summary>
    public Func<IReadOnlyList<PathCandidate>> PathCandidates { get; set; } = () => [];

    /// <summary>
    /// Injected so a test can fix "now"; Refresh stamps each suggestion context with it.
    /// </summary>
    public TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>Whether the ghost starts switched off on Windows.</summary>
    public static bool SwitchedOffOnWindows => true;

    // -- The shell's command line, shadowed from the outside ----------------
    //
    // SSH gives no way to ask the shell what it is typing, so it has to be
    // guessed, and it is guessed from a shadow of what was sent rather than
    // from the screen: the screen is the remote shell's rendering of its line
    // editor, which can interleave the editor's own predictive text and
    // anything the user moved around inside the line. The screen is only
    // read where the shadow has been given up.

    private Prompt? _prompt;
    /// <summary>
    /// Null means shadowing was given up for this line and Commit reads the screen instead; an
    /// empty string is an intact shadow of an empty line.
    /// </summary>
    private string? _shadow = "";
    private IReadOnlyList<Suggestion> _suggestions = [];
    /// <summary>
    /// Refresh puts this back to 0 whenever the list or the typed text changes, so it always
    /// indexes the current list.
    /// </summary>
    private int _selected;
    private string _typed = "";
    /// <summary>
    /// Trimmed last recordable command, passed as context to both History.Record and the
    /// suggestions; ClearState leaves it, so it carries from line to line.
    /// </summary>
    private string? _previousCommand;
    /// <summary>
    /// ClearState leaves this alone; only a non-Return keystroke clears it.
    /// </summary>
    private bool _dismissed;

    /// <summary>True once a prompt has been captured for the current line.</summary>
    public bool HasPrompt => _prompt is not null;

    /// <summary>
    /// At most six entries, the limit Refresh passes to SuggestionEngine.Suggest.
    /// </summary>
    public IReadOnlyList<Suggestion> Suggestions => _suggestions;

    /// <summary>Index of the highlighted suggestion; negative is none.</summary>
    public int Selected => _selected;

    /// <summary>
    /// The line as Refresh last read it from the screen, not the shadow; Ghost and Accept slice the
    /// suggestion past its length.
    /// </summary>
    public string Typed => _typed;

    /// <summary>Escape closes the list; typing reopens it.</summary>
    public bool Dismissed => _dismissed;

    /// <summary>What the grey text after the cursor spells, or null when there is none.</summary>
    public string? Ghost =>
        !_dismissed && _selected >= 0 && _selected < _suggestions.Count
            ? _suggestions[_selected].Line[_typed.Length..]
            : null;

    /// <summary>What the autocomplete thinks it knows - for diagnosing it
    /// remotely, since "showing nothing" looks identical however it failed.</summary>
    public string DebugState =>
        $"prompt={_prompt?.Text ?? "nil"} shadow={_shadow ?? "nil"} "
        + $"typed={_typed} suggestions=[{string.Join(" | ", _suggestions.Select(s => s.Line))}] "
        + $"selected={_selected} ghost={Ghost ?? "nil"}";

    /// <summary>
    /// Records keystrokes the user typed - not text injected away from the
    /// keyboard. Returns false when neither the ghost nor recording is on,
    /// in which case nothing is tracked.
    ///
    /// The alternate screen belongs to a full-screen program, not the shell,
    /// so the state is dropped there. A multi-character "data" holding a
    /// newline is a paste, and a line fed in whole is history nobody typed.
    /// </summary>
    public bool UserTyped(string data, TerminalScreen screen)
    {
        // With both off nothing is tracked, and false tells the caller so.
        if (!IsEnabled() && !IsRecording())
        {
            return false;
        }
        if (screen.IsAlternate)
        {
            ClearState();
            return true;
        }

        // The length check lets a lone Return through to Commit.
        if (data.Length > 1 && (data.Contains('\r') || data.Contains('\n')))
        {
            ClearState();
            return true;
        }

        // The text left of the cursor becomes the prompt, so this only reads right before the line
        // shows any echoed input.
        if (_prompt is null)
        {
            CapturePrompt(screen);
        }

        if (data is "\r" or "\n")
        {
            // Commit clears the state in its finally, so the next keystroke captures a fresh
            // prompt.
            Commit(screen);
        }
        else
        {
            Track(data);
            // Any keystroke other than Return reopens a dismissed list.
            _dismissed = false;
        }
        return true;
    }

    /// <summary>
    /// The pane changed size. Wrapping is computed from the width the prompt
    /// was measured at and is not re-measured from the screen, so carrying the
    /// prompt across would put the ghost on the wrong row, at the wrong
    /// column, underneath text that has moved.
    /// </summary>
    public void GeometryChanged() => ClearState();

    public void ClearState()
    {
        _prompt = null;
        _shadow = "";
        _suggestions = [];
        _typed = "";
    }

    /// <summary>
    /// Takes the text left of the cursor as the prompt, when it looks like a
    /// command prompt; otherwise leaves the prompt unset.
    /// </summary>
    private void CapturePrompt(TerminalScreen screen)
    {
        var width = screen.CursorX;
        // At column 0 there is no prompt text; the prompt stays unset and the next keystroke tries
        // again.
        if (width <= 0)
        {
            return;
        }
        var text = screen.ScreenText(screen.CursorY, 0, width, trimRight: true);
        if (!TerminalPrompts.LooksLikeCommandPrompt(text))
        {
            return;
        }
        // Width is the column count, which ReadLine compares over the same span on rows above.
        _prompt = new Prompt(text, width);
        // The shadow is relative to this prompt, so it restarts here.
        _shadow = "";
    }

    private void Track(string data)
    {
        if (_shadow is null)
        {
            // Shadowing was given up for this line; the next prompt starts over.
            return;
        }
        if (data is "\x7F" or "\b")
        {
            if (_shadow.Length > 0)
            {
                // A non-BMP character reaches the terminal as two UTF-16 chars.
                var dropped = char.IsLowSurrogate(_shadow[^1]) && _shadow.Length > 1 ? 2 : 1;
                _shadow = _shadow[..^dropped];
            }
            return;
        }
        if (data is "\u0015" or "\x03") // ctrl-U / ctrl-C: the shell's look of the line is gone
        {
            _shadow = "";
            if (data == "\x03")
            {
                // After ctrl-C the shell shows a new prompt, recaptured on the next keystroke.
                _prompt = null;
                _suggestions = [];
            }
            return;
        }
        // Control characters mean the user is cursoring through the line, where
        // inserting at the end is wrong; the next Return reads the screen instead.
        if (data.Length > 0
            && (data.All(c => c >= 32 && c != 127) || data[0] >= 128))
        {
            // Printable runs, or text opening with a non-ASCII char, are taken as appended at the
            // end of the line.
            _shadow += data;
            return;
        }
        // Arrows, Tab, escape sequences and empty data all give up the shadow until the next
        // prompt.
        _shadow = null;
    }

    /// <summary>
    /// Records the line the user just ran: the shadow when it is intact,
    /// otherwise what the screen shows after the prompt, so that recalled
    /// and edited lines are not lost.
    /// </summary>
    private void Commit(TerminalScreen screen)
    {
        try
        {
            // Returning here still runs the finally, so a line is cleared even when not recorded.
            if (!IsRecording() || _prompt is null)
            {
                return;
            }
            var line = _shadow ?? ReadLine(screen)?.Text;
            if (line is null)
            {
                return;
            }
            History?.Record(line, Host, _previousCommand);
            // Only a line History accepts as recordable becomes the previous command, so skipped
            // lines never turn into context.
            if (CommandHistory.Recordable(line) is {})
            {
                _previousCommand = line.Trim(' ', '\t');
            }
        }
        finally
        {
            ClearState();
        }
    }

    /// <summary>
    /// What has been typed after the prompt at the cursor's row, with the text
    /// that wrapped from row to row joined back together without a separator -
    /// a <c>\n</c> there would be read by the shell as Enter. Null when no
    /// row near the cursor starts with the captured prompt: scrolled back, a
    /// different screen, or a shell that has stopped looking at the line.
    ///
    /// FilledToEdge says whether the cursor sits at the end of the line:
    /// nothing follows it on its row, or it is on a pending wrap.
    /// </summary>
    public (string Text, bool FilledToEdge)? ReadLine(TerminalScreen screen)
    {
        if (_prompt is not { } prompt || screen.IsAlternate)
        {
            return null;
        }
        var end = screen.CursorY;
        var endX = screen.CursorX;
        // On a pending wrap the cursor is past the last column, so the whole row belongs to the
        // line.
        if (screen.PendingWrap)
        {
            endX = screen.Columns;
        }

        // The prompt is usually on the row the cursor is on; allowance for a
        // few rows above it, where a long line has wrapped.
        int? start = null;
        // Only the cursor row and five above are searched; a line wrapped over more rows reads as
        // null.
        for (var row = end; row >= Math.Max(0, end - 5); row--)
        {
            // The match is exact over the captured width; a prompt redrawn any other way no longer
            // matches.
            if (screen.ScreenText(row, 0, prompt.Width, trimRight: true) == prompt.Text)
            {
                start = row;
                break;
            }
        }
        if (start is not {} begin)
        {
            return null;
        }

        var line = new StringBuilder();
        for (var row = begin; row <= end; row++)
        {
            var from = row == begin ? prompt.Width : 0;
            var to = row == end ? endX : screen.Columns;
            // True on the prompt row when the cursor sits at or left of the prompt's end.
            if (to <= from)
            {
                continue;
            }
            line.Append(screen.ScreenText(row, from, to, trimRight: false));
        }
        var filledToEdge = screen.PendingWrap || screen.RestOfLineIsEmpty();
        return (line.ToString(), filledToEdge);
    }

    /// <summary>
    /// Recomputes the list after what the pane last let the user type.
    ///
    /// When <paramref name="canShow"/> is false the open list is torn down,
    /// and so it is while the cursor is not at the end of the line or the
    /// line is blank. The highlight goes back to the first entry whenever
    /// the list or the typed text changed.
    /// </summary>
    public void Refresh(TerminalScreen screen, bool canShow)
    {
        if (!IsEnabled() || _dismissed || _prompt is null || !canShow)
        {
            _suggestions = [];
            return;
        }
        var read = ReadLine(screen);
        // With text after the cursor the ghost would paint over it, so the list is torn down.
        if (read is not { FilledToEdge: true, Text: var line }
            || line.Trim(' ', '\t').Length == 0)
        {
            _suggestions = [];
            return;
        }
        var context = new SuggestionContext(Host, _previousCommand, Clock.GetUtcNow())
        {
            PathCandidates = PathCandidates(),
        };
        var found = SuggestionEngine.Suggest(line, History?.All ?? [], context, 6);
        // Compared by line text only, so the same list rescored keeps its highlight.
        if (!found.Select(s => s.Line).SequenceEqual(_suggestions.Select(s => s.Line)) || line != _typed)
        {
            _selected = 0;
        }
        _suggestions = found;
        _typed = line;
    }

    /// <summary>
    /// Whether there is anything for Tab or Right to take over. A caller that
    /// checks only <see cref="Accept(bool)"/> both consumes the key and writes
    /// nothing when the list is empty - the shell's Tab completion is shadowed
    /// for no gain.
    /// </summary>
    public bool IsShowing => _suggestions.Count > 0 && !_dismissed;

    /// <summary>What Tab or Right should type, or null to leave the key alone.</summary>
    public string? Accept(bool wordOnly)
    {
        // A negative or stale index means there is nothing to type.
        if (_selected < 0 || _selected >= _suggestions.Count)
        {
            return null;
        }
        var rest = _suggestions[_selected].Line[_typed.Length..];
        if (wordOnly)
        {
            // The word-only stride, so each press takes one word or path segment.
            rest = FirstWord(rest);
        }
        // Refusing a non-plain remainder keeps the key local.
        return rest.Length > 0 && SuggestionEngine.IsPlainName(rest) ? rest : null;
    }

    /// <summary>
    /// The next stride: leading spaces, then the first word, up to and
    /// including a directory separator. So <c>ls ap</c> → <c>ls apps/</c>,
    /// and a second Right takes the rest of the path.
    /// </summary>
    public static string FirstWord(string rest)
    {
        var i = 0;
        while (i < rest.Length && rest[i] == ' ')
        {
            i++;
        }
        while (i < rest.Length && rest[i] != ' ' && rest[i] != '/')
        {
            i++;
        }
        // The separator is included so the next stride starts after it: "  apps/src" gives "
        // apps/", "ps aux" gives "ps" and then " aux".
        return rest[..(i < rest.Length && rest[i] == '/' ? i + 1 : i)];
    }

    /// <summary>Moves the highlighted suggestion; false when there is one or none.</summary>
    public bool Cycle(int step)
    {
        if (_suggestions.Count <= 1)
        {
            return false;
        }
        // The double modulo keeps the index non-negative: selected 0, step -1, count 3 gives 2.
        _selected = ((_selected + step) % _suggestions.Count + _suggestions.Count) % _suggestions.Count;
        return true;
    }

    /// <summary>Escape. The next keystroke reopens the list.</summary>
    public void Dismiss() => _dismissed = true;

    private sealed record Prompt(string Text, int Width);
}
