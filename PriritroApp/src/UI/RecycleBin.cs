using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace Priritro.App.UI;

/// <summary>Files sent to the Windows Recycle Bin rather than deleted, so they can be got back.</summary>
public static class RecycleBin
{
    /// <summary>True when every file that exists went to the bin.</summary>
    public static bool Send(IEnumerable<string> files)
    {
        try
        {
            foreach (var file in files.Where(File.Exists))
                FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return false;
        }
    }
}
