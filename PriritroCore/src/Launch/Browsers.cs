using System.Diagnostics;

namespace Priritro.Core.Launch;

/// <summary>Hands web addresses to the system's default browser.</summary>
public static class Browsers
{
    /// <summary>Opens the address once it is known. Only https: is a page to read; anything else is not passed on.</summary>
    public static async Task OpenAsync(Task<Uri> address)
    {
        var uri = await address;
        if (uri.Scheme != Uri.UriSchemeHttps) return;
        // The process handle is released at once; Start returns null when no new process was launched.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { /* no browser configured: nothing to open */ }
    }
}
