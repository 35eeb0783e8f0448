/*
 * Turns team folder state into the text and lists the dialogs show: merged member lists, counts,
 * pending-join messages, per-row actions, issue descriptions and journal lines. Localized strings
 * come from L.T and L.F, keyed by their French text. Journal sentences are translated with
 * private-use placeholder characters in place of names. The names are substituted afterwards, and
 * the text is split on `**` into plain and bold spans. All methods are static and keep no state
 * between calls.
 */
using Priritro.Core.Localization;
using System.Globalization;
using System.Text;

namespace Priritro.Core.Team;

/// <summary>View-independent derived data shared by the dialogs.</summary>
public static class TeamPresentation
{
    /// <summary>Product documentation pages.</summary>
    public const string LearnMoreFrench = "https://product.example/blog/synchroniser-sessions-ssh#equipe";

    public const string LearnMoreEnglish = "https://product.example/en/blog/sync-ssh-sessions";

    /// <summary>Localization placeholder markers for journal names. The values U+E000–U+E003 are private-use characters, so they are not translatable words and can never collide with catalog text.</summary>
    private const char WhoSlot = '\uE000';

    private const char ItemSlot = '\uE001';

    private const char TargetSlot = '\uE002';

    /// <summary>
    /// RoleSlot is only added to the slot map through Fill, in the member-role case.
    /// </summary>
    private const char RoleSlot = '\uE003';

    public static string LearnMoreUrl(bool french)
        => french ? LearnMoreFrench : LearnMoreEnglish;

    // Map iteration joins folder member lists, so the result has to be sorted to stay stable across platforms and launches.
    public static List<TeamMember> Members(TeamSnapshot snapshot)
    {
        // Keyed by member id. A member listed in several folders keeps the entry whose Role
        // compares lowest; for example, role values 2 and 0 keep the one with 0.
        var roles = new Dictionary<string, TeamMember>();
        foreach (var member in snapshot.Folders.SelectMany(folder => folder.Members))
            if (!roles.TryGetValue(member.Id, out var kept) || member.Role < kept.Role)
                roles[member.Id] = member;
        // Ordinal name order breaks ties between equal roles, so uppercase names sort before
        // lowercase ones.
        return roles.Values.OrderBy(member => member.Role).ThenBy(member => member.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A count of exactly 1 has its own singular key; 0 and every other count use the plural form.
    /// </summary>
    public static string MemberCount(int count)
        => count == 1 ? L.T("1 membre") : L.F("%lld membres", count);

    public static string? CountsText(int sessions, int credentials)
    {
        var parts = new List<string>();
        if (sessions > 0) parts.Add(sessions == 1 ? L.T("1 session") : L.F("%lld sessions", sessions));
        if (credentials > 0) parts.Add(credentials == 1 ? L.T("1 identifiant") : L.F("%lld identifiants", credentials));
        // Returns null when both counts are zero; otherwise (2, 1) gives the session part, " · ",
        // then the credential part.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// refused wins over expired; when neither is set, the request is still waiting.
    /// </summary>
    public static string PendingJoinText(bool refused, bool expired)
        => refused ? L.T("Demande non acceptée") : expired ? L.T("Pas de réponse") : L.T("Connexion en cours…");

    public static string PendingJoinHelp(bool refused, bool expired)
        => refused
            ? L.T("Ce code a déjà servi ou a expiré. Demandez-en un nouveau à l'administrateur.")
            : expired
                ? L.T("Pas de réponse. L'app de l'administrateur doit être ouverte. Demandez-lui un nouveau code.")
                : L.T("Votre demande est envoyée. L'administrateur vous accepte tout seul si son app est ouverte ; Priritro vérifie toutes les 5 secondes (15 minutes au plus).");

    /// <summary>Which management actions the signed-in member may offer on a row.</summary>
    public sealed record MemberActions(bool MakeOwner, bool Rights, bool StepDown, bool Remove)
    {
        public bool Any => MakeOwner || Rights || StepDown || Remove;
    }

    public static MemberActions ActionsFor(TeamFolderState folder, TeamMember member)
    {
        // The fields are MakeOwner (owners, on another non-owner), Rights (when
        // TeamVault.CanChangeRight allows at least one right in TeamRights.All), StepDown (the
        // signed-in owner, only while Head.Owners has more than one entry, so another owner
        // remains) and Remove (TeamVault.CanRemove).
        bool mine = member.Id == folder.Me.Id;
        return new(
            folder.IsOwner && !mine && member.Role != TeamRole.Owner,
            !mine && member.Role != TeamRole.Owner && TeamRights.All.Any(right => TeamVault.CanChangeRight(folder, member, right)),
            mine && folder.IsOwner && folder.Head.Owners.Count > 1,
            TeamVault.CanRemove(folder, member));
    }

    /// <summary>
    /// Permission is decided by the folder's own Can check under the "invite" key.
    /// </summary>
    public static bool CanInvite(TeamFolderState folder) => folder.Can("invite");

    /// <summary>People who can take over the folder if its creator leaves, oldest first.</summary>
    public static List<TeamMember> Successors(TeamFolderState folder)
        => folder.Members.Where(member => member.Id != folder.Me.Id)
            .OrderBy(member => member.Added).ThenBy(member => member.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Null when the signed-in member is the only member.
    /// </summary>
    public static TeamMember? DefaultSuccessor(TeamFolderState folder) => Successors(folder).FirstOrDefault();

    /// <summary>Deterministic 0–6 colour slot for a member.</summary>
    public static int AvatarIndex(string memberId)
    {
        int value = 0;
        // Each step multiplies by 31, adds the byte and keeps only 16 bits, so the value stays
        // non-negative and cannot overflow. For "ab": 97, then 97*31+98 = 3105, and 3105 % 7 = 4.
        foreach (byte unit in Encoding.UTF8.GetBytes(memberId))
            value = (value * 31 + unit) & 0xffff;
        return value % 7;
    }

    /// <summary>
    /// JournalTruncated looks up issue.Detail as a member id in the head and shows "?" when it is
    /// not found. Codes not listed fall through to the owner-changed message.
    /// </summary>
    public static string Describe(TeamIssue issue, TeamFolderState folder) => issue.Code switch
    {
        TeamIssueCode.Signature => L.T("Signature fausse : le fichier a été modifié ou n'a pas été écrit par la personne indiquée."),
        TeamIssueCode.Modified => L.T("Fichier modifié, abîmé ou renommé."),
        TeamIssueCode.Malformed => L.T("Fichier illisible ou incomplet."),
        TeamIssueCode.NewerFormat => L.T("Fichier d'une version plus récente d'Priritro : mettez l'application à jour."),
        TeamIssueCode.AuthorUnauthorized => L.T("Fichier écrit par quelqu'un qui n'avait pas le droit de le faire."),
        TeamIssueCode.StaleEpoch => L.T("Fichier qui ne correspond pas à la clé actuelle du dossier."),
        TeamIssueCode.Transition => L.T("Changement de la liste des membres contraire aux règles des rôles."),
        TeamIssueCode.AfterDeparture => L.T("Entrée de journal écrite après un départ."),
        TeamIssueCode.JournalChain => L.T("Journal réécrit : la suite des entrées ne tient plus."),
        TeamIssueCode.JournalTruncated => L.F("Journal de %@ incomplet : des entrées ont disparu.", folder.Head.Member(issue.Detail)?.Name ?? "?"),
        TeamIssueCode.Rollback => L.T("La liste des membres est plus ancienne que celle déjà vue : une ancienne copie du dossier a été remise."),
        TeamIssueCode.Vanished => L.T("Un fichier a disparu."),
        TeamIssueCode.UnsafeContent => L.T("Une session ou un identifiant du dossier n'est pas valable et n'a pas été appliqué."),
        _ => L.T("Le propriétaire du dossier n'est plus celui que vous avez confirmé."),
    };

    /// <summary>Journal sentence split into name spans. Every dialog bolds the same pieces, taken from `**`-marked spans of the key so the translation never decides which words are emphasised.</summary>
    public static List<(string Text, bool Bold)> JournalSentence(TeamJournalEntry entry)
    {
        // Missing item or target names become "?" rather than empty text.
        var slots = new Dictionary<char, string>
        {
            [WhoSlot] = entry.AuthorName,
            [ItemSlot] = entry.Payload.Name ?? "?",
            [TargetSlot] = entry.Payload.TargetName ?? "?",
        };
        // Fill records the value for a placeholder and returns the placeholder itself, so the role
        // label is substituted after translation, like the names.
        string Fill(char slot, string value)
        {
            slots[slot] = value;
            return slot.ToString();
        }
        string who = WhoSlot.ToString(), thing = ItemSlot.ToString(), target = TargetSlot.ToString();
        // Placeholders go in as format arguments, so the translated template contains them in
        // place of the names.
        string? template = entry.Payload.Action switch
        {
            "create" => L.F("%@ a ajouté **%@**", who, thing),
            "update" => L.F("%@ a modifié **%@**", who, thing),
            "reveal" => L.F("%@ a révélé le mot de passe de **%@**", who, thing),
            "delete" => L.F("%@ a retiré **%@**", who, thing),
            "rotate" => L.F("%@ a changé la clé du dossier", who),
            "member-add" => L.F("%@ a ajouté **%@** au dossier", who, target),
            "member-remove" => L.F("%@ a retiré **%@** du dossier", who, target),
            "member-role" => entry.Payload.Role == TeamRoles.Raw(TeamRole.Owner)
                ? L.F("%@ a nommé **%@** administrateur", who, target)
                : L.F("%@ a changé le rôle de **%@** : %@", who, target, Fill(RoleSlot, TeamRoles.Parse(entry.Payload.Role) is { } r ? TeamRoles.Label(r) : "?")),
            "member-rights" => L.F("%@ a changé les droits de **%@**", who, target),
            "folder-create" => L.F("%@ a créé le dossier **%@**", who, thing),
            "connect" => L.F("%@ s'est connecté à **%@**", who, thing),
            "leave" => L.F("%@ a quitté le dossier", who),
            _ => null,
        };
        // Unknown action from a folder file written on a newer build → caption only.
        if (template is null) return [(entry.AuthorName, false), (" · ?", false)];

        var pieces = new List<(string Text, bool Bold)>();
        void Append(string text, bool bold)
        {
            if (text.Length == 0) return;
            // Empty texts are dropped, and adjacent texts of the same weight merge, so the result
            // alternates between plain and bold spans.
            if (pieces.Count > 0 && pieces[^1].Bold == bold) pieces[^1] = (pieces[^1].Text + text, bold);
            else pieces.Add((text, bold));
        }
        // Even-indexed parts are plain and odd-indexed parts are bold. "Who a ajouté **Item**"
        // splits into three parts, and the last one is empty. The split happens before names are
        // substituted, so a `**` inside a name is not read as a marker, and placeholder characters
        // inside a name are not replaced.
        var parts = template.Split("**");
        for (int index = 0; index < parts.Length; index++)
            foreach (var character in parts[index])
                Append(slots.TryGetValue(character, out var replacement) ? replacement : character.ToString(), index % 2 == 1);
        return pieces;
    }

    /// <summary>One sentence per departed member, counting skipped entries instead of repeating a line for each. Anything after the last `#` (the folder id) is dropped before grouping.</summary>
    public static List<string> IgnoredAfterDepartureLines(IEnumerable<string> ignored)
    {
        var names = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in ignored)
        {
            // The last `#` is used, so "a#b#c" groups under "a#b". A line with no `#` is used
            // whole.
            int index = line.LastIndexOf('#');
            var name = index >= 0 ? line[..index] : line;
            // names keeps first-seen order; counts are ordinal. ["Ana#f1", "Ana#f2", "Bo"] gives
            // Ana 2 and Bo 1.
            if (!counts.ContainsKey(name)) names.Add(name);
            counts[name] = counts.GetValueOrDefault(name) + 1;
        }
        return names.Select(name => L.F("Journal de %@ : %lld entrée(s) écrite(s) après son départ ignorée(s).", name, counts[name])).ToList();
    }

    public static string JournalCaption(TeamJournalEntry entry, IFormatProvider? culture = null)
    {
        // The date is shown in local time with the culture's short date and time pattern "g",
        // using the current culture when none is given. Only the Windows suffix is localized, and
        // unknown platforms add nothing.
        return (entry.Date).LocalDateTime.ToString("g", culture ?? CultureInfo.CurrentCulture) + (entry.Payload.Platform switch
        {
            "mac" => " · Mac",
            "windows" => L.T(" · PC Windows"),
            _ => "",
        });
    }
}
