namespace Priritro.Core.Sftp;

/// <summary>
/// Marks a downloaded file as coming from the Internet (the <c>Zone.Identifier</c> stream that
/// Windows reads before opening it), with the address it came from when known.
/// </summary>
public static class MarkOfTheWeb
{
    /// <summary>Zone 3: Internet.</summary>
    private const int InternetZone = 3;

    /// <summary>
    /// Writes the mark next to <paramref name="path"/>; an error is thrown to the caller, which
    /// then drops the unmarked file. Other systems keep no such stream: nothing is written there.
    /// </summary>
    public static void Mark(string path, string? sourceUrl)
    {
        if (!OperatingSystem.IsWindows()) return;
        var text = "[ZoneTransfer]\r\nZoneId=" + InternetZone + "\r\n";
        // An address holding a line break would forge further keys: it is left out.
        if (sourceUrl is not null && !sourceUrl.Any(char.IsControl)) text += "HostUrl=" + sourceUrl + "\r\n";
        File.WriteAllText(path + ":Zone.Identifier", text);
    }
}
