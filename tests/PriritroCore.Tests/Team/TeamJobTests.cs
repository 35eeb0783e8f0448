using Priritro.Core.Sessions;
using Priritro.Core.Team;

namespace Priritro.Core.Tests.Team;

/// <summary>
/// The team jobs through TeamController, over the project's own in-memory relay. The licence gate
/// stays in force: each controller is handed the test's own answer to it.
/// </summary>
public sealed class TeamJobTests
{
    private readonly MemoryTeamBoxes _relay = new();
    private TeamInvitation _invitation = null!;

    private TeamController Person(string name)
    {
        var controller = new TeamController(new MemoryTeamSecrets(), new MemoryTeamPreferences(), () => true, _relay);
        controller.EnsureIdentity(name);
        return controller;
    }

    /// <summary>An owner with a team, and a second person who joined its folder with the invite code.</summary>
    private async Task<(TeamController Owner, TeamController Bob, TeamSelection Mine, TeamSelection His)> TeamOfTwoAsync()
    {
        var owner = Person("Alice");
        var mine = await owner.CreateTeamAsync("Ops", "Serveurs");
        _invitation = owner.CreateInvitation(mine);
        var bob = Person("Bob");
        await bob.JoinTeamAsync(_invitation.Display.ToLowerInvariant(), "Bob");
        await owner.RefreshInvitationsAsync();
        await bob.RefreshInvitationsAsync();
        var team = Assert.Single(bob.Teams);
        return (owner, bob, mine, new TeamSelection(team.Id, Assert.Single(team.Folders)));
    }

    [Fact]
    public async Task CreateTeam_OwnsItsFirstFolder()
    {
        var owner = Person("Alice");
        var selection = await owner.CreateTeamAsync("Ops", "Serveurs");

        var folder = owner.Folder(selection);
        Assert.Equal(("Serveurs", "Ops"), (folder.Meta.Name, folder.Meta.Team));
        Assert.True(folder.IsOwner && folder.OwnerConfirmed);
        Assert.Equal("folder-create", Assert.Single(folder.Journal).Payload.Action);
    }

    [Fact]
    public async Task InviteAndJoin_WithTheCode()
    {
        var (owner, bob, mine, his) = await TeamOfTwoAsync();

        Assert.Equal(mine.Folder, his.Folder);
        var folder = bob.Folder(his);
        Assert.Equal(("Bob", TeamRole.Member), (folder.Me.Name, folder.Role));
        Assert.Equal([TeamRights.Connect], folder.Me.EffectiveRights);
        Assert.True(folder.OwnerConfirmed);
        Assert.Contains(owner.Arrivals, a => a.MemberName == "Bob");
        Assert.True(owner.Invitations.Single().Used);
    }

    [Fact]
    public async Task AddMemberAndChangeRights_ReachesTheMember()
    {
        var (owner, bob, mine, his) = await TeamOfTwoAsync();
        var bobId = bob.Identity.MemberIdHex;

        await owner.SetRightsAsync(bobId, [TeamRights.Connect, TeamRights.Create, TeamRights.Edit], mine);
        await bob.RefreshAsync();
        Assert.Equal([TeamRights.Connect, TeamRights.Create, TeamRights.Edit], bob.Folder(his).Me.Rights);

        // Taking a writing right back turns the key and moves the folder to a new box.
        var relay = owner.Folder(mine).Head.Relay;
        await owner.SetRightsAsync(bobId, [TeamRights.Connect], mine);
        await bob.RefreshAsync();
        var folder = bob.Folder(his);
        Assert.NotEqual(relay, folder.Head.Relay);
        Assert.Equal(2, folder.Head.Epoch);
        Assert.False(folder.Can(TeamRights.Edit));
    }

    [Fact]
    public async Task LeaveFolder_DropsItHereAndTellsTheOwner()
    {
        var (owner, bob, mine, his) = await TeamOfTwoAsync();

        await bob.LeaveFolderAsync(his);
        await owner.RefreshAsync();

        // The owner's refresh carries the exit out: Bob is removed and the key turned.
        Assert.Empty(bob.Teams);
        var folder = owner.Folder(mine);
        Assert.Equal(["Alice"], folder.Members.Select(m => m.Name));
        Assert.Equal(2, folder.Head.Epoch);
        Assert.Equal(["leave/Bob", "member-remove/Alice", "rotate/Alice"],
            folder.Journal.Skip(2).Select(e => e.Payload.Action + "/" + e.AuthorName));
        Assert.Empty(folder.Issues);
    }

    [Fact]
    public async Task ReadOnlyMember_WriteIsRefusedHereAndByTheReader()
    {
        var (owner, bob, mine, his) = await TeamOfTwoAsync();
        var refused = await Assert.ThrowsAsync<TeamException>(() => bob.CreateSubfolderAsync("Prod", his));
        Assert.Equal(TeamError.ReadOnly, refused.Error);

        // The same write forced past the client's own check is left out by every reader.
        var state = bob.Folder(his);
        state.Me = state.Me with { Rights = [.. TeamRights.All] };
        var box = _relay.OpenBox(TeamHex.Decode(state.Head.Relay)!);
        await new TeamVault(box, bob.Identity).CreateSubfolderAsync("Prod", state);
        await owner.RefreshAsync();

        var folder = owner.Folder(mine);
        Assert.DoesNotContain("Prod", folder.FolderPaths);
        Assert.Contains(folder.Issues, i => i.Code == TeamIssueCode.AuthorUnauthorized);
    }

    /// <summary>A session and its credential, shared by the owner; Bob is given the right to see passwords.</summary>
    private static async Task<Session> ShareAsync(TeamController owner, TeamSelection mine, string bobId)
    {
        await owner.SetRightsAsync(bobId, [TeamRights.Connect, TeamRights.Passwords], mine);
        var credential = new Credential { Name = "root", Username = "root" };
        await owner.SaveCredentialAsync(credential, "s3cret", mine);
        var session = new Session { Name = "web", Host = "web.example", CredentialId = credential.Id };
        await owner.SaveSessionAsync(session, mine, "Prod");
        return session;
    }

    [Fact]
    public async Task SharedSessionAndCredential_AreReadBackByAnotherMember()
    {
        var (owner, bob, mine, his) = await TeamOfTwoAsync();
        var session = await ShareAsync(owner, mine, bob.Identity.MemberIdHex);
        await bob.RefreshAsync();

        var item = Assert.Single(bob.Folder(his).Sessions);
        Assert.Equal((session.Id, "web.example", "Prod"), (item.Id, item.Session.Host, item.Path));
        var (credential, password) = bob.Login(item, his)!.Value;
        Assert.Equal(("root", "s3cret"), (credential.Username, password));
        Assert.Empty(credential.Extra ?? []);
    }

    [Fact]
    public async Task TamperedFile_IsRejectedByTheReader()
    {
        var (owner, bob, mine, his) = await TeamOfTwoAsync();
        var session = await ShareAsync(owner, mine, bob.Identity.MemberIdHex);
        var box = _relay.Storage(TeamHex.Decode(owner.Folder(mine).Head.Relay)!);
        var name = owner.Folder(mine).ItemFiles[session.Id.ToString("D")].Single();
        // One byte of the ciphertext changed, the file stored under the name of its new content.
        var data = box.Peek(name)!;
        data[^(TeamFileCodec.SignatureLength + 1)] ^= 1;
        await box.DeleteAsync(name);
        await box.WriteAsync(data, TeamFileCodec.ContentName(data));

        await bob.RefreshAsync();
        var folder = bob.Folder(his);
        Assert.Empty(folder.Sessions);
        Assert.Single(folder.Credentials);
        Assert.Contains(folder.Issues, i => i.Code == TeamIssueCode.Signature && i.File == TeamFileCodec.ContentName(data));
    }

    [Fact]
    public async Task Invitation_ServesOnePersonOnly()
    {
        var (owner, _, mine, _) = await TeamOfTwoAsync();
        var carol = Person("Carol");
        await carol.JoinTeamAsync(_invitation.Code, "Carol");
        await owner.RefreshInvitationsAsync();
        await carol.RefreshInvitationsAsync();

        Assert.Empty(carol.Teams);
        Assert.True(Assert.Single(carol.PendingJoins).Refused);
        Assert.Equal(["Alice", "Bob"], owner.Folder(mine).Members.Select(m => m.Name));
    }

    [Fact]
    public async Task WrongCodesAndNoLicence_AreRefusedWithTheirReason()
    {
        var bob = Person("Bob");
        var shortCode = await Assert.ThrowsAsync<TeamException>(() => bob.JoinTeamAsync("ABCD-EFG", "Bob"));
        var badSymbol = await Assert.ThrowsAsync<TeamException>(() => bob.JoinTeamAsync("ABCD-EFGU", "Bob"));
        Assert.Equal(TeamException.MessageOf(TeamError.InvitationCode, TeamInviteCodeError.NotEightCharacters), shortCode.Message);
        Assert.NotEqual(shortCode.Message, badSymbol.Message);

        var unlicensed = new TeamController(new MemoryTeamSecrets(), new MemoryTeamPreferences(), () => false, _relay);
        var refused = await Assert.ThrowsAsync<TeamException>(() => unlicensed.CreateTeamAsync("Ops"));
        Assert.Equal(TeamError.NeedsLicense, refused.Error);
        Assert.Empty(_relay.BoxIds);
    }
}
