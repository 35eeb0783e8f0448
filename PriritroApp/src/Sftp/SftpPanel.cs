using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Priritro.Core.Editor;
using Priritro.Core.Localization;
using Priritro.Core.Settings;
using Priritro.Core.Sftp;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using Path = System.IO.Path;

namespace Priritro.App.Sftp;

/// <summary>
/// Navigateur SFTP latéral. Sa vue suit la session choisie dans les onglets. Chaque session garde son
/// propre État et sa propre connexion, donc les changements se conservent quand on change d'onglet.
/// </summary>
public partial class SftpPanel : UserControl
{
    /// <summary>
    /// Ouvre un fichier distant, avec le choix d'ouverture éventuel.
    /// Quand il n'est pas défini, un double clic télécharge plutôt le fichier.
    /// </summary>
    public Action<SftpBrowser, SftpEntry, FileOpenChoice?>? OpenFileRequested { get; set; }

    private void AddOpenEntries(IReadOnlyList<SftpEntry>? entries)
    {
        if (OpenFileRequested is not { } open) return;

        // Open entries are only for a single file. Folders get their own Open entry in the context
        // menu.
        if (_browser is not { } browser || entries is null || entries.Count != 1 || entries[0] is not { IsDirectory: false } file) return;

        Add(L.T("Ouvrir"), () => open(browser, file, null));

        MenuItem with = new() { Header = L.T("Ouvrir avec") };
        MenuItem Entry(string header, FileOpenChoice choice)
        {
            MenuItem item = new() { Header = header };
            item.Click += (_, _) => open(browser, file, choice);
            return item;
        }

        with.Items.Add(Entry(FileOpenRules.Label(FileOpenRules.BuiltIn), FileOpenRules.BuiltIn));
        with.Items.Add(Entry(FileOpenRules.Label(FileOpenRules.SystemDefault), FileOpenRules.SystemDefault));
        with.Items.Add(new Separator());
        with.Items.Add(Entry(L.T("Autre programme…"), new FileOpenChoice { Kind = "app" }));
        Menu.Items.Add(with);
    }

    /// <summary>
    /// Ouvre un fichier de la liste d'après son nom. Renvoie faux sans session, sans ouvreur,
    /// ou quand le nom ne désigne pas un fichier de la liste.
    /// </summary>
    public bool OpenEntry(string name, FileOpenChoice? choice = null)
    {
        if (_browser is not { } browser || OpenFileRequested is not { } open) return false;
        // A folder name returns false, like an unknown name.
        if (browser.Entries.FirstOrDefault(e => e.Name == name) is not { IsDirectory: false } entry) return false;

        open(browser, entry, choice);
        return true;
    }

    private static readonly SftpRow ParentRow = new(null);

    private const string InternalFormat = "Priritro.SftpDrag";

    private SftpBrowser.DragOut? _dragOut;

    /// <summary>
    /// Position du clic dans la liste, pour savoir quand la souris a vraiment bougé.
    /// </summary>
    private Point _pressPoint;

    /// <summary>
    /// L'élément de la liste sous le pointeur au clic.
    /// </summary>
    private ListBoxItem? _pressedItem;

    /// <summary>
    /// Un clic sans touche sur un élément d'une sélection multiple garde toute la sélection pendant l'appui,
    /// puis la ramène à cet élément au relâchement si aucun glisser n'a démarré.
    /// </summary>
    private bool _keepSelectionOnUp;

    /// <summary>
    /// Le glisser vers l'extérieur ne démarre qu'une fois la souris déplacée au-delà du seuil du système,
    /// pour qu'un simple clic ou un double clic ne lance pas de glisser.
    /// </summary>
    private void SetUpDrag()
    {
        List.PreviewMouseLeftButtonDown += OnListPress;
        List.PreviewMouseMove += OnListMove;
        List.PreviewMouseLeftButtonUp += OnListRelease;
        DragDrop.AddQueryContinueDragHandler(List, OnQueryContinueDrag);
        DragDrop.AddGiveFeedbackHandler(List, OnGiveFeedback);
        DragLeave += (_, _) =>
        {
            // When the pointer leaves the panel, the drop is no longer on itself. Releasing
            // outside will trigger the download in OnQueryContinueDrag.
            if (_dragOut is not null) _dragOut.OverSelf = false;
        };
    }


    /// <summary>
    /// Retient l'élément sous le clic. Un clic sans touche sur un élément déjà sélectionné, dans une
    /// sélection multiple, garde la sélection pour pouvoir la faire glisser en entier.
    /// </summary>
    private void OnListPress(object sender, MouseButtonEventArgs e)
    {
        _pressedItem = (e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>();
        _pressPoint = e.GetPosition(List);
        _keepSelectionOnUp = false;

        // The press is marked handled so the ListBox does not shrink a multiple selection on mouse
        // down. Because it is handled, focus has to be given to the list by hand.
        if (_pressedItem is { } pressed && pressed.IsSelected && List.SelectedItems.Count > 1 && Keyboard.Modifiers == ModifierKeys.None)
        {
            _keepSelectionOnUp = true;
            e.Handled = true;
            List.Focus();
        }
    }


    /// <summary>
    /// Relâcher sur un ensemble déjà sélectionné le ramène à ce seul élément, comme le Finder.
    /// On garde l'ensemble tant qu'on appuie, pour pouvoir en faire glisser plusieurs d'un coup.
    /// </summary>
    private void OnListRelease(object sender, MouseButtonEventArgs e)
    {
        // This runs only when no drag started: OnListMove clears _keepSelectionOnUp when it starts
        // one.
        if (_keepSelectionOnUp && _pressedItem is { } pressed)
        {
            List.SelectedItems.Clear();
            pressed.IsSelected = true;
        }

        _keepSelectionOnUp = false;
        _pressedItem = null;
    }


    private void OnListMove(object sender, MouseEventArgs e)
    {
        // A non-null _dragOut means a drag is already running, since DoDragDrop blocks inside this
        // handler.
        if (e.LeftButton != MouseButtonState.Pressed || _pressedItem is null || _dragOut is not null) return;

        Vector moved = e.GetPosition(List) - _pressPoint;
        // The drag starts only once the pointer passes the system threshold on at least one axis.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // La ligne du dossier parent ne se glisse pas.
        if (_browser is not { Status: SftpBrowser.State.Ready } browser || _pressedItem.Tag is not SftpEntry) return;

        // La sélection est lue au départ du glisser, pas à l'appui.
        List<SftpEntry> entries = SelectedEntries;
        if (entries.Count == 0) return;

        // These are cleared before the blocking drag, so the release that ends it does not reduce
        // the selection to one row.
        _keepSelectionOnUp = false;
        _pressedItem = null;

        StartDrag(browser, entries);
    }

    /// <summary>
    /// Prépare les éléments en local puis lance le glisser. Renvoie l'effet obtenu.
    /// </summary>
    internal DragDropEffects StartDrag(SftpBrowser browser, IReadOnlyList<SftpEntry> entries)
    {
        SftpBrowser.DragOut drag;
        try { drag = browser.PrepareDrag(entries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SftpException)
        {
            ShowMessage(SystemMessage.For(ex), retry: false, error: true);
            return DragDropEffects.None;
        }

        DataObject data = new();
        data.SetData(DataFormats.FileDrop, drag.Paths.ToArray());
        // This is the shell's preferred-effect format: a 4-byte int asking the drop target to copy
        // the files rather than move them out of the staging folder.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
        // autoConvert is false, so the DragOut object stays under its own format only.
        // InternalDragOver and InternalDrop recognise a drag from this panel by that format.
        data.SetData(InternalFormat, drag, autoConvert: false);
        _dragOut = drag;
        DragLog?.Invoke($"glisser : {entries.Count} élément(s) préparé(s) dans {drag.Staging}");

        DragDropEffects done;
        // DoDragDrop blocks until the drag ends. The finally block clears _dragOut, so later
        // feedback and query events ignore a drag that is already over.
        try { done = DragDrop.DoDragDrop(List, data, DragDropEffects.Copy | DragDropEffects.Move); }
        finally { _dragOut = null; }
        DragLog?.Invoke($"glisser terminé : {done}, au-dessus du panneau {drag.OverSelf}, téléchargé {drag.Downloading}");

        // Sans dépôt, ou avec un dépôt sur le panneau lui-même, rien n'a quitté l'application :
        // on libère les éléments préparés.
        if (done == DragDropEffects.None || drag.OverSelf) SftpBrowser.ForgetDrag(drag);
        return done;
    }

    /// <summary>
    /// Journal du glisser branché par l'application, qui y consigne l'avancement.
    /// </summary>
    internal event Action<string>? DragLog;

    /// <summary>
    /// Retient le dernier effet proposé par la cible survolée, pour savoir au relâchement si un dépôt est possible.
    /// </summary>
    private void OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
        if (_dragOut is { } drag) drag.LastEffect = e.Effects;
    }


    private void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
        if (_dragOut is not { } drag) return;

        // Téléchargement en cours : le glisser continue et les touches sont ignorées jusqu'à la fin.
        if (drag.Downloading) { e.Action = DragAction.Continue; e.Handled = true; return; }

        if (e.EscapePressed) { e.Action = DragAction.Cancel; e.Handled = true; return; }

        // Tant que le bouton reste enfoncé, le glisser suit son cours.
        if (e.KeyStates.HasFlag(DragDropKeyStates.LeftMouseButton)) return;

        // Au-dessus du panneau ou sans cible, le dépôt se fait sans rien télécharger.
        if (drag.OverSelf || drag.LastEffect == DragDropEffects.None || _browser is not { } browser) return;

        // Le contenu est téléchargé avant de laisser le dépôt se faire, pour que la cible
        // trouve des fichiers complets et non un dossier vide.
        drag.Downloading = true;
        // QueryContinueDrag is synchronous, so it cannot await. The download runs inside a nested
        // message loop, and the drag stays held open until the files are complete on disk.
        bool ok = RunWhileDropping(browser, browser.FulfillDragAsync(drag));
        if (!ok) ShowMessage(browser.LastTransferError ?? L.T("Transfert annulé."), retry: false, error: true);
        e.Action = ok ? DragAction.Drop : DragAction.Cancel;
        e.Handled = true;
    }

    /// <summary>
    /// Le temps du téléchargement on fait tourner une boucle de messages imbriquée.
    /// Échap reste pris en compte pendant l'attente et annule le transfert.
    /// </summary>
    private bool RunWhileDropping(SftpBrowser browser, Task<bool> work)
    {
        DispatcherFrame frame = new();
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            // Lu à même le clavier plutôt que sur l'état rendu par le glisser.
            if ((GetAsyncKeyState(27) & 0x8000) != 0) browser.CancelTransfer();
        };
        timer.Start();
        // The continuation runs on TaskScheduler.Default, so it does not go through the dispatcher
        // to end the frame.
        work.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        // A task that has already finished needs no loop.
        if (!work.IsCompleted) Dispatcher.PushFrame(frame);
        timer.Stop();
        // A faulted or cancelled task counts as a failure. Result is read only after
        // RanToCompletion, so it never throws here.
        return work.Status == TaskStatus.RanToCompletion && work.Result;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>Le dossier que cible un dépôt : un sous-dossier survolé, ou celui affiché.</summary>
    private string DropTarget(DragEventArgs e)
    {
        ListBoxItem? item = (e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>();
        // With no row under the pointer, the target is the shown folder, or "/" without a session.
        if (item is null || _browser is null) return _browser?.Path ?? "/";
        if (Equals(item.Tag, "parent")) return SftpPath.Parent(_browser.Path);
        return item.Tag is SftpEntry { IsDirectory: true } entry ? SftpPath.Join(_browser.Path, entry.Name) : _browser.Path;
    }


    /// <summary>
    /// Un glisser parti de ce panneau et déposé dans la même session déplace les éléments, ou les copie avec Alt.
    /// On reconnaît ce glisser à sa propre donnée.
    /// </summary>
    private bool InternalDragOver(DragEventArgs e)
    {
        if (e.Data.GetData(InternalFormat) is not SftpBrowser.DragOut drag) return false;
        drag.OverSelf = true;

        // A move is allowed only within the browser and folder where the drag started. A drag from
        // another session or another folder gets no effect.
        bool ok = _browser is { Status: SftpBrowser.State.Ready } browser
            && drag.BrowserId == browser.Id
            && drag.Directory == browser.Path
            && SftpTree.CanTransfer(drag.Items.Select(i => i.Name).ToList(), drag.Directory, DropTarget(e));
        // Alt copies; otherwise the items move.
        e.Effects = !ok ? DragDropEffects.None : (e.KeyStates & DragDropKeyStates.AltKey) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
        e.Handled = true;
        return true;
    }

    private bool InternalDrop(DragEventArgs e)
    {
        if (e.Data.GetData(InternalFormat) is not SftpBrowser.DragOut drag) return false;

        drag.OverSelf = true;
        e.Handled = true;

        // This still returns true when nothing is done, so an internal drag never falls through to
        // the file upload in OnDrop.
        if (_browser is not { Status: SftpBrowser.State.Ready } browser || drag.BrowserId != browser.Id || drag.Directory != browser.Path) return true;

        string target = DropTarget(e);
        if ((e.KeyStates & DragDropKeyStates.AltKey) != 0) browser.CopyAsync(drag.Items, drag.Directory, target);
        else browser.MoveAsync(drag.Items, drag.Directory, target);
        return true;
    }

    private SftpBrowser? _browser;

    private string? _shownPath;

    /// <summary>Vrai quand la zone des transferts montre un transfert en cours.</summary>
    internal bool IsProgressShown => TransfersZone.ShowsActive;
    // ⚙️ debug
    internal void ToggleTransfersForDebug() => TransfersZone.ToggleForDebug();

    /// <summary>La zone de transferts telle qu'elle s'affiche, pour un test ou un diagnostic.</summary>
    internal IReadOnlyList<string> TransferLines => TransfersZone.Lines();

    /// <summary>Le message de la zone des erreurs. Vide quand cette zone est masquée.</summary>
    internal string MessageShown => MessageRow.Visibility != Visibility.Visible ? "" : MessageText.Text;

    /// <summary>
    /// A depth-first search for the first ScrollViewer in the visual tree, or null before the
    /// template is applied.
    /// </summary>
    internal static ScrollViewer? ScrollViewerOf(DependencyObject d)
    {
        if (d is ScrollViewer viewer) return viewer;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            if (ScrollViewerOf(VisualTreeHelper.GetChild(d, i)) is { } found) return found;
        return null;
    }

    private ScrollViewer? ListScroll() => ScrollViewerOf(List);

    /// <summary>Les entrées de menu d'une ligne fichier, avec leur état.</summary>
    internal IReadOnlyList<string> ContextMenuEntries()
    {
        // ContextMenuEventArgs has no public constructor, so it is built by reflection to run the
        // real menu code.
        ContextMenuEventArgs args = (ContextMenuEventArgs)Activator.CreateInstance(typeof(ContextMenuEventArgs),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [List, true], null)!;
        args.RoutedEvent = ContextMenuService.ContextMenuOpeningEvent;
        OnContextMenuOpening(List, args);
        return Menu.Items.OfType<object>().Select(i => i is MenuItem item ? $"{item.Header}{(item.IsEnabled ? "" : " (grisé)")}" : "—").ToList();
    }

    public string? LastDownload { get; private set; }

    public SftpPanel()
    {
        InitializeComponent();
        // Each row is drawn by SftpRowHost through this template.
        List.ItemTemplate = new DataTemplate(typeof(SftpRow)) { VisualTree = new FrameworkElementFactory(typeof(SftpRowHost)) };
        Describe(BackButton, L.T("Précédent"));
        Describe(ForwardButton, L.T("Suivant"));
        Describe(UpButton, L.T("Dossier parent"));
        Describe(HomeButton, L.T("Dossier personnel"));
        Describe(RefreshButton, L.T("Actualiser"));
        Describe(UploadButton, L.T("Envoyer des fichiers…"));
        Describe(DownloadButton, L.T("Télécharger la sélection…"));
        Describe(NewFolderButton, L.T("Nouveau dossier…"));
        Describe(NewFileButton, L.T("Nouveau fichier…"));
        Describe(DeleteButton, L.T("Supprimer la sélection…"));
        Describe(MoreButton, L.T("Plus d'options"));
        AutomationProperties.SetName(PathBox, L.T("Chemin"));
        MessageIcon.SetResourceReference(SfSymbol.TintProperty, "Sys.Orange");
        RetryButton.Content = L.T("Réessayer");

        List.SelectionChanged += (_, _) => RefreshSelectionButtons();
        SetUpDrag();
        // The panel starts in the no-session state until a browser is shown.
        Show(null);
    }

    private static void Describe(Button button, string text)
    {
        button.ToolTip = text;
        AutomationProperties.SetName(button, text);
    }

    /// <summary>La session actuellement affichée dans le panneau latéral.</summary>
    public SftpBrowser? Browser => _browser;

    /// <summary>
    /// Affiche la session demandée. On ne recrée rien, tout vit dans le navigateur.
    /// </summary>
    public void Show(SftpBrowser? browser)
    {
        // The previous browser is unsubscribed so its Changed events stop redrawing this panel
        // after a tab switch.
        if (_browser is not null) _browser.Changed -= Refresh;
        _browser = browser;
        if (browser is not null)
        {
            browser.Changed += Refresh;
            // Les conflits d'envoi sont posés à l'utilisateur sur le fil de l'interface.
            browser.AskConflict = (conflict, many, _) =>
                Dispatcher.InvokeAsync(() => FileSessionPrompts.AskUploadConflictAsync(Owner, conflict, many)).Task.Unwrap();
        }
        TransfersZone.Attach(browser?.Transfers);
        Refresh();
    }

    private void RefreshFileSessionTexts(SftpBrowser? b)
    {
        Describe(HomeButton, b?.IsObjectStorage == true ? L.T("Page d'accueil de la session") : L.T("Dossier personnel"));
        // Sur la liste des buckets, on crée un bucket et non un dossier.
        Describe(NewFolderButton, b?.IsBucketList == true ? L.T("Nouveau bucket…") : L.T("Nouveau dossier…"));
    }

    private void Refresh()
    {
        SftpBrowser? b = _browser;
        bool ready = b?.Status == SftpBrowser.State.Ready;

        foreach (Button button in new[] { HomeButton, RefreshButton, UploadButton, NewFolderButton, NewFileButton, MoreButton })
            button.IsEnabled = ready;
        // b is non-null here because ready needs a status.
        UpButton.IsEnabled = ready && b!.Path != "/";
        BackButton.IsEnabled = ready && b!.CanGoBack;
        ForwardButton.IsEnabled = ready && b!.CanGoForward;
        PathBox.IsEnabled = ready;
        PathBox.Text = b?.Path ?? "";

        bool samePath = b is not null && ready && b.Path == _shownPath && _shownPath is not null;
        // The selection is kept by name, with ".." for the parent row, and only when the same
        // folder is shown again. Entering another folder starts with no selection and scroll at
        // the top.
        HashSet<string>? selected = samePath ? List.SelectedItems.OfType<SftpRow>().Select(r => r.Entry?.Name ?? "..").ToHashSet(StringComparer.Ordinal) : null;
        double scroll = samePath ? ListScroll()?.VerticalOffset ?? 0 : 0;
        // This must come after samePath is computed, which compares against the previous value.
        _shownPath = ready ? b!.Path : null;

        // Sans cette remise à zéro, réaffecter la même liste ne produit pas d'avis de changement
        // et le panel n'afficherait pas le nouveau contenu.
        List.ItemsSource = null;

        RefreshFileSessionTexts(b);
        // For Failed the centre text stays empty because the error shows in the banner below, with
        // a retry button.
        EmptyText.Text = b?.Status switch
        {
            null => L.T("Le navigateur SFTP s'ouvre avec chaque session SSH. Sélectionnez un onglet SSH pour voir ses fichiers."),
            // Une session autonome nomme son protocole.
            SftpBrowser.State.Idle or SftpBrowser.State.Connecting => b!.IsStandalone ? L.F("Connexion au serveur %@…", b.ProtocolName) : L.T("Connexion SFTP…"),
            SftpBrowser.State.Failed => "",
            _ => ""
        };
        if (ready)
        {
            // Hidden means a name starting with '.'.
            List<SftpEntry> entries = b!.ShowHidden ? b.Entries : [..b.Entries.Where(e => !e.Name.StartsWith('.'))];
            List<SftpRow> rows = new(entries.Count + 1);
            // The shared parent row has a null Entry and is left out at the root. SelectedEntries
            // and the drag code skip it through that null.
            if (b.Path != "/") { rows.Add(ParentRow); }
            foreach (SftpEntry entry in entries) { rows.Add(new SftpRow(entry)); }
            List.ItemsSource = rows;

            if (selected is { Count: > 0 })
                foreach (SftpRow row in rows)
                    if (selected.Contains(row.Entry?.Name ?? "..")) List.SelectedItems.Add(row);

            // Recadré après le calcul de présentation pour que la hauteur des lignes soit connue.
            if (scroll > 0 && ListScroll() is { } viewer) { List.UpdateLayout(); viewer.ScrollToVerticalOffset(scroll); }

            // Un dossier vide se voit, pas un message blanc dans une liste vide.
            if (entries.Count == 0) EmptyText.Text = L.T("Dossier vide");
        }

        EmptyText.Visibility = EmptyText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        NoSessionIcon.Visibility = ShowSessionsButton.Visibility = b == null ? Visibility.Visible : Visibility.Collapsed;
        ShowSessionsButton.Content = L.T("Afficher les sessions");

        bool failed = b?.Status == SftpBrowser.State.Failed;
        // A null or empty error hides the banner, so each refresh clears an earlier message.
        ShowMessage(b?.Error, retry: failed, error: true);
        RefreshSelectionButtons();
    }

    /// <summary>Demande à l'application d'afficher le panneau des sessions.</summary>
    public Action? ShowSessionsRequested { get; set; }

    private void OnShowSessions(object sender, RoutedEventArgs e) => ShowSessionsRequested?.Invoke();

    private void RefreshSelectionButtons()
    {
        bool ready = _browser?.Status == SftpBrowser.State.Ready;
        bool any = SelectedEntries.Count > 0;
        DownloadButton.IsEnabled = DeleteButton.IsEnabled = ready && any;
    }

    /// <summary>Bandeau persistant avec, au besoin, un bouton pour reprendre la connexion.</summary>
    private void ShowMessage(string? text, bool retry = false, bool error = true)
    {
        MessageRow.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        MessageText.Text = text ?? "";
        MessageIcon.Symbol = error ? "exclamationmark.triangle.fill" : "checkmark.circle.fill";
        MessageIcon.SetResourceReference(SfSymbol.TintProperty, error ? "Sys.Orange" : "Sys.Green");
        MessageRow.SetResourceReference(Border.BackgroundProperty, error ? "Alert.WarningFill" : "Alert.SuccessFill");
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Le symbole d'une ligne, d'après le type de l'élément et son extension.</summary>
    private static string Symbol(SftpEntry e)
    {
        // Links are tested before folders so a linked folder gets its own symbol.
        if (e.Attributes.IsSymlink) return e.IsDirectory ? "folder.badge.gearshape" : "link";
        if (e.IsDirectory) return "folder.fill";

        switch (Path.GetExtension(e.Name).TrimStart('.').ToLowerInvariant())
        {
            case "txt": case "log": case "cfg": case "ini": case "yml": case "xml":
            case "env": case "md": case "conf": case "yaml": case "json": case "toml":
                return "doc.text";
            case "zsh": case "php": case "sh": case "py": case "pl": case "js": case "ts":
            case "go": case "rs": case "rb": case "bash": case "swift": case "c": case "h":
                return "chevron.left.forwardslash.chevron.right";
            case "png": case "jpg": case "gif": case "svg": case "jpeg": case "webp": case "heic":
                return "photo";
            case "tgz": case "tar": case "zip": case "bz2": case "rar": case "gz": case "xz": case "7z":
                return "archivebox";
            case "pdf":
                return "doc.richtext";
            case "mp4": case "mkv": case "mov": case "avi":
                return "film";
            case "mp3": case "m4a": case "wav": case "flac":
                return "music.note";
            default:
                // Un fichier exécutable par quiconque (bits x de l'utilisateur, du groupe ou des autres).
                return (e.Attributes.Permissions.GetValueOrDefault() & 0b001_001_001) != 0 ? "terminal" : "doc";
        }
    }

    /// <summary>La taille d'affichage de chaque symbole, pour qu'ils paraissent d'un même poids.</summary>
    private static (double Width, double Height) SymbolSize(string symbol) => symbol switch
    {
        "folder.fill" => (14.5, 12),
        "doc" or "doc.text" or "doc.richtext" => (11, 13.5),
        "chevron.left.forwardslash.chevron.right" => (15, 10),
        "arrow.turn.left.up" => (10, 12),
        "terminal" => (14.5, 11.5),
        "link" => (13, 13),
        _ => (14, 12)
    };

    /// <summary>Le contenu visuel d'une ligne de la liste, ou de la ligne du dossier parent.</summary>
    internal static FrameworkElement RowFor(SftpRow row)
    {
        if (row.Entry is { } entry)
            return Row(Symbol(entry), entry.Name, entry.IsDirectory ? null : SftpBrowser.FormatSize(entry.Attributes.Size),
                entry.IsDirectory ? "Session.Folder" : entry.Attributes.IsSymlink ? "Sys.TealBrush" : "Session.SecondaryText");
        return Row("arrow.turn.left.up", "..", null, "Session.SecondaryText");
    }

    private static FrameworkElement Row(string symbol, string name, string? size, string tintKey)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98) });

        (double width, double height) = SymbolSize(symbol);
        SfSymbol icon = new() { Symbol = symbol, Width = width, Height = height, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(Shape.FillProperty, tintKey);
        Grid iconBox = new() { Width = 18, Height = 16, Margin = new Thickness(4, 0, 6, 0) };
        iconBox.Children.Add(icon);

        DockPanel line = new() { LastChildFill = true };
        DockPanel.SetDock(iconBox, Dock.Left);
        line.Children.Add(iconBox);
        line.Children.Add(new TextBlock { Text = name, FontSize = Typo.Callout, Margin = new Thickness(0, 0, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center });
        grid.Children.Add(line);

        if (size is not null)
        {
            TextBlock sizeText = new() { Text = size, FontSize = Typo.Subheadline, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Margin = new Thickness(4, 0, 4, 0), TextWrapping = TextWrapping.NoWrap };
            sizeText.SetResourceReference(TextBlock.ForegroundProperty, "Session.SecondaryText");
            Grid.SetColumn(sizeText, 1);
            grid.Children.Add(sizeText);
        }
        return grid;
    }

    /// <summary>Les éléments sélectionnés, sans la ligne du dossier parent.</summary>
    private List<SftpEntry> SelectedEntries => List.SelectedItems.OfType<SftpRow>().Select(r => r.Entry).OfType<SftpEntry>().ToList();

    private Window? Owner => Window.GetWindow(this);

    private async void OnBack(object sender, RoutedEventArgs e)
    {
        if (_browser is { } b) await b.BackAsync();
    }

    private async void OnForward(object sender, RoutedEventArgs e)
    {
        if (_browser is { } b) await b.ForwardAsync();
    }

    private async void OnUp(object sender, RoutedEventArgs e)
    {
        if (_browser is { } b) await b.UpAsync();
    }

    private async void OnHome(object sender, RoutedEventArgs e)
    {
        if (_browser is { } b) await b.HomeAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (_browser is { } b) await b.RefreshAsync();
    }

    private async void OnRetry(object sender, RoutedEventArgs e) => await Reconnect();

    private async Task Reconnect()
    {
        if (_browser is not { } b) return;
        await b.DisposeAsync();
        // The connection is disposed before reconnecting, so a retry always starts from a fresh
        // one.
        await b.ConnectAsync();
    }

    private async void OnPathKey(object sender, KeyEventArgs e)
    {
        // Escape discards the typed path: Refresh sets the box back to the current folder.
        if (e.Key == Key.Enter && _browser is { } b) { await b.OpenAsync(PathBox.Text); e.Handled = true; }
        else if (e.Key == Key.Escape) { Refresh(); List.Focus(); e.Handled = true; }
    }

    private async void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_browser is not { } b || (e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>() is not { } item) return;

        if (Equals(item.Tag, "parent")) await b.UpAsync();
        else if (item.Tag is SftpEntry { IsDirectory: true } entry) await b.OpenAsync(entry);
        else if (item.Tag is SftpEntry file) await OpenFileAsync(b, file);
    }

    /// <summary>
    /// Sans ouvreur, un fichier se télécharge dans Téléchargements. Sinon l'application l'ouvre.
    /// </summary>
    private async Task OpenFileAsync(SftpBrowser browser, SftpEntry file)
    {
        if (OpenFileRequested is { } open) open(browser, file, null);
        else await Download([file]);
    }

    private async void OnListKey(object sender, KeyEventArgs e)
    {
        if (_browser is not { } b) return;
        // Ctrl shortcuts are tried first so that Ctrl+C and the others do not reach the keys
        // below.
        if (HandleClipboardKey(e)) return;

        if (e.Key == Key.Back) { await b.UpAsync(); e.Handled = true; return; }
        if (e.Key == Key.Delete) { await Delete(); e.Handled = true; return; }
        if (e.Key == Key.F5) { await b.RefreshAsync(); e.Handled = true; return; }
        // With several rows selected, F2 renames the first.
        if (e.Key == Key.F2 && SelectedEntries.FirstOrDefault() is { } renameEntry) { await Rename(renameEntry); e.Handled = true; return; }
        // Three Enter cases: a single folder opens; a single file opens only if the parent row is
        // not selected as well; the parent row alone goes up.
        if (e.Key == Key.Enter && SelectedEntries is { Count: 1 } one && one[0] is { IsDirectory: true } folder) { await b.OpenAsync(folder); e.Handled = true; }
        else if (e.Key == Key.Enter && SelectedEntries is { Count: 1 } entry && entry[0] is { IsDirectory: false } file && List.SelectedItems.Count == 1)
        {
            await OpenFileAsync(b, file); e.Handled = true;
        }
        else if (e.Key == Key.Enter && List.SelectedItems is { Count: 1 } row && row[0] is SftpRow { Entry: null }) { await b.UpAsync(); e.Handled = true; }
    }

    /// <summary>Ctrl+C, Ctrl+X et Ctrl+V dans la liste. Renvoie vrai quand la touche a été prise en charge.</summary>
    private bool HandleClipboardKey(KeyEventArgs e)
    {
        // Only Ctrl on its own counts. Ctrl+Shift+C and the like are left to the list.
        if (Keyboard.Modifiers != ModifierKeys.Control || _browser is not { Status: SftpBrowser.State.Ready } browser) return false;

        switch (e.Key)
        {
            case Key.C when SelectedEntries.Count > 0:
                browser.CopyToClipboard(SelectedEntries);
                break;
            case Key.X when SelectedEntries.Count > 0:
                browser.CopyToClipboard(SelectedEntries, cut: true);
                break;
            case Key.V:
                browser.PasteAsync();
                break;
            default:
                return false;
        }
        e.Handled = true;
        return true;
    }

    private async void OnUpload(object sender, RoutedEventArgs e)
    {
        SftpBrowser? b = _browser;
        if (b is null) return;
        Microsoft.Win32.OpenFileDialog dlg = new() { Multiselect = true, Title = L.F("Envoyer vers %@", b.Path) };
        if (dlg.ShowDialog(Owner) == true) await b.UploadAsync(dlg.FileNames);
    }
    private async void OnDownload(object sender, RoutedEventArgs e) => await ChooseFolderAndDownload(SelectedEntries);
    private async Task ChooseFolderAndDownload(IReadOnlyList<SftpEntry> entries)
    {
        if (entries.Count == 0) return;
        Microsoft.Win32.OpenFolderDialog dlg = new()
        {
            Title = L.F("Télécharger %@", entries.Count == 1 ? entries[0].Name : L.F("%lld éléments", entries.Count)),
            InitialDirectory = SftpBrowser.DownloadsFolder()
        };
        if (dlg.ShowDialog(Owner) == true) await Download(entries, dlg.FolderName);
    }

    private async void OnNewFolder(object sender, RoutedEventArgs e) => await NewFolder();
    private async void OnNewFile(object sender, RoutedEventArgs e) => await NewFile();
    private async void OnDelete(object sender, RoutedEventArgs e) => await Delete();

    /// <summary>Télécharge les éléments, par défaut dans Téléchargements, puis l'annonce dans le bandeau.</summary>
    public async Task Download(IReadOnlyList<SftpEntry> entries, string? directory = null)
    {
        if (_browser is not { } b || entries.Count == 0) return;

        // Les chemins rendus sont ceux des fichiers réellement créés.
        IReadOnlyList<string> done = await b.DownloadAsync(entries, directory ?? SftpBrowser.DownloadsFolder());

        // Nothing was created, so there is no banner and LastDownload keeps its previous value.
        if (done.Count == 0) return;
        // Of several files, the last one created is kept for RevealLastDownload.
        LastDownload = done[^1];
        ShowMessage(L.F("Téléchargé dans %@ (marqué comme venant d'Internet).", Path.GetDirectoryName(done[^1]) ?? ""), retry: false, error: false);
    }

    private async Task NewFolder()
    {
        if (_browser is null) return;
        if (_browser.IsBucketList)
        {
            // Sur S3, un "dossier" à la racine est un bucket.
            if (Dialog.Ask(Owner, L.T("Nouveau bucket"), L.T("Nom du nouveau bucket (3 à 63 caractères : minuscules, chiffres, points et tirets) :"), "", L.T("Créer")) is { Length: > 0 } bucket)
                await _browser.MakeDirectoryAsync(bucket);
            return;
        }
        if (Dialog.Ask(Owner, L.T("Nouveau dossier"), L.F("Créer dans %@ :", _browser.Path), "", L.T("Créer")) is { Length: > 0 } name)
            await _browser.MakeDirectoryAsync(name);
    }

    private async Task NewFile()
    {
        if (_browser is null) return;
        if (Dialog.Ask(Owner, L.T("Nouveau fichier"), L.F("Créer un fichier vide dans %@ :", _browser.Path), "", L.T("Créer")) is { Length: > 0 } name)
            await _browser.CreateFileAsync(name);
    }

    private async Task Rename(SftpEntry entry)
    {
        if (_browser is null) return;
        // An empty name, or the same name as before, does nothing.
        if (Dialog.Ask(Owner, L.T("Renommer"), L.F("Nouveau nom pour « %@ » :", entry.Name), entry.Name, L.T("Renommer")) is { Length: > 0 } name && name != entry.Name)
            await _browser.RenameAsync(entry, name);
    }

    private async Task Delete()
    {
        if (_browser is not { } b || SelectedEntries is not { Count: > 0 } entries) return;
        if (b.IsBucketList) { await DeleteBuckets(entries); return; }
        string names = entries.Count == 1 ? $"« {entries[0].Name} »" : L.F("%lld éléments", entries.Count);
        if (Dialog.Confirm(Owner, L.T("Supprimer"), L.F("Supprimer %@ sur le serveur ? Les dossiers sont supprimés avec tout leur contenu.", names), L.T("Supprimer"), destructive: true))
            await b.DeleteAsync(entries);
    }

    private async Task DeleteBuckets(IReadOnlyList<SftpEntry> items)
    {
        if (_browser is null) return;
        // At most five names are listed, then "…". Example: seven buckets show five names and an
        // ellipsis.
        string names = string.Join(", ", items.Take(5).Select(e => e.Name)) + (items.Count > 5 ? "…" : "");
        string title = items.Count == 1 ? L.F("Supprimer le bucket « %@ » ?", items[0].Name) : L.F("Supprimer %lld buckets ?", items.Count);
        // Un bucket peut contenir des milliers d'objets. On avertit avant de le vider.
        if (await SheetAlert.ConfirmAsync(Owner, title, L.F("Tous les objets qu'ils contiennent sont supprimés avec eux. Cette action est définitive.\n\n%@", names), L.T("Supprimer les buckets"), destructive: true))
            await _browser.DeleteAsync(items);
    }

    /// <summary>Copie un lien présigné pour l'élément, pour le partager sans lui donner son identifiant.</summary>
    private async Task CopyPresignedLink(SftpEntry entry)
    {
        // A null duration means the dialog was cancelled.
        if (_browser is not { } b || await FileSessionPrompts.AskPresignDurationAsync(Owner, entry.Name) is not { } seconds) return;

        string? url = b.PresignedUrl(entry, seconds);
        if (url is null) { ShowMessage(L.F("Impossible de créer un lien présigné pour « %@ » (accès anonyme ?).", entry.Name), retry: false, error: true); return; }
        try { Clipboard.SetText(url); }
        catch (System.Runtime.InteropServices.COMException) { /* presse-papiers occupé, on l'expose tout de même */ }
        LastPresignedUrl = url;
    }

    /// <summary>Dernier lien présigné copié, pour un test sans passer par le presse-papiers du système.</summary>
    public string? LastPresignedUrl { get; private set; }

    /// <summary>Copie un lien présigné de l'objet désigné, pour un test qui ignore la sélection.</summary>
    public Task CopyPresignedLinkFor(string name)
        => _browser?.Entries.FirstOrDefault(e => e.Name == name) is { } entry ? CopyPresignedLink(entry) : Task.CompletedTask;

    /// <summary>Droits d'un ou plusieurs éléments : la case cochée donne l'état appliqué par Enregistrer.</summary>
    private async Task EditPermissions(IReadOnlyList<SftpEntry> entries)
    {
        if (_browser is not { SupportsPermissions: true } b || entries.Count == 0) return;
        // A null result means the sheet was cancelled.
        if (await PermissionsSheet.AskAsync(Owner, entries) is not var (modes, scope)) return;
        await b.SetPermissionsAsync(entries, modes, scope);
    }

    /// <summary>
    /// Ouvre le même panneau que le menu contextuel pour des noms donnés, sans passer par la sélection.
    /// </summary>
    public Task EditPermissionsFor(IReadOnlyList<string> names)
    {
        SftpBrowser? b = _browser;
        if (b is null) return Task.CompletedTask;
        return EditPermissions(b.Entries.Where(e => names.Contains(e.Name)).ToList());
    }

    /// <summary>
    /// Ouvre le menu des options sous son bouton.
    /// </summary>
    private void OnMore(object sender, RoutedEventArgs e)
    {
        FillMoreMenu();
        MoreMenu.PlacementTarget = MoreButton;
        MoreMenu.IsOpen = true;
    }


    /// <summary>
    /// Remplit le menu des options, dans l'apparence du panneau latéral, avec une coche pour les réglages actifs.
    /// </summary>
    private void FillMoreMenu()
    {
        // The menu is rebuilt on each opening so the check marks follow the current session.
        // Without a session, it stays empty.
        MoreMenu.Items.Clear();
        MoreMenu.Style = (Style)FindResource("Side.Menu");
        if (_browser is not { } b) return;

        MenuItem hidden = MenuEntry(L.T("Afficher les fichiers cachés"), check: b.ShowHidden);
        hidden.Click += (_, _) => { b.ShowHidden = !b.ShowHidden; Refresh(); };
        MoreMenu.Items.Add(hidden);

        if (!b.IsStandalone)
        {
            MenuItem follow = MenuEntry(L.T("Suivre le dossier du terminal"), check: b.FollowTerminal);
            if (b.TerminalFollowUnavailable)
            {
                follow.IsEnabled = false;
                follow.ToolTip = L.T("Ce serveur ne permet pas de suivre le dossier du terminal : il faut un serveur Linux.");
                follow.ShowingTipWhenDisabled();
            }
            follow.Click += (_, _) => b.FollowTerminal = !b.FollowTerminal;
            MoreMenu.Items.Add(follow);
        }

        MoreMenu.Items.Add(new Separator { Style = (Style)FindResource("Side.MenuSeparatorLine") });

        MenuItem copy = MenuEntry(b.IsObjectStorage ? L.T("Copier l'adresse s3://") : L.T("Copier le chemin"));
        copy.Click += (_, _) => { try { Clipboard.SetText(b.DisplayCurrentPath); } catch (System.Runtime.InteropServices.COMException) { /* presse-papiers occupé */ } };
        MoreMenu.Items.Add(copy);

        MenuItem reconnect = MenuEntry(L.T("Reconnecter"));
        reconnect.Click += async (_, _) => await Reconnect();
        MoreMenu.Items.Add(reconnect);
    }

    private MenuItem MenuEntry(string title, bool? check = null)
    {
        Grid header = new();
        header.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        if (check == true)
            // Un symbole plutôt que « ✓ », dont la police et la couleur ne suivent pas le reste du panneau.
            header.Children.Add(new SfSymbol { Symbol = "checkmark", Width = 9, Height = 7, Stretch = Stretch.Fill, Margin = new Thickness(-12, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center }.Themed(Shape.FillProperty, "Session.Text"));
        // Tag holds the checked state so MoreMenuEntries can report it.
        MenuItem item = new() { Header = header, Style = (Style)FindResource("Side.MenuItem"), Tag = check };
        AutomationProperties.SetName(item, title);
        return item;
    }

    /// <summary>Entrées du menu des options avec leur état, pour vérifier que les commandes existent et sont actives.</summary>
    public IReadOnlyList<string> MoreMenuEntries()
    {
        FillMoreMenu();
        return MoreMenu.Items.OfType<MenuItem>().Select(i => $"{AutomationProperties.GetName(i)} (actif : {i.IsEnabled}, coché : {i.Tag as bool? == true})").ToList();
    }

    // ⚙️ debug
    /// <summary>Ouvre le menu des options comme un clic sur son bouton, pour en contrôler le rendu.</summary>
    public void OpenMoreMenu() => OnMore(this, new RoutedEventArgs());

    // Menu contextuel

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        Menu.Items.Clear();
        // Marking the event handled stops an empty menu from opening while the session is not
        // ready.
        if (_browser is not { Status: SftpBrowser.State.Ready }) { e.Handled = true; return; }
        // Right-clicking an unselected row makes it the only selection. Right-clicking inside the
        // selection keeps it whole.
        if ((e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>() is { IsSelected: false } item)
        {
            List.SelectedItems.Clear();
            item.IsSelected = true;
        }
        List<SftpEntry>? entries = SelectedEntries;
        if (entries is { Count: 1 } && entries[0] is { IsDirectory: true } dir)
            Add(L.T("Ouvrir"), () => _browser.OpenAsync(dir));
        AddOpenEntries(entries);
        if (entries.Count > 0)
        {
            Add(L.T("Télécharger dans Téléchargements"), () => Download(entries));
            Add(L.T("Télécharger dans…"), () => ChooseFolderAndDownload(entries));
            ClipboardMenu(entries);
            if (entries.Count == 1) Add(L.T("Renommer…"), () => Rename(entries[0]), "F2");
            if (_browser.SupportsPermissions) Add(L.T("Droits…"), () => EditPermissions(entries));
            Add(_browser.IsObjectStorage ? L.T("Copier l'adresse s3://") : L.T("Copier le chemin"), () => { try { Clipboard.SetText(string.Join("\n", entries.Select(_browser.DisplayPath))); } catch (System.Runtime.InteropServices.COMException) { /* presse-papiers occupé */ } });
            // Le lien ne s'applique qu'à un seul objet. Sur une sélection multiple il n'y a pas de choix raisonnable.
            if (_browser.IsObjectStorage && entries is { Count: 1 } one && one[0] is { IsDirectory: false } linkTarget)
                Add(L.T("Copier un lien présigné…"), () => CopyPresignedLink(linkTarget));
            Menu.Items.Add(new Separator());
            Add(L.T("Supprimer…"), () => Delete(), "Suppr");
            Menu.Items.Add(new Separator());
        }
        else
        {
            ClipboardMenu(entries);
        }
        Add(L.T("Envoyer des fichiers ici…"), () => OnUpload(this, new RoutedEventArgs()));
        Add(_browser.IsBucketList ? L.T("Nouveau bucket…") : L.T("Nouveau dossier…"), () => NewFolder());
        if (!_browser.IsBucketList) Add(L.T("Nouveau fichier…"), () => NewFile());
        Add(L.T("Actualiser"), () => _browser.RefreshAsync(), "F5");

        // Couper, copier et coller, avec leurs raccourcis. Coller reste grisé quand il n'y a rien à coller.
        void ClipboardMenu(IReadOnlyList<SftpEntry> entries)
        {
            SftpBrowser browser = _browser;
            if (browser is null) return;

            if (entries.Count > 0)
            {
                Menu.Items.Add(new Separator());
                Add(L.T("Couper"), () => browser.CopyToClipboard(entries, cut: true), "Ctrl+X");
                Add(L.T("Copier"), () => browser.CopyToClipboard(entries), "Ctrl+C");
            }
            Add(L.T("Coller"), () => browser.PasteAsync(), "Ctrl+V");
            // Add has just appended this item, so it is the last one.
            MenuItem paste = (MenuItem)Menu.Items[^1];
            paste.IsEnabled = browser.CanPaste;
            Menu.Items.Add(new Separator());
        }
    }

    private void Add(string header, Action action, string? gesture = null)
    {
        MenuItem item = new() { Header = header, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => action();
        Menu.Items.Add(item);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (InternalDragOver(e)) return;
        bool fichiersChoisis = e.Data.GetDataPresent(DataFormats.FileDrop);
        // From outside, only file lists are accepted, and only when the session is ready.
        e.Effects = _browser?.Status == SftpBrowser.State.Ready && fichiersChoisis ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (InternalDrop(e)) return;
        bool notReady = _browser?.Status != SftpBrowser.State.Ready;
        if (notReady || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // A drop on a folder row uploads into that folder. Anywhere else, target stays null.
        string? target = (e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>()?.Tag is SftpEntry { IsDirectory: true } entry
            ? SftpPath.Join(_browser.Path, entry.Name) : null;
        await _browser.UploadAsync(paths, target);
    }

    /// <summary>Montre le dernier fichier téléchargé, sélectionné, dans l'Explorateur.</summary>
    public void RevealLastDownload()
    {
        // A file removed since the download is ignored.
        if (LastDownload is { } path && File.Exists(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path }, UseShellExecute = false });
    }

}
