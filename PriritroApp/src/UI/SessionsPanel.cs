/*
 * Draws the sidebar as one flat list of rows: a favorites section, the personal "mine" section and
 * any sections supplied by modules. Each session or favorites change rebuilds the whole list
 * through Refresh, which restores the previous selection by row Id. Attach must run before the
 * stores and the expansion state are used, since most members dereference them with `!`. Mouse and
 * keyboard handlers handle several things: chevrons, row buttons and info tips; a plain click
 * inside a multi-selection, which waits for the button release before reducing the selection; and
 * drags that carry newline-joined session ids or a module-defined string. Team rows are handed to
 * the Extra* hooks, and the internal Debug* members drive these same paths from code.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Priritro.Core.Monitoring;
using Priritro.Core.Sessions;

namespace Priritro.App.UI
{
    /// <summary>
    /// Le contenu de la barre latérale : les sessions en arborescence, les favoris d'abord. Toute la logique
    /// (vues, dossiers ouverts, classement, glisser-déposer) vit dans le cœur ; ici on dessine.
    /// </summary>
    public partial class SessionsPanel : UserControl
    {
        /// <summary>Section des favoris.</summary>
        public const string FavoritesId = "fav";

        /// <summary>Section « Mes sessions ».</summary>
        public const string MineId = "mine";

        /// <summary>
        /// Raised once per session to open, from a double-click, Enter, the Run menu entry, or a
        /// multi-open once it has been confirmed.
        /// </summary>
        public event Action<Session>? OpenRequested;
        /// <summary>
        /// A null session asks for a new one; the string is the folder it belongs in, with "" for
        /// the root.
        /// </summary>
        public event Action<Session?, string>? EditRequested;
        public event Action<ImportKind>? ImportRequested;
        /// <summary>
        /// The arguments are the sessions, the folder paths and an export name: the display name
        /// for a single session, the folder's last path component for a folder, and null for the
        /// root or for a grouped selection.
        /// </summary>
        public event Action<IReadOnlyList<Session>, IReadOnlyList<string>, string?>? ExportRequested;
        /// <summary>Sections d'accueil fournies par les modules (ex. Team), ajoutées sous Favoris et Mes sessions.</summary>
        public Func<IEnumerable<SidebarSection>>? ExtraSections { get; set; }
        /// <summary>
        /// The string is the tag of the pressed element ("plus", "more", "warn" or "dismiss"), and
        /// the element is passed so the handler can anchor a popup on it.
        /// </summary>
        public event Action<NodeView, string, FrameworkElement>? RowButtonClicked;
        /// <summary>
        /// Raised for rows marked clickable and for team rows on a plain click, on arrow navigation
        /// and on the release that reduces a multi-selection.
        /// </summary>
        public event Action<NodeView>? ExtraRowClicked;
        /// <summary>Activation (double-clic, Entrée) d'une ligne gérée par un module (ex. un projet d'équipe).</summary>
        public event Action<NodeView>? ExtraRowActivated;
        /// <summary>Touche au clavier d'une ligne gérée par un module ; vrai si elle est consommée (ex. F2, Suppr).</summary>
        public Func<NodeView, Key, bool>? ExtraKey { get; set; }
        /// <summary>
        /// Fills the context menu of a team row. BuildMenu clears the menu first and adds nothing
        /// of its own for such rows.
        /// </summary>
        public Action<NodeView, ContextMenu>? ExtraMenu { get; set; }
        /// <summary>Dépôt ou non d'une sélection ou d'un projet sur une ligne (ex. un dossier de projets d'équipe).</summary>
        public Func<NodeView, DragPayload, bool>? ExtraCanDrop { get; set; }
        /// <summary>Dépôt d'une sélection ou d'un projet sur une ligne (ex. projet → dossier d'équipe, session → projet).</summary>
        public Func<NodeView, DragPayload, bool>? ExtraDrop { get; set; }
        /// <summary>Format du glisser-déposer d'une ligne gérée par un module ; null si elle n'est pas déplaçable.</summary>
        public Func<NodeView, string?>? ExtraDragSource { get; set; }

        /// <summary>Un dépôt en provenance du panneau : des sessions personnelles seules, ou une session d'équipe.</summary>
        public sealed record DragPayload(IReadOnlyList<string> PersonalIds, string? TeamSession);

        /// <summary>
        /// The three dependencies are set only by Attach. Refresh returns early while _store is
        /// null, but other members use `!` and assume Attach has already run.
        /// </summary>
        private Priritro.Core.Sessions.SessionStore? _store;
        private Priritro.Core.Sessions.FavoriteStore? _favorites;
        private SidebarState? _state;
        /// <summary>
        /// The flat list bound as the ListBox source. Descendants of a collapsed folder have no row
        /// at all, and each row's Level drives its indentation.
        /// </summary>
        private readonly ObservableCollection<NodeView> _rows = new();
        /// <summary>
        /// The press position relative to Tree, compared with the system minimum drag distances
        /// before a drag starts.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// The row a mouse move may start dragging. It is cleared when the press lands on a button,
        /// tip or chevron, and when the left button is no longer held.
        /// </summary>
        private NodeView? _dragRow;
        /// <summary>
        /// The one row currently flagged IsDropTarget, so the highlight can be removed from it
        /// before another row is flagged.
        /// </summary>
        private NodeView? _dropTarget;
        /// <summary>
        /// Set by a plain press on a row that is already part of a multi-selection. The reduction
        /// to that row alone waits for the release, so the whole group can still be dragged.
        /// </summary>
        private NodeView? _pendingSingle;
        /// <summary>
        /// The single info tooltip: clicking again while it is open closes it instead of opening
        /// another.
        /// </summary>
        private ToolTip? _infoTip;
        /// <summary>
        /// Anchor of shift ranges in DebugClick, set by its plain and ctrl clicks.
        /// </summary>
        private NodeView? _debugAnchor;
        /// <summary>
        /// Carries personal session ids as Guid strings separated by '\n'.
        /// </summary>
        private static readonly string DragFormat = "Priritro.SessionIds";
        /// <summary>
        /// Carries the string that ExtraDragSource returned for a team row; the panel never reads
        /// its content.
        /// </summary>
        private static readonly string TeamDragFormat = "Priritro.TeamSession";

        public SessionsPanel()
        {
            // Must run first: Tree, the buttons and Menu are only assigned by the generated
            // InitializeComponent.
            InitializeComponent();
            AutomationProperties.SetName(Tree, Core.Localization.L.T("Liste des sessions"));
            // Bound once. Refresh clears and refills this same collection rather than replacing
            // it, so the binding stays valid.
            Tree.ItemsSource = _rows;
            // Filters every selection change so that rows that are not selectable never stay
            // selected.
            Tree.SelectionChanged += OnTreeSelectionChanged;
            // The label is a wrapping TextBlock with an ellipsis so that a long translated label
            // still fits the button.
            NewSessionButton.Content = new TextBlock
            {
                Text = Core.Localization.L.T("Nouvelle session"), TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            NewFolderButton.ToolTip = Core.Localization.L.T("Nouveau dossier");
            ImportButton.ToolTip = Core.Localization.L.T("Importer des sessions");
            AutomationProperties.SetName(NewSessionButton, Core.Localization.L.T("Nouvelle session"));
            AutomationProperties.SetName(NewFolderButton, Core.Localization.L.T("Nouveau dossier"));
            AutomationProperties.SetName(ImportButton, Core.Localization.L.T("Importer des sessions"));
            // Refresh is handed to AppTheme.Follow; it returns at once while _store is null, so an
            // early call before Attach does nothing.
            AppTheme.Follow(this, Refresh);
        }

        /// <summary>
        /// Each call adds another Refresh handler to both stores' Changed events, then draws the
        /// list once right away.
        /// </summary>
        public void Attach(Priritro.Core.Sessions.SessionStore store, Priritro.Core.Sessions.FavoriteStore favorites, SidebarState state)
        {
            _store = store;
            _favorites = favorites;
            _state = state;
            store.Changed += Refresh;
            favorites.Changed += Refresh;
            Refresh();
        }

        /// <summary>
        /// Section titles are uppercased with the UI culture, so casing follows the language being
        /// displayed.
        /// </summary>
        private static string Upper(string text) => text.ToUpper(CultureInfo.CurrentUICulture);

        /// <summary>
        /// The favorites section is yielded only when it has entries, and "mine" is always yielded.
        /// Module sections come last and are requested anew on every call. Nothing is yielded
        /// before Attach.
        /// </summary>
        private IEnumerable<SidebarSection> Sections()
        {
            if (_store is null || _favorites is null) yield break;
            // Favorites become leaf nodes whose id is the session Guid and whose folder path is
            // null. As a result, F2 on one never takes the folder-rename branch, and none of them
            // is ever a drop target.
            var favorites = HomeOverview.FavoritesOf(_store.Sessions, _favorites.Ids)
                .Select(s => new SessionNode(s.Id.ToString(), s.DisplayName, null, s, Array.Empty<SessionNode>())).ToList();
            var hint = Core.Localization.L.T("Clic droit sur une session, puis « Ajouter aux favoris ».");
            if (favorites.Count > 0)
                yield return new SidebarSection(FavoritesId, Upper(Core.Localization.L.T("Favoris")), favorites);
            // The personal tree starts at the root path "". With no favorites, this section gets a
            // header holding the hint that explains how to add one.
            yield return new SidebarSection(MineId, Upper(Core.Localization.L.T("Mes sessions")), _store.Tree(""),
                null, "", favorites.Count == 0 ? new SidebarHeader(null, null, null, false, hint) : null);
            // ExtraSections is invoked on every Refresh, so modules supply fresh nodes on each
            // rebuild.
            if (ExtraSections is not null)
                foreach (var section in ExtraSections())
                    yield return section;
        }

        /// <summary>
        /// Rebuilds every row from scratch. The selection is read before the clear, because
        /// clearing _rows also empties the ListBox selection. Row Ids carry the section prefix, so
        /// a session shown in both Favorites and Mine stays selected only in the section where it
        /// was.
        /// </summary>
        public void Refresh()
        {
            if (_store is null) return;
            // The primary selected row and the full selection are captured separately, so the
            // primary one can be restored as SelectedItem.
            var selectedId = Selected?.Id;
            var selectedIds = SelectedRows.Select(r => r.Id).ToHashSet();
            _rows.Clear();
            foreach (var section in Sections()) AddSection(section);
            if (selectedId is not null)
            {
                var row = _rows.FirstOrDefault(r => r.Id == selectedId);
                // Ids that no longer exist, such as a deleted session or a row inside a folder
                // that was just collapsed, are silently dropped.
                if (row is not null) Tree.SelectedItem = row;
            }
            // The primary row is skipped here because SelectedItem already holds it, and adding it
            // again would duplicate it.
            foreach (var row in _rows)
                if (row.Id != selectedId && selectedIds.Contains(row.Id)) Tree.SelectedItems.Add(row);
        }

        /// <summary>
        /// Row order inside a section is fixed: the header (Id "section|header"), the Before notes,
        /// then either the nodes or the empty hint, and finally the After notes.
        /// </summary>
        private void AddSection(SidebarSection section)
        {
            _rows.Add(new NodeView
            {
                Kind = RowKind.Header, Id = section.Id + "|header", Name = section.Title, SectionId = section.Id,
                FolderPath = section.RootFolder, HeaderInfo = section.Header,
            });
            foreach (var note in section.Before ?? Array.Empty<SidebarNote>()) AddNote(section, note);
            // The hint row appears only when the section has no nodes and supplies an EmptyHint.
            // Otherwise an empty section shows only its header and its notes.
            if (section.Nodes.Count == 0)
            {
                if (section.EmptyHint is { } hint)
                    _rows.Add(new NodeView { Kind = RowKind.Hint, Id = section.Id + "|hint", Name = hint, SectionId = section.Id });
            }
            else foreach (var node in section.Nodes) AddNode(section, node, 0, null);
            foreach (var note in section.After ?? Array.Empty<SidebarNote>()) AddNote(section, note);
        }

        /// <summary>
        /// Note ids are prefixed by the section id, and IsAction decides whether the row is an
        /// Action row or a plain Note row.
        /// </summary>
        private void AddNote(SidebarSection section, SidebarNote note) => _rows.Add(new NodeView
        {
            Kind = note.IsAction ? RowKind.Action : RowKind.Note, Id = section.Id + "|" + note.Id,
            NodeId = note.Id, SectionId = section.Id, Name = note.Text, Note = note,
        });

        /// <summary>
        /// Adds rows depth first, so that children follow their parent directly in _rows. Level
        /// counts from 0 at the section's top nodes. A collapsed folder gets its own row, but its
        /// children are never visited.
        /// </summary>
        private void AddNode(SidebarSection section, SessionNode node, int level, NodeView? parent)
        {
            var row = new NodeView
            {
                Kind = node.IsFolder ? RowKind.Folder : RowKind.Session, Id = section.Id + "|" + node.Id,
                NodeId = node.Id, SectionId = section.Id, Name = node.Name, FolderPath = node.FolderPath,
                Session = node.Session, Level = level, Parent = parent,
                Count = node.IsFolder ? node.SessionCount : 0, Decor = section.Decorate?.Invoke(node),
            };
            // Only folders can be expanded, and their state comes from SidebarState through the
            // row's ExpandKey, so it survives each rebuild.
            row.IsExpanded = node.IsFolder && _state!.IsExpanded(row.ExpandKey);
            // A parent's Children list collects only the rows actually added, which are its
            // visible children.
            parent?.Children.Add(row);
            _rows.Add(row);
            if (!row.IsExpanded) return;
            foreach (var child in node.Children) AddNode(section, child, level + 1, row);
        }

        /// <summary>
        /// Returns without doing anything for non-folders or when the state is unchanged. Otherwise
        /// it stores the state, rebuilds, then selects the row again by Id, because the node passed
        /// in is no longer in _rows after Refresh.
        /// </summary>
        private void SetExpanded(NodeView node, bool expanded)
        {
            if (!node.IsFolder || node.IsExpanded == expanded) return;
            _state!.SetExpanded(node.ExpandKey, expanded);
            node.IsExpanded = expanded;
            Refresh();
            Reselect(node.Id);
        }

        /// <summary>
        /// The lookup goes by Id rather than by reference, since each Refresh creates new NodeView
        /// objects.
        /// </summary>
        private void Reselect(string id)
        {
            var row = _rows.FirstOrDefault(r => r.Id == id);
            if (row is not null) Tree.SelectedItem = row;
        }

        /// <summary>
        /// The ListBox's primary selected row; with several rows selected, it is only one of them.
        /// </summary>
        private NodeView? Selected => Tree.SelectedItem as NodeView;

        /// <summary>Les lignes sélectionnées, dans l'ordre affiché.</summary>
        private List<NodeView> SelectedRows =>
            Tree.SelectedItems.OfType<NodeView>().Select(r => (Row: r, Index: _rows.IndexOf(r)))
                .Where(x => x.Index >= 0).OrderBy(x => x.Index).Select(x => x.Row).ToList();

        /// <summary>Les sessions de la sélection dans la barre (dans l'ordre de l'arborescence, sans doublon).</summary>
        internal List<Session> SelectedSessions =>
            SidebarSelection.Sessions(SelectedRows.Select(r => new SidebarPick(r.Session, r.IsTeam))).ToList();

        /// <summary>Vrai si la ligne fait partie d'une sélection groupée de sessions, sans être un projet d'équipe.</summary>
        private bool InGroup(NodeView? row) =>
            row is not null && row.Session is not null && !row.IsTeam && Tree.SelectedItems.Contains(row)
            && SidebarSelection.IsGroup(SelectedSessions.Count);

        /// <summary>
        /// Headers, notes, hints and other rows that are not selectable are removed as soon as a
        /// click or a range adds them. The list is copied first because the removal changes
        /// SelectedItems.
        /// </summary>
        private void OnTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            foreach (var row in e.AddedItems.OfType<NodeView>().Where(r => !r.IsSelectable).ToList())
                Tree.SelectedItems.Remove(row);
        }

        /// <summary>
        /// Returns early when the row is already the sole selection, which avoids raising a
        /// selection change for nothing.
        /// </summary>
        private void SelectOnly(NodeView row)
        {
            if (Tree.SelectedItems.Count == 1 && ReferenceEquals(Tree.SelectedItem, row)) return;
            Tree.UnselectAll();
            Tree.SelectedItem = row;
        }

        /// <summary>
        /// Ctrl or Shift held means the click extends the selection, so the single-select shortcuts
        /// below are skipped.
        /// </summary>
        private static bool Modifiers => Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                                      || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        /// <summary>
        /// An empty list does nothing. When SidebarSelection asks for a confirmation for this count
        /// and the user declines, nothing opens. Otherwise OpenRequested fires once per session, in
        /// list order.
        /// </summary>
        private void OpenSelection(List<Session> sessions)
        {
            if (sessions.Count == 0) return;
            if (SidebarSelection.AsksBeforeOpening(sessions.Count)
                && !Dialog.Confirm(Owner, SidebarSelection.OpenTitle(sessions.Count), SidebarSelection.OpenMessage,
                    Core.Localization.L.T("Ouvrir"), false)) return;
            foreach (var session in sessions) OpenRequested?.Invoke(session);
        }

        /// <summary>
        /// One session goes through DeleteSession and its own confirmation. Several sessions get
        /// one confirmation listing their names, followed by a single DeleteSessions call.
        /// </summary>
        private void DeleteSelection(List<Session> sessions)
        {
            if (sessions.Count == 0) return;
            if (sessions.Count == 1) { DeleteSession(sessions[0]); return; }
            if (Dialog.Confirm(Owner, SidebarSelection.DeleteTitle(sessions.Count),
                SidebarSelection.DeleteMessage(sessions.Select(s => s.DisplayName).ToList()),
                Core.Localization.L.T("Supprimer"), true))
                _store!.DeleteSessions(sessions.Select(s => s.Id));
        }

        /// <summary>
        /// Appends to Menu without clearing it; PrepareMenu clears it first. allFavorites is true
        /// only if every id is a favorite. For example, with 3 sessions of which 2 are favorites it
        /// is false, so the toggle makes all three favorites.
        /// </summary>
        private void BuildSelectionMenu(List<Session> sessions)
        {
            var ids = sessions.Select(s => s.Id).ToList();
            var allFavorites = ids.All(_favorites!.Contains);
            foreach (var entry in SidebarSelection.Menu(sessions.Count, allFavorites, _store!.AllFolderPaths))
                Menu.Items.Add(MenuEntry(entry, sessions, ids, allFavorites));
        }

        /// <summary>
        /// Builds one entry, calling itself for submenus, which get no click handler. Leaf handlers
        /// capture the sessions, ids and favorite state as they were when the menu was built.
        /// </summary>
        private Control MenuEntry(SidebarSelectionEntry entry, List<Session> sessions, List<Guid> ids, bool allFavorites)
        {
            if (entry.Action == SidebarSelectionAction.Separator)
            {
                var separator = new Separator();
                separator.Style = (Style)FindResource("Side.MenuSeparatorLine");
                return separator;
            }
            var item = new MenuItem { Header = entry.Title };
            item.Style = (Style)FindResource(entry.Children is null ? "Side.MenuItem" : "Side.SubMenuItem");
            if (entry.Children is not null)
            {
                foreach (var child in entry.Children) item.Items.Add(MenuEntry(child, sessions, ids, allFavorites));
                return item;
            }
            item.Click += (_, _) =>
            {
                switch (entry.Action)
                {
                    case SidebarSelectionAction.Open:
                        OpenSelection(sessions);
                        break;
                    case SidebarSelectionAction.MoveTo:
                        // A MoveTo entry without a folder moves the sessions to the root "".
                        _store!.MoveSessions(ids.Select(i => i.ToString()), entry.Folder ?? "");
                        break;
                    case SidebarSelectionAction.ToggleFavorites:
                        _favorites!.Set(ids, !allFavorites);
                        break;
                    case SidebarSelectionAction.Export:
                        ExportRequested?.Invoke(sessions, Array.Empty<string>(), null);
                        break;
                    case SidebarSelectionAction.Delete:
                        DeleteSelection(sessions);
                        break;
                }
            };
            return item;
        }

        /// <summary>
        /// Climbs from the event source to the enclosing ListBoxItem and returns its data. The
        /// result is null for a press on empty space or outside any row.
        /// </summary>
        private NodeView? RowAt(object source) =>
            (source as DependencyObject)?.FindAncestor<ListBoxItem>()?.DataContext as NodeView;

        internal IReadOnlyList<NodeView> Rows => _rows;

        /// <summary>
        /// A press while the tip is open only closes it. Otherwise a new tip opens under the target
        /// and closes when the mouse leaves it; the leave handler unsubscribes itself after firing
        /// once.
        /// </summary>
        private void ToggleInfoTip(FrameworkElement target, string text)
        {
            if (_infoTip is { IsOpen: true })
            {
                _infoTip.IsOpen = false;
                return;
            }
            _infoTip = new ToolTip { Content = text, PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            target.MouseLeave += OnTarget;
            _infoTip.IsOpen = true;
            void OnTarget(object sender, MouseEventArgs e)
            {
                target.MouseLeave -= OnTarget;
                if (_infoTip is not null) _infoTip.IsOpen = false;
            }
        }

        /// <summary>
        /// The order of checks matters. First the press point and the drag candidate are recorded.
        /// Then tagged elements inside the row (info, buttons, chevron) consume the press, followed
        /// by clickable rows and rows that are not selectable. A plain press inside a
        /// multi-selection is deferred, and a team row is announced after the ListBox has seen the
        /// press.
        /// </summary>
        private void OnTreeMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(Tree);
            _pendingSingle = null;
            var row = RowAt(e.OriginalSource);
            // && binds tighter than ||, which gives three cases: a personal session row in Mine,
            // any row of a grouped selection, or a team session row for which the module returns a
            // drag format. A single session row in Favorites is therefore not draggable.
            _dragRow = row is not null && row.Kind == RowKind.Session && row.SectionId == MineId
                       || InGroup(row)
                       || row is { Kind: RowKind.Session, IsTeam: true } && ExtraDragSource?.Invoke(row) is not null
                ? row
                : null;
            // The walk stops at the ListBoxItem, so only elements inside the row's own template
            // can match a tag.
            for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null && source is not ListBoxItem; source = VisualTreeHelper.GetParent(source))
            {
                if (source is FrameworkElement { Tag: "info", ToolTip: string info })
                {
                    _dragRow = null;
                    ToggleInfoTip((FrameworkElement)source, info);
                    e.Handled = true;
                    return;
                }
                // Presses on one of these four tags become RowButtonClicked and never change the
                // selection, because the event is marked handled.
                if (source is FrameworkElement { Tag: string tag } && tag is "plus" or "more" or "warn" or "dismiss" && row is not null)
                {
                    _dragRow = null;
                    RowButtonClicked?.Invoke(row, tag, (FrameworkElement)source);
                    e.Handled = true;
                    return;
                }
                // The chevron toggles the folder at press time; the double-click handler then
                // skips toggling when the press is on a chevron.
                if (source is FrameworkElement { Tag: "chevron" } && row is not null)
                {
                    _dragRow = null;
                    SetExpanded(row, !row.IsExpanded);
                    e.Handled = true;
                    return;
                }
            }
            // A clickable row behaves like a button: the module is told about it and the ListBox
            // never selects it.
            if (row is not null && row.IsClickable) { _dragRow = null; e.Handled = true; ExtraRowClicked?.Invoke(row); return; }
            if (row is not null && !row.IsSelectable) { _dragRow = null; e.Handled = true; return; }
            // For example, with A, B and C selected, a plain press on B only marks it as pending.
            // A release on B reduces the selection to B, while a move past the drag distance drags
            // A, B and C.
            if (row is not null && !Modifiers && Tree.SelectedItems.Count > 1 && Tree.SelectedItems.Contains(row))
            {
                _pendingSingle = row;
                FocusRow(row);
                e.Handled = true;
                return;
            }
            // Queued at Input priority so it runs after this press has finished routing, once the
            // ListBox has had the chance to select the row.
            if (row is { IsTeam: true } && !Modifiers)
                Dispatcher.BeginInvoke(new Action(() => ExtraRowClicked?.Invoke(row)), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>Ce qui était déjà sélectionné l'est encore : on passe à cette ligne seule.</summary>
        private void OnTreeMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the press was deferred by the multi-selection case in
            // OnTreeMouseDown.
            if (_pendingSingle is not { } row) return;
            _pendingSingle = null;
            // A release over a different row cancels the reduction and keeps the group selected.
            if (!ReferenceEquals(RowAt(e.OriginalSource), row)) return;
            SelectOnly(row);
            // Team rows are announced here, since the deferred press returned before the module
            // would have been told.
            if (row.IsTeam) ExtraRowClicked?.Invoke(row);
        }

        /// <summary>
        /// The checks run in this order: a row of a grouped selection opens every selected session
        /// (with the count confirmation), a team row goes to the module only if it has a Session, a
        /// folder toggles, and a personal session opens.
        /// </summary>
        private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RowAt(e.OriginalSource) is { } group && InGroup(group))
            {
                _pendingSingle = null;
                OpenSelection(SelectedSessions);
                e.Handled = true;
                return;
            }
            if (RowAt(e.OriginalSource) is { IsTeam: true } team)
            {
                if (team.Session is not null) ExtraRowActivated?.Invoke(team);
                e.Handled = true;
                return;
            }
            if (RowAt(e.OriginalSource) is { IsFolder: true } folder)
            {
                // A double-click on the chevron does not toggle again here, since each of its
                // presses is already handled in OnTreeMouseDown.
                if (!IsOnChevron(e.OriginalSource)) ToggleFolder(folder);
                e.Handled = true;
                return;
            }
            if (RowAt(e.OriginalSource)?.Session is { } s)
            {
                OpenRequested?.Invoke(s);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Content elements that are not Visuals, such as text runs, have no visual parent, so for
        /// those the walk follows logical parents instead.
        /// </summary>
        private static bool IsOnChevron(object source)
        {
            for (DependencyObject? o = source as DependencyObject; o is not null && o is not ListBoxItem;
                 o = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                if (o is FrameworkElement { Tag: "chevron" }) return true;
            return false;
        }

        internal void ToggleFolder(NodeView folder) => SetExpanded(folder, !folder.IsExpanded);

        /// <summary>Flèche haut/bas avant que la ListBox ne déplace la sélection : on saute les en-têtes et les notes.</summary>
        private void OnTreePreviewKey(object sender, KeyEventArgs e)
        {
            // Only Up and Down are taken over here; every other key reaches OnTreeKey.
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            var direction = e.Key == Key.Down ? 1 : -1;
            var current = Selected;
            // The scan starts next to the primary row. With no selection it starts before the
            // first row for Down and after the last row for Up. For example, in [header, s1, s2]
            // with s1 selected, Up checks index 0, the header, skips it and stops, so s1 stays
            // selected.
            for (var index = (current is null ? direction > 0 ? -1 : _rows.Count : _rows.IndexOf(current)) + direction;
                 index >= 0 && index < _rows.Count; index += direction)
            {
                if (!_rows[index].IsSelectable) continue;
                SelectOnly(_rows[index]);
                FocusRow(_rows[index]);
                if (_rows[index].IsTeam) ExtraRowClicked?.Invoke(_rows[index]);
                break;
            }
            // The key is marked handled even when no selectable row was found, so the ListBox
            // never moves onto a header or a note.
            e.Handled = true;
        }

        /// <summary>
        /// Ignored unless the primary row is selectable.
        /// </summary>
        private void OnTreeKey(object sender, KeyEventArgs e)
        {
            if (Selected is not { IsSelectable: true } row) return;
            // With several rows selected, Enter and Delete act on the sessions of the selection. A
            // selection that yields no session consumes nothing.
            if (Tree.SelectedItems.Count > 1 && e.Key is Key.Enter or Key.Delete)
            {
                if (SelectedSessions is not { Count: > 0 } sessions) return;
                if (e.Key == Key.Enter) OpenSelection(sessions);
                else DeleteSelection(sessions);
                e.Handled = true;
                return;
            }

            // The order of the case guards decides the action. A team row with a session is
            // activated before the generic Enter. F2 and Delete on team rows go only to ExtraKey.
            // F2 renames only Mine folders with a non-empty path. Delete on any other row goes to
            // DeleteNode, which ignores what it cannot delete. Left collapses an open folder,
            // otherwise it moves to the parent row.
            switch (e.Key)
            {
                case Key.Enter when row is { IsTeam: true, Session: not null }: ExtraRowActivated?.Invoke(row); break;
                case Key.Enter when row.Session is { } s: OpenRequested?.Invoke(s); break;
                case Key.F2 or Key.Delete when row.IsTeam:
                    // A missing hook or an unconsumed key returns before Handled is set, leaving
                    // the key to the ListBox.
                    if (ExtraKey?.Invoke(row, e.Key) != true) return;
                    break;
                case Key.F2 when row.Session is { } edited: EditRequested?.Invoke(edited, edited.Folder); break;
                case Key.F2 when row is { SectionId: MineId, FolderPath: { Length: > 0 } path }: RenameFolder(path); break;
                case Key.Delete: DeleteNode(row); break;
                case Key.Right when row.IsFolder && !row.IsExpanded: SetExpanded(row, true); break;
                case Key.Left when row.IsFolder && row.IsExpanded:  SetExpanded(row, false); break;
                case Key.Left when row.Parent is { } parent: SelectOnly(parent); FocusRow(parent); break;
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Scrolls the row into view, then focuses its container if one has been generated, so
        /// keyboard focus follows the selection.
        /// </summary>
        private void FocusRow(NodeView node)
        {
            Tree.ScrollIntoView(node);
            (Tree.ItemContainerGenerator.ContainerFromItem(node) as ListBoxItem)?.Focus();
        }

        /// <summary>
        /// Releasing the button drops the drag candidate. A drag starts only once the move exceeds
        /// the system minimum distance on either axis.
        /// </summary>
        private void OnTreeMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { _dragRow = null; return; }
            // Only rows that carry a Session can be dragged, so folders never start a drag.
            if (_dragRow?.Session is null) return;
            var position = e.GetPosition(Tree);
            if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            var row = _dragRow;
            // Both fields are cleared first, so the release that ends the drag does not later
            // reduce the selection.
            _dragRow = null;
            _pendingSingle = null;
            // A grouped drag carries every selected session id, one per line. A single drag
            // carries only this row's id and first narrows the selection to it.
            var ids = InGroup(row)
                ? string.Join('\n', SelectedSessions.Select(s => s.Id.ToString()))
                : row.Session.Id.ToString();
            if (!InGroup(row)) SelectOnly(row);
            // A team row with a format carries only the module's string under TeamDragFormat, so
            // the receiving payload then has no personal ids.
            var data = row.IsTeam && ExtraDragSource?.Invoke(row) is { } format
                ? new DataObject(TeamDragFormat, format) : new DataObject(DragFormat, ids);
            // DoDragDrop blocks until the drop ends; the finally clears the highlight even if the
            // drop throws.
            try { DragDrop.DoDragDrop(Tree, data, DragDropEffects.Move); }
            finally { SetDropTarget(null); }
        }

        /// <summary>
        /// Returns an empty list when the format is absent, and RemoveEmptyEntries ignores blank
        /// lines.
        /// </summary>
        private static List<string> DraggedIds(IDataObject data) =>
            data.GetDataPresent(DragFormat) && data.GetData(DragFormat) is string text
                ? text.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList() : new();

        /// <summary>
        /// The two formats are read separately, so a payload may hold ids, a team string, both or
        /// neither.
        /// </summary>
        private static DragPayload ReadPayload(IDataObject data) =>
            new(DraggedIds(data), data.GetDataPresent(TeamDragFormat) && data.GetData(TeamDragFormat) is string team ? team : null);

        /// <summary>
        /// Team rows accept a drop only when ExtraCanDrop says so. A personal target must be a Mine
        /// folder or root with a folder path, and a team payload is never accepted there. Session
        /// rows are never targets.
        /// </summary>
        private NodeView? DropTargetAt(object source, DragPayload payload)
        {
            var row = RowAt(source);
            if (row is null) return null;
            if (row.IsTeam) return ExtraCanDrop?.Invoke(row, payload) == true ? row : null;
            if (payload.TeamSession is not null || row is not { SectionId: MineId, FolderPath: not null } || !row.IsFolder && !row.IsRoot) return null;
            return row;
        }

        /// <summary>
        /// Keeps at most one row flagged as drop target; setting the same row again does nothing.
        /// </summary>
        private void SetDropTarget(NodeView? row)
        {
            if (ReferenceEquals(_dropTarget, row)) return;
            if (_dropTarget is not null) _dropTarget.IsDropTarget = false;
            _dropTarget = row;
            if (row is not null) row.IsDropTarget = true;
        }

        /// <summary>
        /// A payload with neither ids nor a team string, such as dragged files, gets no target and
        /// the None effect.
        /// </summary>
        private void OnTreeDragOver(object sender, DragEventArgs e)
        {
            var payload = ReadPayload(e.Data);
            var target = payload.PersonalIds.Count == 0 && payload.TeamSession is null
                ? null : DropTargetAt(e.OriginalSource, payload);
            SetDropTarget(target);
            e.Effects = target is null ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
            var position = e.GetPosition(Tree);
            // Auto-scroll: within 20 px of the top or the bottom, each DragOver moves the view 12
            // px. It relies on the first visual child of Tree being its ScrollViewer.
            if (VisualTreeHelper.GetChildrenCount(Tree) > 0 && VisualTreeHelper.GetChild(Tree, 0) is ScrollViewer scroll)
            {
                if (position.Y < 20) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 12);
                else if (position.Y > Tree.ActualHeight - 20) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 12);
            }
        }

        /// <summary>
        /// Leaving the list removes the highlight; the next DragOver sets it again if the pointer
        /// comes back.
        /// </summary>
        private void OnTreeDragLeave(object sender, DragEventArgs e) => SetDropTarget(null);

        /// <summary>Dépose les sessions sur un dossier personnel, ou confie le dépôt au module pour une ligne d'équipe.</summary>
        private void OnTreeDrop(object sender, DragEventArgs e)
        {
            // The target is computed again from the drop point rather than taken from the
            // highlight, which is cleared here in any case.
            var payload = ReadPayload(e.Data);
            var target = DropTargetAt(e.OriginalSource, payload);
            SetDropTarget(null);
            e.Handled = true;
            if (target is null) return;
            // For team rows the whole drop belongs to the module, and ExtraDrop's result is
            // ignored.
            if (target.IsTeam) { ExtraDrop?.Invoke(target, payload); return; }
            DropSessions(payload.PersonalIds, target);
        }

        /// <summary>
        /// False when the target has no folder path, when Attach has not run, or when MoveSessions
        /// reports no move.
        /// </summary>
        private bool DropSessions(IEnumerable<string> ids, NodeView target) =>
            target.FolderPath is { } folder && _store?.MoveSessions(ids, folder) == true;

        /// <summary>Déplie (ou replie) un dossier par son nom ou son chemin. Vrai s'il existe.</summary>
        internal bool DebugExpand(string folder, bool expanded)
        {
            // Matches the first visible folder row by name or by path. A folder hidden under a
            // collapsed parent has no row, so it is not found.
            var row = _rows.FirstOrDefault(r => r.IsFolder && (r.Name == folder || r.FolderPath == folder));
            if (row is null) return false;
            SetExpanded(row, expanded);
            return true;
        }

        /// <summary>La ligne d'un nom dans une section ; null s'il n'y en a pas.</summary>
        internal NodeView? DebugRow(string name, string? section = null) =>
            _rows.FirstOrDefault(r => r.Name == name && (section is null || r.SectionId.StartsWith(section, StringComparison.Ordinal)));

        /// <summary>Clique la ligne elle-même (tag vide) ou un de ses boutons. Vrai si la ligne existe.</summary>
        internal bool DebugRowButton(NodeView row, string tag)
        {
            // An empty tag selects the row if it is selectable, then raises ExtraRowClicked
            // whatever the row's kind.
            if (tag.Length == 0)
            {
                if (row.IsSelectable) { Tree.SelectedItem = row; FocusRow(row); }
                ExtraRowClicked?.Invoke(row);
                return true;
            }
            // A virtualized row may have no container yet, so the row is scrolled into view and
            // layout is forced before the second lookup.
            if (Tree.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement container)
            {
                Tree.ScrollIntoView(row);
                Tree.UpdateLayout();
                container = Tree.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement;
            }
            if (container is null) return false;
            // When no element inside the row carries the tag, the container itself is passed as
            // the anchor.
            RowButtonClicked?.Invoke(row, tag, FindTagged(container, tag) ?? container);
            return true;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first element whose Tag equals
        /// the string.
        /// </summary>
        private static FrameworkElement? FindTagged(DependencyObject root, string tag)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement element && Equals(element.Tag, tag)) return element;
                if (FindTagged(child, tag) is { } found) return found;
            }
            return null;
        }

        /// <summary>Emule un glisser-déposer d'une session ou d'un projet d'équipe sur une ligne. Vrai s'il a abouti.</summary>
        internal bool DebugDrop(string sessionName, string targetName)
        {
            // Un projet d'équipe envoyé sur un dossier d'équipe, par la voie exacte du panneau.
            if (_rows.FirstOrDefault(r => r.IsTeam && r.IsFolder && r.Name == targetName) is { } team)
            {
                // The personal session and the team row are both found by display name. The
                // payload can carry the personal id and the module's format together, and
                // ExtraDrop runs only if ExtraCanDrop returned true.
                var session = _store?.Sessions.FirstOrDefault(s => s.DisplayName == sessionName);
                var row = _rows.FirstOrDefault(r => r.IsTeam && r.Session?.DisplayName == sessionName);
                var format = row is not null ? ExtraDragSource?.Invoke(row) : null;
                var payload = new DragPayload(session is null ? Array.Empty<string>() : new[] { session.Id.ToString() }, format);
                return ExtraCanDrop?.Invoke(team, payload) == true && ExtraDrop?.Invoke(team, payload) == true;
            }
            // Otherwise the first personal session with that name moves to a visible Mine folder
            // or root row with the same name.
            var dragged = _store?.Sessions.FirstOrDefault(s => s.DisplayName == sessionName);
            var targetRow = _rows.FirstOrDefault(r => r.Name == targetName && r.SectionId == MineId && (r.IsFolder || r.IsRoot));
            return dragged is not null && targetRow is not null && DropSessions(new[] { dragged.Id.ToString() }, targetRow);
        }

        /// <summary>Emule le glisser-déposer d'une sélection groupée sur un dossier personnel. Vrai s'il aboutit.</summary>
        internal bool DebugDropSelection(string targetName)
        {
            // Requires a grouped selection, the same condition under which a real drag would carry
            // several sessions.
            if (SelectedRows.FirstOrDefault(InGroup) is null) return false;
            return _rows.FirstOrDefault(r => r.Name == targetName && r.SectionId == MineId && (r.IsFolder || r.IsRoot)) is { } target
                && DropSessions(SelectedSessions.Select(s => s.Id.ToString()), target);
        }

        /// <summary>
        /// The header button always creates the new session at the root.
        /// </summary>
        private void OnNewSession(object sender, RoutedEventArgs e) => EditRequested?.Invoke(null, "");
        private void OnNewFolder(object sender, RoutedEventArgs e) => NewFolder("");

        /// <summary>
        /// A fresh menu is built on each click and opens above the button, with no leading
        /// separator.
        /// </summary>
        private void OnImportClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { Style = (Style)FindResource("Side.Menu"), PlacementTarget = ImportButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top, HorizontalOffset = 8 };
            AddImports(menu.Items, false);
            menu.IsOpen = true;
        }

        /// <summary>Ouvre la liste des importations, comme le bouton le fait.</summary>
        internal void OpenImportMenu() => OnImportClick(ImportButton, new RoutedEventArgs());

        /// <summary>Sélectionne une ligne par son nom et, au besoin, ouvre son menu. Vrai si elle existe.</summary>
        internal bool DebugSelect(string name, bool openMenu)
        {
            // A row that is not selectable is still found but not selected. The menu comes from
            // BuildMenu, so a grouped selection does not get the group menu here.
            if (_rows.FirstOrDefault(r => r.Name == name) is not { } row) return false;
            if (row.IsSelectable) { Tree.SelectedItem = row; FocusRow(row); }
            if (!openMenu) return true;
            BuildMenu(row);
            // These placement values persist on Menu until OnContextMenuOpening clears them on the
            // next real right-click.
            Menu.PlacementTarget = Tree.ItemContainerGenerator.ContainerFromItem(row) as UIElement ?? Tree;
            Menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            Menu.HorizontalOffset = -200;
            Menu.IsOpen = true;
            return true;
        }

        /// <summary>Le menu du clic droit sur le fond, hors d'une ligne.</summary>
        internal void DebugBackgroundMenu()
        {
            // Clearing the selection and building with null gives the background menu.
            Tree.SelectedItem = null;
            BuildMenu(null);
            Menu.PlacementTarget = Tree;
            Menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            Menu.IsOpen = true;
        }

        /// <summary>
        /// Placement values set by the Debug methods are cleared first, so a real right-click opens
        /// at the usual position. An empty menu is cancelled by marking the event handled.
        /// </summary>
        private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            foreach (var property in new DependencyProperty[] { ContextMenu.PlacementProperty, ContextMenu.PlacementTargetProperty, ContextMenu.HorizontalOffsetProperty })
                Menu.ClearValue(property);
            PrepareMenu(RowAt(e.OriginalSource));
            if (Menu.Items.Count == 0) e.Handled = true;
        }

        /// <summary>Remplit le menu : celui de la sélection groupée, sinon celui de la ligne, alors seule sélectionnée.</summary>
        private void PrepareMenu(NodeView? node)
        {
            // The group test runs before SelectOnly, because narrowing the selection first would
            // break the group. Rows that are not selectable leave the selection untouched.
            var group = InGroup(node);
            if (node is { IsSelectable: true } && !group) SelectOnly(node);
            if (group) { Menu.Items.Clear(); BuildSelectionMenu(SelectedSessions); }
            else BuildMenu(node);
        }

        /// <summary>Clique une ligne par son nom (simple, ctrl, shift ou double). Vrai si elle existe.</summary>
        internal bool DebugClick(string name, string mode)
        {
            // Finds only selectable rows. The default case also covers "plain" and any unknown
            // mode: it raises a left press and release on the row's container as a real click
            // would, and selects the row itself when the press is not handled.
            if (_rows.FirstOrDefault(r => r.Name == name && r.IsSelectable) is not { } row) return false;
            switch (mode)
            {
                default:
                    Tree.ScrollIntoView(row);
                    Tree.UpdateLayout();
                    if (Tree.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem container) return false;
                    var press = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                        { RoutedEvent = PreviewMouseLeftButtonDownEvent };
                    container.RaiseEvent(press);
                    if (!press.Handled) SelectOnly(row);
                    // No move follows the emulated press, so the drag candidate is dropped before
                    // the release.
                    _dragRow = null;
                    container.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                        { RoutedEvent = PreviewMouseLeftButtonUpEvent });
                    _debugAnchor = row;
                    break;
                case "ctrl":
                    // Ctrl toggles the row in or out of the selection and moves the anchor to it.
                    if (Tree.SelectedItems.Contains(row)) Tree.SelectedItems.Remove(row); else Tree.SelectedItems.Add(row);
                    _debugAnchor = row;
                    break;
                case "shift":
                    // The range runs from the anchor, else the primary row, else the row itself.
                    // For example, an anchor at index 2 and a click at 5 add rows 2 to 5, and
                    // OnTreeSelectionChanged then removes any of them that are not selectable.
                    var from = _rows.IndexOf(_debugAnchor ?? Selected ?? row);
                    var to = _rows.IndexOf(row);
                    Tree.UnselectAll();
                    for (var index = Math.Min(from, to); index <= Math.Max(from, to); index++) Tree.SelectedItems.Add(_rows[index]);
                    break;
                case "double":
                    // The row is looked up again after the plain click, because handlers run by
                    // that click can rebuild _rows.
                    DebugClick(name, "plain");
                    if (_rows.FirstOrDefault(r => r.Name == name && r.IsSelectable) is not { } again
                        || Tree.ItemContainerGenerator.ContainerFromItem(again) is not ListBoxItem target) break;
                    Tree.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                        { RoutedEvent = MouseDoubleClickEvent, Source = target });
                    break;
            }
            return true;
        }

        /// <summary>Ce que le panneau retiendra comme sélection de l'utilisateur.</summary>
        internal string DebugSelection() =>
            "lignes [" + string.Join(", ", SelectedRows.Select(r => r.SectionId + ":" + r.Name)) + "] ; "
            + "sessions [" + string.Join(", ", SelectedSessions.Select(s => s.DisplayName)) + "]";

        /// <summary>L'arbre du menu contextuel de la ligne, à plat. Null si la ligne est introuvable.</summary>
        internal string? DebugContextMenu(string name)
        {
            // Goes through PrepareMenu, so a row in a grouped selection shows the group menu.
            if (_rows.FirstOrDefault(r => r.Name == name) is not { } row) return null;
            PrepareMenu(row);
            Menu.PlacementTarget = Tree.ItemContainerGenerator.ContainerFromItem(row) as UIElement ?? Tree;
            Menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            Menu.HorizontalOffset = -200;
            Menu.IsOpen = true;
            return Describe(Menu.Items);
        }

        /// <summary>
        /// Flattens the menu: a submenu becomes "Header (children)", an item becomes its header,
        /// and anything else, such as a separator, becomes "—".
        /// </summary>
        internal static string Describe(ItemCollection items) =>
            string.Join(" | ", items.Cast<object>().Select(i =>
                i is MenuItem { HasItems: true } sub ? $"{sub.Header} ({Describe(sub.Items)})"
                : i is MenuItem item ? item.Header?.ToString() ?? "" : "—"));

        /// <summary>Déplie un sous-menu par son libellé. Null s'il est absent ; sinon la liste de ses entrées.</summary>
        internal string? DebugOpenSubmenu(string header)
        {
            // Searches only the top-level entries, and an entry without children counts as absent.
            if (Menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header?.ToString() == header) is not { HasItems: true } item)
                return null;
            item.IsSubmenuOpen = true;
            return string.Join(" | ", item.Items.OfType<MenuItem>().Select(m => m.Header?.ToString()));
        }

        /// <summary>Actionne l'entrée de menu au chemin donné, « Favoris/Activer » par exemple. Vrai si elle existe.</summary>
        internal bool DebugMenuChoose(string path)
        {
            // Each part of the path, split on '/', must match a MenuItem header at the current
            // level. found is never null after the loop, since a miss returns false.
            ItemCollection items = Menu.Items;
            MenuItem? found = null;
            foreach (var part in path.Split('/'))
            {
                found = items.OfType<MenuItem>().FirstOrDefault(m => m.Header?.ToString() == part);
                if (found is null) return false;
                items = found.Items;
            }
            Menu.IsOpen = false;
            // The click is queued so the menu closes first, as it would after a real choice.
            Dispatcher.BeginInvoke(new Action(() => found!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent))));
            return true;
        }

        /// <summary>Envoie une touche à la liste des sessions.</summary>
        internal void DebugKey(Key key) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The key is dropped when Tree is not shown in any presentation source.
            if (PresentationSource.FromVisual(Tree) is not { } source) return;
            Tree.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
                { RoutedEvent = Keyboard.KeyDownEvent });
        }));

        /// <summary>
        /// Team rows get only the module's entries. Session rows, Favorites included, get session
        /// actions without imports. Mine folders get folder actions, the root gets folder actions
        /// and imports, and any other row or the background gets creation entries and imports.
        /// </summary>
        private void BuildMenu(NodeView? node)
        {
            Menu.Items.Clear();
            if (node is { IsTeam: true })
            {
                ExtraMenu?.Invoke(node, Menu);
                return;
            }
            var session = node?.Session;
            if (session is not null)
            {
                // The gesture text only labels the shortcut, which OnTreeKey actually handles.
                Add(Core.Localization.L.T("Exécuter"), () => OpenRequested?.Invoke(session), Core.Localization.L.T("Entrée"));
                Add(Core.Localization.L.T("Modifier la session…"), () => EditRequested?.Invoke(session, session.Folder), "F2");
                Add(Core.Localization.L.T("Dupliquer"), () => _store!.Duplicate(session.Id));
                // The label reflects the favorite state when the menu is built; the click toggles
                // whatever the state is then.
                Add(_favorites!.Contains(session.Id) ? Core.Localization.L.T("Retirer des favoris") : Core.Localization.L.T("Ajouter aux favoris"),
                    () => _favorites.Toggle(session.Id));
                Add(Core.Localization.L.T("Exporter…"), () => ExportRequested?.Invoke(new[] { session }, Array.Empty<string>(), session.DisplayName));
                Separator();
                // node is not null here, because the session came from it.
                Add(Core.Localization.L.T("Supprimer…"), () => DeleteNode(node!), Core.Localization.L.T("Suppr"));
                Separator();
                Add(Core.Localization.L.T("Nouvelle session ici…"), () => EditRequested?.Invoke(null, session.Folder));
                return;
            }
            else if (node is { IsFolder: true, FolderPath: { } path })
            {
                // Any folder row with a path lands here, including module rows that are not team
                // rows.
                FolderEntries(path);
                Add(Core.Localization.L.T("Renommer…"), () => RenameFolder(path));
                Separator();
                Add(Core.Localization.L.T("Supprimer le dossier"), () => DeleteNode(node));
                return;
            }
            else if (node is { IsRoot: true })
            {
                FolderEntries("");
                AddImports(Menu.Items, true);
                return;
            }
            else
            {
                Add(Core.Localization.L.T("Nouvelle session…"), () => EditRequested?.Invoke(null, ""));
                Add(Core.Localization.L.T("Nouveau dossier…"), () => NewFolder(""));
            }
            // Reached only through the last else branch, since every other branch returns before
            // it.
            AddImports(Menu.Items, true);
        }

        /// <summary>
        /// An empty path stands for the root, which only changes the export label.
        /// </summary>
        private void FolderEntries(string path)
        {
            Add(Core.Localization.L.T("Nouvelle session dans ce dossier…"), () => EditRequested?.Invoke(null, path));
            Add(path.Length == 0
                ? Core.Localization.L.T("Exporter toutes les sessions…")
                : Core.Localization.L.T("Exporter ce dossier…"), () => ExportFolder(path));
            Add(Core.Localization.L.T("Nouveau sous-dossier…"), () => NewFolder(path));
        }

        /// <summary>
        /// Appends the five import entries in a fixed order, preceded by a separator line when
        /// asked.
        /// </summary>
        private void AddImports(ItemCollection items, bool separator)
        {
            if (separator)
            {
                var line = new Separator();
                line.Style = (Style)FindResource("Side.MenuSeparatorLine");
                items.Add(line);
            }
            void Entry(string header, ImportKind kind)
            {
                var item = new MenuItem { Header = header };
                item.Style = (Style)FindResource("Side.MenuItem");
                item.Click += (_, _) => ImportRequested?.Invoke(kind);
                items.Add(item);
            }
            Entry(Core.Localization.L.T("Importer un fichier .priritro…"), ImportKind.Archive);
            Entry(Core.Localization.L.T("Importer mes sessions de MobaXterm…"), ImportKind.MobaXterm);
            Entry(Core.Localization.L.T("Importer mes sessions de Termius…"), ImportKind.Termius);
            Entry(Core.Localization.L.T("Importer des sessions RDP (.rdp, dossier ou .zip)…"), ImportKind.Rdp);
            Entry(Core.Localization.L.T("Importer des sessions VNC (.vnc, dossier ou .zip)…"), ImportKind.Vnc);
        }

        /// <summary>
        /// Appends only to Menu; the import list and selection entries add their separators
        /// themselves.
        /// </summary>
        private void Separator()
        {
            var separator = new Separator();
            separator.Style = (Style)FindResource("Side.MenuSeparatorLine");
            Menu.Items.Add(separator);
        }

        /// <summary>
        /// Collects the sessions and subfolders under the path. The export name is null for the
        /// root, otherwise the folder's last path component.
        /// </summary>
        private void ExportFolder(string path)
        {
            if (_store is null) return;
            var sessions = Core.Import.SessionArchive.SessionsInFolder(_store.Sessions, path);
            var folders = Core.Import.SessionArchive.FoldersInFolder(_store.Folders, path);
            ExportRequested?.Invoke(sessions, folders, path.Length == 0 ? null : SessionTree.LastComponent(path));
        }

        /// <summary>
        /// Menu entry helper: the gesture text is empty when none is given, and the action runs on
        /// click.
        /// </summary>
        private void Add(string header, Action action, string? gesture = null)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
            item.Style = (Style)FindResource("Side.MenuItem");
            item.Click += (_, _) => action();
            Menu.Items.Add(item);
        }

        private Window? Owner => Window.GetWindow(this);

        /// <summary>
        /// A cancelled or blank answer does nothing. Slashes become '-', so one name cannot create
        /// nested levels; for example "a/b " becomes "a-b".
        /// </summary>
        private void NewFolder(string parent)
        {
            var name = Dialog.Ask(Owner, Core.Localization.L.T("Nouveau dossier"), Core.Localization.L.T("Nom du dossier :"), "", Core.Localization.L.T("Créer"));
            if (name is null || name.Trim().Length == 0) return;
            var path = SessionTree.Join(parent, name.Replace('/', '-').Trim());
            // The parent is expanded before AddFolder, because the store's change triggers a
            // Refresh that should already show the new folder.
            if (parent.Length > 0) _state!.SetExpanded("mine|folder:" + parent, true);
            _store!.AddFolder(path);
        }

        private void RenameFolder(string path)
        {
            // The dialog is pre-filled with the folder's last path component, and cancelling
            // returns null, which renames nothing.
            var name = Dialog.Ask(Owner, Core.Localization.L.T("Renommer le dossier"), Core.Localization.L.T("Nouveau nom :"), SessionTree.LastComponent(path), Core.Localization.L.T("Renommer"));
            if (name is not null) RenameFolderTo(path, name);
        }

        /// <summary>Renomme un dossier perso et garde son dépliage et son état.</summary>
        internal void RenameFolderTo(string path, string name)
        {
            // The expansion state moves to the new path before the store renames, so the Refresh
            // triggered by the store reads the state under the new path. When Renamed returns
            // null, the state is left as it is.
            if (SessionTree.Renamed(path, name) is { } renamed) _state!.FolderMoved(MineId, path, renamed);
            _store!.RenameFolder(path, name);
        }

        /// <summary>
        /// Confirms with the session's display name substituted into the message, then deletes by
        /// Id.
        /// </summary>
        private void DeleteSession(Session s)
        {
            if (!Dialog.Confirm(Owner, Core.Localization.L.T("Supprimer la session"), Core.Localization.L.F("Supprimer la session « %@ » ?", s.DisplayName),
                                Core.Localization.L.T("Supprimer"), destructive: true)) return;
            _store!.Delete(s.Id);
        }

        /// <summary>
        /// Sessions are deleted after their own confirmation. Folders must be in Mine and have a
        /// non-empty path, which excludes the root. The expansion state is dropped before the store
        /// delete, and any other row is ignored.
        /// </summary>
        private void DeleteNode(NodeView node)
        {
            if (node.Session is { } s) { DeleteSession(s); return; }
            if (node is { IsFolder: true, SectionId: MineId, FolderPath: { } path } && path.Length > 0 && Dialog.Confirm(
                    Owner, Core.Localization.L.T("Supprimer le dossier"),
                    Core.Localization.L.F("Supprimer le dossier « %@ » ?", SessionTree.LastComponent(path)) + "\n\n" + Core.Localization.L.T("Les sessions qu'il contient ne sont pas supprimées : elles remontent dans le dossier parent."),
                    Core.Localization.L.T("Supprimer le dossier"), destructive: true))
            {
                _state!.FolderRemoved(MineId, path);
                _store!.DeleteFolder(path);
            }
        }
    }
}
