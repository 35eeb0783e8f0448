namespace Priritro.Core.Ftp;

/// <summary>
/// Parameters required to establish an FTP/FTPS session.
/// </summary>
/// <param name="Host">FTP server hostname or IP.</param>
/// <param name="Port">FTP server port (21 standard).</param>
/// <param name="Username">Username. Empty value falls back to "anonymous".</param>
/// <param name="Password">Password. Replaced by "priritro@" when <paramref name="Username"/> is empty.</param>
/// <param name="Secure">When <see langword="true"/> the client negotiates explicit TLS (AUTH TLS) after connecting.</param>
public sealed record FtpLogin(
    string Host,
    int Port,
    string Username,
    string Password,
    bool Secure)
{
    /// <summary>
    /// The effective username used during authentication. Falls back to "anonymous"
    /// when <see cref="Username"/> is empty.
    /// </summary>
    public string EffectiveUser => Username.Length == 0 ? "anonymous" : Username;

    /// <summary>
    /// The effective password used during authentication. Falls back to "priritro@"
    /// when <see cref="Username"/> is empty.
    /// </summary>
    public string EffectivePassword => Username.Length == 0 ? "priritro@" : Password;

    /// <summary>
    /// A record's default ToString lists every positional property, including Password, so this
    /// override writes "&lt;redacted&gt;" in its place. Username is printed as given, so an
    /// anonymous login shows an empty Username, not "anonymous".
    /// </summary>
    public override string ToString()
        => $"FtpLogin {{ Host = {Host}, Port = {Port}, Username = {Username}, Password = <redacted>, Secure = {Secure} }}";
}
