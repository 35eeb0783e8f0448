using System.Text.RegularExpressions;
using Priritro.Core.Ssh;

namespace Priritro.Core.Terminal;

/// <summary>Retire du flux la ligne de refus d'algorithme d'OpenSSH (« Unable to negotiate … Their offer: … »), quand l'appelant juge qu'elle doit être masquée.</summary>
public sealed partial class LegacyNegotiationLineFilter
{
    /// <summary>Nombre de caractères au-delà duquel la recherche de la ligne de refus s'arrête.</summary>
    public const int SearchLimit = 16384;

    private readonly Func<string, bool> _shouldHide;
    private readonly Action? _onFirstOutput;
    private int _seen;
    private bool _firstPending;

    /// <param name="onFirstOutput">Appelé au premier texte visible laissé passer.</param>
    public LegacyNegotiationLineFilter(Func<string, bool> shouldHide, Action? onFirstOutput = null)
    {
        _shouldHide = shouldHide;
        _onFirstOutput = onFirstOutput;
        _firstPending = onFirstOutput is not null;
    }

    // Séquences CSI d'effacement et de mode (K, X, l, h) tolérées autour de la ligne de refus.
    private const string Esc = @"(?:\x1b\[[0-9;?]*[KXlh])*";

    /// <summary>
    /// The refusal must arrive whole in one chunk; a line split across two Filter calls is not
    /// matched. Bounded repeats cap the match length.
    /// </summary>
    [GeneratedRegex(Esc + @"Unable to negotiate with [^\r\n]{1,300}?: no matching (?:key exchange method|host key type|cipher|MAC) found\.[^\r\n]{0,16}Their offer: [^\r\n\x1b]{0,8192}" + Esc + @"\r\n")]
    private static partial Regex Refusal();

    /// <summary>Texte à transmettre au terminal, la ligne de refus retirée si l'appelant le demande.</summary>
    public string Filter(string text)
    {
        // The test comes before the addition, so the chunk that crosses the limit is still
        // searched. Example: with 16000 seen, a 2000-character chunk is searched, and nothing
        // after it is.
        if (_seen <= SearchLimit)
        {
            _seen += text.Length;
            var match = Refusal().Match(text);
            // Only the first match in a chunk is removed, and only if the caller agrees.
            if (match.Success && _shouldHide(match.Value))
                text = text.Remove(match.Index, match.Length);
        }
        // Fires once, on the first chunk that keeps visible text after cleaning, so a hidden
        // refusal line alone does not count.
        if (_firstPending && HostKeyOutput.Clean(text).Trim().Length > 0)
        {
            _firstPending = false;
            _onFirstOutput!();
        }
        return text;
    }
}
