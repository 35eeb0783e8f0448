using System.IO;
using System.Security.Cryptography;
using Priritro.Core.Vnc;

namespace Priritro.App.Vnc;

/// <summary>
/// The local noVNC client. It is served under its own origin, derived from the
/// page's content, so cookies and storage of other origins stay outside it.
///
/// The fingerprint does not survive a content change: the host determines
/// where the page's settings live, so changing it starts them empty.
/// </summary>
internal static class VncPage
{
    private static string? _host;

    /// <summary>
    /// Computed once per process, so files changed while the app runs keep the old origin until
    /// restart.
    /// </summary>
    public static string Host => _host ??= "vnc-" + Fingerprint() + ".priritro.invalid";

    public static string Origin => "https://" + Host;

    public static string Url => Origin + "/index.html";

    /// <summary>
    /// Hashes the page's own files and noVNC's checksum manifest. A file that
    /// cannot be read contributes a marker instead, so its absence changes the
    /// result too.
    /// </summary>
    private static string Fingerprint()
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The order is part of the hash: reordering these names changes the host, and so the
        // stored settings.
        string[] loaded =
        [
            "index.html", "session.js", "keys.js", "clip.js", "style.css",
            Path.Combine("novnc", "SHA256SUMS.txt"),
        ];
        foreach (var name in loaded)
        {
            try
            {
                digest.AppendData(File.ReadAllBytes(Path.Combine(Folder, name)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                digest.AppendData("?"u8);
            }
        }
        // Keeps 12 hex digits of the 64, lowercased for the host name; e.g. a digest beginning
        // A1B2C3D4E5F6 gives vnc-a1b2c3d4e5f6.priritro.invalid.
        return Convert.ToHexString(digest.GetHashAndReset())[..12].ToLowerInvariant();
    }

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "vnc");

    /// <summary>
    /// One answer for the page's state: the shell's gate and the notice an
    /// unverified VNC tab shows both take it from here, so they cannot
    /// disagree about what is verified.
    /// </summary>
    public static NoVncIntegrity.Result Integrity() =>
        VncPageIntegrity.Verify(Folder);
}
