namespace Priritro.Core.Terminal;

/// <summary>
/// Suit le mode « collage entre crochets » (DEC 2004) dans la sortie d'un terminal :
/// <c>ESC[?2004h</c> l'active, <c>ESC[?2004l</c> le coupe, même coupés entre deux morceaux.
/// </summary>
public sealed class BracketedPasteTracker
{
    const string On = "\x1b[?2004h", Off = "\x1b[?2004l";
    string _tail = "";

    public bool Enabled { get; private set; }

    /// <summary>Lit un morceau de sortie et rend le mode en vigueur après lui.</summary>
    public bool Feed(string output)
    {
        var text = _tail + output;
        // La dernière séquence du morceau décide.
        var on = text.LastIndexOf(On, StringComparison.Ordinal);
        var off = text.LastIndexOf(Off, StringComparison.Ordinal);
        if (on >= 0 || off >= 0) Enabled = on > off;
        // Assez de fin pour une séquence coupée, sans une séquence entière déjà lue.
        _tail = text.Length < On.Length ? text : text[^(On.Length - 1)..];
        return Enabled;
    }
}
