using Priritro.Core.Import;
using Priritro.Core.Rdp;
using Priritro.Core.Sessions;
using Priritro.Core.Vnc;

namespace Priritro.Core.Tests.Import;

public sealed class SessionImportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("priritro-import-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string File(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void MobaXtermBookmarksKeepTheirFolderJumpHostAndKeyAndAskAboutTheRemoteCommand()
    {
        var key = File("id_test", "key");
        var ini = File("MobaXterm.ini", """
            [Bookmarks_1]
            SubRep=Lab\Routers
            ImgNum=41
            web= #109#0%web.example%2222%alice%%-1%0%uptime%gw.example%2200%bob%%%%_ProfileDir_\.ssh\id_test#MobaFont%10#0# #-1
            odd= #109#99%x
            """);

        var result = SessionImport.ReadMobaXterm(ini, agentForwardingDefault: false, enableAgentForwarding: false, sshDirectory: _folder);

        var session = Assert.Single(result.Sessions);
        Assert.Equal(("Import MobaXterm/Lab/Routers", "web.example", 2222, "alice"), (session.Folder, session.Host, session.Port, session.Username));
        Assert.Equal(("bob@gw.example:2200", key, true), (session.Ssh.JumpHost, session.Ssh.PrivateKeyPath, session.Ssh.X11Forwarding));
        Assert.Equal(["odd"], result.Skipped);
        Assert.Equal(ImportPromptKind.KeepRiskyOptions, result.Prompt()?.Kind);
    }

    [Fact]
    public void ATermiusConfigWithAgentForwardingAsksWhetherToKeepItsOptions()
    {
        var config = File("termius.txt", """
            Host db
              HostName db.example
              User carol
              Port 2200
              ForwardAgent yes
              IdentityFile ~/.ssh/id_missing_for_test
              ProxyCommand nc %h %p
            Host *
              User nobody
            """);

        var result = SessionImport.ReadTermius(config, sshDirectory: _folder);

        var session = Assert.Single(result.Sessions);
        Assert.Equal(("db.example", 2200, "carol", true), (session.Host, session.Port, session.Username, session.Ssh.AgentForwarding));
        Assert.Equal(2, result.Warnings.Count);
        var prompt = result.Prompt(openedFromExplorer: true);
        Assert.Equal(ImportPromptKind.KeepRiskyOptions, prompt?.Kind);
        Assert.Contains("votre propre Termius.", prompt?.Message);
    }

    [Fact]
    public void RdpAndVncFilesBecomeSessionsWithTheirOptions()
    {
        var rdp = File("office.rdp", """
            full address:s:rdp.example:3390
            username:s:CORP\dave
            gatewayhostname:s:gw.example
            gatewayusagemethod:i:4
            drivestoredirect:s:*
            audiomode:i:1
            password 51:b:0102
            """);
        var vnc = File("lab.vnc", """
            [connection]
            host=vnc.example:1
            [options]
            viewonly=1
            password=0011223344
            """);

        var rdpResult = SessionImport.ReadRdp([rdp]);
        var vncResult = SessionImport.ReadVnc([vnc]);

        var desktop = Assert.Single(rdpResult.Sessions);
        var options = RdpOptions.Read(desktop);
        Assert.Equal(("rdp.example", 3390, "dave", "CORP"), (desktop.Host, desktop.Port, desktop.Username, options.Domain));
        Assert.Equal(("gw.example", RdpGatewayMode.ExceptLocal, true, RdpAudio.Remote), (options.Gateway, options.GatewayMode, options.RedirectDrives, options.Audio));
        Assert.Single(rdpResult.Warnings);
        Assert.Equal(ImportPromptKind.KeepRiskyOptions, rdpResult.Prompt()?.Kind);
        var screen = Assert.Single(vncResult.Sessions);
        Assert.Equal(("vnc.example", 5901, true), (screen.Host, screen.Port, VncOptions.Read(screen).ViewOnly));
        Assert.Single(vncResult.Warnings);
        Assert.Null(vncResult.Prompt());
    }

    [Fact]
    public void AnExportedArchiveIsReadBackWithItsRiskyOptionsAndOnlyOnceAndAsksForTrustFromExplorer()
    {
        var imported = SessionImport.ReadRdp([File("office.rdp", "full address:s:rdp.example\ndrivestoredirect:s:*\n")]);
        var archive = Path.Combine(_folder, "backup." + SessionArchive.FileExtension);

        SessionArchive.Write(archive, [.. imported.Sessions], imported.Folders, _ => null, "Priritro test");
        var first = SessionImport.ReadArchive(archive, []);
        var again = SessionImport.ReadArchive(archive, first.Sessions);

        var session = Assert.Single(first.Sessions);
        Assert.Equal(("rdp.example", 3389, "Import RDP"), (session.Host, session.Port, session.Folder));
        Assert.True(RdpOptions.Read(session).RedirectDrives);
        Assert.Equal(ImportPromptKind.ConfirmArchive, first.Prompt()?.Kind);
        Assert.NotNull(first.Prompt()?.TrustCheckbox);
        Assert.Equal((0, 1), (again.Sessions.Count, again.Duplicates));

        // Without risky options an archive asks only when opened from Explorer, and then about the file.
        var plain = SessionImport.ReadVnc([File("lab.vnc", "[connection]\nhost=vnc.example\n")]);
        SessionArchive.Write(archive, [.. plain.Sessions], plain.Folders, _ => null, "Priritro test");
        var safe = SessionImport.ReadArchive(archive, []);
        Assert.Null(safe.Prompt());
        var trust = safe.Prompt(openedFromExplorer: true);
        Assert.Equal((ImportPromptKind.ConfirmArchive, null), (trust?.Kind, trust?.TrustCheckbox));
        Assert.StartsWith("1 session(s), 1 nouvelle(s).", trust?.Message);
    }
}
