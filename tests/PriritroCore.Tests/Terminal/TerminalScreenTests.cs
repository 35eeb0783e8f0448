using Priritro.Core.Terminal;

namespace Priritro.Core.Tests.Terminal;

public class TerminalScreenTests
{
    [Fact]
    public void PlacesTheCursorAndKeepsTheColours()
    {
        var screen = new TerminalScreen(20, 5);
        screen.Feed("\x1b[3;5H\x1b[1;38;5;208mab\x1b[2D世");

        Assert.Equal((6, 2), (screen.CursorX, screen.CursorY));
        Assert.Equal("    世", screen.ScreenText(2, 0, 20, trimRight: true));
        Assert.Equal("\x1b[0;1;38;5;208m", screen.CurrentAttributes);
        screen.Feed("\x1b[m");
        Assert.Equal("\x1b[0m", screen.CurrentAttributes);
    }

    [Fact]
    public void ScrollsIntoHistoryAndInsideARegion()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Feed("a\r\nb\r\nc\r\nd");
        Assert.Equal(1, screen.HistoryCount);
        Assert.Equal("a", screen.LineText(0));
        Assert.Equal("b", screen.ScreenText(0, 0, 10, true));

        // A scroll region of the two last rows leaves the top row in place.
        screen.Feed("\x1b[2;3r\x1b[3;1H\ne");
        Assert.Equal("b", screen.ScreenText(0, 0, 10, true));
        Assert.Equal("d", screen.ScreenText(1, 0, 10, true));
        Assert.Equal("e", screen.ScreenText(2, 0, 10, true));
    }

    [Fact]
    public void ResizeReflowsAWrappedLine()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Feed("0123456789abcde");
        Assert.True(screen.IsWrapped(screen.HistoryCount));

        screen.Resize(20, 3);
        Assert.Equal("0123456789abcde", screen.ScreenText(0, 0, 20, true));
        Assert.Equal((15, 0), (screen.CursorX, screen.CursorY));
    }

    [Fact]
    public void AlternateScreenLeavesTheMainOneIntact()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Feed("shell");
        screen.Feed("\x1b[?1049h\x1b[Hvim");
        Assert.True(screen.IsAlternate);
        Assert.Equal("vim", screen.ScreenText(0, 0, 10, true));

        screen.Feed("\x1b[?1049l");
        Assert.False(screen.IsAlternate);
        Assert.Equal("shell", screen.ScreenText(0, 0, 10, true));
        Assert.Equal(5, screen.CursorX);
    }

    [Fact]
    public void OscSetsTheTitleDirectoryAndHyperlinks()
    {
        var screen = new TerminalScreen(30, 3);
        // A title is the window's business: it leaves nothing on the screen.
        screen.Feed("\x1b]2;vim notes\x07\x1b]7;file://host/home/ann%20b\x07");
        Assert.Equal("", screen.ScreenText(0, 0, 30, true));
        Assert.Equal("/home/ann b", screen.CurrentDirectory);
        // A relative path or a control character is refused, and the last good one stays.
        screen.Feed("\x1b]7;file://host/tmp%0a\x1b\\");
        Assert.Equal("/home/ann b", screen.CurrentDirectory);
        Assert.Equal(1, screen.DirectoryAnnouncements);

        screen.Feed("see \x1b]8;;https://example.org/\x1b\\doc\x1b]8;;\x1b\\ end");
        Assert.Equal("https://example.org/", screen.LinkAt(0, 4));
        Assert.Null(screen.LinkAt(0, 8));
        Assert.False(screen.InsideLink);
    }

    [Fact]
    public void SearchFindsMatchesAcrossAWrapInTheScrollback()
    {
        var screen = new TerminalScreen(8, 2);
        screen.Feed("error: disk\r\nok\r\nERROR here");

        var matches = TerminalSearch.FindAll(screen, "error", matchCase: false);

        Assert.Equal(2, matches.Count);
        // "error: disk" wraps after 8 columns; "disk" starts on the first line and ends on the next.
        var disk = TerminalSearch.FindAll(screen, "disk", matchCase: true).Single();
        Assert.Equal(new TerminalSearch.Match(0, 7, 1, 2), disk);
        Assert.Equal([(0, 7, 1), (1, 0, 3)], disk.Segments(8).ToList());
        Assert.Single(TerminalSearch.FindAll(screen, "ERROR", matchCase: true));
    }
}
