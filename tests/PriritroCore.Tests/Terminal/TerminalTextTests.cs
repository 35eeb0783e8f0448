using Priritro.Core.Sessions;
using Priritro.Core.Terminal;

namespace Priritro.Core.Tests.Terminal;

public class TerminalTextTests
{
    [Fact]
    public void FindsLinksInOutputWithoutTrailingPunctuation()
    {
        var links = TerminalLinks.Find("docs at https://example.org/a?b=1. or www.example.net, done").ToList();

        Assert.Equal(["https://example.org/a?b=1", "http://www.example.net"], links.Select(l => l.Url));
        Assert.Equal("https://example.org/a?b=1", TerminalLinks.At("x https://example.org/a?b=1.", 5)?.Url);
        Assert.True(TerminalLinks.OpensWithoutAsking("https://example.org"));
        Assert.False(TerminalLinks.OpensWithoutAsking("file:///etc/passwd"));
        Assert.False(TerminalLinks.IsOpenable("https://exa mple.org"));
    }

    [Theory]
    [InlineData("[sudo] password for ann:", true)]
    [InlineData("Contraseña: ", true)]
    [InlineData("Enter PIN:", true)]
    [InlineData("Verification code:", true)]
    [InlineData("Postcode:", false)]
    [InlineData("spinner:", false)]
    [InlineData("Password saved.", false)]
    public void DetectsPasswordPrompts(string line, bool secret)
        => Assert.Equal(secret, TerminalPrompts.IsSecretPrompt(line));

    [Fact]
    public void TellsACommandPromptFromAQuestion()
    {
        Assert.True(TerminalPrompts.LooksLikeCommandPrompt("ann@host:~$ "));
        Assert.True(TerminalPrompts.LooksLikeCommandPrompt("ann@spinner:~$ "));
        Assert.False(TerminalPrompts.LooksLikeCommandPrompt("Continue?"));
        Assert.False(TerminalPrompts.LooksLikeCommandPrompt("Password >"));
    }

    [Fact]
    public void OutputFilterDropsClipboardWritesOpenedWithEitherIntroducer()
    {
        var filter = new TerminalOutputFilter();

        Assert.Equal("ab", filter.Filter("a\u001b]52;c;aGk=\u0007b"));
        Assert.Equal("ab", filter.Filter("a\u009d52;c;aGk=\u009cb"));
        Assert.Equal("a\u009d0;title\u0007b", filter.Filter("a\u009d0;title\u0007b"));
    }

    [Fact]
    public void AnswersOnlyTheSessionsOwnPasswordPrompt()
    {
        var session = new Session { Host = " Web.example ", Username = "ann" };
        session.Ssh.JumpHost = "bob@[::1]:2222, hop.example:22";
        var rule = PasswordPromptRule.For(session);

        Assert.Equal(["::1", "hop.example"], rule.JumpHosts);
        Assert.True(rule.Matches("ann@web.example's password: "));
        Assert.True(rule.Matches("(ann@WEB.example) Password:"));
        Assert.False(rule.Matches("Ann@web.example's password:"));
        Assert.False(rule.Matches("ann@hop.example's password:"));
        Assert.False((rule with { Host = "hop.example" }).Matches("ann@hop.example's password:"));
    }
}
