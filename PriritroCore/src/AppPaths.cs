/*
 * Builds every file location from one data folder under the user's roaming ApplicationData,
 * resolved once when the class is first used. The remembered key and WebView2 folders sit under
 * LocalApplicationData instead, so they stay on this machine. Call EnsureDataDirectory before
 * writing there.
 */
using System.IO;
using Priritro.Core.Vault;

namespace Priritro.Core;

/// <summary>
/// Emplacements des fichiers de l'application : le dossier de données sous le profil itinérant
/// de l'utilisateur, et quelques fichiers propres au poste sous LocalApplicationData.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Evaluated once at type initialization; VaultFile, UnlockThrottleFile and CrashDirectory
    /// reuse this cached value on every read.
    /// </summary>
    public static string DataDirectory { get; } = FindDataDirectory();

    private static string FindDataDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppIdentity.DataFolderName);
    }

    public static string VaultFile => Path.Combine(DataDirectory, "coffre.eukvault");
    public static string UnlockThrottleFile => Path.Combine(DataDirectory, "deverrouillage.json");

    public static string RememberedKeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppIdentity.DataFolderName,
        "cle-memorisee.json");
    public static string CrashDirectory => Path.Combine(DataDirectory, "plantages");
    public static string WebViewDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppIdentity.DataFolderName,
        "WebView2");

    public static void EnsureDataDirectory()
    {
        Directory.CreateDirectory(DataDirectory);
        // Runs whether or not the folder already existed, since CreateDirectory leaves an existing
        // folder untouched.
        AtomicFile.RestrictToCurrentUser(DataDirectory);
    }
}
