using System.Windows.Controls.Primitives;

namespace Priritro.App.UI;

/// <summary>UniformGrid avec 3 colonnes fixes (rangée de 3 cartes).</summary>
internal sealed class UniformGrid3 : UniformGrid
{
    public UniformGrid3()
    {
        // One row of three equal-width cells, one per card.
        Rows = 1;
        Columns = 3;
    }
}
