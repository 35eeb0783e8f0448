using System.Security.Cryptography;
using Priritro.Core.Sync;

namespace Priritro.Core.Team;

// The vault's departure surface: the report of passwords to change, and whether a member
// may be removed.
public sealed partial record TeamVault
{
    // The passwords a departing member could read. Without the "passwords" right, only the
    // credentials behind the sessions the member's journal says they connected to.
    public TeamDepartureReport? PasswordsToChange(string memberId, TeamFolderState state)
    {
        if (state.Head.Member(memberId) is not { } target)
        {
            return null;
        }

        var date = NowMs;
        // Credentials with an empty password never appear in a report.
        var passwords = state.Credentials.Where(c => c.Password.Length > 0).ToList();

        if (!target.Has("passwords"))
        {
            // Which credentials the member opened: the journal's own 'connect' entries, and
            // only the sessions still in the folder.
            var connected = state
                .Journal.Where(e =>
                    e.Author == memberId && e.Payload.Action == "connect" && e.Payload.Item is not null
                )
                .Select(e => e.Payload.Item)
                .ToHashSet();

            // Connections to sessions since deleted from the folder are not counted, and neither
            // are sessions with no credential.
            var usedIds = state
                .Sessions.Where(s => connected.Contains(s.Id.ToString("D")))
                .Select(s => s.Session.CredentialId)
                .Where(id => id is not null)
                .Select(id => id!.Value)
                .ToHashSet();

            passwords = passwords.Where(c => usedIds.Contains(c.Credential.Id)).ToList();
        }

        var toChange = passwords
            .Select(c => new TeamPasswordToChange
            {
                CredentialId = c.Credential.Id.ToString("D"),
                CredentialName = c.Credential.Name,
                MemberName = target.Name,
                Date = date,
            })
            .ToList();

        // The last flag says whether the list was narrowed to the member's recorded connections.
        return new TeamDepartureReport(target.Name, target.Role, toChange, !target.Has("passwords"));
    }

    /// <summary>
    /// An owner may remove any member but themselves. A member needs "remove" and "create", because
    /// removal rotates the key, and cannot remove an owner. An admin removes only members and
    /// readers.
    /// </summary>
    public static bool CanRemove(TeamFolderState state, TeamMember target) =>
        target.Id != state.Me.Id
        && state.Head.Member(target.Id) is not null
        && state.Role switch
        {
            TeamRole.Owner => true,
            TeamRole.Member =>
                state.Can("remove")
                && state.Can("create")
                && target.Role != TeamRole.Owner,
            TeamRole.Admin => target.Role is TeamRole.Member or TeamRole.Reader,
            _ => false,
        };
}
