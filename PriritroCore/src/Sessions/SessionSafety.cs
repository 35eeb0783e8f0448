/*
 * Validates session fields that become arguments of external programs, and lists or strips risky
 * session options. Validate picks checks by session type and throws SessionSafetyException for the
 * first field that fails; IsValid turns that exception into a bool. Jump hosts given inside the
 * extra OpenSSH arguments are pulled out by JumpValuesOfExtraArguments and must pass the same
 * per-hop check as the jump host field. RiskyOptions reports commands, forwarding and
 * network-share paths for display, and Neutralized clears those settings on a clone of a session
 * from an untrusted source.
 */
using System.Globalization;
using System.Text;
using Priritro.Core.Import;
using Priritro.Core.Launch;
using Priritro.Core.Localization;

namespace Priritro.Core.Sessions;

/// <summary>
/// Checks on values that end up as arguments of external programs. Hosts,
/// users and paths are rejected if they could be read as an option, or if
/// they contain quotes, control characters or shell characters. The checks
/// run before a session is saved or launched.
/// </summary>
public static class SessionSafety
{
    /// <summary>
    /// Quote, escape, separator, redirection, variable and wildcard characters. IsSafeToken refuses
    /// a token containing any of them, just as it refuses whitespace and control characters.
    /// </summary>
    private const string ForbiddenInToken = "\"'`\\;|&$<>(){}*?!#~^%";
    /// <summary>
    /// Single-letter OpenSSH options that take a value. When the argument scan meets one of these
    /// letters, it stops reading flags and takes the rest of the token, or the next token, as that
    /// option's value.
    /// </summary>
    private const string SshOptionsWithValue = "bceilmopBDEFIJLOQRSWw";

    /// <summary>
    /// The leading-dash test keeps a host from being read as an option. The '@-' test covers the
    /// user@host form, so "me@-oX" fails even though it starts with 'm'. The 255-byte limit counts
    /// UTF-8 bytes, not chars.
    /// </summary>
    public static bool IsSafeToken(string value) =>
        value.Length > 0 && Encoding.UTF8.GetByteCount(value) <= 255 &&
        value[0] != '-' && !value.Contains("@-", StringComparison.Ordinal) &&
        value.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c) &&
            !ForbiddenInToken.Contains(c));

    /// <summary>
    /// Looser than IsSafeToken: spaces and shell characters are allowed in user names. Only empty
    /// values, length over 255 bytes, a leading dash, '@-', control characters and double quotes
    /// are refused.
    /// </summary>
    public static bool IsSafeUser(string value) =>
        value.Length > 0 && Encoding.UTF8.GetByteCount(value) <= 255 &&
        value[0] != '-' && !value.Contains("@-", StringComparison.Ordinal) &&
        !value.Any(char.IsControl) && !value.Contains('"');

    /// <summary>Validates a list of jump hosts (separated by <c>,</c>).</summary>
    public static bool IsSafeJumpList(string value) =>
        value.Split(',').All(part => IsSafeJumpHop(part.Trim()));

    /// <summary>
    /// Values of the <c>-J</c> and <c>-o ProxyJump=</c> options in the extra
    /// OpenSSH arguments.
    /// </summary>
    public static IReadOnlyList<string> JumpValuesOfExtraArguments(string extraArguments)
    {
        // Collects one entry per -J or ProxyJump occurrence. An entry can be empty when the option
        // has no value, and AreExtraArgumentJumpsSafe then rejects it.
        List<string> values = [];

        // Handles one -o value. The option name ends at the first '=', space or tab, and only
        // ProxyJump (in any case) is recorded, with outer quotes stripped. "ProxyJump=\"bastion\""
        // yields bastion; a bare "ProxyJump" yields an empty string.
        void Option(string text)
        {
            int separator = text.IndexOfAny(['=', ' ', '\t']);
            string name = (separator < 0 ? text : text[..separator]).Trim();
            if (!name.Equals("ProxyJump", StringComparison.OrdinalIgnoreCase)) return;
            values.Add(separator < 0 ? "" : text[(separator + 1)..].Trim().Trim('"', '\''));
        }

        var tokens = SshLaunch.SplitArguments(extraArguments);
        for (int i = 0; i < tokens.Count; i++)
        {
            string token = tokens[i];
            // Skips anything that is not an option: tokens shorter than two characters, tokens
            // without a leading dash, and "--".
            if (token.Length < 2 || token[0] != '-' || token == "--") continue;
            // Walks bundled flags such as -vJ. The first letter that takes a value ends the walk
            // over this token. In "-vJ host", 'v' is skipped; 'J' has no letters after it, so it
            // takes "host" and advances i, and "host" is not scanned again.
            for (int index = 1; index < token.Length; index++)
            {
                char c = token[index];
                if (!SshOptionsWithValue.Contains(c)) continue;
                string value = index + 1 < token.Length ? token[(index + 1)..]
                    : i + 1 < tokens.Count ? tokens[++i] : "";
                if (c == 'J') { values.Add(value.Trim()); break; }
                // Value letters other than J and o still consume their value, so that value is not
                // mistaken for another option.
                if (c == 'o') Option(value);
                break;
            }
        }
        return values;
    }

    /// <summary>
    /// Jump hosts in the extra OpenSSH arguments must pass the same check as
    /// the jump host field; <c>none</c> is accepted.
    /// </summary>
    public static bool AreExtraArgumentJumpsSafe(string extraArguments) =>
        JumpValuesOfExtraArguments(extraArguments).All(v =>
            v.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            (v.Length > 0 && IsSafeJumpList(v)));

    /// <summary>
    /// Jump syntax accepted by OpenSSH:
    /// [user@]host[:port], IPv6 in [..], or URL ssh://[user@]host[:port]. The
    /// dash rules out an option, not part of a hostname.
    /// </summary>
    public static bool IsSafeJumpHop(string hop)
    {
        string value = hop.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)
            ? hop[6..] : hop;
        // The whole hop passes the token check first, so forbidden characters and a leading dash
        // are already ruled out below.
        if (!IsSafeToken(value)) return false;

        string remaining = value;
        // The last '@' splits user from host. The next check refuses any '@' left in the user
        // part, so a hop can hold at most one '@'.
        int at = value.LastIndexOf('@');
        string user;
        if (at >= 0)
        {
            user = value[..at];
            if (user.Length == 0 || user[0] == '-' || user.Contains('@')) return false;
            remaining = value[(at + 1)..];
        }

        string? port = null;
        string host;
        // Bracketed form: "[::1]:22" gives host "::1" and port "22". Anything after ']' other than
        // ":port" makes the hop invalid.
        if (remaining.StartsWith('['))
        {
            int close = remaining.IndexOf(']');
            if (close < 0) return false;
            host = remaining[1..close];
            string rest = remaining[(close + 1)..];
            if (rest.Length > 0)
            {
                if (rest[0] != ':') return false;
                port = rest[1..];
            }
        }
        else
        {
            string[] parts = remaining.Split(':');
            if (parts.Length > 2) return false;
            host = parts[0];                               // two parts: IPv6 brackets required
            if (parts.Length == 2) port = parts[1];
        }

        // Commas are refused because they separate hops in a jump list.
        if (host.Length == 0 || host[0] == '-' || host.Contains('@') || host.Contains(',')) return false;
        // The port must be non-empty ASCII digits that parse without sign or spaces to a value
        // from 1 to 65535. "h:" and "h:0" fail, and "h:022" passes as 22.
        return port == null || !(port.Length == 0 || !port.All(char.IsAsciiDigit) ||
            !int.TryParse(port, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int number)
            || number is < 1 or > 65535);
    }

    /// <summary>
    /// Wider than char.IsControl: runes of the Unicode format category and line and paragraph
    /// separators also count. Enumerating runes makes a surrogate pair count as one code point.
    /// </summary>
    public static bool HasControlCharacter(string value)
    {
        foreach (var rune in value.EnumerateRunes())
        {
            int code = rune.Value;
            if (code == 0x85 || code is 0x2028 or 0x2029) return true;
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format or
                UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator) return true;
        }
        return false;
    }

    /// <summary>Shape check of a path; the file itself is not examined.</summary>
    public static bool IsSafePath(string value) =>
        Encoding.UTF8.GetByteCount(value) <= 1024 && !value.Any(char.IsControl) &&
        !value.Contains('"') && !value.StartsWith('-');

    /// <summary>
    /// Accepts "COM1" through "COM256", with a case-insensitive prefix. The length limit of 4 to 6
    /// and NumberStyles.None keep out signs and spaces, so "COM0", "COM257" and "COM+1" all fail.
    /// </summary>
    public static bool IsSafeSerialPort(string value) =>
        value.Length is >= 4 and <= 6 &&
        value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
        int.TryParse(value.AsSpan(3), NumberStyles.None, null, out int number) &&
        number is >= 1 and <= 256;

    /// <summary>Web address syntax check, as applied to imports.</summary>
    public static bool IsWebAddress(string text) => ImportSafety.IsWebAddress(text);

    /// <summary>Raises if a value is unsafe for invocation.</summary>
    public static void Validate(Session session)
    {
        // Throws with the localized field label and the offending value, so the first failing
        // check ends validation.
        void Check(bool ok, string field, string value)
        {
            if (!ok) throw new SessionSafetyException(field, value);
        }

        // Only the trimmed copy is checked; session.Host itself is not changed.
        string host = session.Host.Trim();
        switch (session.Type)
        {
            // Shell sessions return before any check, including the port, jump host and key path
            // checks below.
            case SessionType.Shell:
                return;
            case SessionType.Serial:
                // An empty host passes for every type that is checked.
                Check(host.Length == 0 || IsSafeSerialPort(host),
                    L.T("Port série"), host);
                break;
            case SessionType.Browser:
                Check(host.Length == 0 || IsWebAddress(host),
                    L.T("Adresse"), host);
                // Browser sessions return here, so the user, port, jump and key checks below do
                // not apply to them.
                return;
            default:
                Check(host.Length == 0 || IsSafeToken(host), L.T("Hôte"), host);
                break;
        }
        if (session.Type is SessionType.Ssh or SessionType.Scp
            or SessionType.Sftp or SessionType.Mosh)
        {
            Check(session.Username.Length == 0 || IsSafeUser(session.Username),
                L.T("Utilisateur"), session.Username);
        }
        if (session.Type == SessionType.Ftp)
        {
            // For FTP, only control and format characters are refused in the user name; other
            // characters are allowed.
            Check(!HasControlCharacter(session.Username),
                L.T("Utilisateur"), session.Username);
        }
        if (session.Type == SessionType.S3)
        {
            var options = SessionFileOptions.S3(session);
            Check(session.Username.Length == 0 || IsSafeUser(session.Username),
                L.T("Clé d'accès"), session.Username);
            Check(Priritro.Core.S3.S3Options.IsValidRegion(options.Region),
                L.T("Région"), options.Region);
            Check(Priritro.Core.S3.S3Options.IsValidBucketPath(options.Bucket),
                L.T("Bucket"), options.Bucket);
        }
        // The port range is not enforced for serial sessions.
        Check(session.Port is >= 0 and <= 65535 || session.Type == SessionType.Serial,
            "Port", session.Port.ToString());
        // This check and the two after it run for every type that reaches this point. An empty key
        // path passes IsSafePath.
        Check(session.Ssh.JumpHost.Length == 0 || IsSafeJumpList(session.Ssh.JumpHost),
            L.T("Hôte de rebond"), session.Ssh.JumpHost);
        Check(AreExtraArgumentJumpsSafe(session.Ssh.ExtraArguments),
            L.T("Hôte de rebond"), session.Ssh.ExtraArguments);
        Check(IsSafePath(session.Ssh.PrivateKeyPath),
            L.T("Clé privée"), session.Ssh.PrivateKeyPath);
    }

    public static bool IsValid(Session session)
    {
        try
        {
            Validate(session);
            return true;
        }
        catch (SessionSafetyException)
        {
            return false;
        }
    }

    /// <summary>Labels of the session options that run commands, forward credentials or read files from the network.</summary>
    public static List<string> RiskyOptions(Session session)
    {
        var risky = new List<string>();
        // A command made only of whitespace does not count.
        bool hasCommand = session.Ssh.RemoteCommand.Trim().Length > 0;
        if (session.Type == SessionType.Shell && hasCommand)
            risky.Add(L.T("commande exécutée sur ce PC"));
        // The pattern binds first, so this reads as (Ssh or Mosh) and hasCommand.
        if (session.Type is SessionType.Ssh or SessionType.Mosh && hasCommand)
            risky.Add(L.T("commande lancée sur le serveur à la connexion"));
        // Any non-blank extra arguments are flagged, whatever they contain.
        if (session.Ssh.ExtraArguments.Trim().Length > 0)
            risky.Add(L.T("options ssh avancées"));
        if (ExtraArgumentsNameNetworkPath(session.Ssh.ExtraArguments))
            risky.Add(L.T("fichier lu sur un partage réseau par les options ssh"));
        if (session.Type is SessionType.Ssh or SessionType.Sftp or SessionType.Mosh)
        {
            if (session.Ssh.AgentForwarding) risky.Add(L.T("transfert de l'agent SSH"));
            if (session.Ssh.X11Forwarding) risky.Add("X11");
        }
        if (IsNetworkPath(session.Ssh.PrivateKeyPath))
            risky.Add(L.T("clé privée lue sur un partage réseau"));
        return risky;
    }

    /// <summary>UNC path, <c>\??\</c> path, or <c>~</c> followed by a UNC path.</summary>
    public static bool IsNetworkPath(string path)
    {
        static bool Separator(char c) => c is '/' or '\\';
        // Matches "\\server\share" and "//server" by the first check, "\??\..." by the second, and
        // "~//server" or "~\\server" by the third.
        string value = path.Trim();
        if (value.Length >= 2 && Separator(value[0]) && Separator(value[1])) return true;
        if (value.Length >= 4 && Separator(value[0]) && value[1] == '?' && value[2] == '?' &&
            Separator(value[3])) return true;
        return value.Length >= 3 && value[0] == '~' && Separator(value[1]) && Separator(value[2]);
    }

    /// <summary>True if an extra option names a network path, alone, right after a one-letter option (-F\\host\share\config), or after <c>=</c> or a space.</summary>
    public static bool ExtraArgumentsNameNetworkPath(string extraArguments)
    {
        foreach (string token in SshLaunch.SplitArguments(extraArguments))
        {
            if (IsNetworkPath(token)) return true;
            // Covers a path glued to a one-letter option, such as -F followed directly by a UNC
            // path.
            if (token.Length > 2 && token[0] == '-' && IsNetworkPath(token[2..])) return true;
            int equals = token.IndexOf('=');
            if (equals >= 0 && IsNetworkPath(token[(equals + 1)..])) return true;
            // A space inside one token can only come from quoting in the argument string, as in
            // "-o IdentityFile \\\\srv\\k".
            int space = token.IndexOf(' ');
            if (space >= 0 && IsNetworkPath(token[(space + 1)..])) return true;
        }
        return false;
    }

    /// <summary>Safe copy of a session from an untrusted source, without what it runs when connecting.</summary>
    public static Session Neutralized(Session session)
    {
        // Edits apply to a clone, so the caller's session is unchanged.
        var result = session.Clone();
        // For other session types the remote command is kept.
        if (result.Type is SessionType.Ssh or SessionType.Mosh or SessionType.Shell) result.Ssh.RemoteCommand = "";
        result.Ssh.ExtraArguments = "";
        result.Ssh.AgentForwarding = false;
        result.Ssh.X11Forwarding = false;
        result.StartupMacroId = null;
        // Local key paths are kept; only network-share paths are cleared.
        if (IsNetworkPath(result.Ssh.PrivateKeyPath)) result.Ssh.PrivateKeyPath = "";
        return result;
    }
}
