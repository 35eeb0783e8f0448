using Priritro.Core.Browser;
using Priritro.Core.Terminal;

namespace Priritro.Core.Tests.Tabs;

public class TabCoreTests
{
    [Fact]
    public void BracketedPasteFollowsTheLastSequenceEvenSplitAcrossChunks()
    {
        var tracker = new BracketedPasteTracker();
        Assert.False(tracker.Feed("prompt \x1b[?20"));
        Assert.True(tracker.Feed("04h$ "));
        // Off then on in one chunk: the last one decides.
        Assert.True(tracker.Feed("\x1b[?2004l\x1b[?2004h"));
        Assert.False(tracker.Feed("vim\x1b[?2004l"));
        Assert.False(tracker.Feed("plain output"));
    }

    [Theory]
    [InlineData("example.org/app", "https://example.org/app")]
    [InlineData(" http://intranet:8080/ ", "http://intranet:8080/")]
    [InlineData("javascript:alert(1)", null)]
    [InlineData("ftp://example.org", null)]
    [InlineData("", null)]
    public void WebAddressOpensOnlyHttpAddresses(string text, string? expected) =>
        Assert.Equal(expected, WebAddress.Parse(text)?.AbsoluteUri);
}
