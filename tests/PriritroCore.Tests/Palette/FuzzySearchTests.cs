using Priritro.Core.Palette;

namespace Priritro.Core.Tests.Palette;

public class FuzzySearchTests
{
    [Fact]
    public void FindsASubsequenceAcrossAccentsAndCase()
    {
        var match = FuzzySearch.Match("rdx", "Rédox");

        Assert.NotNull(match);
        Assert.Equal([0, 2, 4], match.Indices);
        Assert.Null(FuzzySearch.Match("xdr", "Redox"));
    }
}
