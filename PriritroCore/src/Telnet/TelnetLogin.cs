namespace Priritro.Core.Telnet;

/// <summary>
/// A configured password is sent when the Telnet server's own password prompt appears,
/// and never again afterwards. Kept outside <see cref="TelnetProtocol" />, which does
/// option negotiation only; detection is bounded, one-shot evidence rather than a
/// general login scripter.
/// </summary>
public sealed class TelnetLogin
{
    /// <summary>Far longer than any real handshake, so an interactive login later on stays the user's to do.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    private DateTime _startedAt;
    private bool _sent;

    /// <summary>A prompt line that is the password question, and nothing more.</summary>
    public static bool IsPasswordPrompt(string line) =>
        line.Trim().Equals("password:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Starts a connection attempt, which is what re-arms the one-shot send.</summary>
    public void Started(DateTime now)
    {
        _startedAt = now;
        _sent = false;
    }

    /// <summary>Whether this prompt is the one a configured password is owed to.</summary>
    public bool ShouldSend(string cursorLine, bool alternateScreen, DateTime now)
    {
        // _startedAt is default(DateTime) until Started runs, so the window has already elapsed
        // and nothing is sent. The alternate screen means a full-screen program rather than a
        // login.
        if (_sent || alternateScreen || now - _startedAt >= Window || !IsPasswordPrompt(cursorLine))
            return false;
        // The flag is set before returning, so a repeated prompt, such as after a rejected
        // password, is never answered again until Started.
        _sent = true;
        return true;
    }
}
