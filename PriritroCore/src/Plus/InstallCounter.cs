using Priritro.Core.Vault;

namespace Priritro.Core.Plus;

/// <summary>Reports a first launch to the counter, once. No identifier is sent: the server keeps a daily tally.</summary>
public static class InstallCounter
{
    /// <summary>The marker is written only after the server has acknowledged the report: a machine offline on its very first launch reports later instead of being lost.</summary>
    public const string MarkerFileName = "installation-signalee.txt";

    /// <summary>One report at a time: nothing stops two windows from launching together, and neither had saved its marker yet.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Returns <c>true</c> only on the launch that actually sent the report, so a caller attaching one value to it sends it exactly once.</summary>
    public static async Task<bool> ReportFirstLaunchAsync(LicenseClient? client = null, string? directory = null, CancellationToken cancel = default)
    {
        string marker = Path.Combine(directory ?? AppPaths.DataDirectory, MarkerFileName);
        // The marker check sits inside the gate, so two windows launching together cannot both
        // find it missing and both report.
        await Gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            if (File.Exists(marker)) return false;
            client ??= new();
            // Without a server nothing is sent and no marker is written, so the report is tried
            // again on a later launch.
            if (!client.IsConfigured) return false;

            // A refused, failed or cancelled report writes no marker and returns false, so the
            // next launch retries.
            try { await client.ReportInstallAsync(cancel).ConfigureAwait(false); }
            catch (Exception ex) when (ex is LicenseClientException or OperationCanceledException) { return false; }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                // Only the file's existence is checked; its content is never read.
                File.WriteAllText(marker, "1");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }  // counted, just answered a second time
            return true;
        }
        finally { Gate.Release(); }
    }
}
