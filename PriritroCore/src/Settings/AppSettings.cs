/*
 * Holds the application preferences, stored as JSON in one vault item with a fixed kind and id.
 * Load reads that item, deserializes it with Session.Json and normalizes it. A missing or deleted
 * item, a JSON null or malformed JSON all yield a fresh default instance. Save normalizes this
 * instance in place, serializes it, puts it under ItemId with the current UTC time and saves the
 * vault. Clone gives screens a copy whose nested options, shortcuts, pins and extra fields can be
 * edited without touching the original. JSON fields this class does not know land in Extra and are
 * written back on save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Priritro.Core.Sessions;
using Priritro.Core.Vault;

namespace Priritro.Core.Settings;

/// <summary>
/// <para>Préférences applicatives, stockées dans le coffre chiffré ; les écrans
/// les clonent avant modification.</para>
///
/// <para>Général (démarrage, police), SFTP, coffre (verrouillage auto + mode),
/// agent SSH (socket).</para>
/// </summary>
public sealed class AppSettings
{
    /// <summary>Genre d'élément coffre qui héberge ce modèle.</summary>
    public const string ItemKind = "settings";

    /// <summary>Identifiant unique de l'élément de préférences dans le coffre (id réservé).</summary>
    public static readonly System.Guid ItemId = System.Guid.Parse("00000000-0000-4000-8000-00000000E0E0");

    /// <summary>
    /// Normalized turns any AgentSocket value other than AgentSocketCustom into AgentSocketSystem.
    /// </summary>
    public const string AgentSocketSystem = "system";
    public const string AgentSocketCustom = "custom";

    /// <summary>
    /// Normalized turns any Appearance other than light or dark into system.
    /// </summary>
    public const string AppearanceSystem = "system";
    public const string AppearanceLight = "light";
    public const string AppearanceDark = "dark";

    /// <summary>
    /// Normalized turns any sidebar value other than eucalyptus or night into graphite.
    /// </summary>
    public const string SidebarGraphite = "graphite";
    public const string SidebarEucalyptus = "eucalyptus";
    public const string SidebarNight = "night";

    public const string WindowsAgentPipe = @"\\.\pipe\openssh-ssh-agent";

    public const string DefaultFontName = "DejaVu Sans Mono";
    /// <summary>
    /// Bounds for FontSize in Normalized: a non-finite size first becomes 13 and is then clamped.
    /// </summary>
    public const double MinFontSize = 8d;
    public const double MaxFontSize = 32d;
    /// <summary>
    /// Upper bound for AutoReconnectAttempts, which Normalized clamps to 1..20.
    /// </summary>
    public const int MaxReconnectAttempts = 20;

    /// <summary>
    /// Typed view over VaultLockModeValue that JSON ignores, so only the string form is stored;
    /// both accessors go through VaultLockModes.
    /// </summary>
    [JsonIgnore]
    public VaultLockMode VaultLockMode
    {
        get => VaultLockModes.Parse(VaultLockModeValue);
        set => VaultLockModeValue = VaultLockModes.ToValue(value);
    }

    [JsonPropertyName("onboardingDone")]
    public bool OnboardingDone { get; set; }

    [JsonPropertyName("followShellDirectory")]
    public bool FollowShellDirectory { get; set; }

    [JsonPropertyName("autocompleteEnabled")]
    public bool AutocompleteEnabled { get; set; }

    [JsonPropertyName("highlightKeywords")]
    public bool HighlightKeywords { get; set; }

    [JsonPropertyName("restoreTabs")]
    public bool RestoreTabs { get; set; }

    [JsonPropertyName("sendCtrlCVToServer")]
    public bool SendCtrlCVToServer { get; set; }

    [JsonPropertyName("copyOnSelect")]
    public bool CopyOnSelect { get; set; }

    /// <summary>Révision des défauts ergonomiques appliquée aux préférences.</summary>
    [JsonPropertyName("windowsDefaultsRevision")]
    public int DefaultsRevision { get; set; }

    /// <summary>Champs d'une version plus récente, conservés à l'enregistrement.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public string? AgentPipePath
    {
        get
        {
            // Null unless the custom socket is selected and the stored path passes
            // IsValidAgentPipe; a padded valid path is returned trimmed.
            if (AgentSocket != AgentSocketCustom || !IsValidAgentPipe(CustomAgentSocketPath)) return null;
            return CustomAgentSocketPath.Trim();
        }
    }

    public static bool IsValidAgentPipe(string? path)
    {
        if (path is null) return false;

        var value = path.Trim();
        var prefix = @"\\.\pipe\";
        // The prefix match ignores case; a bare prefix with no name, or a trimmed path over 256
        // characters, is rejected.
        if (!value.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) || value.Length == prefix.Length || value.Length > 256)
            return false;

        // Each character after the prefix must be non-control, non-whitespace and outside the
        // listed set; the backslash in that set rules out nested names.
        return value.Substring(prefix.Length).All(ch =>
            !char.IsControl(ch) &&
            !char.IsWhiteSpace(ch) &&
            ch is not ('<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' or '$' or '%' or '\''));
    }

    /// <summary>
    /// Mutates this instance and returns it, so calls can be chained as Load does.
    /// </summary>
    public AppSettings Normalized()
    {
        // For example NaN becomes 13, 50 becomes 32 and 4 becomes 8.
        FontSize = System.Math.Clamp(double.IsFinite(FontSize) ? FontSize : 13d, MinFontSize, MaxFontSize);
        AutoReconnectAttempts = System.Math.Clamp(AutoReconnectAttempts, 1, MaxReconnectAttempts);
        VaultIdleLockMinutes = System.Math.Clamp(VaultIdleLockMinutes, 1, 1440);
        // Parsing and re-encoding rewrites whatever string was read into the form
        // VaultLockModes.ToValue produces.
        VaultLockModeValue = VaultLockModes.ToValue(VaultLockModes.Parse(VaultLockModeValue));
        // Theme is replaced by the Id of whatever TerminalThemes.Find returns for the stored
        // value.
        Theme = TerminalThemes.Find(Theme).Id;
        FontName = string.IsNullOrWhiteSpace(FontName) ? DefaultFontName : FontName.Trim();
        DefaultUsername ??= "";
        AgentSocket = AgentSocket == AgentSocketCustom ? AgentSocketCustom : AgentSocketSystem;
        Appearance = Appearance is AppearanceLight or AppearanceDark ? Appearance : AppearanceSystem;
        SidebarBackground = SidebarBackground is SidebarEucalyptus or SidebarNight ? SidebarBackground : SidebarGraphite;
        CustomAgentSocketPath = CustomAgentSocketPath?.Trim() ?? "";
        Editor = (Editor ?? new EditorOptions()).Normalized();
        FileOpen = (FileOpen ?? new FileOpenPolicy()).Normalized();
        NormalizeShortcutsAndPins();
        // One-off default changes: settings below revision 1 get FollowShellDirectory off, and
        // settings below revision 2 get AutoReconnect on. Raising the revision afterwards makes
        // each change apply once. Revision 0 gets both and is stored as 2, while a higher stored
        // revision is kept.
        if (DefaultsRevision < 1) FollowShellDirectory = false;
        if (DefaultsRevision < 2) AutoReconnect = true;
        DefaultsRevision = System.Math.Max(DefaultsRevision, CurrentDefaultsRevision);
        return this;
    }

    /// <summary>
    /// Raise this when Normalized gains a new one-off default change gated on DefaultsRevision.
    /// </summary>
    public const int CurrentDefaultsRevision = 2;

    public static AppSettings Load(Vault.Vault vault)
    {
        var item = vault.Contents.Get(ItemKind, ItemId);
        // Only a non-deleted item that carries data is read.
        if (item is { Deleted: false, Data: { } data })
        {
            try
            {
                var settings = JsonSerializer.Deserialize<AppSettings>(data.ReadOnlySpan, Session.Json);
                // A JSON null literal deserializes to null and, like a JsonException, falls
                // through to defaults.
                if (settings is not null) return settings.Normalized();
            }
            catch (JsonException) { }
        }
        // The defaults are not normalized here, so DefaultsRevision stays 0 until Normalized or
        // Save runs.
        return new AppSettings();
    }

    public void Save(Vault.Vault vault, System.TimeProvider? clock = null)
    {
        // Normalizing first keeps the stored JSON in range with a current revision; this also
        // changes the caller's instance.
        Normalized();
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(this, Session.Json);
        // The same fixed ItemId is written every time, so there is a single settings item.
        vault.Contents.Put(new VaultItem
        {
            Id = ItemId,
            Kind = ItemKind,
            Modified = (clock ?? System.TimeProvider.System).GetUtcNow(),
            Data = SecretBuffer.CopyOf(json)
        });
        // The item is only persisted once the vault itself is saved.
        vault.Save();
    }

    public AppSettings Clone()
    {
        // MemberwiseClone shares reference fields, so each mutable one below is given its own
        // copy; strings need no copy because they are immutable.
        var copy = (AppSettings)MemberwiseClone();
        copy.Extra = Extra is null ? null : new Dictionary<string, JsonElement>(Extra);
        copy.Editor = (Editor ?? new EditorOptions()).Clone();
        copy.FileOpen = (FileOpen ?? new FileOpenPolicy()).Clone();
        copy.Shortcuts = (Shortcuts ?? new ShortcutMap()).Clone();
        // A null PinnedTools list becomes an empty list in the copy.
        copy.PinnedTools = (PinnedTools ?? new()).ToList();
        return copy;
    }

    private void NormalizeShortcutsAndPins()
    {
        // A null Shortcuts map is replaced by a default one before it is normalized.
        Shortcuts = (Shortcuts ?? new ShortcutMap()).Normalized();
        PinnedTools = RibbonPins.Normalized(PinnedTools);
    }

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = TerminalThemes.Default.Id;

    [JsonPropertyName("fontName")]
    public string FontName { get; set; } = DefaultFontName;

    [JsonPropertyName("fontSize")]
    public double FontSize { get; set; } = 13d;

    [JsonPropertyName("confirmOnCloseTab")]
    public bool ConfirmOnCloseTab { get; set; } = true;

    [JsonPropertyName("autoOpenSFTP")]
    public bool AutoOpenSftp { get; set; } = true;

    [JsonPropertyName("autoReconnect")]
    public bool AutoReconnect { get; set; } = true;

    [JsonPropertyName("autoReconnectAttempts")]
    public int AutoReconnectAttempts { get; set; } = 5;

    [JsonPropertyName("defaultUsername")]
    public string DefaultUsername { get; set; } = "";

    /// <summary>Default user of cloud (S3) sessions; the settings window sets it with DefaultUsername.</summary>
    [JsonPropertyName("defaultCloudUsername")]
    public string DefaultCloudUsername { get; set; } = "";

    [JsonPropertyName("defaultAgentForwarding")]
    public bool DefaultAgentForwarding { get; set; } = true;

    [JsonPropertyName("vaultIdleLockMinutes")]
    public int VaultIdleLockMinutes { get; set; } = 15;

    /// <summary>
    /// The default lock mode string is still rewritten through VaultLockModes by Normalized.
    /// </summary>
    [JsonPropertyName("vaultLockMode")]
    public string VaultLockModeValue { get; set; } = "ordinateur";

    [JsonPropertyName("agentSocket")]
    public string AgentSocket { get; set; } = AgentSocketSystem;

    [JsonPropertyName("customAgentSocketPath")]
    public string CustomAgentSocketPath { get; set; } = "";

    [JsonPropertyName("monitoringByDefault")]
    public bool MonitoringByDefault { get; set; } = true;

    [JsonPropertyName("rememberCommands")]
    public bool RememberCommands { get; set; } = true;

    [JsonPropertyName("appearance")]
    public string Appearance { get; set; } = AppearanceSystem;

    [JsonPropertyName("sidebarBackground")]
    public string SidebarBackground { get; set; } = SidebarGraphite;

    [JsonPropertyName("autoCheckUpdates")]
    public bool AutoCheckUpdates { get; set; } = true;

    [JsonPropertyName("receiveNews")]
    public bool ReceiveNews { get; set; } = true;

    /// <summary>
    /// Normalized leaves this string exactly as it was read.
    /// </summary>
    [JsonPropertyName("terminalRightClick")]
    public string TerminalRightClick { get; set; } = "copyPaste";

    [JsonPropertyName("middleClickPaste")]
    public bool MiddleClickPaste { get; set; } = true;

    [JsonPropertyName("confirmMultilinePaste")]
    public bool ConfirmMultilinePaste { get; set; } = true;

    /// <summary>
    /// When JSON supplies null, Normalized and Clone substitute a default instance.
    /// </summary>
    [JsonPropertyName("editorOptions")]
    public EditorOptions Editor { get; set; } = new();

    [JsonPropertyName("fileOpenPolicy")]
    public FileOpenPolicy FileOpen { get; set; } = new();

    [JsonPropertyName("launchXQuartzForX11")]
    public bool LaunchXServerForX11 { get; set; } = true;

    [JsonPropertyName("shortcuts")]
    public ShortcutMap Shortcuts { get; set; } = new();

    /// <summary>
    /// RibbonPins.Normalized rewrites this list on each Normalized call.
    /// </summary>
    [JsonPropertyName("pinnedTools")]
    public List<string> PinnedTools { get; set; } = new();
}
