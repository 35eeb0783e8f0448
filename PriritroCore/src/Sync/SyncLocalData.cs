/*
 * Connects synchronization to the application's local stores in both directions. Collect turns
 * each selected category into entries keyed by a sync id and hashed with the supplied hasher:
 * sessions, folders, credentials with optional passwords, macros, tunnels, S3 and SSH host keys,
 * and a fixed list of settings. Apply checks each remote change and removal, writes accepted ones,
 * and returns one outcome per id. Credentials, macros and tunnels are written as they are judged,
 * but session and folder changes and settings edits are staged and committed only at the end.
 * Risky changes return Held with the received item attached, and a restricted version is stored
 * until the caller calls again with that id in approved.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Priritro.Core.Import;
using Priritro.Core.Localization;
using Priritro.Core.Macros;
using Priritro.Core.Net;
using Priritro.Core.Sessions;
using Priritro.Core.Settings;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.Core.Sync;

/// <summary>Branche la synchronisation sur les magasins locaux de l'application :
/// collecte les catégories synchronisées et applique les changements distants sur
/// les magasins, secrets du coffre compris.</summary>
public sealed class SyncLocalData(
    SessionStore sessions,
    CredentialStore credentials,
    MacroStore macros,
    TunnelStore tunnels,
    Func<AppSettings> settings,
    Action<AppSettings> saveSettings,
    ICertificatePins s3Pins,
    IHostKeyProposals s3Proposals,
    string? knownHostsFile = null)
{
    /// <summary>
    /// The stores are exposed as given. Collect only reads them; Apply writes credentials, macros
    /// and tunnels directly and hands sessions and folders to Sessions.ApplySynced in one batch.
    /// </summary>
    public SessionStore Sessions { get; } = sessions;
    public CredentialStore Credentials { get; } = credentials;
    public MacroStore Macros { get; } = macros;
    public TunnelStore Tunnels { get; } = tunnels;
    /// <summary>Fichier known_hosts synchronisé (ADR 0038).
    /// Null : les empreintes SSH locales restent hors de la synchronisation.</summary>
    public string? KnownHostsFile { get; } = knownHostsFile;
    /// <summary>
    /// Null when no known_hosts file is given, which also makes Apply skip every SSH host key. If
    /// the file resolves, ignoring case, to SyncKnownHosts.StandardFile, proposals go to
    /// ssh-known-hosts-proposed.json in the data directory. Otherwise they sit beside the file with
    /// "-proposed.json" appended, e.g. "/tmp/kh" gives "/tmp/kh-proposed.json".
    /// </summary>
    public SshHostKeyProposals? SshProposals { get; } = knownHostsFile is null ? null
        : new SshHostKeyProposals(string.Equals(
            Path.GetFullPath(knownHostsFile), Path.GetFullPath(SyncKnownHosts.StandardFile),
            StringComparison.OrdinalIgnoreCase) ? Path.Combine(AppPaths.DataDirectory, "ssh-known-hosts-proposed.json")
                : knownHostsFile + "-proposed.json");

    /// <summary>Identifiant d'enregistrement : GUID en minuscules au format D,
    /// pour éviter les doublons de casse entre postes.</summary>
    public static string Id(Guid guid) => guid.ToString("D").ToLowerInvariant();
    /// <summary>
    /// Folders and settings have no GUID, so their ids are derived from a kind label plus the text.
    /// Apply maps a removed folder id back to a path by recomputing FolderId over the local
    /// folders.
    /// </summary>
    public static string FolderId(string path) => SyncMerge.DerivedId("folder", path);
    public static string SettingId(string key) => SyncMerge.DerivedId("setting", key);
    /// <summary>
    /// The host is lowercased, so "Files.Example.com" and "files.example.com" give the same id. The
    /// scope is joined with "|", e.g. ("s3", "A.b") hashes "s3|a.b". SSH ids add the key type
    /// unchanged, so two key types of one host get separate entries.
    /// </summary>
    public static string HostKeyId(string scope, string host) =>
        SyncMerge.DerivedId("hostkey", scope + "|" + host.ToLowerInvariant());
    /// <summary>Empreinte SSH : hôte ET type de clé (ADR 0038) — jamais de comparaison hors de ce couple.</summary>
    public static string SshHostKeyId(string host, string keyType) =>
        SyncMerge.DerivedId("hostkey", "ssh|" + host.ToLowerInvariant() + "|" + keyType);

    /// <summary>Les réglages qui se synchronisent. Extensible par simple ajout de ligne :
    /// les autres réglages restent locaux.</summary>
    private sealed record SettingSpec(string Key,
        Func<AppSettings, SyncValue> Get, Func<AppSettings, SyncValue, bool> Set);

    /// <summary>
    /// Each spec pairs a wire key with a getter and a validating setter. Every setter returns false
    /// before assigning anything, so a rejected value leaves the settings copy untouched. Collect
    /// emits every spec, and Apply looks specs up by key. Wire keys need not match property names,
    /// e.g. "autoOpenSFTP" maps to AutoOpenSftp.
    /// </summary>
    private static readonly SettingSpec[] SettingSpecs =
    [
        new("theme",
            s => SyncValue.Of(s.Theme),
            (s, value) =>
            {
                // Only a theme id listed in TerminalThemes.All is accepted, so a theme unknown on
                // this machine is rejected rather than stored.
                string? id = value.AsString;
                if (id is null || TerminalThemes.All.All(t => t.Id != id)) return false;
                s.Theme = id;
                return true;
            }),
        new("fontSize",
            s => SyncValue.Of(s.FontSize),
            (s, value) =>
            {
                // Accepts a finite number from 8 to 32 inclusive, kept as is. For example 12.5
                // passes, while 7.5, 40 and NaN are rejected.
                if (value.AsNumber is not { } size || !double.IsFinite(size) || size is < 8 or > 32) return false;
                s.FontSize = size;
                return true;
            }),
        BoolSetting("confirmOnCloseTab", s => s.ConfirmOnCloseTab,
            (s, v) => s.ConfirmOnCloseTab = v),
        BoolSetting("autoOpenSFTP", s => s.AutoOpenSftp,
            (s, v) => s.AutoOpenSftp = v),
        BoolSetting("followShellDirectory", s => s.FollowShellDirectory,
            (s, v) => s.FollowShellDirectory = v),
        BoolSetting("monitoringByDefault", s => s.MonitoringByDefault,
            (s, v) => s.MonitoringByDefault = v),
        BoolSetting("autocompleteEnabled", s => s.AutocompleteEnabled,
            (s, v) => s.AutocompleteEnabled = v),
        BoolSetting("rememberCommands", s => s.RememberCommands,
            (s, v) => s.RememberCommands = v),
        BoolSetting("highlightKeywords", s => s.HighlightKeywords,
            (s, v) => s.HighlightKeywords = v),
        BoolSetting("autoReconnect", s => s.AutoReconnect,
            (s, v) => s.AutoReconnect = v),
        new("autoReconnectAttempts",
            s => SyncValue.Of((long)s.AutoReconnectAttempts),
            (s, value) =>
            {
                // The range check (1 to 20 inclusive) runs before the cast, so the conversion from
                // the long value to int cannot overflow.
                if (value.AsInt is not { } tentatives || tentatives is < 1 or > 20) return false;
                s.AutoReconnectAttempts = (int)tentatives;
                return true;
            }),
        new("defaultUsername",
            s => SyncValue.Of(s.DefaultUsername),
            (s, value) =>
            {
                // An empty string is accepted and clears the default user. A non-empty name must
                // pass SessionSafety.IsSafeUser.
                string? user = value.AsString;
                if (user is null || (user.Length > 0 && !SessionSafety.IsSafeUser(user))) return false;
                s.DefaultUsername = user;
                return true;
            }),
        new("pinnedTools",
            s => SyncValue.Of(s.PinnedTools.Select(SyncValue.Of)),
            (s, value) =>
            {
                // Every element must be a string; a single non-string rejects the whole list
                // instead of dropping that element. An empty array is accepted and clears the
                // pins, and element order is kept.
                if (value.AsArray is not { } outils) return false;
                var ids = outils.Select(i => i.AsString).ToList();
                if (ids.Any(t => t is null)) return false;
                s.PinnedTools = ids.Select(t => t!).ToList();
                return true;
            }),
    ];

    /// <summary>
    /// Builds a spec for a plain boolean property. A non-boolean value is rejected, and the setter
    /// runs only when the value differs. Apply detects a change separately by comparing the
    /// getter's result before and after.
    /// </summary>
    private static SettingSpec BoolSetting(string key,
        Func<AppSettings, bool> get, Action<AppSettings, bool> set) =>
        new(key,
            s => SyncValue.Of(get(s)),
            (s, value) =>
            {
                if (value.AsBool is not { } actif) return false;
                if (get(s) != actif) set(s, actif);
                return true;
            });

    /// <summary>Clés des réglages synchronisés (utilisées pour interdire leur import global,
    /// ni dégradables ni écrasables en silence par Importer tout).</summary>
    public static IReadOnlyList<string> SyncedSettingKeys =>
        [.. SettingSpecs.Select(s => s.Key)];

    /// <summary>Chemin linéarisé avec ~/ à la place du dossier du compte (ADR 0036). Le dossier
    /// du compte doit être suivi d'un séparateur : un dossier voisin au nom plus long ne compte pas.</summary>
    public static string Home(string path)
    {
        // Rewrites a path under the user profile as "~/…" with forward slashes. With profile
        // "/home/u", "/home/u/.ssh/id" becomes "~/.ssh/id", but "/home/u2/key" is left as is
        // because the character after the prefix is not a separator. The path must also be longer
        // than the profile plus one character, so "/home/u/" stays unchanged. An empty profile
        // leaves every path unchanged, and the prefix match ignores case.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home.Length > 0 && path.Length > home.Length + 1 &&
               path.StartsWith(home, StringComparison.OrdinalIgnoreCase) &&
               path[home.Length] is '/' or '\\'
            ? "~/" + path[(home.Length + 1)..].Replace('\\', '/')
            : path;
    }

    /// <summary>Instantané local linéarisé et haché par catégorie choisie.</summary>
    public Dictionary<string, SyncLocalEntry> Collect(SyncCategories categories, SyncHasher hasher)
    {
        // Entries are keyed by sync id with ordinal comparison. Add overwrites on a repeated key,
        // so when two items derive the same id the last one collected wins. Each hash is computed
        // from the same SyncValue that is stored.
        var output = new Dictionary<string, SyncLocalEntry>(StringComparer.Ordinal);
        void Add(string key, string type, SyncValue data) =>
            output[key] = new(type, data, hasher.Hash(data));

        if (categories.Sessions)
        {
            foreach (Session source in Sessions.Sessions)
            {
                // A clone is taken so that clearing LastUsed and rewriting the key path never
                // touch the stored session.
                Session session = source.Clone();
                session.LastUsed = null;          // outil personnel, pas donnée partagée (ADR 0036)
                session.Ssh.PrivateKeyPath = Home(session.Ssh.PrivateKeyPath);
                Add(Id(session.Id), "session", SyncValue.Parse(session.ToJson()));
            }
            // Empty folder paths are left out, so they never get a derived id.
            foreach (string folder in Sessions.Folders.Where(f => f.Length > 0))
                Add(FolderId(folder), "folder", SyncValue.Object(("path", SyncValue.Of(folder))));
        }

        if (categories.Credentials)
        {
            foreach (Credential credential in Credentials.Credentials)
            {
                // The credential is serialized with Session.Json options, then copied into a
                // mutable ordinal dictionary so a "password" field can be added. Apply reads that
                // same field back.
                var data = SyncValue.Parse(
                    JsonSerializer.SerializeToUtf8Bytes(credential, Session.Json))
                    .AsObject!.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
                // The password is included only when the Passwords category is selected and the
                // store returns a secret. The secret is disposed right after being decoded as
                // UTF-8 text.
                if (categories.Passwords &&
                    Credentials.Password(credential.Id) is { } secret)
                {
                    using (secret)
                        data["password"] = SyncValue.Of(Encoding.UTF8.GetString(secret.ReadOnlySpan));
                }
                Add(Id(credential.Id), "credential", SyncValue.Of(data));
            }
        }

        if (categories.Macros)
        {
            foreach (Macro macro in Macros.Macros)
                Add(Id(macro.Id), "macro", SyncValue.Parse(macro.ToJson()));
        }

        if (categories.Tunnels)
        {
            foreach (Tunnel source in Tunnels.Tunnels)
            {
                // Cloned for the same reason as sessions: only the emitted copy gets the "~/" key
                // path.
                Tunnel tunnel = source.Clone();
                tunnel.PrivateKeyPath = Home(tunnel.PrivateKeyPath);
                Add(Id(tunnel.Id), "tunnel", SyncValue.Parse(tunnel.ToJson()));
            }
        }

        if (categories.HostKeys)
        {
            // Each S3 certificate pin becomes a host-key entry with scope "s3", host and
            // fingerprint, keyed by HostKeyId.
            foreach (var (host, fingerprint) in s3Pins.All())
                Add(HostKeyId("s3", host), "hostkey",
                    SyncValue.Object(("scope", SyncValue.Of("s3")),
                        ("host", SyncValue.Of(host)), ("fingerprint", SyncValue.Of(fingerprint))));
            // Empreintes SSH du fichier known_hosts local (ADR 0038).
            if (KnownHostsFile is { } file)
                foreach (SyncKnownHosts.Entry entry in SyncKnownHosts.Read(file))
                    Add(SshHostKeyId(entry.Host, entry.KeyType), "hostkey",
                        SyncValue.Object(("scope", SyncValue.Of("ssh")), ("host", SyncValue.Of(entry.Host)),
                            ("keyType", SyncValue.Of(entry.KeyType)), ("key", SyncValue.Of(entry.Key))));
        }

        if (categories.Settings)
        {
            // Settings are read once, and every spec is emitted whether or not its value differs
            // from the default.
            AppSettings current = settings();
            foreach (SettingSpec spec in SettingSpecs)
                Add(SettingId(spec.Key), "setting",
                    SyncValue.Object(("key", SyncValue.Of(spec.Key)), ("value", spec.Get(current))));
        }

        return output;
    }

    /// <summary>
    /// Applique les changements distants acceptés sur les magasins locaux. Les entrées
    /// qui demandent une approbation reviennent en <see cref="SyncApplyResult.Held"/> ;
    /// pour les sessions et tunnels, une version durcie est enregistrée en attendant.
    /// La décision d'appliquer la version reçue revient à l'appelant (ADR 0037).
    /// </summary>
    /// <param name="retainSecrets">Vrai : un identifiant supprimé à distance garde son
    /// secret sur ce poste ; faux : le secret est supprimé avec lui.</param>
    public Dictionary<string, SyncApplyResult> Apply(
        IReadOnlyList<SyncItem> changes, IReadOnlyList<SyncItem> removals,
        SyncCategories categories, IReadOnlySet<string>? approved = null, bool retainSecrets = false)
    {
        // With no approved set, nothing counts as approved, so every risky item is held.
        approved ??= new HashSet<string>();
        var outcomes = new Dictionary<string, SyncApplyResult>(StringComparer.Ordinal);
        var macros = new List<(SyncItem Item, Macro Macro)>();
        // Covers stored credentials plus ids that hold a password without a credential record. A
        // received session or tunnel naming one of these ids could make a local secret usable,
        // which is what triggers the credential checks.
        HashSet<Guid> knownCredentials = Credentials.Credentials.Select(c => c.Id).ToHashSet();
        knownCredentials.UnionWith(Credentials.IdsWithPassword());
        // Staging area for the final commit. Session and folder changes go to Sessions.ApplySynced
        // in one call, and settings edits are made on one lazily created clone that is saved only
        // if some value really changed.
        var sessionUpserts = new List<Session>();
        var sessionDeletes = new HashSet<Guid>();
        var folderUpserts = new List<string>();
        var folderDeletes = new HashSet<string>();
        var sshHostKeys = new List<(string Id, SyncKnownHosts.Entry Entry)>();
        AppSettings? settingChanges = null;
        bool anySettingChanged = false;

        foreach (SyncItem item in changes)
        {
            // Every change, including folder, setting and host-key items, must carry an id that
            // parses as a D-format GUID, a selected category and non-null data, otherwise it is
            // skipped.
            if (!categories.Includes(item.Type) || item.Data is not { } data ||
                !Guid.TryParseExact(item.Id, "D", out Guid guid))
            {
                outcomes[item.Id] = SyncApplyResult.Skipped;
                continue;
            }

            switch (item.Type)
            {
                case "session":
                {
                    Session session;
                    // Only these four exception types mark the session unreadable; any other
                    // exception propagates out of Apply.
                    try { session = Session.FromJson(data.ToBytes()); }
                    catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("session illisible"); break; }
                    // The id comes from the item, so an id inside the payload is ignored and
                    // cannot point the data at another record.
                    session.Id = guid;
                    // Received sessions pass the same check as imported ones before any comparison
                    // with local state.
                    if (!Priritro.Core.Import.ImportSafety.IsImportable(session))
                    { outcomes[item.Id] = SyncApplyResult.Rejected("session refusée par les contrôles de sécurité"); break; }
                    Session? existing = Sessions.Get(guid);
                    if (session.Type == SessionType.Shell) session.StartupMacroId = null; // comme un import (ADR 0036)
                    // Confirmation avant d'appliquer (ADR 0037) : l'état stocké reçoit la version
                    // durcie, la version reçue reste en attente d'approbation.
                    if (!approved.Contains(item.Id))
                    {
                        // Unless approved, the session is compared with the local one. When any
                        // risk is found, the restricted version is staged and the result is Held,
                        // carrying the original item so the caller can resubmit it with its id
                        // approved.
                        var (confirmed, risks) = RestrictedSession(session, existing, knownCredentials);
                        if (risks.Count > 0)
                        {
                            var pending = new SyncPendingApproval(item.Id, item.Type, session.DisplayName, risks, item);
                            // LastUsed stays local on both paths, so syncing never overwrites when
                            // this machine last used the session.
                            confirmed.LastUsed = existing?.LastUsed;
                            sessionUpserts.Add(confirmed);
                            outcomes[item.Id] = new SyncApplyResult(SyncApplyKind.Held, Approval: pending);
                            break;
                        }
                    }
                    session.LastUsed = existing?.LastUsed; // outil personnel (ADR 0036)
                    sessionUpserts.Add(session);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                }
                case "folder":
                {
                    // The path must be non-empty and already normalized. A path that
                    // SessionTree.Normalize would change is rejected, not rewritten.
                    if (data["path"]?.AsString is not { Length: > 0 } path ||
                        SessionTree.Normalize(path) != path)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("dossier illisible"); break; }
                    folderUpserts.Add(path);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                }
                case "credential":
                {
                    Credential incoming;
                    try
                    {
                        // A null result is turned into JsonException so it gets the same
                        // "unreadable" rejection as malformed JSON.
                        incoming = JsonSerializer.Deserialize<Credential>(data.ToBytes(), Session.Json)
                                   ?? throw new JsonException();
                    }
                    catch (JsonException) { outcomes[item.Id] = SyncApplyResult.Rejected("identifiant illisible"); break; }
                    incoming.Id = guid;
                    // Null text fields from the payload become empty strings before the credential
                    // is stored.
                    incoming.Name ??= ""; incoming.Username ??= ""; incoming.Domain ??= ""; incoming.Notes ??= "";
                    // Any "password" key carried in the extra data is removed, so the secret
                    // reaches the vault only through the explicit password argument below.
                    incoming.Extra?.Remove("password");
                    // Without the Passwords category a received password is ignored, and bytes
                    // stays null.
                    string? password = categories.Passwords ? data["password"]?.AsString : null;
                    byte[]? bytes = password is null ? null : Encoding.UTF8.GetBytes(password);
                    try
                    {
                        // The flag tells the store whether a password was supplied; with none, an
                        // empty array is passed. The UTF-8 copy is zeroed in finally whether
                        // Upsert succeeds or throws.
                        Credentials.Upsert(incoming, bytes ?? [], bytes is not null);
                        outcomes[item.Id] = SyncApplyResult.Applied;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("coffre indisponible"); }
                    finally { if (bytes is not null) CryptographicOperations.ZeroMemory(bytes); }
                    break;
                }
                case "macro":
                {
                    Macro macro;
                    try { macro = Macro.FromJson(data.ToBytes()); }
                    catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("macro illisible"); break; }
                    macro.Id = guid;
                    // Macros are only collected here because their risk depends on which sessions
                    // replay them at startup, and received sessions must be merged first.
                    macros.Add((item, macro)); // jugée plus bas, sessions d'abord fusionnées
                    break;
                }
                case "tunnel":
                {
                    Tunnel tunnel;
                    try { tunnel = Tunnel.FromJson(data.ToBytes()); }
                    catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("tunnel illisible"); break; }
                    tunnel.Id = guid;
                    if (!tunnel.IsValid)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("tunnel refusé par les contrôles de sécurité"); break; }
                    // Clé privée sur un partage réseau : refusée, sauf si le tunnel local
                    // utilise déjà ce même chemin.
                    Tunnel? existing = Tunnels.Get(guid);
                    // A private key on a network share is rejected unless the local tunnel already
                    // uses exactly the same path (ordinal comparison).
                    if (SessionSafety.IsNetworkPath(tunnel.PrivateKeyPath) &&
                        tunnel.PrivateKeyPath != existing?.PrivateKeyPath)
                    { outcomes[item.Id] = SyncApplyResult.Rejected("tunnel refusé : clé privée sur un partage réseau"); break; }
                    // The received tunnel is kept intact for the approved path, while this copy is
                    // the one that gets restricted.
                    Tunnel full = tunnel.Clone();
                    var risks = new List<string>();
                    if (!approved.Contains(item.Id) && !SyncSafety.IsLoopbackAddress(tunnel.ListenHost) &&
                        tunnel.ListenHost != existing?.ListenHost)
                    {
                        // Exposition réseau = risque de sécurité (ADR 0037) : l'état garde
                        // l'écoute actuelle tant que l'utilisateur ne confirme pas.
                        risks.Add(L.F("écoute sur « %@ » : le port serait ouvert aux autres machines du réseau", tunnel.ListenHost));
                        full.ListenHost = existing?.ListenHost ?? "127.0.0.1";
                    }
                    // A locally known credential counts as a risk when the tunnel is new, or when
                    // its credential, SSH host or port changed. The stored copy reverts to the
                    // current credential and target; for a new tunnel the credential becomes null
                    // and the host and port stay as received.
                    if (!approved.Contains(item.Id) && tunnel.CredentialId is { } cred &&
                        knownCredentials.Contains(cred) &&
                        (existing is null || existing.CredentialId != cred ||
                         existing.SshHost != tunnel.SshHost || existing.SshPort != tunnel.SshPort))
                    {
                        // Mot de passe envoyé vers la cible reçue (ADR 0037) : l'état garde
                        // l'identifiant et la cible actuels tant que l'utilisateur ne confirme pas.
                        risks.Add(L.F("le mot de passe de l'identifiant « %@ » serait utilisé pour « %@:%lld »",
                            Credentials.Get(cred)?.Name ?? L.T("identifiant supprimé"), tunnel.SshHost, tunnel.SshPort));
                        full.CredentialId = existing?.CredentialId;
                        if (existing is not null)
                        {
                            full.SshHost = existing.SshHost;
                            full.SshPort = existing.SshPort;
                        }
                    }
                    // Tunnels are written immediately rather than staged: the restricted copy if
                    // held, otherwise the received one.
                    if (risks.Count > 0)
                    {
                        var pending = new SyncPendingApproval(item.Id, item.Type, tunnel.DisplayName, risks, item);
                        Tunnels.Upsert(full);
                        outcomes[item.Id] = new SyncApplyResult(SyncApplyKind.Held, Approval: pending);
                        break;
                    }
                    Tunnels.Upsert(tunnel);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                }
                case "hostkey":
                {
                    // SSH keys are checked here and batched for the known_hosts step after
                    // removals. The host is lowercased to match SshHostKeyId.
                    if (data["scope"]?.AsString == "ssh")
                    {
                        string? host = data["host"]?.AsString?.ToLowerInvariant();
                        string? keyType = data["keyType"]?.AsString, key = data["key"]?.AsString;
                        if (host is null || keyType is null || key is null)
                        { outcomes[item.Id] = SyncApplyResult.Rejected("empreinte illisible"); break; }
                        // Traitée plus bas avec le fichier known_hosts (ADR 0038) : les nouvelles
                        // empreintes sont seulement proposées.
                        sshHostKeys.Add((item.Id, new SyncKnownHosts.Entry(host, keyType, key)));
                        break;
                    }
                    // Any other scope, S3 included, is handled by ApplyHostKey.
                    outcomes[item.Id] = ApplyHostKey(data);
                    break;
                }
                case "setting":
                {
                    // A missing key or value, or a key not in SettingSpecs, is skipped rather than
                    // rejected, so settings that stay local on this machine are ignored quietly.
                    string? key = data["key"]?.AsString;
                    if (key is null || data["value"] is not { } value ||
                        SettingSpecs.FirstOrDefault(s => s.Key == key) is not { } spec)
                    { outcomes[item.Id] = SyncApplyResult.Skipped; break; }
                    // One clone is shared by every setting item in this call, and the live
                    // settings stay untouched until saveSettings runs.
                    settingChanges ??= settings().Clone();
                    SyncValue previous = spec.Get(settingChanges);
                    if (!spec.Set(settingChanges, value))
                    { outcomes[item.Id] = SyncApplyResult.Rejected($"réglage « {key} » invalide"); break; }
                    // Only a real change marks the settings as dirty. Receiving the current theme,
                    // for example, applies the item but triggers no save.
                    if (!previous.Equals(spec.Get(settingChanges))) anySettingChanged = true;
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                }
                // Types with no case here are skipped.
                default:
                    outcomes[item.Id] = SyncApplyResult.Skipped;
                    break;
            }
        }

        // Macros jugées contre les sessions fusionnées (les startupMacro reçues comptent) :
        // une macro rejouée à la réouverture d'une session exige confirmation (ADR 0035/0037).
        if (macros.Count > 0)
        {
            // Merged view of sessions: local ones minus those in sessionDeletes, with staged
            // upserts replacing by id or appended. A startup macro set by a session received in
            // this same call therefore counts.
            var merged = Sessions.Sessions.Where(s => !sessionDeletes.Contains(s.Id)).ToList();
            foreach (Session session in sessionUpserts)
            {
                int existing = merged.FindIndex(s => s.Id == session.Id);
                if (existing >= 0) merged[existing] = session; else merged.Add(session);
            }
            foreach ((SyncItem item, Macro macro) in macros)
            {
                Macro? existing = Macros.Get(macro.Id);
                List<Session> attached = merged.Where(s => s.StartupMacroId == macro.Id).ToList();
                // A macro counts as changed when it is new or its full JSON differs from the
                // stored one.
                bool changed = existing is null ||
                    !SyncValue.Parse(existing.ToJson()).Equals(SyncValue.Parse(macro.ToJson()));
                // Step text for the approval message, cut to 300 characters.
                string steps = string.Join(" ", macro.Steps.Select(s => s.Display));
                if (steps.Length > 300) steps = steps[..300];
                // If the macro is attached to a session, changed and not approved, it is held and
                // the stored macro is left as it is.
                if (!approved.Contains(item.Id) && attached.Count > 0 && changed)
                {
                    // Macro liée à une session et modifiée (ADR 0037) : la version actuelle
                    // est gardée tant que l'utilisateur ne confirme pas.
                    string who = string.Join(", ", attached.Take(3).Select(s => s.DisplayName));
                    outcomes[item.Id] = new SyncApplyResult(SyncApplyKind.Held, Approval: new SyncPendingApproval(
                        item.Id, item.Type, macro.Name, [
                            L.F("macro rejouée à l'ouverture de « %@ » : son contenu changerait (%@)", who, steps),
                        ], item));
                    continue;
                }
                // Macro non liée : un changement de ses étapes exige aussi confirmation.
                if (!approved.Contains(item.Id) && existing is not null &&
                    !Equals(SyncValue.Parse(existing.ToJson())["steps"], SyncValue.Parse(macro.ToJson())["steps"]))
                {
                    outcomes[item.Id] = new SyncApplyResult(SyncApplyKind.Held, Approval: new SyncPendingApproval(
                        item.Id, item.Type, macro.Name,
                        [L.F("le contenu de cette macro changerait et serait tapé dans votre terminal à son lancement (%@)", steps)], item));
                    continue;
                }
                Macros.Upsert(macro);
                outcomes[item.Id] = SyncApplyResult.Applied;
            }
        }

        // Removals are gated like changes: a selected category and a D-format GUID id.
        foreach (SyncItem item in removals)
        {
            if (!categories.Includes(item.Type) || !Guid.TryParseExact(item.Id, "D", out Guid guid))
            { outcomes[item.Id] = SyncApplyResult.Skipped; continue; }
            switch (item.Type)
            {
                case "session":
                    sessionDeletes.Add(guid);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                case "folder":
                    // The removed id is matched by recomputing FolderId over local folders; an id
                    // matching no local folder is skipped.
                    if (FoldersById(Sessions.Folders).TryGetValue(item.Id, out string? folder))
                    {
                        folderDeletes.Add(folder);
                        outcomes[item.Id] = SyncApplyResult.Applied;
                    }
                    else
                    {
                        outcomes[item.Id] = SyncApplyResult.Skipped;
                    }
                    break;
                case "credential":
                    // With retainSecrets the credential is removed but its secret stays on this
                    // machine.
                    if (retainSecrets) Credentials.RemoveKeepingSecret(guid);
                    else Credentials.Remove(guid);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                case "macro":
                    // Macros and tunnels are deleted at once, while session deletions wait for the
                    // batch commit.
                    Macros.Delete(guid);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                case "tunnel":
                    Tunnels.Delete(guid);
                    outcomes[item.Id] = SyncApplyResult.Applied;
                    break;
                default:
                    outcomes[item.Id] = SyncApplyResult.Skipped;
                    break;
            }
        }

        // Fichier known_hosts (ADR 0038) : nouvelles empreintes proposées, divergences
        // signalées par entrée.
        if (sshHostKeys.Count > 0 && KnownHostsFile is { } knownFile && SshProposals is { } sshProposals)
        {
            // The entries keep the order of sshHostKeys, which lets the loop below pair results
            // with items by index.
            var entries = new List<SyncKnownHosts.Entry>();
            entries.AddRange(sshHostKeys.Select(k => k.Entry));
            // Results are read by index, so result i belongs to sshHostKeys[i].
            IReadOnlyList<SyncKnownHosts.Outcome> results = SyncKnownHosts.Apply(entries, knownFile, false);
            for (int i = 0; i < sshHostKeys.Count; i++)
            {
                (string Id, SyncKnownHosts.Entry Entry) = sshHostKeys[i];
                // Added becomes Proposed through SshProposals, or Skipped when Propose returns
                // false. Unchanged is Skipped, Mismatch reports the host, and any other outcome is
                // rejected.
                outcomes[Id] = results[i] switch
                {
                    SyncKnownHosts.Outcome.Added =>
                        sshProposals.Propose(Entry) ? SyncApplyResult.Proposed : SyncApplyResult.Skipped,
                    SyncKnownHosts.Outcome.Unchanged => SyncApplyResult.Skipped,
                    SyncKnownHosts.Outcome.Mismatch =>
                        new SyncApplyResult(SyncApplyKind.HostKeyMismatch, Text: Entry.Host),
                    _ => SyncApplyResult.Rejected("empreinte SSH refusée par les contrôles de sécurité"),
                };
            }
        }
        else
        {
            // With no known_hosts file or no proposals store, every batched SSH key is skipped.
            foreach ((string Id, _) in sshHostKeys) outcomes[Id] = SyncApplyResult.Skipped;
        }

        // Settings are saved only when at least one value changed.
        if (anySettingChanged && settingChanges is not null) saveSettings(settingChanges);
        // Sessions and folders, both upserts and deletions, are committed in this single call
        // after all items are judged.
        Sessions.ApplySynced(sessionUpserts, sessionDeletes, folderUpserts, folderDeletes);
        return outcomes;
    }

    /// <summary>
    /// Durcit une session reçue sans rien appliquer : options dont le risque a augmenté
    /// par rapport à l'état local retirées (ADR 0037) + motifs de confirmation.
    /// </summary>
    public (Session Confirmed, List<string> Risks) RestrictedSession(
        Session received, Session? local, IReadOnlySet<Guid> knownCredentials)
    {
        // Starts from the received session with the options whose risk rose compared to the local
        // one removed.
        Session confirmed = SyncSafety.Restricted(received, local);
        var risks = new List<string>();
        // The risks are the risky options present in the received session but gone from the
        // restricted one, e.g. received {A, B} and restricted {B} give [A]. When a difference
        // exists but none can be named, a generic "advanced options" reason is used.
        if (!SyncSafety.SameSession(confirmed, received))
        {
            List<string> reception = SyncSafety.RiskyOptions(received);
            HashSet<string> after = SyncSafety.RiskyOptions(confirmed).ToHashSet();
            risks = reception.Where(r => !after.Contains(r)).ToList();
            if (risks.Count == 0) risks = [L.T("options avancées")];
        }
        // A changed host or port is prepended only when there are already risks and the type is
        // the same.
        if (risks.Count > 0 && local is not null && local.Type == received.Type &&
            !SyncSafety.SameDestination(local, received))
            // Destination changée : signalée en tête des motifs (ADR 0037).
            risks.Insert(0, L.F("l'hôte ou le port a changé (« %@:%lld ») : les options avancées de cette session sont retirées", received.Host, received.Port));
        // Itinéraire de connexion (rebond SSH, passerelle RDP) changé : avis et confirmation
        // (ADR 0037) ; le rebond SSH local est gardé tant que l'utilisateur ne confirme pas.
        List<string> route = local is null ? [] : RouteChanges(local, received);
        // Only the SSH jump host is reverted to the local value. A changed RDP gateway is listed
        // among the risks but stays as received in the restricted version.
        if (local is not null && route.Count > 0)
        {
            confirmed.Ssh.JumpHost = local.Ssh.JumpHost;
            risks.Add(L.F("la route de connexion a changé (%@) : la session garde son ancienne route tant que vous ne l'avez pas confirmée", string.Join(", ", route)));
        }
        // Identifiant connu sur ce poste, nouveau ou utilisé vers une autre destination ou
        // route : retiré de la version appliquée tant que l'utilisateur ne confirme pas.
        if (received.CredentialId is { } kept && knownCredentials.Contains(kept))
        {
            // A known credential is cleared when the session is new, or when the credential, host,
            // port, type or route changed. If only the route changed, the message speaks of
            // another connection route; otherwise it names the received host and port.
            string? name = Credentials.Get(kept)?.Name ?? L.T("identifiant supprimé");
            if (name is not null && (local is null || local.CredentialId != kept ||
                local.Host != received.Host || local.Port != received.Port ||
                local.Type != received.Type || route.Count > 0))
            {
                confirmed.CredentialId = null;
                if (route.Count > 0 && local is not null && local.Host == received.Host &&
                    local.Port == received.Port && local.Type == received.Type)
                    risks.Add(L.F("le mot de passe de l'identifiant « %@ » serait envoyé par une autre route de connexion", name));
                else
                    risks.Add(L.F("le mot de passe de l'identifiant « %@ » serait utilisé pour « %@:%lld »", name, received.Host, received.Port));
            }
        }
        // Runs after the checks above, so it only applies when a credential still remains. A
        // credential that exists is cleared when encryption is turned off, e.g. local FTP secure
        // and received FTP plain.
        if (confirmed.CredentialId is { } credId &&
            Credentials.Get(credId) is { } credential && EncryptionDropped(local, received))
        {
            // Mot de passe en clair sur le réseau (FTP/S3) : l'identifiant est retiré tant que
            // l'utilisateur ne confirme pas (ADR 0037).
            confirmed.CredentialId = null;
            risks.Add(L.F("le mot de passe de l'identifiant « %@ » serait envoyé sans chiffrement", credential.Name));
        }
        return (confirmed, risks);
    }

    /// <summary>Relais de connexion qui diffèrent entre deux versions d'une session
    /// (rebond SSH, passerelle RDP). Liste vide si aucun.</summary>
    public static List<string> RouteChanges(Session local, Session received)
    {
        // A session with no RDP data has an empty gateway. Both values are trimmed, so differences
        // in whitespace alone are not reported.
        string Gateway(Session s) =>
            RdpJson.Read(s) is { } rdp ? RdpJson.Text(rdp, "gateway").Trim() : "";
        var changes = new List<string>();
        if (local.Ssh.JumpHost.Trim() != received.Ssh.JumpHost.Trim()) changes.Add(L.T("rebond SSH"));
        if (Gateway(local) != Gateway(received)) changes.Add(L.T("passerelle RDP"));
        return changes;
    }

    /// <summary>Vrai si la session locale chiffre le canal et qu'on baisse ce réglage : à la
    /// réouverture, son identifiant irait alors en clair au lieu d'être masqué (ADR 0037).</summary>
    private static bool EncryptionDropped(Session? local, Session received) =>
        local is not null && local.Type == received.Type &&
        (received.Type == SessionType.Ftp && SessionFileOptions.FtpSecure(local) && !SessionFileOptions.FtpSecure(received) ||
         received.Type == SessionType.S3 && SessionFileOptions.S3(local).Secure && !SessionFileOptions.S3(received).Secure);

    /// <summary>Dossier local → id de synchronisation (premier gagne en cas de collision de casse).</summary>
    private static Dictionary<string, string> FoldersById(IEnumerable<string> paths) =>
        paths.GroupBy(FolderId).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

    /// <summary>Empreinte de certificat S3 reçue : proposée si l'hôte est inconnu, divergence
    /// signalée sans écraser ; les autres portées sont ignorées ici.</summary>
    private SyncApplyResult ApplyHostKey(SyncValue data)
    {
        // Scope, host and fingerprint must all be strings, the host non-empty, and each value at
        // most 300 UTF-8 bytes.
        if (data["scope"]?.AsString is not { } scope ||
            data["host"]?.AsString?.ToLowerInvariant() is not { } host ||
            data["fingerprint"]?.AsString is not { } fingerprint ||
            host.Length == 0 || Encoding.UTF8.GetByteCount(host) > 300 ||
            Encoding.UTF8.GetByteCount(fingerprint) > 300)
            return SyncApplyResult.Rejected("empreinte illisible");
        // Valid entries with a scope other than "s3" are skipped.
        if (scope != "s3")
            return SyncApplyResult.Skipped;
        // For a pinned host, an equal fingerprint is skipped and a different one is reported as a
        // mismatch; the pin is never overwritten here.
        if (s3Pins.All().TryGetValue(host, out string? known))
            return known == fingerprint ? SyncApplyResult.Skipped
                : new SyncApplyResult(SyncApplyKind.HostKeyMismatch, Text: host);
        // An unknown host is proposed, or skipped when Propose returns false.
        return s3Proposals.Propose(host, fingerprint) ? SyncApplyResult.Proposed : SyncApplyResult.Skipped;
    }
}
