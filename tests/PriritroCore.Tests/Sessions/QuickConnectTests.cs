using Priritro.Core.Sessions;

namespace PriritroCore.Tests.Sessions;

public class QuickConnectTests
{
    [Fact]
    public void UserHostPortGivesAnSshSession()
    {
        var session = QuickConnect.Parse(" root@a@serveur.lan:2222 ", "moi", defaultAgentForwarding: false)!;

        Assert.Equal(SessionType.Ssh, session.Type);
        Assert.Equal(("root@a", "serveur.lan", 2222), (session.Username, session.Host, session.Port));
        Assert.False(session.Ssh.AgentForwarding);
    }

    [Theory]
    [InlineData("telnet routeur", SessionType.Telnet, "moi", "routeur", 23)]
    [InlineData("sftp://u@[::1]:2200", SessionType.Sftp, "u", "::1", 2200)]
    [InlineData("fe80::1", SessionType.Ssh, "moi", "fe80::1", 22)]
    [InlineData("hote:abc", SessionType.Ssh, "moi", "hote:abc", 22)]
    public void TypeWordSchemeBracketsAndColons(string text, SessionType type, string user, string host, int port)
    {
        var session = QuickConnect.Parse(text, "moi")!;
        Assert.Equal((type, user, host, port), (session.Type, session.Username, session.Host, session.Port));
    }

    [Fact]
    public void BlankEntryIsRefused() => Assert.Null(QuickConnect.Parse("   "));
}
