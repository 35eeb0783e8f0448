using Wcwidth;

namespace Priritro.Core.Terminal;

/// <summary>Cellules qu'occupe un caractère à l'écran : 0 (combinant, invisible), 1, ou 2 (double largeur).</summary>
public static class CharWidth
{
    public static int Of(int codePoint) => Math.Max(0, UnicodeCalculator.GetWidth(codePoint));
}
