using System.IO;
using System.Linq;
using System.Reflection;

namespace Priritro.Core.Vnc;

/// <summary>
/// Whether the <see cref="VncPage"/> noVNC client on disk is still the one
/// whose hashes were embedded in the assembly.
/// </summary>
public static class VncPageIntegrity
{
    /// <summary>The hash list file kept in the page folder.</summary>
    public const string ManifestName = "SHA256SUMS.txt";

    /// <summary>
    /// Name of the embedded resource that holds the shipped hash list.
    /// </summary>
    internal const string ResourceName = "Integrity/vncpage.sha256";

    /// <summary>The embedded hash list from the assembly, or null where
    /// none was shipped.</summary>
    internal static string? EmbeddedText() =>
        EmbeddedList.Read(typeof(VncPageIntegrity).Assembly, ResourceName);

    /// <summary>The hashes embedded in the assembly, or null where none
    /// were shipped.</summary>
    public static System.Collections.Generic.Dictionary<string, string>? EmbeddedManifest()
    {
        var text = EmbeddedText();
        // No embedded list gives null rather than an empty manifest.
        return text == null ? null : NoVncIntegrity.ParseManifest(text);
    }

    /// <summary>The on-disk manifest, or null where the folder has none.</summary>
    public static System.Collections.Generic.Dictionary<string, string>? ReadDiskManifest(
        string folder)
    {
        var path = Path.Combine(folder, ManifestName);
        return File.Exists(path) ? NoVncIntegrity.ParseManifest(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Checks the page folder itself; the noVNC folder inside it is left to
    /// <see cref="Verify"/>.
    /// </summary>
    public static NoVncIntegrity.Result VerifyPage(string vncFolder) =>
        VerifyPage(vncFolder, EmbeddedManifest()!);

    /// <summary>
    /// The novnc subfolder is left out here because Verify checks it separately.
    /// </summary>
    public static NoVncIntegrity.Result VerifyPage(
        string vncFolder,
        System.Collections.Generic.IReadOnlyDictionary<string, string> manifest) =>
        NoVncIntegrity.Verify(
            vncFolder,
            manifest,
            Allowed,
            ["novnc"],
            true);

    /// <summary>The page folder and the noVNC client under it, with noVNC's
    /// file names prefixed by <c>novnc/</c>.</summary>
    public static NoVncIntegrity.Result Verify(string vncFolder)
    {
        // Client results are relative to the novnc folder; the prefix keeps them apart from
        // same-named page files.
        static System.Collections.Generic.IEnumerable<string> Prefixed(
            System.Collections.Generic.IReadOnlyList<string> names) =>
            names.Select(n => "novnc/" + n);

        var page = VerifyPage(vncFolder);
        // Checked with its own single-argument overload, independently of the page manifest.
        var client = NoVncIntegrity.Verify(Path.Combine(vncFolder, "novnc"));

        // Lists are concatenated page first and the checked counts added, so callers see one
        // result.
        return new NoVncIntegrity.Result(
            [.. page.Modified, .. Prefixed(client.Modified)],
            [.. page.Missing, .. Prefixed(client.Missing)],
            [.. page.Unexpected, .. Prefixed(client.Unexpected)],
            page.Checked + client.Checked);
    }

    /// <summary>
    /// Files that may sit in the page folder without a hash entry.
    /// </summary>
    private static readonly string[] Allowed =
    [
        ManifestName,  // the hash list itself, not checked
    ];
}
