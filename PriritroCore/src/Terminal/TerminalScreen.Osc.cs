/*
 * Acts on a finished OSC string. With "7;", it resolves the rest through
 * TerminalDirectory.PathFromUri and counts the announcement. With "8;params;target", it switches
 * the hyperlink attached to the cells printed next.
 */
namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    private void Osc()
    {
        string text = _osc.ToString();
        if (text.StartsWith("7;", StringComparison.Ordinal))
        {
            // The shell announces its working directory.
            string? path = TerminalDirectory.PathFromUri(text[2..]);
            if (path != null) { CurrentDirectory = path; DirectoryAnnouncements++; }
        }
        else if (text.StartsWith("8;", StringComparison.Ordinal))
        {
            // The hyperlink parameters between the two semicolons are skipped; only the target is
            // used.
            int separator = text.IndexOf(';', 2);
            if (separator < 0) return;
            string target = text[(separator + 1)..];
            if (target.Length == 0) { _link = 0; return; }
            // Each distinct target gets a stable id equal to its index in _links. Index 0 is
            // reserved by the initial "" entry, so an id of 0 means no link.
            if (!_linkIds.TryGetValue(target, out ushort id))
            {
                // Once the table is full, new targets print without a link.
                if (_links.Count >= ushort.MaxValue) { _link = 0; return; }
                id = (ushort)_links.Count;
                _links.Add(target);
                _linkIds[target] = id;
            }
            _link = id;
        }
    }
}
