/*
 * Builds the full-window sheet that edits one session: a row of type buttons at the top, then a
 * grouped form whose sections depend on the chosen protocol. The constructor takes the result of
 * `Clone` on the caller's session, and every field writes into that working copy through its
 * change handler. `Build` clears the whole form and regenerates it from the copy. Any change that
 * adds or removes rows (type, credential, toggles, gateway, program) therefore calls `Build`
 * again, often through the Dispatcher so the control raising the event is not torn down inside its
 * own handler. State that must outlive a rebuild is kept in fields: disclosure flags, the cached
 * RDP options and serial port list, and the last refused share. Save and "open without saving"
 * both go through `Collect`, which clones, trims and validates the copy and puts it in `Result`
 * before closing; Cancel closes without a `Result`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Priritro.Core;
using Priritro.Core.Rdp;
using Priritro.Core.S3;
using Priritro.Core.Sessions;
using Priritro.Core.Vnc;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Serial;
using SheetParts = Priritro.App.UI.Sheets.SheetParts;
using SheetInput = Priritro.App.UI.Sheets.SheetInput;
using PlusSheet = Priritro.App.UI.Sheets.PlusSheet;
using SheetSizing = Priritro.App.UI.Sheets.SheetSizes;
using Priritro.Core.Macros;

namespace Priritro.App.UI;

/// <summary>La fiche d'une session, en pleine fenêtre : la grille d'abord, les variantes
/// selon le protocole ensuite - comme la table qui suit le choix du type.</summary>
// Chaque protocole a sa propre grille ; les regrouper éparpillerait la saisie.
#pragma warning disable CA1502, CA1506
public partial class SessionEditor : SheetContent
{
    /// <summary>
    /// Heights for rows that hold a button or menu next to the value, a little taller than the 36
    /// used by plain rows.
    /// </summary>
    private const double PasswordRowHeight = 38;
    private const double IconRowHeight = 39;
    private const double FolderRowHeight = 38;
    private const double KeyRowHeight = 39;

    /// <summary>
    /// The working copy that every field edits. `Collect` clones it again, so a failed save leaves
    /// editing going on on this object.
    /// </summary>
    private readonly Session _session;
    /// <summary>
    /// Feeds the credential picker, and supplies the username shown as placeholder when a
    /// credential is chosen.
    /// </summary>
    private readonly CredentialStore _credentials;
    /// <summary>
    /// Folder paths offered by the "Existant" menu, copied into a list once at construction.
    /// </summary>
    private readonly IReadOnlyList<string> _folders;
    /// <summary>
    /// Drives the Save button label, whether "Ouvrir sans enregistrer" is shown, and the automatic
    /// opening after a first save.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// When non-null, the folder row shows this text read-only instead of the editable folder
    /// field.
    /// </summary>
    private readonly string? _teamPlace;
    /// <summary>
    /// Lazily filled by `SerialPortList`; reset by "Actualiser la liste" so the next menu opening
    /// reads the ports again.
    /// </summary>
    private IReadOnlyList<SerialPortInfo>? _serialPorts;
    /// <summary>
    /// Lazily filled by the `Rdp` property and kept across rebuilds, so RDP toggles accumulate here
    /// and reach the session only through `CollectRdp`.
    /// </summary>
    private RdpOptions? _rdp;
    /// <summary>
    /// Null until the first RDP build, which sets it from whether enterprise options are already in
    /// use; after that only the disclosure button changes it.
    /// </summary>
    private bool? _enterpriseOpen;
    /// <summary>
    /// The last folder that the share check refused; its warning stays under the list until the
    /// next add or removal clears it.
    /// </summary>
    private string? _refusedShare;
    /// <summary>
    /// Whether the SSH "Avancé" rows are expanded; kept across rebuilds and type changes.
    /// </summary>
    private bool _advancedOpen;
    /// <summary>
    /// Set only after `Collect` succeeds, just before `Close(true)`; stays null on cancel.
    /// </summary>
    public Session? Result { get; private set; }
    /// <summary>
    /// True when the user asked to open the collected session without storing it.
    /// </summary>
    public bool OpenOnly { get; private set; }

    /// <summary>
    /// One button per session type, filled once by `BuildTypeBar` and repainted by `PaintTypes`.
    /// </summary>
    private readonly Dictionary<SessionType, Border> _typeButtons = [];

    // La grille : étiquettes à gauche, champs à droite, regroupées par sections. On
    // garde le cadre arrondi et le titre de page.
    private readonly GroupedForm _form = new()
    {
        Margin = new Thickness(28, 0, 28, 16),
        FirstSectionSpacing = 20.5,
        SectionSpacing = 30.5,
        HeaderSpacing = 9.5,
        BorderInFirstRow = true
    };

    /// <summary>Les fournisseurs proposés par « Remplir selon… » : point d'accès, région,
    /// https, port et adressage des buckets.</summary>
    internal static readonly (string Name, string Host, string Region, bool Secure, int Port, S3Addressing Addressing)[] S3Presets =
    [
        ("Amazon S3", "s3.amazonaws.com", "us-east-1", true, 443, S3Addressing.Auto),
        ("MinIO ou NAS sur le réseau local", "", "us-east-1", false, 9000, S3Addressing.Path),
        ("Cloudflare R2 (remplacer ID_DU_COMPTE)", "ID_DU_COMPTE.r2.cloudflarestorage.com", "auto", true, 443, S3Addressing.Path),
        ("Backblaze B2", "s3.eu-central-003.backblazeb2.com", "eu-central-003", true, 443, S3Addressing.Path),
        ("Wasabi", "s3.eu-central-1.wasabisys.com", "eu-central-1", true, 443, S3Addressing.Path),
        ("DigitalOcean Spaces", "fra1.digitaloceanspaces.com", "fra1", true, 443, S3Addressing.VirtualHosted),
        ("Scaleway Object Storage", "s3.fr-par.scw.cloud", "fr-par", true, 443, S3Addressing.Path),
        ("OVHcloud Object Storage", "s3.gra.io.cloud.ovh.net", "gra", true, 443, S3Addressing.Path)
    ];

    /// <summary>Le symbole d'un type de session.</summary>
    internal static string Symbol(SessionType type) => SessionIcons.Symbol(type);

    /// <summary>La teinte du symbole : celle de l'icône, ou la couleur du type.</summary>
    internal static System.Windows.Media.Color Tint(SessionType type) => SessionIcons.Tint(type);

    /// <summary>
    /// `folders` and `credentials` feed the folder menu and credential picker; `teamPlace` switches
    /// the folder row to read-only.
    /// </summary>
    public SessionEditor(Window owner, Session session,
        IEnumerable<string> folders, CredentialStore credentials, string? teamPlace = null)
    {
        _teamPlace = teamPlace;
        Owner = owner;
        // Edits go to the object returned by `Clone`, never to the caller's `session`; the caller
        // only receives `Result`.
        _session = session.Clone();
        _credentials = credentials;
        // Materialised once, so the folder menu keeps the same entries across every rebuild.
        _folders = [.. folders];
        // With a main-window owner, "new" means the store has no session with this id. Otherwise
        // it falls back to a guess: an empty host and a session never used.
        _isNew = owner is MainWindow w
            ? w.Store.Get(session.Id) == null
            : session.Host.Length == 0 && session.LastUsed == null;

        InitializeComponent();
        SheetSize = SheetSizes.SessionEditor;
        Title = L.T("Paramètres de la session");
        HeaderText.Text = Title;
        // A new session confirms with "OK" rather than "Enregistrer".
        SaveButton.Content = _isNew ? L.T("OK") : L.T("Enregistrer");
        CancelButtonControl.Content = L.T("Annuler");
        OpenWithoutSaving.Content = L.T("Ouvrir sans enregistrer");
        // Opening without saving is offered only for sessions that already exist.
        OpenWithoutSaving.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
        DefaultButton = SaveButton;
        CancelButton = CancelButtonControl;
        // The form object stays the same for the sheet's life; `Build` only replaces its children.
        FormScroll.Content = _form;

        // The type bar is built once; selecting a type repaints it instead of recreating it.
        BuildTypeBar();
        // The first `Build` also sets `InitialFocus`; later rebuilds leave it as it is.
        Build();
        // L'icône réglée depuis l'onglet Plus apparaît sans rouvrir la fiche.
        PlusLicense.Watch(this, () => { if (_plusShown != PlusLicense.IsPlus) Build(); });
    }

    /// <summary>La largeur, la hauteur et le recentrage horizontal du symbole de chaque
    /// type. Une ligne pour les voir toutes et les harmoniser d'un coup d'œil.</summary>
    private static (double w, double h, double dy) TypeIconSize(SessionType type) => type switch
    {
        SessionType.Ssh => (24, 18, 0),
        SessionType.Telnet => (20, 20, 0),
        SessionType.Rdp => (23.5, 20, 0),
        SessionType.Vnc => (24.5, 20, 0),
        SessionType.Mosh => (26.5, 18.5, 2.25),
        SessionType.Ftp => (22, 18, 0),
        SessionType.S3 => (20.5, 21.5, 0),
        SessionType.Serial => (6.5, 22.5, 0),
        SessionType.UserCommand => (23, 18, 0),
        SessionType.Sftp => (21, 18.5, 0),
        SessionType.Browser => (20, 20, 0),
        _ => (22, 22, 0),
    };

    /// <summary>
    /// Adds one button per `SessionType` value, in enum declaration order, then marks the session's
    /// current type.
    /// </summary>
    private void BuildTypeBar()
    {
        foreach (var type in Enum.GetValues<SessionType>())
        {
            // `dy` is doubled into the left margin because the icon is centred. For Mosh, dy 2.25
            // gives a left margin of 4.5, which moves its centre 2.25 to the right.
            var (iw, ih, dy) = TypeIconSize(type);
            var icon = new SfSymbol
            {
                Symbol = Symbol(type), Width = iw, Height = ih,
                Gradient = true, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2 * dy, 0, 0, 1),
            }.Themed(SfSymbol.TintProperty, SessionIcons.TintKey(type));
            // Icon on top and label underneath, stacked and centred vertically in the fixed 56×64
            // button.
            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    // Le symbole seul dans un rectangle de hauteur fixe : tous les types
                    // se centrent à l'identique.
                    new Grid { Height = 24, Children = { icon } },
                    new TextBlock
                    {
                        Text = SessionTypeInfo.Label(type),
                        FontSize = Typo.Subheadline,
                        Margin = new Thickness(0, 4, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextWrapping = TextWrapping.NoWrap,
                        Foreground = Priritro.App.UI.Sheets.SheetParts.Label
                    }
                }
            };
            // A `Border` acts as the button. Its `Name`, such as "TypeSsh", identifies it, and its
            // brushes are set by `PaintTypes`.
            var button = new Border
            {
                Width = 56, Height = 64, CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1), Child = stack,
                Margin = new Thickness(2, 0, 2, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Name = "Type" + type,
                Focusable = true, FocusVisualStyle = null,
                Cursor = Cursors.Arrow
            };
            // Gives screen readers the type label, since the visual content is a symbol plus text
            // inside a border.
            System.Windows.Automation.AutomationProperties.SetName(button, SessionTypeInfo.Label(type));
            // Types not yet supported on Windows stay selectable; only a tooltip explains that
            // they cannot open.
            if (!SessionTypeInfo.IsAvailableOnWindows(type))
                button.ToolTip = L.F("Les sessions %@ ne s'ouvrent pas encore sous Windows.", SessionTypeInfo.Label(type));
            // Selection happens on mouse button release, not on press.
            button.MouseLeftButtonUp += (_, _) => SelectType(type);
            // From the keyboard only Space selects; every other key is left unhandled.
            button.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Space) { SelectType(type); e.Handled = true; }
            };
            // Keyed by type, so `PaintTypes` can find the button to highlight.
            _typeButtons[type] = button;
            TypeBar.Children.Add(button);
        }
        // Marks the session's current type before the first `Build`.
        PaintTypes();
    }

    /// <summary>
    /// Highlights only the button of `_session.Type` and clears every other one.
    /// </summary>
    private void PaintTypes()
    {
        foreach (var (type, button) in _typeButtons)
            if (type == _session.Type)
            {
                // La pastille du type choisi : fond adouci et trait de la teinte de la fiche.
                button.SetResourceReference(Border.BackgroundProperty, "Mac.SheetSelectedSoft");
                // Resource references rather than fixed brushes, so the highlight follows a theme
                // change while the sheet is open.
                button.SetResourceReference(Border.BorderBrushProperty, "Mac.SheetTint");
            }
            else
            {
                // Local values replace the resource references left by an earlier selection.
                button.Background = System.Windows.Media.Brushes.Transparent;
                button.BorderBrush = System.Windows.Media.Brushes.Transparent;
            }
    }

    /// <summary>
    /// Changes the protocol and rebuilds the form. Field values already typed, such as host or
    /// username, carry over unchanged.
    /// </summary>
    public void SelectType(SessionType type)
    {
        // The port follows the type only while it still equals the old type's default. A port the
        // user changed to another value is kept when switching types.
        if (_session.Port == SessionTypeInfo.DefaultPort(_session.Type))
            _session.Port = SessionTypeInfo.DefaultPort(type);
        // The type is assigned after the port test, because that test needs the old type's
        // default.
        _session.Type = type;
        PaintTypes();
        // A full rebuild, since each type has its own sections and rows.
        Build();
    }

    /// <summary>Le formulaire du type choisi : la grille d'abord, les variantes ensuite,
    /// regroupées par sections.</summary>
    private void Build()
    {
        // Every row, and any state held only in a control, disappears here; anything that must
        // survive is kept in fields or in `_session`.
        _form.Children.Clear();
        // A rebuild always hides a message left by a failed `Collect`.
        ErrorText.Visibility = Visibility.Collapsed;
        var type = _session.Type;
        // Null when no credential is chosen or when `Get` finds none for the id; this value
        // decides the username field state and the RDP domain row.
        var credential = _credentials.Get(_session.CredentialId);

        // The "Connexion" section depends on the type. A user command has one field, a browser has
        // an address, S3 has its own rows, serial has device and speed, and the rest share host,
        // port, user and password.
        _form.Section(L.T("Connexion"));
        if (type == SessionType.UserCommand)
        {
            // A user-command session only has a command. It uses the same `Ssh.RemoteCommand`
            // field as SSH's "Commande à la connexion" row.
            _form.Row(L.T("Commande"),
                Text(_session.Ssh.RemoteCommand, v => _session.Ssh.RemoteCommand = v,
                    L.T("vide = shell interactif, ex. htop"), "CommandBox"), 36);
        }
        else if (type == SessionType.Browser)
        {
            BrowserConnection();
        }
        else if (!S3ConnectionRows(type, credential))
        {
            // Reached only when `S3ConnectionRows` returned false, meaning the type is not S3.
            if (type == SessionType.Serial)
            {
                // For serial sessions `Host` holds the device and `Port` holds the speed.
                SerialRows();
            }
            else
            {
                // `refresh: true`, because a non-blank host is what enables Save (see `IsValid`).
                _form.Row(L.T("Hôte"),
                    Text(_session.Host, v => _session.Host = v, L.T("nom ou adresse IP"), "HostBox", true), 36);
                _form.Row(L.T("Port"), Port(), 36);
                // When a credential is chosen, the field shows its username as placeholder and is
                // disabled; `_session.Username` keeps whatever it held.
                var user = Text(_session.Username, v => _session.Username = v,
                    credential?.Username ?? UserPrompt(type), "UserBox");
                user.IsEnabled = credential == null;
                _form.Row(L.T("Utilisateur"), user, 36);
                // Telnet gets no credential row; the plaintext warning takes its place.
                if (type != SessionType.Telnet)
                {
                    // The password row shows the credential picker, not a password field.
                    _form.Row(type == SessionType.S3 ? L.T("Clé secrète") : L.T("Mot de passe"), CredentialPicker(), PasswordRowHeight);
                }
                else
                {
                    TelnetWarning();
                }
            }
        }

        // Added after the connection rows, so the note appears in the same section.
        if (!SessionTypeInfo.IsAvailableOnWindows(type))
            _form.Children.Add(new TextBlock
            {
                Text = L.F("Les sessions %@ ne s'ouvrent pas encore sous Windows.", SessionTypeInfo.Label(type)),
                FontSize = Typo.Subheadline,
                Foreground = SheetParts.Secondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(16, 6, 16, 0)
            });

        // Name, icon and folder are shared by every type.
        _form.Section(L.T("Session"));
        // The placeholder shows the display name used when the name stays empty.
        _form.Row(L.T("Nom"),
            Text(_session.Name, v => _session.Name = v, _session.DisplayName, "NameBox"), 36);
        // L'icône est un attribut de la session, comme son nom et son dossier.
        _form.Row(L.T("Icône"), IconRow(), IconRowHeight);
        // Without `_teamPlace` the folder is editable; with it, the shared place is shown as plain
        // text.
        if (_teamPlace == null)
        {
            _form.Row(L.T("Dossier"), FolderRow(), FolderRowHeight);
        }
        else
        {
            // Le dossier partagé est affiché, jamais saisi.
            var place = SheetParts.Text(_teamPlace, null, SheetParts.Secondary);
            // Right-aligned, where the value sits in other rows.
            place.HorizontalAlignment = HorizontalAlignment.Right;
            // An accessible name for a label that would otherwise be read only as its text.
            AutomationProperties.SetName(place, L.T("Dossier partagé"));
            // Row label and content both name the shared place; there is no input here.
            _form.Row(L.T("Dossier partagé"), place, 36);
        }
        // SSH, Mosh and SFTP share agent forwarding, key and jump host. X11, the login command and
        // the advanced rows are for SSH only.
        if (type is SessionType.Ssh or SessionType.Mosh or SessionType.Sftp)
        {
            _form.Section(L.T("Options"));
            // `AgentForwarding` is set as soon as the switch changes.
            _form.Row(L.T("Transférer l'agent SSH (-A)"), Switch(_session.Ssh.AgentForwarding, v => _session.Ssh.AgentForwarding = v, "AgentBox"), 36);
            // X11 forwarding is shown for SSH only.
            if (type == SessionType.Ssh)
                _form.Row(L.T("X11 forwarding (-Y)"), Switch(_session.Ssh.X11Forwarding, v => _session.Ssh.X11Forwarding = v, "X11Box"), 36);
            // Key path field with a menu of key pairs from ~/.ssh.
            _form.Row(L.T("Clé privée"), KeyRow(), KeyRowHeight);
            // The jump host is stored in `Ssh.JumpHost`; RDP and VNC reuse the same field as their
            // SSH gateway.
            _form.Row(L.T("Rebond (ProxyJump)"),
                Text(_session.Ssh.JumpHost, v => _session.Ssh.JumpHost = v, "user@bastion:22", "JumpBox"), 36);
            // SSH adds the login command and the advanced disclosure.
            if (type == SessionType.Ssh)
            {
                // Same `Ssh.RemoteCommand` that a user-command session edits.
                _form.Row(L.T("Commande à la connexion"),
                    Text(_session.Ssh.RemoteCommand, v => _session.Ssh.RemoteCommand = v, L.T("facultatif"), "CommandBox"), 36);
                // The chevron button flips `_advancedOpen` and rebuilds.
                _form.Row(L.T("Avancé"), Disclosure(), 36);
                // The advanced rows exist only while expanded; collapsing keeps their values in
                // `_session`.
                if (_advancedOpen)
                {
                    // Compression is stored in `Ssh.Compression`.
                    _form.Row(L.T("Compression (-C)"), Switch(_session.Ssh.Compression, v => _session.Ssh.Compression = v, "CompressionBox"), 36);
                    // The label is computed now from `KeepAliveSeconds`; the stepper rebuilds the
                    // form, which recomputes it.
                    _form.Row(KeepAliveText(), Stepper(), 36);
                    // Extra ssh arguments are stored in `Ssh.ExtraArguments` and trimmed in
                    // `Collect`.
                    _form.Row(L.T("Options ssh"),
                        Text(_session.Ssh.ExtraArguments, v => _session.Ssh.ExtraArguments = v, "-o StrictHostKeyChecking=accept-new", "ExtraBox"), 36);
                }
            }
        }
        // Adds a section only for FTP; every other type returns at once.
        FtpOptionsSection(type);

        // RDP sections use `credential` to decide whether a domain row is shown.
        if (type == SessionType.Rdp)
            RdpSections(credential);

        // VNC options follow after the shared session section.
        if (type == SessionType.Vnc)
            VncSections();

        // Last section; it adds nothing unless the type supports a startup macro and the owner is
        // the main window.
        StartupMacroSection(type);

        // The host may be empty after a type change, so Save's state is recomputed on every build.
        RefreshValidity();
        // `??=` keeps the first target. Serial, browser and S3 fields are also named "HostBox", so
        // they receive focus too.
        InitialFocus ??= FindByName(type == SessionType.UserCommand ? "CommandBox" : "HostBox");
    }

    /// <summary>La connexion S3 : fournisseur, point d'accès, chiffrement, région,
    /// adressage, bucket et clés. Faux pour tout autre type.</summary>
    private bool S3ConnectionRows(SessionType type, Credential? credential)
    {
        // Returning false sends `Build` to the generic rows. True means every S3 connection row,
        // the warning included, has been drawn.
        if (type != SessionType.S3) return false;
        // The S3 options are read once per build; each edit changes this object and `Save` writes
        // all of it back to the session.
        var s3 = SessionFileOptions.S3(_session);
        // Called after every edit, so the session always carries the latest S3 options.
        void Save() => SessionFileOptions.SetS3(_session, s3);

        // The menu is built on each click. A preset overwrites host, port, region, https and
        // addressing, then rebuilds so every field shows the new values.
        ContextMenu Presets() => SheetParts.Menu([.. S3Presets.Select(p => (L.T(p.Name), (Action?)(() =>
        {
            _session.Host = p.Host;
            _session.Port = p.Port;
            s3.Region = p.Region;
            s3.Secure = p.Secure;
            s3.Addressing = p.Addressing;
            Save();
            // Deferred, because the menu's click handler is still running.
            Dispatcher.BeginInvoke(Build);
        }), true))]);

        // An empty `Border` takes the field side of `Beside`, so the button sits at the right
        // edge.
        _form.Row(L.T("Fournisseur"), Beside(new Border(), PullDown(L.T("Remplir selon…"), Presets, "S3Presets")), 38);
        // The endpoint is stored in `Host`, with `refresh` so Save follows whether it is blank.
        _form.Row(L.T("Point d'accès"),
            Text(_session.Host, v => _session.Host = v, L.T("s3.amazonaws.com, minio.local…"), "HostBox", true), 36);
        // Same digits-only port field as other types.
        _form.Row(L.T("Port"), Port(), 36);
        // Switching https rebuilds the form, which adds or removes the plaintext warning.
        _form.Row(L.T("Connexion chiffrée (https)"), Switch(s3.Secure, secure =>
        {
            s3.Secure = secure;
            // Le port standard suit le choix ; un port personnalisé reste tel quel.
            if (_session.Port is 80 or 443)
                _session.Port = secure ? 443 : 80;
            Save();
            // Deferred, because the switch's own event is still running.
            Dispatcher.BeginInvoke(Build);
        }, "SecureBox"), 36);
        // The stored region is trimmed on each keystroke; the text box itself keeps what was
        // typed.
        _form.Row(L.T("Région"),
            Text(s3.Region, v => { s3.Region = v.Trim(); Save(); }, "us-east-1, eu-west-3, fr-par…", "RegionBox"), 36);

        // Built here rather than with `Popup<T>` so each item carries its `S3Addressing` in `Tag`.
        var addressing = new ComboBox
        {
            Style = (Style)FindResource("Sheet.PopUp"),
            Name = "AddressingBox",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Items follow enum declaration order. The `(int)` index below therefore assumes the enum
        // values are numbered from 0 in that order.
        foreach (var mode in Enum.GetValues<S3Addressing>())
            addressing.Items.Add(new ComboBoxItem { Content = S3AddressingInfo.Label(mode), Tag = mode });
        // Set before the handler is attached, so the initial selection does not trigger a save.
        addressing.SelectedIndex = (int)s3.Addressing;
        addressing.SelectionChanged += (_, _) =>
        {
            // The pattern ignores a selection without an `S3Addressing` tag.
            if (addressing.SelectedItem is ComboBoxItem { Tag: S3Addressing chosen })
            {
                s3.Addressing = chosen;
                Save();
            }
        };
        // Accessible name for the drop-down, matching its row label.
        AutomationProperties.SetName(addressing, L.T("Adressage des buckets"));
        _form.Row(L.T("Adressage des buckets"), addressing, 36);
        // An empty bucket is a valid value; the placeholder says it lists the buckets instead.
        _form.Row(L.T("Bucket à ouvrir"),
            Text(s3.Bucket, v => { s3.Bucket = v.Trim(); Save(); }, L.T("facultatif - vide : la liste des buckets"), "BucketBox"), 36);

        // The access key is stored in `Username`. With a credential chosen, its username is shown
        // and the field is disabled, as for the generic rows.
        var user = Text(_session.Username, v => _session.Username = v,
            credential?.Username ?? UserPrompt(SessionType.S3), "UserBox");
        user.IsEnabled = credential == null;
        _form.Row(L.T("Clé d'accès"), user, 36);
        // The secret key comes only from the credential picker.
        _form.Row(L.T("Clé secrète"), CredentialPicker(), PasswordRowHeight);

        // Present only while https is off; the https switch rebuilds to add or remove it.
        if (!s3.Secure)
        {
            var warning = new DockPanel
            {
                Name = "HttpWarning",
                Margin = new Thickness(16, 6, 16, 0)
            };
            var icon = new SfSymbol
            {
                Symbol = "exclamationmark.triangle.fill",
                Width = 12, Height = 11,
                Margin = new Thickness(0, 1, 6, 0),
                VerticalAlignment = VerticalAlignment.Top
            }.Themed(SfSymbol.TintProperty, "Sys.Orange");
            // The icon docks left and the text fills the rest, wrapping beside it.
            DockPanel.SetDock(icon, Dock.Left);
            warning.Children.Add(icon);
            warning.Children.Add(new TextBlock
            {
                FontSize = Typo.Subheadline,
                TextWrapping = TextWrapping.Wrap,
                Text = L.T("Sans https, les données et les requêtes circulent en clair : à réserver à un réseau de confiance (et Priritro ne l'accepte que vers une adresse IP locale ou un nom en .local).")
            }.Themed(TextBlock.ForegroundProperty, "Sys.OrangeBrush"));
            // Added straight to the form's children, outside any row, like the unavailable-type
            // note.
            _form.Children.Add(warning);
        }
        // Writes the options back even without edits, so the session holds S3 options from the
        // first build.
        Save();
        // Tells `Build` that the connection rows are done.
        return true;
    }

    /// <summary>L'option FTPS d'une session FTP.</summary>
    private void FtpOptionsSection(SessionType type)
    {
        // Only FTP has this section.
        if (type != SessionType.Ftp) return;
        _form.Section(L.T("Options"));
        // FTPS is stored in the session through `SetFtpSecure` on every toggle.
        _form.Row(L.T("Chiffrer la connexion (FTPS)"),
            Switch(SessionFileOptions.FtpSecure(_session), v => SessionFileOptions.SetFtpSecure(_session, v), "FtpsBox"), 36);
    }

    /// <summary>
    /// Returns null both when no element has the name and when the match cannot take focus.
    /// </summary>
    private IInputElement? FindByName(string name) => LogicalSearch(_form, name) as IInputElement;

    /// <summary>Le nœud qui porte ce nom, cherché dans l'arbre logique.</summary>
    private static DependencyObject? LogicalSearch(DependencyObject node, string name)
    {
        // Depth-first and parent before children; the first element with the name wins.
        if (node is FrameworkElement { Name: var n } && n == name) return node;
        // Logical children can include plain content objects such as strings, hence the
        // `DependencyObject` test.
        foreach (var child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject d && LogicalSearch(d, name) is { } found)
                return found;
        // Null after the whole subtree has been searched without a match.
        return null;
    }

    /// <summary>Ce que le champ utilisateur invite à faire quand il reste vide, selon le
    /// type de session.</summary>
    private static string UserPrompt(SessionType type) => type switch
    {
        SessionType.Ftp => L.T("vide = anonyme"),
        SessionType.S3 => L.T("vide = accès anonyme"),
        SessionType.Rdp or SessionType.Vnc => L.T("demandé à la connexion"),
        SessionType.Telnet => L.T("facultatif"),
        _ => L.T("vide = selon ~/.ssh/config")
    };

    /// <summary>
    /// A user command needs no host. Every other type, serial and browser included, needs a host
    /// that is not blank after trimming.
    /// </summary>
    private bool IsValid => _session.Type == SessionType.UserCommand || _session.Host.Trim().Length > 0;

    /// <summary>
    /// Called from host-like fields on each keystroke and at the end of `Build`.
    /// </summary>
    private void RefreshValidity() => SaveButton.IsEnabled = IsValid;

    /// <summary>Un champ de texte de la grille : chaque frappe met la session à jour et
    /// efface l'erreur ; <paramref name="refresh"/> revérifie le bouton d'enregistrement.</summary>
    private Grid Text(string value, Action<string> set, string placeholder, string name, bool refresh = false)
    {
        // `Field` returns the row content and its inner text box.
        var (grid, box) = GroupedForm.Field(value, placeholder, name);
        // Each keystroke writes the raw text. Trimming is left to `Collect`, except where the
        // setter trims.
        box.TextChanged += (_, _) =>
        {
            set(box.Text);
            // Only fields passed `refresh: true`, the host-like ones, re-evaluate Save.
            if (refresh) RefreshValidity();
            // Any edit hides the last error, which may no longer apply.
            ErrorText.Visibility = Visibility.Collapsed;
        };
        return grid;
    }

    private Grid Port()
    {
        // The port is shown in invariant culture, so no group separators appear.
        var (grid, box) = GroupedForm.Field(_session.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "PortBox");
        // Restricts typing to digits.
        SheetInput.DigitsOnly(box);
        box.TextChanged += (_, _) =>
        {
            // `NumberStyles.None` accepts digits only. "8080" gives 8080; an empty box or a number
            // too big for `int` gives -1, which `Collect` rejects as out of range.
            _session.Port = int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) ? port : -1;
            // A port edit hides the last error.
            ErrorText.Visibility = Visibility.Collapsed;
        };
        return grid;
    }

    /// <summary>L'interrupteur de droite, collé au bord de la ligne.</summary>
    private CheckBox Switch(bool value, Action<bool> set, string name)
    {
        // `IsChecked` is set before the handlers below are attached, so creating the switch never
        // calls `set`.
        var toggle = new CheckBox
        {
            IsChecked = value,
            Style = (Style)FindResource("Sheet.Switch"),
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // `set` runs only when the state actually changes, with the new value.
        toggle.Checked += (_, _) => set(true);
        toggle.Unchecked += (_, _) => set(false);
        return toggle;
    }

    /// <summary>Le menu déroulant des identifiants + son bouton Gérer. Les identifiants se
    /// gèrent dans leur propre fenêtre, jamais ici.</summary>
    private FrameworkElement CredentialPicker()
    {
        // The first entry, "Aucun", carries a null credential; choosing it clears `CredentialId`.
        var items = new List<CredentialChoice> { new(null, L.T("Aucun")) };
        // One entry per stored credential, shown by its label.
        items.AddRange(_credentials.Credentials.Select(c => new CredentialChoice(c, c.Label)));
        var combo = new ComboBox
        {
            Style = (Style)FindResource("Sheet.PopUp"),
            ItemsSource = items,
            Name = "CredentialBox",
            HorizontalAlignment = HorizontalAlignment.Right,
            SelectedItem = items.FirstOrDefault(c => c.Credential?.Id == _session.CredentialId) ?? items[0]
        };
        // A change of credential rebuilds the form, because it changes the username field and, for
        // RDP, the domain row.
        combo.SelectionChanged += (_, _) =>
        {
            var id = (combo.SelectedItem as CredentialChoice)?.Credential?.Id;
            // Selecting the credential already in use does nothing and triggers no rebuild.
            if (id == _session.CredentialId) return;
            _session.CredentialId = id;
            // Reconstruire le formulaire détruirait le ComboBox au beau milieu de sa
            // propre gestion d'événement : on reconstruit juste après.
            Dispatcher.BeginInvoke(Build);
        };
        // Credentials are managed in their own window; nothing is edited here.
        var manage = SheetParts.Button(L.T("Gérer…"), null, "ManageCredentials");
        manage.Margin = new Thickness(12, 0, 0, 0);
        manage.Click += async (_, _) =>
        {
            // Waits for that window to close, then rebuilds, so the list and the username
            // placeholder reflect any changes.
            await new CredentialsWindow(Owner, _credentials).ShowAsync();
            Build();
        };
        // Drop-down and "Gérer…" button side by side, right-aligned in the value column.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { combo, manage }
        };
    }

    /// <summary>Le réglage de l'icône. « Par défaut » laisse Priritro la donner à la
    /// session selon son type ; « Choisir… » ouvre le sélecteur sous le bouton. L'icône
    /// déjà réglée reste visible même sans Priritro+ : le verrou est sur le changement,
    /// pas sur ce qu'on a.</summary>
    private bool _plusShown;

    /// <summary>
    /// The preview, then "Choisir…" (or a license button), then "Par défaut". The popup hangs under
    /// "Choisir…".
    /// </summary>
    private FrameworkElement IconRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // A live preview of the session's icon and tint, updated by `Reflect`.
        var symbol = new SessionSymbol
        {
            Width = 16, Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "SessionIcon"
        };
        row.Children.Add(symbol);
        // Created even without the license, since the popup is anchored to it.
        var choose = SheetParts.Button(L.T("Choisir…"), null, "ChooseIcon");
        choose.Margin = new Thickness(12, 0, 0, 0);
        // Sans Priritro+, un bouton mène à la fiche de la licence à la place de « Choisir… ».
        _plusShown = PlusLicense.IsPlus;
        // `_plusShown` records the license state seen at this build; the constructor's watcher
        // rebuilds only when `PlusLicense.IsPlus` no longer matches it.
        if (_plusShown)
        {
            row.Children.Add(choose);
        }
        else
        {
            // Without the license this button opens the license sheet instead of the picker.
            var plus = SheetParts.Button(L.T("Avec Priritro+"), null, "ChooseIconPlus");
            plus.Margin = new Thickness(12, 0, 0, 0);
            plus.ToolTip = L.T("Choisir l'icône de chaque session fait partie d'Priritro+, la licence qui soutient l'auteur.");
            // Opens only when the sheet has an owner window.
            plus.Click += (_, _) => { if (Owner is { } w) PlusSheet.Open(w); };
            row.Children.Add(plus);
        }
        // Clears the custom icon and tint; `Reflect` hides it while neither is set.
        var reset = SheetParts.Button(L.T("Par défaut"), null, "DefaultIcon");
        reset.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(reset);
        // Anchored under "Choisir…" and shifted 150 to the left. It closes on an outside click and
        // fades when shown.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = choose,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            HorizontalOffset = -150
        };
        // Kept in the row, so each `Build` drops the old popup with its row.
        row.Children.Add(popup);
        // Refreshes the preview and the reset button. If the picker is open, it rebuilds the
        // picker so highlights and tints match, then moves focus to the named choice.
        void Reflect(string? focus)
        {
            // `SessionIcons` falls back to the type's default when no icon is set.
            symbol.Symbol = SessionIcons.Symbol(_session);
            symbol.SetResourceReference(SessionSymbol.TintProperty, SessionIcons.TintKey(_session));
            // "Par défaut" is shown only while an icon or a tint is set.
            reset.Visibility = _session.Icon == null && _session.IconTint == null
                ? Visibility.Collapsed : Visibility.Visible;
            // A closed picker is left alone; the next "Choisir…" builds a fresh one.
            if (!popup.IsOpen) return;
            // Picker content is rebuilt because it paints the current icon and tint only when
            // created.
            popup.Child = IconPicker(Reflect);
            // The new buttons exist only after this pass, so focus is set through a deferred call.
            if (focus != null)
                _ = popup.Child.Dispatcher.BeginInvoke(() => FindIn(popup.Child, focus)?.Focus());
        }
        // A fresh picker on each opening, showing the current choice.
        choose.Click += (_, _) => { popup.Child = IconPicker(Reflect); popup.IsOpen = true; };
        // À l'ouverture, le focus entre dans le sélecteur : sur l'icône courante, sinon
        // sur la première.
        popup.Opened += (_, _) =>
        {
            // Focus goes to the current icon's button. When that symbol has no button, it goes to
            // the first of `SessionIcon.All`.
            var target = FindIn(popup.Child, ChoiceName(SessionIcons.Symbol(_session)))
                ?? FindIn(popup.Child, ChoiceName(Priritro.Core.Sessions.SessionIcon.All[0]));
            target?.Focus();
        };
        // After closing, the keyboard is back on "Choisir…".
        popup.Closed += (_, _) => choose.Focus();
        // Escape closes only the popup; `Handled` keeps it from also reaching the sheet.
        popup.PreviewKeyDown += (_, e) =>
        {
            // Every other key is left to the picker's buttons.
            if (e.Key != Key.Escape) return;
            popup.IsOpen = false; e.Handled = true;
        };
        // Clearing both fields returns the session to its type's default icon and tint.
        reset.Click += (_, _) =>
        {
            _session.Icon = null;
            _session.IconTint = null;
            Reflect(null);
            // Le bouton « Par défaut » se masque : le focus revient à « Choisir… » pour
            // que le clavier ne se perde pas.
            choose.Focus();
        };
        // Exposes the latest popup; each `Build` replaces it.
        _iconPopup = popup;
        // Shows the current icon and sets the reset button's visibility before the row appears.
        Reflect(null);
        return row;
    }

    /// <summary>
    /// Dots are replaced because element names cannot hold them. "exclamationmark.triangle.fill"
    /// becomes "IconChoice_exclamationmark_triangle_fill".
    /// </summary>
    private static string ChoiceName(string symbol) => "IconChoice_" + symbol.Replace('.', '_');

    /// <summary>Le sélecteur ouvert sous la ligne Icône.</summary>
    internal System.Windows.Controls.Primitives.Popup? IconPopup => _iconPopup;

    /// <summary>
    /// Backs `IconPopup`, the popup of the last built icon row.
    /// </summary>
    private System.Windows.Controls.Primitives.Popup? _iconPopup;

    /// <summary>L'élément de ce nom sous la racine donnée, ou null.</summary>
    private static UIElement? FindIn(DependencyObject? root, string name) =>
        root == null ? null : LogicalSearch(root, name) as UIElement;

    /// <summary>
    /// The displayed name of a tint. Any tint not listed here is labelled grey.
    /// </summary>
    private static string TintLabel(string tint) => tint switch
    {
        "blue" => L.T("Bleu"), "teal" => L.T("Turquoise"), "green" => L.T("Vert"),
        "yellow" => L.T("Jaune"), "orange" => L.T("Orange"), "red" => L.T("Rouge"),
        "pink" => L.T("Rose"), "purple" => L.T("Violet"), _ => L.T("Gris")
    };

    /// <summary>Le sélecteur : la grille des symboles, huit par ligne, groupés, puis les
    /// teintes. <paramref name="changed"/> reçoit le nom du choix qui garde le focus.</summary>
    private Border IconPicker(Action<string> changed)
    {
        // One titled grid per symbol group, then a divider and a row of tint swatches.
        var stack = new StackPanel();
        // A spacer of the given height in the stack.
        void Gap(double height) => stack.Children.Add(new Border { Height = height });
        // Every symbol in the grid is drawn in the session's current tint, so a tint change shows
        // on all of them.
        var tintKey = SessionIcons.TintKey(_session);
        // Groups appear in the order `SessionIcon.Groups` gives.
        foreach (var (group, symbols) in Priritro.Core.Sessions.SessionIcon.Groups)
        {
            // A gap before every group except the first.
            if (stack.Children.Count > 0) Gap(10);
            stack.Children.Add(SheetParts.Text(L.T(group), Typo.Caption, SheetParts.Secondary));
            Gap(10);
            // 314 fits eight buttons per line: 8 × 34 width + 7 × 6 right margin = 272 + 42 = 314.
            var grid = new WrapPanel { Width = 314 };
            for (int i = 0; i < symbols.Count; i++)
            {
                var name = symbols[i];
                var cell = new Border
                {
                    Width = 30, Height = 28,
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1)
                };
                // Only an icon set explicitly is highlighted; with the default icon no cell is.
                if (_session.Icon == name)
                {
                    cell.Themed(Border.BackgroundProperty, "Mac.SheetSelectedSoft")
                        .Themed(Border.BorderBrushProperty, "Mac.SheetTint");
                }
                else
                {
                    cell.Background = System.Windows.Media.Brushes.Transparent;
                    cell.BorderBrush = System.Windows.Media.Brushes.Transparent;
                }
                cell.Child = new SessionSymbol
                {
                    Symbol = name, Width = 18, Height = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }.Themed(SessionSymbol.TintProperty, tintKey);
                // Named with `ChoiceName`, so `Reflect` and the opening focus can find it again.
                var button = new Button
                {
                    Style = (Style)FindResource("Sheet.IconButton"),
                    Content = cell,
                    Width = 34, Height = 28,
                    ToolTip = name,
                    Name = ChoiceName(name),
                    Margin = new Thickness(0, i < 8 ? 0 : 6, i % 8 == 7 ? 0 : 6, 0)
                };
                // Screen readers read the symbol name.
                AutomationProperties.SetName(button, name);
                // Sets the icon, then `Reflect` rebuilds the picker and refocuses this choice.
                button.Click += (_, _) =>
                {
                    _session.Icon = name;
                    changed(ChoiceName(name));
                };
                // The wrap panel's fixed width breaks the lines every eight buttons.
                grid.Children.Add(button);
            }
            stack.Children.Add(grid);
        }
        // Divider between the symbol groups and the tints.
        Gap(10);
        stack.Children.Add(SheetParts.Divider());
        Gap(10);
        // Tint swatches in the order `SessionIcon.Tints` gives.
        var tints = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var tint in Priritro.Core.Sessions.SessionIcon.Tints)
        {
            var swatch = new Grid { Width = 18, Height = 18 };
            // Builds the brush key from the tint name: "blue" gives "Sys.BlueBrush".
            var brushKey = $"Sys.{char.ToUpperInvariant(tint[0])}{tint.Substring(1)}Brush";
            swatch.Children.Add(new System.Windows.Shapes.Ellipse()
                .Themed(System.Windows.Shapes.Shape.FillProperty, brushKey));
            // A ring over the swatch marks the current tint.
            if (_session.IconTint == tint)
                swatch.Children.Add(new System.Windows.Shapes.Ellipse { StrokeThickness = 2, Opacity = 0.8 }
                    .Themed(System.Windows.Shapes.Shape.StrokeProperty, "Mac.SheetLabel"));
            var button = new Button
            {
                Style = (Style)FindResource("Sheet.IconButton"),
                Content = swatch,
                ToolTip = TintLabel(tint),
                Name = "TintChoice_" + tint,
                Margin = new Thickness(0, 0, 6, 0)
            };
            AutomationProperties.SetName(button, TintLabel(tint));
            // Sets the tint, then `Reflect` recolours the preview and the picker and keeps focus
            // on this swatch.
            button.Click += (_, _) =>
            {
                _session.IconTint = tint;
                changed("TintChoice_" + tint);
            };
            tints.Children.Add(button);
        }
        stack.Children.Add(tints);
        // The picker card: padding, rounded edges, a drop shadow and theme-bound background and
        // border.
        return new Border
        {
            Child = stack,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 3, Opacity = 0.35 }
        }.Themed(Border.BackgroundProperty, "Mac.SheetMenu")
         .Themed(Border.BorderBrushProperty, "Mac.SheetMenuBorder");
    }

    /// <summary>Telnet est un protocole clair : la fiche le dit d'emblée.</summary>
    private void TelnetWarning()
    {
        // Largeur du texte, pas de la carte.
        var warning = new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Name = "TelnetWarning"
        };
        // The orange warning icon, sized 11.
        var icon = SheetParts.Symbol("exclamationmark.triangle.fill", 11, AppTheme.Brush("Sys.OrangeBrush"));
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 5, 0);
        // The icon docks left so the text wraps beside it, not under it.
        DockPanel.SetDock(icon, Dock.Left);
        warning.Children.Add(icon);
        warning.Children.Add(new TextBlock
        {
            Text = L.T("Telnet n'est pas chiffré : identifiants et frappes "
                + "circulent en clair sur le réseau. Préférez SSH si "
                + "l'appareil le permet."),
            FontSize = Typo.Subheadline,
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppTheme.Brush("Sys.OrangeBrush")
        });
        // Added as a row with an empty label, under the user field.
        _form.Row("", warning, 36);
        // Set after `Row`, so this margin overrides any that `Row` gave the element.
        warning.Margin = new Thickness(0, 7, 0, 7);
    }

    /// <summary>Les vitesses proposées pour un port série ; une autre vitesse déjà réglée
    /// s'ajoute au menu.</summary>
    public static readonly int[] SerialSpeeds = [9600, 19200, 38400, 57600, 115200, 230400];

    /// <summary>Une session série se résume à l'appareil (port ou chemin) et à sa vitesse.</summary>
    private void SerialRows()
    {
        // Named "HostBox" so it takes the initial focus and matches the other host-like fields.
        var (portRow, box) = GroupedForm.Field(_session.Host, L.T("COM3… ou choisir dans la liste"), "HostBox");
        // Works like `Text` with `refresh`: the device counts as the host for `IsValid`.
        box.TextChanged += (_, _) => { _session.Host = box.Text; RefreshValidity(); ErrorText.Visibility = Visibility.Collapsed; };
        // The menu is built on each click from the cached port list.
        var pullDown = PullDown(L.T("Détectés"), () =>
        {
            var items = new List<(string Label, Action? Click, bool Enabled)>();
            foreach (var port in SerialPortList)
                items.Add((port.Label, () => box.Text = port.Name, true));
            // A disabled entry stands in for an empty list.
            if (items.Count == 0)
                items.Add((L.T("Aucun port série détecté"), null, false));
            items.Add(("-", null, true));
            // Reloads the cached list; the change shows the next time the menu is opened.
            items.Add((L.T("Actualiser la liste"), () => _serialPorts = SerialPorts.Available(), true));
            return SheetParts.Menu([.. items]);
        }, "SerialMenu");
        // Field on the left, "Détectés" menu on the right.
        _form.Row(L.T("Port série"), Beside(portRow, pullDown), 36);

        // The standard speeds, in order.
        var speeds = SerialSpeeds.Select(s => new SpeedChoice(s)).ToList();
        // A positive speed that is not standard is added at the end so it stays selectable; for
        // example 4800 appears after 230400. Zero or negative adds nothing.
        if (!SerialSpeeds.Contains(_session.Port) && _session.Port > 0)
            speeds.Add(new SpeedChoice(_session.Port));
        // When no entry matches `_session.Port`, `SelectedItem` is null and nothing shows as
        // selected.
        var combo = new ComboBox
        {
            Style = (Style)FindResource("Sheet.PopUp"),
            ItemsSource = speeds,
            Name = "SpeedBox",
            HorizontalAlignment = HorizontalAlignment.Right,
            SelectedItem = speeds.FirstOrDefault(s => s.Speed == _session.Port)
        };
        combo.SelectionChanged += (_, _) =>
        {
            // The speed is stored in `Port`.
            if (combo.SelectedItem is SpeedChoice s) _session.Port = s.Speed;
            ErrorText.Visibility = Visibility.Collapsed;
        };
        _form.Row(L.T("Vitesse"), combo, 36);
    }

    /// <summary>Les ports série de cet ordinateur, lus une fois ; « Actualiser la liste »
    /// les relit.</summary>
    internal IReadOnlyList<SerialPortInfo> SerialPortList =>
        _serialPorts ??= SerialPorts.Available();

    /// <summary>Les réglages RDP, lus une fois depuis la session.</summary>
    private RdpOptions Rdp => _rdp ??= RdpOptions.Read(_session);

    /// <summary>Les réglages RDP, par sections : l'affichage, puis les partages, les options
    /// de connexion, enfin le repliable « Entreprise et options avancées », ouvert d'emblée
    /// quand un réglage non par défaut s'y trouve déjà.</summary>
    private void RdpSections(Credential? credential)
    {
        // Reads the shared cached options, so edits made before a rebuild are still there.
        var rdp = Rdp;
        // `??=` sets the expanded state only on the first RDP build; after that the user's choice
        // stays.
        _enterpriseOpen ??= rdp.UsesEnterpriseOptions;

        _form.Section(L.T("Écran"));
        // Choices come from `RdpOptions.Resolutions`, each with its own label.
        _form.Row(L.T("Résolution"), Popup(
            RdpOptions.Resolutions.Select(r => new Choice<string>(r, RdpOptions.ResolutionLabel(r))).ToList(),
            rdp.Resolution, v => rdp.Resolution = v, "RdpResolution"), 36);
        _form.Row(L.T("Plein écran"), RdpSwitch(rdp.FullScreen, v => rdp.FullScreen = v, "RdpFullScreen",
            L.T("La session s'ouvre en plein écran. Pendant la session, le bouton de la barre d'outils fait de même.")), 36);
        _form.Row(L.T("Utiliser tous les écrans"), RdpSwitch(rdp.MultiMonitor, v => rdp.MultiMonitor = v, "RdpMultiMonitor",
            L.T("Le bureau Windows s'étend sur tous les écrans du PC. La barre de connexion en haut de l'écran permet d'en sortir.")), 36);

        // Clipboard, drives, printers, smart cards and audio.
        _form.Section(L.T("Partage avec le PC"));
        _form.Row(L.T("Presse-papiers (copier-coller)"), RdpSwitch(rdp.RedirectClipboard, v => rdp.RedirectClipboard = v, "RdpClipboard"), 36);
        // Turning drive sharing on or off adds or removes the shared-folder list, so the form is
        // rebuilt afterwards.
        _form.Row(L.T("Disques et dossiers du PC"), RdpSwitch(rdp.RedirectDrives, v =>
        {
            rdp.RedirectDrives = v;
            // La liste des dossiers partagés n'apparaît qu'avec le réglage : on reconstruit.
            Dispatcher.BeginInvoke(Build);
        }, "RdpDrives",
            L.T("Le serveur voit ces dossiers comme des disques. Réglage désactivé par défaut : le serveur peut y lire et y écrire.")), 36);
        // The folder list is shown only while drives are shared.
        if (rdp.RedirectDrives) SharedFolders(rdp);
        _form.Row(L.T("Imprimantes"), RdpSwitch(rdp.RedirectPrinters, v => rdp.RedirectPrinters = v, "RdpPrinters",
            L.T("Les imprimantes du PC apparaissent dans Windows.")), 36);
        _form.Row(L.T("Cartes à puce"), RdpSwitch(rdp.RedirectSmartCards, v => rdp.RedirectSmartCards = v, "RdpSmartCards",
            L.T("Utiliser une carte à puce ou une clé de sécurité branchée au PC dans la session Windows.")), 36);
        // One choice per `RdpAudio` value.
        _form.Row(L.T("Son"), Popup(Enum.GetValues<RdpAudio>()
            .Select(a => new Choice<RdpAudio>(a, RdpOptions.AudioLabel(a))).ToList(),
            rdp.Audio, v => rdp.Audio = v, "RdpAudio"), 36);

        _form.Section(L.T("Options de connexion"));
        // The domain row is shown only without a credential.
        if (credential == null)
            _form.Row(L.T("Domaine"), Text(rdp.Domain, v => rdp.Domain = v, L.T("facultatif"), "RdpDomain"), 36);
        // The SSH gateway uses the same `Ssh.JumpHost` field as an SSH jump host.
        var jump = Text(_session.Ssh.JumpHost, v => _session.Ssh.JumpHost = v,
            L.T("aucune - ex. root@bastion:22"), "JumpBox");
        jump.ToolTip = L.T("La connexion passe par un tunnel « ssh -L » ouvert via cette machine : le serveur visé n'a pas besoin d'être joignable directement.");
        _form.Row(L.T("Passerelle SSH"), jump, 36);
        _form.Row(L.T("Session console / admin"), RdpSwitch(rdp.AdminConsole, v => rdp.AdminConsole = v, "RdpAdmin",
            L.T("Ouvre la session console du serveur au lieu d'une session distante.")), 36);
        _form.Row(L.T("Authentification réseau (NLA, recommandé)"), RdpSwitch(rdp.UseNla, v => rdp.UseNla = v, "RdpNla",
            L.T("Vérifie l'identité avant d'afficher l'écran de connexion Windows. À couper seulement pour un ancien serveur.")), 36);
        _form.Row(L.T("Se reconnecter seul après une coupure"), RdpSwitch(rdp.AutoReconnect, v => rdp.AutoReconnect = v, "RdpAutoReconnect"), 36);
        _form.Row(L.T("Rester actif (anti-AFK)"), RdpSwitch(rdp.AntiIdle, v => rdp.AntiIdle = v, "RdpAntiIdle", MainWindow.RdpAntiIdleHelp), 36);

        // An empty heading gives the disclosure row its own section.
        _form.Section("");
        var more = new Button
        {
            Style = (Style)FindResource("Sheet.IconButton"),
            Name = "EnterpriseToggle",
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 22, Height = 22
        };
        var chevron = SheetParts.Symbol("chevron.down", 10, SheetParts.Secondary);
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        // The chevron points down when open and is turned −90° (pointing right) when closed.
        chevron.RenderTransform = new RotateTransform(_enterpriseOpen == true ? 0 : -90);
        more.Content = chevron;
        AutomationProperties.SetName(more, L.T("Entreprise et options avancées"));
        // Flips the state and rebuilds at once, adding or removing `Enterprise`.
        more.Click += (_, _) => { _enterpriseOpen = !_enterpriseOpen; Build(); };
        _form.Row(L.T("Entreprise et options avancées"), more, 36);
        // Compares with true because the field is a nullable bool.
        if (_enterpriseOpen == true)
            Enterprise(rdp);
    }

    /// <summary>Passerelle, compte entreprise et options avancées - derrière le bouton
    /// repliable.</summary>
    private void Enterprise(RdpOptions rdp)
    {
        // Gateway, security, startup program and infrastructure, each under its own heading.
        Heading(L.T("Passerelle RD (Bureau à distance par Internet)"));
        // The gateway mode and credential rows exist only while a gateway is set.
        _form.Row(L.T("Passerelle"), Text(rdp.Gateway, v =>
        {
            // Le mode et les identifiants de passerelle n'ont de sens qu'avec une
            // passerelle : leurs lignes apparaissent au besoin.
            bool hadGateway = rdp.Gateway.Trim().Length > 0;
            // `hadGateway` is read before this assignment. Typing the first character into an
            // empty field ("" to "g") flips the test and rebuilds; further keystrokes do not.
            rdp.Gateway = v;
            // Deferred rebuild that puts focus back in this field with the caret at the end.
            if (hadGateway != v.Trim().Length > 0) RebuildKeepingFocus("RdpGateway");
        }, L.T("aucune - ex. passerelle.entreprise.fr"), "RdpGateway"), 36);
        // A gateway of spaces only counts as no gateway.
        if (rdp.Gateway.Trim().Length > 0)
        {
            _form.Row(L.T("Utiliser la passerelle"), Popup(
                Enum.GetValues<RdpGatewayMode>().Select(m => new Choice<RdpGatewayMode>(m, RdpOptions.GatewayModeLabel(m))).ToList(),
                rdp.GatewayMode, v => rdp.GatewayMode = v, "RdpGatewayMode"), 36);
            // false means the server's credentials; true shows separate user and domain rows.
            _form.Row(L.T("Identifiants"), Popup(new List<Choice<bool>>
                {
                    new(false, L.T("Les mêmes que le serveur")),
                    new(true, L.T("Différents"))
                }, rdp.GatewaySeparateCredentials,
                v => { rdp.GatewaySeparateCredentials = v; Dispatcher.BeginInvoke(Build); }, "RdpGatewayCredentials"), 36);
            // Separate gateway user and domain; the password is not entered here.
            if (rdp.GatewaySeparateCredentials)
            {
                _form.Row(L.T("Utilisateur de la passerelle"),
                    Text(rdp.GatewayUser, v => rdp.GatewayUser = v, L.T("demandé à la connexion"), "RdpGatewayUser"), 36);
                _form.Row(L.T("Domaine de la passerelle"),
                    Text(rdp.GatewayDomain, v => rdp.GatewayDomain = v, L.T("facultatif"), "RdpGatewayDomain"), 36);
                RdpCaption(L.T("Le mot de passe est demandé à la connexion (et peut être gardé dans le coffre)."));
            }
        }
        // Entra ID, Restricted Admin and legacy encryption.
        Heading(L.T("Sécurité"));
        _form.Row(L.T("Compte Microsoft Entra ID (Azure AD)"), RdpSwitch(rdp.EntraId, v => rdp.EntraId = v, "RdpEntra",
            L.T("Connexion avec un compte professionnel Microsoft, pour les PC et machines virtuelles Azure. Utilisez le nom du PC, pas son adresse IP.")), 36);
        _form.Row(L.T("Restricted Admin (le mot de passe n'est pas envoyé au serveur)"), RdpSwitch(rdp.RestrictedAdmin, v => rdp.RestrictedAdmin = v, "RdpRestricted",
            L.T("Pour administrer un serveur depuis un poste moins sûr. Le serveur doit l'autoriser.")), 36);
        _form.Row(L.T("Chiffrement RDP classique (très anciens serveurs)"), RdpSwitch(rdp.AllowLegacySecurity, v => rdp.AllowLegacySecurity = v, "RdpLegacy",
            L.T("Accepte le chiffrement d'avant Windows Vista. À n'activer que si le serveur refuse la connexion autrement.")), 36);
        Heading(L.T("Au démarrage de la session"));
        // The working folder row exists only while a program is set.
        _form.Row(L.T("Programme à lancer"), Text(rdp.StartProgram, v =>
        {
            // Le dossier de travail n'existe qu'avec un programme : sa ligne suit.
            bool hadProgram = rdp.StartProgram.Length > 0;
            rdp.StartProgram = v;
            // Unlike the gateway, this tests raw length, so a single space already counts as a
            // program.
            if (hadProgram != v.Length > 0) RebuildKeepingFocus("RdpStartProgram");
        }, L.T("à la place du bureau - ex. C:\\Apps\\compta.exe"), "RdpStartProgram"), 36);
        // Shown only while a program is set.
        if (rdp.StartProgram.Length > 0)
            _form.Row(L.T("Dossier de travail"), Text(rdp.StartDirectory, v => rdp.StartDirectory = v, L.T("facultatif"), "RdpStartDirectory"), 36);
        // Load balancing info and Hyper-V machine id.
        Heading(L.T("Infrastructure"));
        _form.Row(L.T("Équilibreur de charge"), Text(rdp.LoadBalanceInfo, v => rdp.LoadBalanceInfo = v,
            L.T("RD Connection Broker - ex. tsv://MS Terminal Services Plugin.1.Collection"), "RdpLoadBalance"), 36);
        _form.Row(L.T("Machine virtuelle Hyper-V"), Text(rdp.HyperVMachineId, v => rdp.HyperVMachineId = v,
            L.T("identifiant (GUID) - ouvre sa console, port 2179"), "RdpHyperV"), 36);
    }

    /// <summary>Les dossiers du PC partagés dans la session Windows, avec un message dans la
    /// fiche quand un dossier est refusé.</summary>
    private void SharedFolders(RdpOptions rdp)
    {
        // A vertical list of entries, placed over both columns further down.
        var list = new StackPanel { Margin = new Thickness(20, 8, 0, 8) };
        // With no folder chosen, a note says which folder is shared by default.
        if (rdp.SharedFolders.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = L.T("Aucun dossier choisi : le dossier « Téléchargements » est partagé."),
                FontSize = Typo.Subheadline,
                Foreground = SheetParts.Secondary,
                TextWrapping = TextWrapping.Wrap
            });
        }
        // Iterates a copy of the list, so a removal does not change the sequence being enumerated.
        foreach (var folder in rdp.SharedFolders.ToList())
        {
            var entry = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var remove = SheetParts.IconButton("minus.circle", L.T("Ne plus partager ce dossier"), 13, SheetParts.Secondary, "RemoveFolder");
            // Removing a folder also clears the refusal message, then rebuilds.
            remove.Click += (_, _) => { rdp.SharedFolders.Remove(folder); _refusedShare = null; Build(); };
            DockPanel.SetDock(remove, Dock.Right);
            entry.Children.Add(remove);
            var icon = SheetParts.Symbol("folder", 13, SheetParts.Secondary);
            icon.Margin = new Thickness(0, 0, 6, 0);
            entry.Children.Add(icon);
            entry.Children.Add(new TextBlock
            {
                Text = folder, FontSize = Typo.Callout,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = folder
            });
            list.Children.Add(entry);
        }
        list.Children.Add(new TextBlock
        {
            Text = L.T("Sous Windows, chaque dossier devient un lecteur virtuel (une lettre libre, le temps de la connexion) : le serveur ne voit que ce dossier, jamais le disque entier. Un disque entier ou un chemin réseau est refusé."),
            FontSize = Typo.Subheadline,
            Foreground = SheetParts.Secondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Name = "RdpDrivesNote"
        });
        // Shown only after a folder was refused at the last add.
        if (_refusedShare is { } refused)
            list.Children.Add(new TextBlock
            {
                Text = L.F("« %@ » n'est pas partagé : un disque entier, un chemin réseau, un dossier qui contient le coffre ou les clés SSH (comme le profil) ou un dossier introuvable est refusé.", refused),
                FontSize = Typo.Subheadline,
                Foreground = AppTheme.Brush("WarningBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Name = "RdpDrivesRefused"
            });
        // Opens a multi-select folder dialog.
        var add = SheetParts.Button(L.T("Ajouter un dossier…"), null, "AddSharedFolder");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 8, 0, 0);
        add.Click += (_, _) =>
        {
            // Several folders can be picked at once.
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Ajouter un dossier…"), Multiselect = true };
            // Nothing changes when the dialog is cancelled.
            if (dialog.ShowDialog(Owner) != true) return;
            // Cleared before checking, so only a refusal from this batch is shown.
            _refusedShare = null;
            foreach (var folder in dialog.FolderNames)
            {
                // Each folder goes through the share check on its own. A non-blank folder it
                // yields no share for is refused; when several are refused, only the last is
                // remembered.
                if (RdpShareFolders.Select([folder], "").Shares.Count == 0 && folder.Trim().Length > 0)
                    _refusedShare = folder;
                else if (!rdp.SharedFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    rdp.SharedFolders.Add(folder);
            }
            // Rebuilds to show the new list and any refusal.
            Build();
        };
        list.Children.Add(add);
        // Added as a row with an empty label; the placement below then takes it out of the value
        // column.
        _form.Row("", list, 36);
        list.Margin = new Thickness(4, 8, 0, 8);
        list.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Starts at column 0 and spans both columns, so it uses the full width.
        Grid.SetColumn(list, 0);
        Grid.SetColumnSpan(list, 2);
    }

    /// <summary>Un titre de section, sur toute la largeur de la grille.</summary>
    private void Heading(string text)
    {
        // Semibold callout text.
        var heading = SheetParts.Text(text, Typo.Callout, SheetParts.Label, FontWeights.SemiBold);
        // Like the folder list, the heading is moved out of the value column after `Row`.
        _form.Row("", heading, 36);
        Grid.SetColumn(heading, 0);
        // Spans label and value columns.
        Grid.SetColumnSpan(heading, 2);
        heading.Margin = new Thickness(0, 6, 0, 0);
        heading.HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>Un texte de bas de section, même règle.</summary>
    private void RdpCaption(string text)
    {
        // Wrapped secondary text, used as a section footer.
        var caption = new TextBlock
        {
            Text = text, FontSize = Typo.Subheadline,
            TextWrapping = TextWrapping.Wrap, Foreground = SheetParts.Secondary
        };
        // Added with an empty label; the margin and alignment that follow apply after `Row`.
        _form.Row("", caption, 36);
        caption.Margin = new Thickness(0, 7, 0, 7);
        caption.HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>Une option Oui/Non : l'interrupteur, avec son aide en infobulle quand elle
    /// en a une.</summary>
    private CheckBox RdpSwitch(bool value, Action<bool> set, string name, string? help = null)
    {
        // A plain switch, with its help as a tooltip when given.
        var toggle = Switch(value, set, name);
        if (help != null) toggle.ToolTip = help;
        return toggle;
    }

    /// <summary>Un menu déroulant de cette fiche pour un réglage à plusieurs valeurs
    /// (résolution, son, mode de passerelle, identifiants).</summary>
    private ComboBox Popup<T>(List<Choice<T>> choices, T value, Action<T> set, string name)
    {
        // Selects the choice equal to `value`, or the first choice when none matches.
        var combo = new ComboBox
        {
            Style = (Style)FindResource("Sheet.PopUp"),
            ItemsSource = choices,
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Right,
            SelectedItem = choices.FirstOrDefault(c => EqualityComparer<T>.Default.Equals(c.Value, value)) ?? choices[0]
        };
        // Ignores a selection that is not a `Choice<T>`.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is Choice<T> chosen) set(chosen.Value);
        };
        return combo;
    }

    /// <summary>Reconstruit la fiche en gardant le focus sur le champ de texte concerné -
    /// une ligne qui apparaît ou disparaît (identifiants de la passerelle, dossier de
    /// travail) ne doit pas jeter le clavier n'importe où.</summary>
    private void RebuildKeepingFocus(string name)
    {
        // Deferred, so the text box raising `TextChanged` is not destroyed inside its own event.
        Dispatcher.BeginInvoke(() =>
        {
            Build();
            // Looks up the new box by name, since the old one is gone after `Build`.
            if (LogicalSearch(_form, name) is TextBox box)
            {
                box.Focus();
                // The caret goes to the end so typing continues where it stopped.
                box.CaretIndex = box.Text.Length;
            }
        });
    }

    /// <summary>Les réglages RDP nettoyés et écrits dans la session ; le message d'erreur de
    /// la vérification, ou null.</summary>
    private string? CollectRdp(Session s)
    {
        // Other types have no RDP options to write.
        if (s.Type != SessionType.Rdp) return null;
        // Trims a clone, so the live options keep what was typed if validation fails and editing
        // continues.
        var rdp = Rdp.Clone();
        rdp.Domain = rdp.Domain.Trim();
        rdp.Gateway = rdp.Gateway.Trim();
        rdp.GatewayUser = rdp.GatewayUser.Trim();
        rdp.GatewayDomain = rdp.GatewayDomain.Trim();
        rdp.StartProgram = rdp.StartProgram.Trim();
        rdp.StartDirectory = rdp.StartDirectory.Trim();
        rdp.LoadBalanceInfo = rdp.LoadBalanceInfo.Trim();
        rdp.HyperVMachineId = rdp.HyperVMachineId.Trim();
        // Writes the trimmed options into the collected session.
        rdp.WriteTo(s);
        // Returns the message from `RdpConnectPlan.Check`, or null when the session passes.
        return RdpConnectPlan.Check(s);
    }

    /// <summary>Un navigateur : l'adresse est toute la connexion.</summary>
    private void BrowserConnection()
    {
        // The address is stored in `Host`, with `refresh` so Save follows whether it is blank.
        _form.Row(L.T("Adresse"), Text(_session.Host, v => _session.Host = v, "https://…", "HostBox", true), 36);
    }

    private void VncSections()
    {
        // VNC options: SSH gateway and required encryption.
        _form.Section(L.T("Options"));
        // The SSH gateway is stored in `Ssh.JumpHost`.
        var jump = Text(_session.Ssh.JumpHost, v => _session.Ssh.JumpHost = v,
            L.T("aucune - ex. root@bastion:22"), "JumpBox");
        jump.ToolTip = L.T("La connexion passe par un tunnel « ssh -L » ouvert via cette machine : le serveur visé n'a pas besoin d'être joignable directement.");
        _form.Row(L.T("Passerelle SSH"), jump, 36);
        // Read once here, only for the switch's initial state.
        var vnc = VncOptions.Read(_session);
        var require = Switch(vnc.RequireEncryption, value =>
        {
            // Relu à chaque bascule : le réglage s'écrit dans les options VNC de la session.
            var v = VncOptions.Read(_session);
            v.RequireEncryption = value;
            v.Write(_session);
        }, "VncRequireEncryptionBox");
        // The tooltip explains when TLS is demanded through an SSH gateway.
        require.ToolTip = L.T("Refuse la connexion si le serveur ne propose pas le chiffrement TLS (VeNCrypt), au lieu de continuer en clair. Par une passerelle SSH, TLS est exigé seulement si le serveur VNC est une autre machine que la passerelle.");
        _form.Row(L.T("Exiger le chiffrement"), require, 36);
    }

    /// <summary>La macro rejouée à l'ouverture de la session et son délai - pour les types
    /// où elle s'applique, depuis la fenêtre principale.</summary>
    private void StartupMacroSection(SessionType type)
    {
        // Returns without a section unless `StartupMacro.Applies` to the type and the owner is the
        // main window, whose macro list is needed.
        if (!StartupMacro.Applies(type) || Owner is not MainWindow w) return;
        var macros = w.Macros.Macros;

        _form.Section(L.T("Au démarrage"));
        // "Aucune" carries a null id and clears the startup macro.
        var choices = new List<MacroChoice> { new(null, L.T("Aucune")) };
        choices.AddRange(macros.Select(m => new MacroChoice(m.Id, m.Name)));
        var combo = new ComboBox
        {
            Style = (Style)FindResource("Sheet.PopUp"),
            ItemsSource = choices,
            Name = "StartupMacroBox",
            HorizontalAlignment = HorizontalAlignment.Right,
            SelectedItem = choices.FirstOrDefault(c => c.Id is { } id && id == _session.StartupMacroId)
                ?? choices[0]
        };
        combo.SelectionChanged += (_, _) =>
        {
            var id = (combo.SelectedItem as MacroChoice)?.Id;
            // Selecting the macro already chosen does nothing.
            if (id == _session.StartupMacroId) return;
            _session.StartupMacroId = id;
            // Reconstruire en pleine gestion d'événement détruirait le ComboBox : on
            // reconstruit juste après.
            Dispatcher.BeginInvoke(Build);
        };
        _form.Row(L.T("Macro"), combo, 36);
        // The delay row exists only when a macro is chosen.
        if (_session.StartupMacroId is { } chosen)
        {
            // The row's label shows the delay; the stepper updates that text in place without a
            // rebuild.
            var delayRow = _form.Row(StartupMacro.DelayText(_session.StartupMacroDelay), null, 36);
            // Declared before assignment so the lambda can refer to the stepper for its accessible
            // name.
            FrameworkElement? stepper = null;
            stepper = MacroParts.Stepper(direction =>
            {
                // `StartupMacro.Step` computes the new delay from the direction.
                _session.StartupMacroDelay = StartupMacro.Step(_session.StartupMacroDelay, direction);
                // Takes the row's first `TextBlock`, its label, and rewrites it.
                var label = delayRow.Children.OfType<TextBlock>().FirstOrDefault();
                if (label != null)
                    label.Text = StartupMacro.DelayText(_session.StartupMacroDelay);
                // Keeps the screen-reader name in step with the shown delay.
                AutomationProperties.SetName(stepper!, StartupMacro.DelayText(_session.StartupMacroDelay));
            }, StartupMacro.DelayText(_session.StartupMacroDelay), "StartupDelay");
            stepper.HorizontalAlignment = HorizontalAlignment.Right;
            stepper.Margin = new Thickness(16, 0, 0, 0);
            // Column 1 is the value column.
            Grid.SetColumn(stepper, 1);
            delayRow.Children.Add(stepper);
            MacroCaption(L.T("Le délai laisse le temps à la connexion de s'établir (mot de passe, bannière). La macro est rejouée comme si vous tapiez, avec ses pauses."));
        }
        else if (macros.Count == 0)
        {
            // With no macros stored, a hint says where to record one.
            MacroCaption(L.T("Aucune macro enregistrée : enregistrez-en une depuis l'onglet « Macros » du panneau de gauche, puis choisissez-la ici."));
        }
    }

    /// <summary>Un texte de bas de section, pareil à <see cref="RdpCaption"/>.</summary>
    private void MacroCaption(string text)
    {
        // Same layout as `RdpCaption`.
        var caption = new TextBlock
        {
            Text = text, FontSize = Typo.Subheadline,
            TextWrapping = TextWrapping.Wrap, Foreground = SheetParts.Secondary
        };
        _form.Row("", caption, 36);
        caption.Margin = new Thickness(0, 7, 0, 7);
        caption.HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>
    /// A macro choice; a null id means "Aucune".
    /// </summary>
    private sealed record MacroChoice(Guid? Id, string Label)
    {
        /// <summary>
        /// The drop-down shows `ToString` since it has no template.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// A serial speed; shown as digits in invariant culture, without group separators.
    /// </summary>
    private sealed record SpeedChoice(int Speed)
    {
        public override string ToString() => Speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Un choix d'un menu déroulant : sa valeur, et la ligne affichée.</summary>
    private sealed record Choice<T>(T Value, string Label)
    {
        /// <summary>
        /// Label shown by the drop-down.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// A credential choice; a null credential means "Aucun".
    /// </summary>
    private sealed record CredentialChoice(Credential? Credential, string Label)
    {
        /// <summary>
        /// Label shown by the drop-down.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Returns the cleaned session, or null after showing why it cannot be used.
    /// </summary>
    private Session? Collect()
    {
        // Trims a clone, so the form keeps what was typed if a check fails.
        var s = _session.Clone();
        s.Host = s.Host.Trim();
        s.Username = s.Username.Trim();
        s.Name = s.Name.Trim();
        // The folder text is normalised by `SessionTree.Normalize`.
        s.Folder = SessionTree.Normalize(s.Folder);
        s.Ssh.PrivateKeyPath = s.Ssh.PrivateKeyPath.Trim();
        s.Ssh.JumpHost = s.Ssh.JumpHost.Trim();
        s.Ssh.RemoteCommand = s.Ssh.RemoteCommand.Trim();
        s.Ssh.ExtraArguments = s.Ssh.ExtraArguments.Trim();

        // Serial sessions keep a speed in `Port` and user commands use none, so both skip the
        // check. Others must be from 0 to 65535 inclusive; -1 from an unparseable field fails.
        if (s.Type is not (SessionType.Serial or SessionType.UserCommand) && (s.Port < 0 || s.Port > 65535))
            return ShowError(L.T("Le port doit être un nombre entre 0 et 65535."));
        // `OnOpenWithoutSaving` does not check `IsValid`, so this rejects an SSH session with no
        // host there.
        if (s.Type == SessionType.Ssh && s.Host.Length == 0)
            return ShowError(L.T("Aucun hôte n'est renseigné pour cette session."));
        try
        {
            // `Validate` throws `SessionSafetyException`; its message is shown as is.
            SessionSafety.Validate(s);
        }
        catch (SessionSafetyException ex)
        {
            return ShowError(ex.Message);
        }
        // RDP comes last, because it writes the options into `s` before checking.
        var rdpError = CollectRdp(s);
        if (rdpError != null) return ShowError(rdpError);
        return s;
    }

    /// <summary>Affiche le message sous la fiche ; rien n'est enregistré.</summary>
    private Session? ShowError(string message)
    {
        // Shows the message under the form; the next edit or rebuild hides it.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        // Null tells the callers that nothing is to be stored.
        return null;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Save is normally disabled in this case; the test also covers triggering it another way.
        if (!IsValid) return;
        var s = Collect();
        if (s == null) return;
        // `Result` is set only after `Collect` succeeded.
        Result = s;
        // A new session is opened right after its first save.
        if (_isNew && Owner is MainWindow main)
        {
            // Queued at background priority, so it runs after closing. It opens only a session the
            // store now holds with this id; if it was not stored, nothing opens.
            main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                var saved = main.Store.Get(s.Id);
                if (saved != null) main.Open(saved, true);
            });
        }
        // `true` marks the sheet as confirmed.
        Close(true);
    }

    private void OnOpenWithoutSaving(object sender, RoutedEventArgs e)
    {
        // Same cleaning and checks as Save, without the `IsValid` test.
        var s = Collect();
        if (s == null) return;
        Result = s;
        // Tells the caller to open `Result` without storing it.
        OpenOnly = true;
        Close(true);
    }

    /// <summary>
    /// Closes without setting `Result`; edits stay in the discarded copy.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>Le dossier de la session : saisi, ou choisi parmi les dossiers existants.</summary>
    private FrameworkElement FolderRow()
    {
        // The folder is typed freely; `Collect` normalises it.
        var (grid, box) = GroupedForm.Field(_session.Folder, L.T("racine (ex. Prod/Web)"), "FolderBox");
        // Stores the raw text; trimming and normalising happen in `Collect`.
        box.TextChanged += (_, _) => _session.Folder = box.Text;
        // "Racine" empties the field, meaning the root folder.
        var items = new List<(string Label, Action? Click, bool Enabled)>
        {
            (L.T("Racine"), () => box.Text = "", true)
        };
        // Each known folder fills the field when chosen.
        foreach (var path in _folders)
            items.Add((path, () => box.Text = path, true));
        // The menu entries are built once per `Build`; `PullDown` makes a new menu from them on
        // each click.
        var menu = PullDown(L.T("Existant"), () => SheetParts.Menu([.. items]), "FolderMenu");
        return Beside(grid, menu);
    }

    /// <summary>La clé privée : saisie, ou choisie parmi les paires de ~/.ssh ou dans un
    /// autre fichier.</summary>
    private FrameworkElement KeyRow()
    {
        // An empty path is allowed.
        var (grid, box) = GroupedForm.Field(_session.Ssh.PrivateKeyPath, L.T("vide = agent / ~/.ssh/config"), "KeyBox");
        // Unlike other fields, the key path is trimmed on each keystroke.
        box.TextChanged += (_, _) => _session.Ssh.PrivateKeyPath = box.Text.Trim();
        var browse = PullDown(L.T("Mes clés"), () =>
        {
            var items = new List<(string Label, Action? Click, bool Enabled)>();
            // ~/.ssh is read again each time the menu opens.
            var keys = PrivateKeys();
            foreach (var existing in keys)
                items.Add((Path.GetFileName(existing), () => box.Text = existing, true));
            // A disabled entry stands in for an empty key list.
            if (keys.Count == 0)
                items.Add((L.T("Aucune clé dans ~/.ssh"), null, false));
            items.Add(("-", null, true));
            items.Add((L.T("Autre fichier…"), () =>
            {
                // The file dialog starts in ~/.ssh.
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = L.T("Clé privée"), InitialDirectory = SshFolder
                };
                // The chosen file fills the box, whose handler stores it.
                if (dialog.ShowDialog(Owner) == true) box.Text = dialog.FileName;
            }, true));
            return SheetParts.Menu([.. items]);
        }, "KeyMenu");
        return Beside(grid, browse);
    }

    /// <summary>
    /// The .ssh folder under the user profile.
    /// </summary>
    private static string SshFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    /// <summary>Les clés privées de ~/.ssh : les fichiers d'une paire (public à côté),
    /// sans le reste du dossier - known_hosts, config et cie.</summary>
    private static List<string> PrivateKeys()
    {
        try
        {
            // A missing folder gives an empty list.
            if (!Directory.Exists(SshFolder)) return [];
            // Keeps files that have a matching ".pub" and are not ".pub" themselves. "id_ed25519"
            // with "id_ed25519.pub" stays; "known_hosts" and "config" drop out. The result is
            // sorted.
            return Directory.EnumerateFiles(SshFolder)
                .Where(f => !f.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) && File.Exists(f + ".pub"))
                .Order()
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder or a file error gives an empty list.
            return [];
        }
    }

    /// <summary>Un champ et son menu déroulant, pleine largeur : le menu collé au bord
    /// droit, le champ remplit le reste.</summary>
    private static DockPanel Beside(FrameworkElement field, FrameworkElement menu)
    {
        // The menu docks right with a 14 gap; the field takes the rest.
        var panel = new DockPanel();
        menu.Margin = new Thickness(14, 0, 0, 0);
        // The menu must be added before the field, because a `DockPanel` stretches its last child
        // over the space left.
        DockPanel.SetDock(menu, Dock.Right);
        panel.Children.Add(menu);
        panel.Children.Add(field);
        return panel;
    }

    /// <summary>Un bouton de menu déroulant : le texte, puis une flèche plate de la couleur
    /// du texte.</summary>
    private static Button PullDown(string text, Func<ContextMenu> menu, string name)
    {
        // The text passed here is also the accessible name.
        var button = SheetParts.Button(text, null, name);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // The label follows the button's foreground, so disabled or hover colours apply to it.
        label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
        content.Children.Add(label);
        // A flat V 8 wide and 4 tall, drawn with rounded ends.
        var arrowIcon = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M0,0 L4,4 L8,0"),
            StrokeThickness = 1.2,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Margin = new Thickness(8, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The arrow uses the same foreground binding as the label.
        arrowIcon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
        content.Children.Add(arrowIcon);
        button.Content = content;
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) =>
        {
            // The menu is created on each click, so its entries reflect current data such as ports
            // or keys.
            var open = menu();
            open.PlacementTarget = button;
            open.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // Opens right under the button.
            open.IsOpen = true;
        };
        return button;
    }

    private FrameworkElement Disclosure()
    {
        // The SSH "Avancé" chevron, built like the enterprise toggle.
        var button = new Button
        {
            Style = (Style)FindResource("Sheet.IconButton"),
            Name = "AdvancedToggle",
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 22, Height = 22
        };
        var chevron = SheetParts.Symbol("chevron.down", 10, SheetParts.Secondary);
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        // Down when open, turned −90° when closed.
        chevron.RenderTransform = new RotateTransform(_advancedOpen ? 0 : -90);
        button.Content = chevron;
        AutomationProperties.SetName(button, L.T("Avancé"));
        button.Click += (_, _) =>
        {
            // Flips the flag and rebuilds, adding or removing the advanced rows.
            _advancedOpen = !_advancedOpen;
            Build();
        };
        return button;
    }

    /// <summary>
    /// 0 shows "désactivé" and 30 shows "30 s".
    /// </summary>
    private string KeepAliveText() =>
        L.F("Keepalive : %@", _session.Ssh.KeepAliveSeconds == 0
            ? L.T("désactivé") : $"{_session.Ssh.KeepAliveSeconds} s");

    private FrameworkElement Stepper()
    {
        // Each step moves by 15, kept from 0 to 600: 0 minus 15 stays 0, and 600 plus 15 stays
        // 600.
        var panel = SheetParts.Spin(direction =>
        {
            _session.Ssh.KeepAliveSeconds = Math.Clamp(
                _session.Ssh.KeepAliveSeconds + 15 * direction, 0, 600);
            // Rebuilds so the row label recomputes the new value.
            Build();
        }, "KeepAliveDown", "KeepAliveUp", KeepAliveText()).Item1;
        // Right-aligned in the value column.
        panel.HorizontalAlignment = HorizontalAlignment.Right;
        return panel;
    }
}
