using Priritro.Core.Terminal;
using PriritroCore.Tests.Vault;

namespace Priritro.Core.Tests.Terminal;

public class AutocompleteTests
{
    private readonly TerminalScreen _screen = new(40, 6);
    private readonly CommandHistory _history = new();
    private readonly TerminalAutocomplete _auto;

    public AutocompleteTests() => _auto = new TerminalAutocomplete { History = _history, Host = "web" };

    // What the pane does: the key goes to the autocomplete, then the shell echoes it.
    private void Type(string keys)
    {
        _auto.UserTyped(keys, _screen);
        _screen.Feed(keys);
    }

    private void Run(string command)
    {
        _screen.Feed("ann@web:~$ ");
        Type(command);
        _auto.UserTyped("\r", _screen);
        _screen.Feed("\r\n");
    }

    [Fact]
    public void LearnsTypedCommandsAndSuggestsTheMostUsed()
    {
        Run("git status");
        Run("git stash");
        Run("git status");
        Run("export API_TOKEN=abc");
        Run(" git secret");
        Assert.Equal(2, _history.Count);

        _screen.Feed("ann@web:~$ ");
        Type("git st");
        _auto.Refresh(_screen, canShow: true);

        // The last command run was "git status", and "git stash" followed it before.
        Assert.Equal(["git stash", "git status"], _auto.Suggestions.Select(s => s.Line));
        Assert.Equal("ash", _auto.Ghost);
        Assert.True(_auto.Cycle(1));
        Assert.Equal("atus", _auto.Accept(wordOnly: false));

        CommandHistory reloaded;

        // The history lives in the vault, read back after a lock and unlock.
        using (var folder = new TestVault())
        {
            using (var vault = folder.Create()) _history.Save(vault);
            using var reopened = folder.Unlock();
            reloaded = CommandHistory.Load(reopened);
        }
        var status = reloaded.All.Single(e => e.Command == "git status");
        Assert.Equal((2, 2, 1), (status.Count, status.Hosts["web"], status.After["git stash"]));
    }

    [Fact]
    public void CompletesADirectoryOneSegmentAtATime()
    {
        _auto.PathCandidates = () => [new PathCandidate("apps"), new PathCandidate("bin"), new PathCandidate("bad\u001b")];
        _screen.Feed("ann@web:~$ ");
        Type("ls b");
        _auto.Refresh(_screen, canShow: true);

        Assert.Equal(["ls bin/"], _auto.Suggestions.Select(s => s.Line));
        Assert.Equal("in/", _auto.Accept(wordOnly: true));

        // On the alternate screen the line belongs to a full-screen program.
        _screen.Feed("\x1b[?1049h");
        Type("x");
        _auto.Refresh(_screen, canShow: true);
        Assert.False(_auto.IsShowing);
    }
}
