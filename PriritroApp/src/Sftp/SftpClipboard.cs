using System.Runtime.InteropServices;

using Priritro.Core.Sftp;
using System.IO;
using System.Windows;

namespace Priritro.App.Sftp;

/// The app-wide clipboard for file-manager copy/cut. Deliberately static, not
/// per-document: copying a folder in one tab and pasting it into another is
/// entirely ordinary. The clipboard is the hand-off mechanism, the way the window
/// system's clipboard is in any other copy/paste.
///
/// Every Content is stamped with a token written to the system clipboard
/// alongside its file list; Current is the stamp match, so the content is only
/// offered while the system clipboard still carries our token. Set + Clear
/// replace or drop the content.
internal static class SftpClipboard
{
    public sealed record Content(
        System.Guid BrowserId,
        string Directory,
        IReadOnlyList<SftpEntry> Items,
        bool IsCut,
        string Token,
        // The staging dir behind a cut, kept alive while this content is current.
        // Copy leaves it null.
        string? Staging = null);

    const string MarkFormat = "Priritro.SftpClipboard";
    static Content? _content;

    // Registered once: a staging dir is kept only while it belongs to the
    // current content and the system clipboard still carries its token.
    static SftpClipboard()
    {
        Core.Sftp.TransferStaging.Default.Keep = dir =>
        {
            string? st = _content?.Staging;
            // Full paths compared ignoring case, so two spellings of one staging dir still match.
            // No content or no staging dir means nothing is kept.
            return st is not null
                && string.Equals(Path.GetFullPath(st), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)
                && StillOurs(_content!.Token);
        };
    }

    public static void Set(Content content) => _content = content;
    public static void Clear() => _content = null;

    public static Content? Current
    {
        get
        {
            // Read once into a local, so a Clear between the check and the return cannot make this
            // return null content as current.
            Content? content = _content;

            if (content is null || !StillOurs(content.Token))
            {
                return null;
            }

            return content;
        }
    }

    public static bool StillOurs(string token)
    {
        try
        {
            // Non-string data under our format casts to null and never matches a token. A non-STA
            // caller or a busy clipboard counts as not ours.
            return System.Windows.Clipboard.ContainsData(MarkFormat)
                && System.Windows.Clipboard.GetData(MarkFormat) as string == token;
        }
        catch (COMException) { return false; }
        catch (ExternalException) { return false; }
        catch (System.Threading.ThreadStateException) { return false; }
    }

    /// Retries on clipboard contention, which is transient and legitimately
    /// fails a WPF SetDataObject under load.
    public static bool Publish(System.Windows.DataObject data, string token)
    {
        // The mark goes into the same data object as the file list, so replacing the clipboard
        // from anywhere else drops both together.
        data.SetData(MarkFormat, token);
        for (int attempt = 0; attempt < 5; attempt++)
        {
            // A contended clipboard throws; wait briefly and try again. After the
            // last attempt the caller gets false and reports the copy/cut as failed.
            try
            {
                System.Windows.Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (COMException) { System.Threading.Thread.Sleep(50); }
            catch (ExternalException) { System.Threading.Thread.Sleep(50); }
        }
        // Five failed attempts, with 50 ms sleeps on the calling thread after each one, about 250
        // ms in total.
        return false;
    }

    public static IReadOnlyList<string> Files()
    {
        try
        {
            // Capped so a clipboard carrying an absurd file count (adversarial, or a
            // drop from a misbehaving app) cannot turn this into an unbounded
            // O(n)-syscall loop on the UI thread.
            return System.Windows.Clipboard.ContainsFileDropList()
                ? [.. System.Windows.Clipboard.GetFileDropList().Cast<string>().Where(p => File.Exists(p) || Directory.Exists(p)).Take(10000)]
                : [];
        }
        catch (COMException) { return []; }
        catch (ExternalException) { return []; }
    }

    public static string NewToken() => Guid.NewGuid().ToString("N");
}
