namespace Priritro.Core.Plus;

/// <summary>
/// Settings of Priritro+.
/// <para>The single access gate remains <see cref="LicenseManager.IsPlus"/>, fed by the server's signed tokens: a single
/// place, impossible to desynchronize across features and to patch away with a setting. The flag has no demo state left:
/// nobody runs Plus without contacting the server right away.</para></summary>
public static class LicenseConfig
{
    /// <summary>Identifiers revoked before expiry (leak, refund). Note: being local, this list can be removed by an offline
    /// user; it is a second barrier, not the main one.</summary>
    public static readonly IReadOnlySet<string> RevokedIds = new HashSet<string>();

    /// <summary>This application's version (major.minor.build of the assembly), sent with every request to the licence service.</summary>
    public static string AppVersion { get; }

    static LicenseConfig()
    {
        Version? version = typeof(LicenseConfig).Assembly.GetName().Version;
        // The fixed string is used only when the assembly carries no version.
        AppVersion = version is null ? "0.9.5" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
