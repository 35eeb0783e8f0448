/*
 * Builds a new Session from quick-connect text by taking parts off the left: an optional type word
 * before the first space, an optional scheme, a username before the last '@', and then the host
 * and port. The type defaults to SSH unless the type word or the scheme sets it. Only blank input
 * returns null.
 */
namespace Priritro.Core.Sessions;

/// Syntaxe rapide d'une session pour le menu : « [type ][schéma://][utilisateur@]hôte[:port] ».
public static class QuickConnect
{
    /// Un nom de type reconnu en tête (« ssh cible ») fixe le type de la session.
    public static Session? Parse(string text, string defaultUsername = "", bool defaultAgentForwarding = true)
    {
        string s = text.Trim(); if (s.Length == 0) return null;

        SessionType type = SessionType.Ssh; bool explicitType = false;
        int firstSpace = s.IndexOf(' ');
        if (firstSpace > 0)
        {
            string prefix = s[..firstSpace].ToLowerInvariant();
            // The fallback of -1 stands for "no match", because plain FirstOrDefault would return
            // the enum's first value.
            SessionType match = Enum.GetValues<SessionType>().FirstOrDefault(t => SessionTypeInfo.RawValue(t) == prefix, (SessionType)(-1));
            // When the first word is not a type name, the whole text is kept, so "my host" stays
            // intact.
            if ((int)match >= 0) { type = match; explicitType = true; s = s[(firstSpace + 1)..].Trim(); }
        }
        s = QuickConnectSyntax.StripScheme(s, ref type, ref explicitType);

        var session = Session.New(type, "");
        session.Ssh.AgentForwarding = defaultAgentForwarding;

        // Splitting at the last '@' lets the username contain '@': "a@b@host" gives user "a@b" and
        // host "host".
        int at = s.LastIndexOf('@');
        if (at >= 0) { session.Username = s[..at]; s = s[(at + 1)..]; } else session.Username = defaultUsername;

        if (QuickConnectSyntax.TryBracketed(s, out string host, out int? port))
        {
            session.Host = host;
            if (port.HasValue) session.Port = port.Value;
            return session;
        }

        // A lone trailing colon is dropped, so "host:" becomes "host".
        if (s.EndsWith(':') && s.Count(c => c == ':') == 1) s = s[..^1];
        // Only text with exactly one colon is split, so a bare IPv6 address such as "::1" stays
        // whole. NumberStyles.None rejects signs and spaces, and a non-numeric or overflowing port
        // leaves "host:abc" as the host.
        if (s.Count(c => c == ':') == 1)
        {
            int colon = s.IndexOf(':');
            if (int.TryParse(s.AsSpan(colon + 1), System.Globalization.NumberStyles.None, null, out int p))
            { session.Port = p; s = s[..colon]; }
        }
        session.Host = s;
        return session;
    }
}
