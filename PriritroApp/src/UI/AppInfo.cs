/*
 * Holds the application name, a Major.Minor.Build version read from the assembly (with a fixed
 * fallback), a localized beta label, and a plural-suffix helper whose rule depends on the UI
 * language.
 */
using System.Reflection;

namespace Priritro.App.UI;

/// <summary>Application metadata and display helpers shared by the UI surfaces.</summary>
public static class AppInfo
{
    public const string Name = "Priritro";

    public static string Version { get; }
        = typeof(AppInfo).Assembly.GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "0.9.5";

    public static string VersionLabel => $"{Version} {Core.Localization.L.T("bêta")}";
    public static string EssaiSuffix => "";

    /// <summary>
    /// In French only counts above 1 take "s", so 0 and 1 get none; otherwise only exactly 1 drops
    /// it, so 0 gets "s".
    /// </summary>
    public static string PluralS(int count)
        => Core.Localization.L.IsFrench ? count > 1 ? "s" : "" : count == 1 ? "" : "s";
}
