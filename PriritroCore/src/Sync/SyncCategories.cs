namespace Priritro.Core.Sync;

/// <summary>
/// What a mirror includes: one flag per top-level category. Sessions and
/// folders share one flag, because both are sessions.
/// </summary>
public sealed record SyncCategories
{
    /// <summary>
    /// Every flag defaults to on, so a record built with no initialiser shares every category.
    /// </summary>
    public bool Sessions { get; init; } = true;
    public bool Credentials { get; init; } = true;
    public bool Passwords { get; init; } = true;
    public bool Macros { get; init; } = true;
    public bool Tunnels { get; init; } = true;
    public bool HostKeys { get; init; } = true;
    public bool Settings { get; init; } = true;

    /// <summary>
    /// A type not listed here maps to false, so it is left out whatever the flags say.
    /// </summary>
    public bool Includes(string type) => type switch
    {
        "session" or "folder" => Sessions,
        "credential" => Credentials,
        "macro" => Macros,
        "tunnel" => Tunnels,
        "hostkey" => HostKeys,
        "setting" => Settings,
        _ => false,
    };

    /// <summary>
    /// A box with no file, or whose files hold no live item, is empty.
    /// </summary>
    public static bool BoxIsEmpty(IEnumerable<SyncItem> live, int files) => files == 0 || !live.Any();

    // Saved one category at a time, so every flag travels as its own
    // boolean rather than a list to reconcile.
    public SyncValue ToValue() => SyncValue.Object(
        ("sessions", SyncValue.Of(Sessions)),
        ("credentials", SyncValue.Of(Credentials)),
        ("passwords", SyncValue.Of(Passwords)),
        ("macros", SyncValue.Of(Macros)),
        ("tunnels", SyncValue.Of(Tunnels)),
        ("hostKeys", SyncValue.Of(HostKeys)),
        ("settings", SyncValue.Of(Settings)));

    // A category added later reads as on, so a mirror saved before it
    // existed has to be switched off on purpose rather than reset.
    public static SyncCategories FromValue(SyncValue? value)
    {
        // A null value, a missing key or a key whose AsBool is null all read as on, so
        // FromValue(null) includes every category.
        bool Flag(string key) => value?[key]?.AsBool ?? true;
        return new SyncCategories
        {
            Sessions = Flag("sessions"),
            Credentials = Flag("credentials"),
            Passwords = Flag("passwords"),
            Macros = Flag("macros"),
            Tunnels = Flag("tunnels"),
            HostKeys = Flag("hostKeys"),
            Settings = Flag("settings"),
        };
    }
}
