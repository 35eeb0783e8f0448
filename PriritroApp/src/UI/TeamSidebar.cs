/*
 * Builds the team part of the sessions sidebar and answers what the user does on its rows. The
 * constructor hooks this object's handlers onto the panel, so the panel asks Sections for the team
 * rows and calls back here for clicks, activations, keys, context menus, drag sources and drops.
 * Rows are told apart by their node ids: TeamTag parses folder, subfolder and session ids, and the
 * prefixes "notice:", "join:" and "revoked:" mark notes. Folder lookups read the controller's
 * current snapshots, and the first followed team holding a folder id wins. Actions ask through
 * dialogs, run the team call in Run, which shows failures in an alert, and after creating
 * something they unfold the target level and refresh the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Relay;
using Priritro.Core.Sessions;
using Priritro.Core.Team;

namespace Priritro.App.UI;

/// <summary>The team part of the sessions sidebar: one section per followed team with its shared
/// folders and sessions, the notes about notices and joinings in progress, and the team actions,
/// menus, keys and drags hooked onto the panel.</summary>
internal sealed class TeamSidebar
{
    /// <summary>
    /// Id of the single section shown when there is no team or no Priritro+. It cannot match a team
    /// section, because those end in a Guid written with the "N" format, which is 32 hex digits.
    /// </summary>
    public const string NoneId = "team.none";
    private readonly MainWindow _main;
    private readonly SessionsPanel _panel;
    private readonly SidebarState _state;

    /// <summary>
    /// Each Extra hook is assigned rather than added to, so it replaces whatever the panel held
    /// before; the events use +=.
    /// </summary>
    public TeamSidebar(MainWindow main, SessionsPanel panel, SidebarState state)
    {
        _main = main; _panel = panel; _state = state;
        panel.RowButtonClicked += OnRowButton;
        panel.ExtraRowClicked += OnRowClicked;
        panel.ExtraRowActivated += OnRowActivated;
        panel.ExtraKey = OnKey;
        panel.ExtraMenu = FillMenu;
        panel.ExtraCanDrop = CanDrop;
        panel.ExtraDrop = Drop;
        panel.ExtraDragSource = DragSource;
    }

    /// <summary>
    /// Read through the main window on each use rather than kept in a field.
    /// </summary>
    private TeamController Team => _main.Team;

    /// <summary>The id of a team's section.</summary>
    public static string SectionOf(TeamConfig config) => "team." + config.Id.ToString("N");

    /// <summary>
    /// Uses the current UI culture, so titles follow the user's language rules, e.g. "Équipe"
    /// becomes "ÉQUIPE".
    /// </summary>
    private static string Upper(string text) => text.ToUpper(CultureInfo.CurrentUICulture);

    /// <summary>
    /// A lazy iterator: the snapshots are read again each time the panel enumerates it. With two
    /// followed teams and Priritro+, it yields two sections; notices go only in the first and
    /// pending joins only in the last.
    /// </summary>
    public IEnumerable<SidebarSection> Sections()
    {
        var team = Team;
        var allowed = team.IsAllowed;
        // Without Priritro+ no notice is listed at all.
        var notices = allowed
            ? team.Notices.Select(n => new SidebarNote("notice:" + n.Id.ToString("N"), n.Text, "info.circle", null, null, true)).ToList()
            : new List<SidebarNote>();
        // PendingNotes is lazy too, so PendingJoins and the clock are read when AddRange
        // enumerates it, not here.
        var pending = PendingNotes();
        // With no team, or without Priritro+, a single NoneId section replaces all team sections
        // and offers create and join actions.
        if (team.Teams.Count == 0 || !allowed)
        {
            // OnRowClicked opens the setup sheet in Join mode for the "join" id and in Create mode
            // for any other action row.
            var notes = new List<SidebarNote>
            {
                new("create", L.T("Créer une équipe…"), "person.2.badge.plus", null, null, IsAction: true),
                new("join", L.T("Rejoindre une équipe…"), "person.badge.key", null, null, IsAction: true),
            };
            if (!allowed) notes.Add(new SidebarNote("plus", L.T("Réservé à Priritro+"), "", null, null));
            notes.AddRange(pending);
            // Notices only appear here when no team is followed; without Priritro+ the notices
            // list is already empty.
            if (team.Teams.Count == 0) notes.AddRange(notices);
            yield return new SidebarSection(NoneId, Upper(L.T("Équipe")), Array.Empty<SessionNode>(),
                null, null, new SidebarHeader(null, null, null, false, null), notes);
            yield break;
        }
        if (!allowed) yield break;
        for (var i = 0; i < team.Teams.Count; i++)
        {
            var config = team.Teams[i];
            var snapshot = team.Snapshot(config.Id);
            var folders = snapshot.Folders.Select(FolderNode).ToList();
            // Item1 gives the note's id and Item2 an optional path; with a path the note names the
            // folder, otherwise it uses a generic title.
            var revoked = snapshot.Revoked.Select(r =>
            {
                var id = "revoked:" + r.Item1;
                return r.Item2 is { } path
                    ? new SidebarNote(id, L.F("%@ : accès retiré", path), "lock.slash", null,
                        L.T("Un administrateur vous a retiré de ce dossier. Demandez-lui un nouveau code d'invitation si c'est une erreur."))
                    : new SidebarNote(id, L.T("Accès retiré"), "lock.slash", null,
                        L.T("Un administrateur vous a retiré de ce dossier. Demandez-lui un nouveau code d'invitation si c'est une erreur."));
            }).ToList();
            // Pending joins are attached to the last section only, so they show once, below every
            // team.
            if (i == team.Teams.Count - 1) revoked.AddRange(pending);
            string? hint = null;
            // A hint only when the section would otherwise be empty. While the team has never been
            // read or is retrying it says it is reading; after that it says no folder is shared.
            if (snapshot.Folders.Count == 0 && snapshot.Revoked.Count == 0 && snapshot.Failure is null)
                hint = snapshot.Refreshed is null || snapshot.Retrying
                    ? L.T("Lecture de l'équipe…")
                    : L.T("Aucun dossier partagé pour vous pour l'instant.");
            // The header shows the failure message, if any, and labels the options button with the
            // member count, or with "Options de l'équipe" when no member is known.
            var members = TeamPresentation.Members(snapshot);
            var failure = snapshot.Failure?.Message;
            // Notices are passed to the first team only, and Decorate lets the panel badge
            // shared-folder rows.
            yield return new SidebarSection(SectionOf(config), Upper(L.F("Équipe · %@", team.DisplayName(config))), folders, hint,
                null, new SidebarHeader(failure, L.T("Nouveau dossier partagé"),
                    members.Count == 0 ? L.T("Options de l'équipe") : TeamPresentation.MemberCount(members.Count), true, null),
                i == 0 ? notices : null, revoked, Decorate);
        }
    }

    /// <summary>The sidebar's notes about joinings in progress; a refused one is tinted red.</summary>
    private IEnumerable<SidebarNote> PendingNotes()
    {
        // One instant for all joins; a join past its Expires time counts as failed even when it
        // was not refused.
        var now = DateTimeOffset.UtcNow;
        foreach (var join in Team.PendingJoins)
        {
            var failed = now > join.Expires;
            // Dismiss rebuilds this same "join:" + Guid id to find the join again.
            yield return new SidebarNote("join:" + join.Id.ToString("N"),
                TeamPresentation.PendingJoinText(join.Refused, failed),
                join.Refused ? "xmark.circle" : "hourglass",
                join.Refused ? "Sys.RedBrush" : null,
                TeamPresentation.PendingJoinHelp(join.Refused, failed), true);
        }
    }

    /// <summary>
    /// Builds the tree of one shared folder. The root carries the folder tag and an empty help
    /// path; Sub recurses over the folder paths, subfolders first in natural order, then the
    /// sessions filed at that path.
    /// </summary>
    private SessionNode FolderNode(TeamFolderState folder)
    {
        SessionNode Node(string id, string name, string? helpPath, Session? session, IReadOnlyList<SessionNode> children)
            => new(id, name, helpPath, session, children);
        List<SessionNode> Sub(string path)
        {
            // The recursion stops at a path no other path names as its parent.
            var nodes = folder.FolderPaths.Where(p => TeamPath.Parent(p) == path).Order(SessionTree.Natural)
                .Select(p => Node(TeamTag.ForSubfolder(folder.Id, p), TeamPath.LastComponent(p), p, null, Sub(p))).ToList();
            nodes.AddRange(folder.Sessions.Where(s => s.Path == path).OrderBy(s => s.Session.DisplayName, SessionTree.Natural)
                .Select(item =>
                {
                    // Folder is set on the object returned by Clone, and that object becomes the
                    // node's session, rather than item.Session.
                    var copy = item.Session.Clone();
                    copy.Folder = item.Path;
                    return Node(TeamTag.ForSession(folder.Id, item.Id), copy.DisplayName, null, copy, Array.Empty<SessionNode>());
                }));
            return nodes;
        }
        return Node(TeamTag.ForFolder(folder.Id), folder.Meta.Name, "", null, Sub(""));
    }

    /// <summary>
    /// Only shared-folder root rows found in a snapshot can get a badge; every other row gets null.
    /// </summary>
    private RowDecor? Decorate(SessionNode node)
    {
        if (TeamTag.Parse(node.Id) is not TeamTag.Kind.Folder { Id: var id } || FindFolder(id) is not { } folder) return null;
        // Example: OwnerConfirmed true and not restored gives no badge; OwnerConfirmed false gives
        // the orange shield without accessibility text; a restored folder gets the shield and the
        // read-only explanation.
        if (folder.OwnerConfirmed && !folder.RestoredFromCopy) return null;
        var accessibility = folder.RestoredFromCopy
            ? L.T("Dossier restauré depuis une copie de cet ordinateur : lecture seule en attendant la mise à jour d'un administrateur.")
            : null;
        return new RowDecor("exclamationmark.shield.fill", "Sys.Orange", false, null, false, accessibility);
    }

    /// <summary>The folder behind a shared-folder id, in the first followed team that holds it.</summary>
    private TeamFolderState? FindFolder(string id) => Team.Teams.Select(t => Team.Snapshot(t.Id).Folders.FirstOrDefault(f => f.Id == id))
        .FirstOrDefault(f => f is not null);

    /// <summary>The selection for a folder: the first followed team whose snapshot holds it.</summary>
    public TeamSelection? SelectionFor(string folderId)
    {
        // Teams are checked in their listed order, and null is returned when no snapshot holds the
        // folder.
        foreach (var config in Team.Teams)
            if (Team.Snapshot(config.Id).Folders.Any(f => f.Id == folderId))
                return new TeamSelection(config.Id, folderId);
        return null;
    }

    /// <summary>
    /// Matches the row's section id against each team's SectionOf; rows of the NoneId section match
    /// no team and give null.
    /// </summary>
    private TeamConfig? ConfigOf(NodeView row) => Team.Teams.FirstOrDefault(t => SectionOf(t) == row.SectionId);

    /// <summary>Unfolds a sidebar level.</summary>
    private bool Expand(string key) => _state.SetExpanded(key, true);

    // --- Rows -------------------------------------------------------------------------------
    private void OnRowButton(NodeView row, string tag, FrameworkElement button)
    {
        // Rows outside team sections are left to other handlers.
        if (!row.IsTeam) return;
        switch (tag)
        {
            case "plus" when ConfigOf(row) is { } config: _main.OpenNewSharedFolder(config.Id); break;
            // The team menu opens below the button, with an offset of -160 passed to
            // SideMenu.Below.
            case "more" when ConfigOf(row) is { } config: SideMenu.Below(button, m => TeamMenu(config, m), -160).IsOpen = true; break;
            case "warn": ShowWarning(row, button); break;
            case "dismiss": Dismiss(row); break;
        }
    }

    private void Dismiss(NodeView row)
    {
        // Rebuilds each notice or join id the way Sections built it and compares; an id matching
        // nothing is ignored.
        var id = row.NodeId;
        if (id.StartsWith("notice:", StringComparison.Ordinal)
            && Team.Notices.FirstOrDefault(n => "notice:" + n.Id.ToString("N") == id) is { } notice)
            Team.Dismiss(notice);
        else if (id.StartsWith("join:", StringComparison.Ordinal)
            && Team.PendingJoins.FirstOrDefault(j => "join:" + j.Id.ToString("N") == id) is { } join)
            Team.Dismiss(join);
    }

    private void ShowWarning(NodeView row, FrameworkElement anchor)
    {
        // Shows nothing when the section's team is gone or its snapshot no longer holds a failure.
        if (ConfigOf(row) is not { } config || Team.Snapshot(config.Id).Failure is not { } failure) return;
        var stack = new StackPanel { Width = 280 };
        stack.Children.Add(new TextBlock
        {
            Text = failure.Message, TextWrapping = TextWrapping.Wrap, FontSize = Typo.Callout,
        }.Themed(TextBlock.ForegroundProperty, "Menu.Texte"));
        // With StaysOpen false the popup closes on a click outside it; no reference to it is kept.
        var popup = new Popup
        {
            AllowsTransparency = true, StaysOpen = false, Placement = PlacementMode.Bottom,
            PlacementTarget = anchor, PopupAnimation = PopupAnimation.None,
        };
        // The Priritro+ button appears only when the failure asks for that action; it closes the
        // popup before opening the sheet.
        if (failure.Action == RelayAction.Plus)
        {
            var plus = SheetParts.Button(L.T("Ouvrir Priritro+"), null, "TeamWarningPlus", false);
            plus.Margin = new Thickness(0, 10, 0, 0);
            plus.HorizontalAlignment = HorizontalAlignment.Left;
            plus.Click += (_, _) => { popup.IsOpen = false; PlusSheet.Open(_main); };
            stack.Children.Add(plus);
        }
        var border = new Border
        {
            Margin = new Thickness(6), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = 0.35 },
        }.Themed(Border.BackgroundProperty, "Menu.InfoBulle").Themed(Border.BorderBrushProperty, "Menu.Bord");
        popup.Child = border;
        popup.IsOpen = true;
    }

    private void OnRowClicked(NodeView row)
    {
        if (row.Kind == RowKind.Action)
        {
            // "join" picks Join mode; any other action row, in practice "create", picks Create.
            _main.OpenTeamSetup(row.NodeId == "join" ? TeamSetupMode.Join : TeamSetupMode.Create);
            return;
        }
        // Clicking a folder or subfolder asks for an early read, but only a shared-folder root
        // opens the folder view.
        if (row.Kind == RowKind.Folder && (TeamTag.Parse(row.NodeId) is TeamTag.Kind.Folder or TeamTag.Kind.Subfolder)) _main.ReadTeamSoon();
        if (row.Kind == RowKind.Folder && TeamTag.Parse(row.NodeId) is TeamTag.Kind.Folder { Id: var id } && SelectionFor(id) is { } selection)
            _main.ShowTeamFolder(selection);
    }

    private void OnRowActivated(NodeView row)
    {
        // Activation only acts on session rows. The item is looked up again in the folder's
        // current state by id, so a session removed meanwhile opens nothing.
        if (TeamTag.Parse(row.NodeId) is not TeamTag.Kind.Session { FolderId: var folder, Id: var id }
            || SelectionFor(folder) is not { } selection)
            return;
        if (Team.Folder(selection)?.Sessions.FirstOrDefault(i => i.Id == id) is { } item)
            _main.OpenTeamSession(item, selection);
    }

    private bool OnKey(NodeView row, Key key)
    {
        // Returns true only for a handled pair: F2 on a subfolder or owned shared folder, or
        // Delete on a subfolder that may be deleted; anything else returns false.
        switch ((TeamTag.Parse(row.NodeId), key))
        {
            case (TeamTag.Kind.Subfolder { FolderId: var folderId, Path: var path }, Key.F2)
                when Reorganizable(folderId, path, out var selection):
                Rename(selection!, path);
                return true;
            case (TeamTag.Kind.Subfolder sub, Key.Delete)
                when SelectionFor(sub.FolderId) is { } selection && TeamVault.CanDeleteSubfolder(FindFolder(sub.FolderId), sub.Path):
                DeleteSubfolder(selection, sub.Path);
                return true;
            case (TeamTag.Kind.Folder { Id: var folderId }, Key.F2) when Managing(folderId, out var selection):
                RenameShared(selection!);
                return true;
        }
        return false;
    }

    /// <summary>Whether a subfolder can be renamed, and which team it is in.</summary>
    private bool Reorganizable(string folderId, string path, out TeamSelection? selection)
    {
        // The selection is set even when the method returns false.
        selection = SelectionFor(folderId);
        return selection is not null && TeamVault.CanReorganize(FindFolder(folderId), path);
    }

    private bool Managing(string folderId, out TeamSelection? selection)
    {
        // Only the folder's owner may rename the shared folder with F2.
        selection = SelectionFor(folderId);
        return selection is not null && FindFolder(folderId).IsOwner;
    }

    // --- Menus -------------------------------------------------------------------------------
    private void FillMenu(NodeView? row, ContextMenu menu)
    {
        // Without a row, nothing is added to the menu.
        var items = new SideMenu(menu.Items);
        if (row is null) return;
        // Header and hint rows get the team menu of their section.
        if (row.Kind is RowKind.Header or RowKind.Hint)
        {
            if (ConfigOf(row) is { } config) TeamMenu(config, items);
            return;
        }
        switch (TeamTag.Parse(row.NodeId))
        {
            case TeamTag.Kind.Folder { Id: var id } when SelectionFor(id) is { } selection && Team.Folder(selection) is { } folder:
                FolderMenu(items, folder, selection);
                break;
            // A subfolder offers creation with the create right, renaming and deleting per
            // TeamVault, and a separator only when both rename and delete are shown.
            case TeamTag.Kind.Subfolder { FolderId: var folderId, Path: var path } when SelectionFor(folderId) is { } selection && Team.Folder(selection) is { } folder:
                if (folder.Can("create"))
                {
                    items.Add(L.T("Nouvelle session…"), () => NewSession(selection, path));
                    items.Add(L.T("Nouveau sous-dossier…"), () => NewSubfolder(selection, path));
                }
                var movable = TeamVault.CanReorganize(folder, path);
                var deletable = TeamVault.CanDeleteSubfolder(folder, path);
                if (movable) items.Add(L.T("Renommer…"), () => Rename(selection, path));
                if (movable && deletable) items.Separator();
                if (deletable) items.Add(L.T("Supprimer le dossier"), () => DeleteSubfolder(selection, path));
                break;
            case TeamTag.Kind.Session { FolderId: var folderId, Id: var id } when SelectionFor(folderId) is { } selection && Team.Folder(selection) is { } folder
                && folder.Sessions.FirstOrDefault(i => i.Id == id) is { } item:
                SessionMenu(items, item, folder, selection);
                break;
        }
    }

    /// <summary>
    /// Every shared folder offers Open and Leave; Rename and Delete need ownership, and adding a
    /// member needs TeamPresentation.CanInvite.
    /// </summary>
    private void FolderMenu(SideMenu menu, TeamFolderState folder, TeamSelection selection)
    {
        menu.Add(L.T("Ouvrir le dossier"), () => _main.ShowTeamFolder(selection));
        if (folder.Can("create"))
        {
            menu.Add(L.T("Nouvelle session…"), () => NewSession(selection, ""));
            menu.Add(L.T("Nouveau sous-dossier…"), () => NewSubfolder(selection, ""));
        }
        if (folder.IsOwner) menu.Add(L.T("Renommer…"), () => RenameShared(selection));
        if (TeamPresentation.CanInvite(folder)) menu.Add(L.T("Ajouter un membre…"), () => _main.OpenAddMember(selection));
        menu.Separator();
        menu.Add(L.T("Quitter ce dossier…"), () => Leave(selection));
        if (folder.IsOwner) menu.Add(L.T("Supprimer le dossier partagé…"), () => DeleteShared(selection));
    }

    private void SessionMenu(SideMenu menu, TeamSessionItem item, TeamFolderState folder, TeamSelection selection)
    {
        // Connect, Move and Remove are each gated by their own right, so a member may see only
        // some of them.
        if (folder.Can("connect")) menu.Add(L.T("Se connecter"), () => _main.OpenTeamSession(item, selection));
        if (folder.Can("edit"))
        {
            menu.Sub(L.T("Déplacer vers"), sub =>
            {
                // The root entry is disabled when the session already sits at the root (empty
                // path), and each subfolder entry is disabled when it is the session's current
                // path.
                sub.Add(folder.Meta.Name, () => Move(selection, new[] { item.Id }, ""), enabled: item.Path.Length > 0);
                foreach (var path in folder.FolderPaths)
                    sub.Add(path, () => Move(selection, new[] { item.Id }, path), enabled: path != item.Path);
            });
        }
        if (!folder.Can("delete")) return;
        // Separator only when something was added above it.
        if (menu.Count > 0) menu.Separator();
        menu.Add(L.T("Retirer du dossier partagé…"), () => RemoveSession(selection, item));
    }

    /// <summary>The administration menu of one team: members, new folder, rename, joining another
    /// team, forgetting.</summary>
    internal void TeamMenu(TeamConfig config, SideMenu menu)
    {
        var snapshot = Team.Snapshot(config.Id);
        var members = TeamPresentation.Members(snapshot);
        var admin = snapshot.Folders.Where(TeamPresentation.CanInvite).ToList();
        if (members.Count > 0)
        {
            // The user's own id is read from the first folder's Me entry; the member with that id
            // is labelled "(vous)".
            var myId = snapshot.Folders.FirstOrDefault()?.Me.Id ?? "";
            menu.Sub(TeamPresentation.MemberCount(members.Count), sub =>
            {
                // Member entries are disabled with an empty action: they only inform.
                foreach (var member in members)
                    sub.Add(member.Id == myId
                        ? L.F("%@ (vous) · %@", member.Name, TeamRoles.Label(member.Role))
                        : member.Name + " · " + TeamRoles.Label(member.Role), () => { }, enabled: false);
            });
        }
        // One folder where the user may invite gives a direct item, several give a submenu, none
        // gives no item.
        if (admin.Count == 1) menu.Add(L.T("Ajouter un membre…"), () => _main.OpenAddMember(new TeamSelection(config.Id, admin[0].Id)));
        else if (admin.Count > 1) menu.Sub(L.T("Ajouter un membre dans…"), sub =>
        {
            foreach (var folder in admin) sub.Add(folder.Meta.Name, () => _main.OpenAddMember(new TeamSelection(config.Id, folder.Id)));
        });
        menu.Add(L.T("Nouveau dossier partagé…"), () => _main.OpenNewSharedFolder(config.Id));
        menu.Separator();
        menu.Add(L.T("Renommer l'équipe…"), () => RenameTeam(config));
        menu.Add(L.T("Rejoindre une autre équipe…"), () => _main.OpenTeamSetup(TeamSetupMode.Join));
        menu.Separator();
        menu.Add(L.T("Ne plus suivre l'équipe"), () => Forget(config));
    }

    private void RenameTeam(TeamConfig config)
    {
        // Ask returns null on cancel; the new name is stored by the controller as this PC's
        // display name for the team.
        if (Dialog.Ask(_main, L.T("Renommer l'équipe"), L.T("Nouveau nom (affiché sur ce PC seulement) :"),
            Team.DisplayName(config), L.T("Renommer")) is { } name) Team.RenameTeam(config.Id, name);
    }

    private async void Forget(TeamConfig config)
    {
        // Lines are put before this message for each folder the user administers: Item2 is the
        // member who will take over, or null when the user is alone in it.
        var message = L.T("Les fichiers chiffrés restent sur le serveur jusqu'à leur effacement (365 jours) ; il faudra un nouveau code pour la rejoindre de nouveau.");
        var administered = Team.AdministeredFolders(config.Id);
        if (administered.Count > 0)
            message = string.Join("\n", administered.Select(a => a.Item2 is { } member
                ? L.F("« %@ » : %@ deviendra administrateur.", a.Item1.Meta.Name, member.Name)
                : L.F("« %@ » : vous y êtes seul ; plus personne ne le suivra.", a.Item1.Meta.Name))) + "\n\n" + message;
        if (!Dialog.Confirm(_main, L.F("Ne plus suivre « %@ » ?", Team.DisplayName(config)), message, L.T("Ne plus suivre"), true)) return;
        // A shown folder of this team is closed before leaving it.
        if (_main.ShownTeamFolder is { } shown && shown.Team == config.Id) _main.CloseTeamFolder(shown);
        try { await Team.LeaveTeamAsync(config.Id); }
        catch (Exception error) when (error is not OperationCanceledException) { await Fail(error); }
    }

    /// <summary>Runs a team action, showing any failure other than a cancellation.</summary>
    private async void Run(Func<Task> work)
    {
        // A cancellation ends silently; any other error goes through Fail.
        try { await work(); }
        catch (Exception error) when (error is not OperationCanceledException) { await Fail(error); }
    }

    /// <summary>
    /// TeamBackend.Translate turns the exception into the message shown under the team vault title.
    /// </summary>
    internal Task Fail(Exception error) => AlertSheet.ShowMessageAsync(_main, L.T("Coffre d'équipe"), TeamBackend.Translate(error).Message);

    /// <summary>The key under which the sidebar remembers whether a team folder level is folded:
    /// the section, then the tag of the folder or subfolder.</summary>
    private static string OpeningKey(string sectionId, string folder, string path)
        => sectionId + "|" + (path.Length == 0 ? TeamTag.ForFolder(folder) : TeamTag.ForSubfolder(folder, path));

    /// <summary>
    /// Built the same way as SectionOf, from the selection's team Guid, so expand keys match the
    /// section ids the panel uses.
    /// </summary>
    private string SectionFor(TeamSelection selection) => "team." + selection.Team.ToString("N");

    // --- Actions -----------------------------------------------------------------------------
    internal void NewSubfolder(TeamSelection selection, string parent)
    {
        // A cancelled dialog ends here.
        if (Dialog.Ask(_main, L.T("Nouveau sous-dossier"), L.T("Nom du dossier :"), "", L.T("Créer")) is not { } name) return;
        // A name that CleanName rejects is reported as TooLarge and nothing is sent.
        if (TeamPath.CleanName(name) is not { } clean) { Fail(new TeamException(TeamError.TooLarge)); return; }
        Run(async () =>
        {
            // Expand comes before Refresh, so the redrawn list shows the parent unfolded with the
            // new subfolder in it.
            await Team.CreateSubfolderAsync(TeamPath.Join(parent, clean), selection);
            Expand(OpeningKey(SectionFor(selection), selection.Folder, parent));
            _panel.Refresh();
        });
    }

    internal void NewSession(TeamSelection selection, string path)
    {
        // Without the create right, no editor opens.
        if (Team.Folder(selection) is not { } folder || !folder.Can("create")) return;
        var template = _main.NewSessionTemplate("");
        // Where the editor shows the session will go: the shared folder's name, or name/path for a
        // subfolder.
        var place = path.Length == 0 ? folder.Meta.Name : folder.Meta.Name + "/" + path;
        // The follow-up sheets open once the editor has closed.
        var editor = new SessionEditor(_main, template, [], _main.Credentials, place);
        // Sharing goes on only when the editor returned true and produced a session.
        if (editor.ShowDialog() != true || editor.Result is not { } session) return;
        _main.Dispatcher.BeginInvoke(() => Run(async () =>
        {
            // A refused question in ShareOne skips the unfolding and refresh.
            if (!await ShareOne(session, selection, path)) return;
            Expand(OpeningKey(SectionFor(selection), selection.Folder, path));
            _panel.Refresh();
        }));
    }

    internal void Rename(TeamSelection selection, string path)
    {
        if (Dialog.Ask(_main, L.T("Renommer le dossier"), L.T("Nouveau nom :"), TeamPath.LastComponent(path), L.T("Renommer")) is { } name)
            Run(() => Team.RenameSubfolderAsync(path, name, selection));
    }

    internal void DeleteSubfolder(TeamSelection selection, string path)
    {
        if (Team.Folder(selection) is not { } folder) return;
        // Confirmation is asked only for a non-empty subfolder; with 0 sessions and 0 folders it
        // is deleted without asking.
        var (sessions, folders) = folder.ContentCount(path);
        if (sessions + folders > 0
            && !Dialog.Confirm(_main, L.F("Supprimer le dossier « %@ » ?", TeamPath.LastComponent(path)),
                L.T("Ce qu'il contient n'est pas supprimé : cela remonte dans le dossier parent."), L.T("Supprimer le dossier"), true))
            return;
        Run(() => Team.DeleteSubfolderAsync(path, selection));
    }

    internal void RenameShared(TeamSelection selection)
    {
        if (Team.Folder(selection) is not { } folder) return;
        if (Dialog.Ask(_main, L.T("Renommer le dossier"), L.T("Nouveau nom :"), folder.Meta.Name, L.T("Renommer")) is { } name)
            Run(() => Team.RenameSharedFolderAsync(name, selection));
    }

    internal void DeleteShared(TeamSelection selection)
    {
        if (Team.Folder(selection) is not { } folder) return;
        if (!Dialog.Confirm(_main, L.F("Supprimer le dossier partagé « %@ » ?", folder.Meta.Name),
            L.T("Il sera supprimé pour tous ses membres, et ses fichiers seront effacés du serveur. Cette action est définitive."),
            L.T("Supprimer"), true)) return;
        // The folder view closes only after the deletion succeeded; a failure leaves it open and
        // shows the error.
        Run(async () => { await Team.DeleteSharedFolderAsync(selection); _main.CloseTeamFolder(selection); });
    }

    internal void Leave(TeamSelection selection)
    {
        if (Team.Folder(selection) is not { } folder) return;
        // The last owner goes through the successor flow instead of a plain confirmation.
        if (TeamController.IsLastOwner(folder)) { LeaveAsAdministrator(selection, folder); return; }
        if (!Dialog.Confirm(_main, L.F("Quitter le dossier « %@ » ?", folder.Meta.Name),
            L.T("Vous ne le verrez plus sur ce PC. Les autres membres le gardent."), L.T("Quitter"), true)) return;
        // The view is closed before the leave starts, and the leave's task is not awaited.
        _main.CloseTeamFolder(selection);
        _ = Team.LeaveFolderAsync(selection);
    }

    /// <summary>Leaving as the last administrator passes the role on to a chosen member first; with
    /// nobody to pass it to, the folder is offered for deletion instead.</summary>
    private async void LeaveAsAdministrator(TeamSelection selection, TeamFolderState folder)
    {
        try
        {
            // DeleteShared asks its own confirmation before anything is deleted.
            if (TeamPresentation.DefaultSuccessor(folder) is null) { DeleteShared(selection); return; }
            // null: the sheet was cancelled, and nothing has happened.
            if (await TeamAdminAlerts.ChooseSuccessorAsync(_main, folder) is not { } member) return;
            await Team.LeaveAsAdministratorAsync(member, selection);
            // The view is closed only once the role has been handed over and the leave has
            // completed.
            _main.CloseTeamFolder(selection);
        }
        catch (Exception error) when (error is not OperationCanceledException) { await Fail(error); }
    }

    internal void Move(TeamSelection selection, IEnumerable<Guid> ids, string path)
    {
        // Failures are shown through Run.
        Run(() => Team.MoveAsync(ids, path, selection));
    }

    private void RemoveSession(TeamSelection selection, TeamSessionItem item)
    {
        if (!Dialog.Confirm(_main, L.F("Retirer « %@ » du dossier partagé ?", item.Session.DisplayName),
            L.T("Tous les membres ne la verront plus."), L.T("Retirer"), false))
            return;
        Run(() => Team.DeleteSessionAsync(item.Id, selection));
    }

    // --- Drag & drop --------------------------------------------------------------------------
    private string? DragSource(NodeView row)
    {
        // Only sessions in a folder the user may edit can be dragged; DragPayload packs folder and
        // session ids, which ParseDragPayload reads back on drop.
        if (TeamTag.Parse(row.NodeId) is TeamTag.Kind.Session { FolderId: var folderId, Id: var id } && FindFolder(folderId) is { } folder && folder.Can("edit"))
            return TeamTag.DragPayload(folderId, id);
        return null;
    }

    /// <summary>
    /// A shared-folder root drops at path "", a subfolder at its own path; other rows are no
    /// targets.
    /// </summary>
    private (TeamSelection Selection, string Path)? TargetOf(NodeView row) => TeamTag.Parse(row.NodeId) switch
    {
        TeamTag.Kind.Folder { Id: var id } when SelectionFor(id) is { } selection => (selection, ""),
        TeamTag.Kind.Subfolder { FolderId: var folderId, Path: var path } when SelectionFor(folderId) is { } selection => (selection, path),
        _ => null,
    };

    private bool CanDrop(NodeView row, SessionsPanel.DragPayload payload)
    {
        // Only folder rows accept drops. A team session may only move within its own shared
        // folder; personal sessions are accepted when at least one id comes with the drag.
        if (row.Kind != RowKind.Folder || TargetOf(row) is not { } target) return false;
        if (payload.TeamSession is { } session)
            return TeamTag.ParseDragPayload(session) is { } parsed && parsed.Item1 == target.Selection.Folder;
        return payload.PersonalIds.Count > 0;
    }

    private bool Drop(NodeView row, SessionsPanel.DragPayload payload)
    {
        // Drop checks the target again, since the folder's state may have changed since CanDrop.
        if (TargetOf(row) is not { } target || Team.Folder(target.Selection) is not { } folder) return false;
        var team = new List<Guid>();
        var personal = new List<Session>();
        if (payload.TeamSession is { } raw && TeamTag.ParseDragPayload(raw) is { } parsed && parsed.Item1 == target.Selection.Folder)
            team.Add(parsed.Item2);
        // Ids that do not parse or are not in the store are skipped.
        foreach (var personalId in payload.PersonalIds)
            if (Guid.TryParse(personalId, out var id) && _main.Store.Get(id) is { } session)
                personal.Add(session);
        if (team.Count == 0 && personal.Count == 0) return false;
        // Moving needs the edit right and sharing needs the create right; if either is missing for
        // what was dragged, the whole drop is refused and Forbidden is shown after the drag ends.
        if ((team.Count > 0 && !folder.Can("edit")) || (personal.Count > 0 && !folder.Can("create")))
        {
            _main.Dispatcher.BeginInvoke(() => Fail(new TeamException(TeamError.Forbidden)));
            return false;
        }
        if (team.Count > 0) Move(target.Selection, team, target.Path);
        // Sharing is queued on the dispatcher so the drop returns before the confirmation sheets
        // open.
        if (personal.Count > 0) _main.Dispatcher.BeginInvoke(() => Share(personal, target.Selection, folder, target.Path));
        return true;
    }

    private async void Share(List<Session> sessions, TeamSelection selection, TeamFolderState folder, string path)
    {
        // A subfolder is named by its last component only.
        var place = path.Length == 0 ? folder.Meta.Name : TeamPath.LastComponent(path);
        var question = sessions.Count == 1
            ? L.F("Partager dans « %@ » ?", place)
            : L.F("Partager %lld sessions dans « %@ » ?", sessions.Count, place);
        if (!await SheetAlert.ConfirmAsync(_main, question,
            L.T("Une copie chiffrée sera visible par les membres du dossier, sans les options qui agissent sans votre accord (commande à la connexion, transfert de l'agent SSH, X11…)."), L.T("Partager"), false)) return;
        try
        {
            // Stops at the first share the user refuses; sessions shared before it stay shared,
            // and the refresh is skipped.
            foreach (var session in sessions)
                if (!await ShareOne(session, selection, path)) return;
            Expand(OpeningKey(SectionFor(selection), selection.Folder, path));
            _panel.Refresh();
        }
        catch (Exception error) when (error is not OperationCanceledException) { await Fail(error); }
    }

    /// <summary>Shares one session, with its identifier and password when the user agrees. The
    /// caller refreshes the list: batch shares refresh once.</summary>
    internal async Task<bool> ShareOne(Session session, TeamSelection selection, string path)
    {
        Credential? credential = null;
        string? password = null;
        // Only a session whose credential exists locally leads to the two questions.
        if (_main.Credentials.Get(session.CredentialId) is { } linked)
        {
            // Refusing either question stops the share.
            if (!await SheetAlert.ConfirmAsync(_main, L.F("Partager aussi l'identifiant « %@ » ?", linked.Name),
                L.T("La session utilise cet identifiant. Il sera copié avec son mot de passe dans le dossier partagé, chiffré, et les membres autorisés pourront s'en servir."),
                L.T("Partager"), false)) return false;
            if (!await CredentialAccess.AuthorizeAsync(_main, L.F("partager l'identifiant « %@ »", linked.Name))) return false;
            credential = linked;
            // The secret is disposed at the end of the block, after it was read; password stays
            // null when no secret is stored.
            using var secret = _main.Credentials.Password(linked.Id);
            password = secret is null ? null : System.Text.Encoding.UTF8.GetString(secret.ReadOnlySpan);
        }
        // The credential is saved before the session that refers to it.
        if (credential is not null) await Team.SaveCredentialAsync(credential, password, selection);
        var copy = session.Clone();
        // The team path is passed separately, so the copy's personal folder is cleared.
        copy.Folder = "";
        // Without a shared credential, the copy carries no credential id.
        if (credential is null) copy.CredentialId = null;
        await Team.SaveSessionAsync(copy, selection, path);
        return true;
    }
}
