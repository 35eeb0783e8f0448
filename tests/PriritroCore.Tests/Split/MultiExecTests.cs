using Priritro.Core.Split;
using Priritro.Core.Terminal;

namespace Priritro.Core.Tests.Split;

public class MultiExecTests
{
    [Fact]
    public void BroadcastsToTheOtherRunningTerminalsAsPlainInput()
    {
        string[] tabs = ["a", "b", "c"];
        Assert.Equal(["c"], MultiExec.Targets(tabs, tabs[0], t => t != "b"));

        Assert.Equal("ls\r", MultiExec.ForBroadcast("\x1b[200~ls\r\x1b[201~"));
        Assert.Equal("", MultiExec.ForBroadcast("\x1b[I"));
        // Win32 input mode: 'a' down twice, its key-up, then Ctrl+Left.
        Assert.Equal("aa\x1b[1;5D", MultiExec.ForBroadcast("\x1b[65;30;97;1;0;2_\x1b[65;30;97;0;0;1_\x1b[37;75;0;1;8;1_"));
    }

    [Fact]
    public void StopsAtAPasswordPrompt()
    {
        var screen = new TerminalScreen(40, 4);
        screen.Feed("[sudo] password for ann: ");
        Assert.True(MultiExec.IsAtSecretPrompt(screen));
        screen.Feed("\r\nann@web:~$ ");
        Assert.False(MultiExec.IsAtSecretPrompt(screen));
    }
}
