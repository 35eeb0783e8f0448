using System.Text.RegularExpressions;
namespace Priritro.Core.Terminal;

/// <summary>
/// Drops the transient sshd refusal when the server rejects X11 at session request.
/// </summary>
/// <remarks>
/// Stateful only in the search-window sense: it looks for the line while the prefix is
/// bounded, then becomes a pass-through. It does not parse terminal state.
/// </remarks>
public sealed partial class X11RefusalLineFilter
{
    /// <summary>Characters examined before the filter stops looking for the line.</summary>
    public const int SearchLimit = 65536;
    private int _seen;
    private bool _done;

    /// <summary>
    /// Erase and mode sequences may sit between the text and the CRLF, so the line goes together
    /// with its line break.
    /// </summary>
    [GeneratedRegex(@"X11 forwarding request failed on channel [0-9]{1,9}(?:\x1b\[[0-9;?]*[KXlh])*\r\n")]
    private static partial Regex RefusalLine();

    /// <summary>Filters one transport event.</summary>
    public string Filter(string text)
    {
        if (_done)
            return text;
        _seen += text.Length;
        var match = RefusalLine().Match(text);
        if (match.Success)
        {
            // Only the first occurrence is removed. After that, every event passes through
            // untouched.
            _done = true;
            return text.Remove(match.Index, match.Length);
        }
        // The limit is checked after matching, so the event that crosses 65536 characters is still
        // searched.
        if (_seen > SearchLimit)
            _done = true;
        return text;
    }
}
