using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Import;

/// <summary>
/// MobaXterm credentials stored outside the session list: the [credentials] section of its files and
/// the per-user registry key. Only the user part of each entry is read.
/// </summary>
public static class MobaXtermCredentials
{
    public const string RegistryKey = @"Software\Mobatek\MobaXterm\C";

    /// <summary>Bound on entries read from one [credentials] section.</summary>
    private const int MaxEntries = 20_000;

    /// <summary>
    /// The value named <paramref name="name"/> under HKCU\Software\Mobatek\MobaXterm\C, reduced to its
    /// user part; null when absent, unreadable or not on Windows.
    /// </summary>
    public static string? LookupInRegistry(string name)
    {
        // An empty name, or a platform other than Windows, returns null before the registry is
        // touched.
        if (name.Length == 0 || !OperatingSystem.IsWindows()) { return null; }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey);
            // Environment names are left unexpanded. A missing key or a non-string value counts as
            // absent.
            return key?.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is string value
                ? UserPart(value) : null;
        }
        catch (Exception error) when (error is System.Security.SecurityException or IOException
                                         or UnauthorizedAccessException or ArgumentException)
        { return null; }   // an unreadable registry is "no credential", never a failed import
    }

    /// <summary>The substring before the first ":", unescaped and trimmed; null if there is no ":".</summary>
    internal static string? UserPart(string value)
    {
        var separator = value.IndexOf(':');
        // Only the first ":" separates the parts, so "user:rest:more" gives "user".
        return separator < 0 ? null : MobaXtermReader.Unescape(value[..separator]).Trim();
    }

    /// <summary>
    /// Users of the [credentials] section, keyed under both the raw key and its unescaped form.
    /// Section headers are compared case-insensitively; ";" lines are comments.
    /// </summary>
    internal static Dictionary<string, string> ReadSection(string[] lines)
    {
        var users = new Dictionary<string, string>(StringComparer.Ordinal);
        var inSection = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) { continue; }
            // Any new section header ends the credentials section.
            if (line.StartsWith('[') && line.EndsWith(']'))
            { inSection = string.Equals(line[1..^1], "credentials", StringComparison.OrdinalIgnoreCase); }
            else if (inSection && line.IndexOf('=') is > 0 and var separator && users.Count < MaxEntries &&
                UserPart(line[(separator + 1)..]) is { } user)
            {
                // Lines without "=", or whose value has no ":", are skipped, and so are entries
                // past MaxEntries.
                var key = line[..separator].Trim();
                if (key.Length > 0) { users[key] = user; }
                var unescaped = MobaXtermReader.Unescape(key).Trim();
                if (unescaped.Length > 0) { users.TryAdd(unescaped, user); }   // raw key wins; first unescaped key wins
            }
        }
        return users;
    }
}

/// <summary>
/// Resolves a session's user field: a bracketed name is looked up in the file's credentials, then in the
/// registry; a name found nowhere is warned about once per session.
/// </summary>
internal sealed class MobaXtermCredentialResolver(
    Dictionary<string, string> fileUsers, Func<string, string?>? registryLookup)
{
    private Dictionary<string, string> _sectionUsers = fileUsers;
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

    /// <summary>A bracketed "[name]" becomes its stored user (empty if none), a known plain name its user, anything else verbatim.</summary>
    public string ResolveUser(string field, string session, ParsedImport result)
    {
        var trimmed = field.Trim();
        if (trimmed.Length == 0) { return field; }         // an empty value isn't a template at all
        // Length > 2 means "[]" is not treated as a template; it goes to the plain lookup below.
        if (trimmed.Length > 2 && trimmed[0] == '[' && trimmed[^1] == ']')
        {
            var varname = trimmed[1..^1].Trim();
            if (_sectionUsers.TryGetValue(varname, out var user)) { return user; }
            var fromRegistry = registryLookup?.Invoke(varname);
            if (fromRegistry != null) { return fromRegistry.Trim(); }   // a stored "empty" is usable — not a miss
            // The NUL separator keeps distinct session and name pairs from forming the same key,
            // so each pair is warned about only once.
            if (_warned.Add(session + "\0" + varname))
            {
                result.Warn(L.F("%@ : identifiant MobaXterm « %@ » introuvable " +
                    "(ni dans MobaXterm.ini, ni dans le registre de ce PC) : renseignez l'utilisateur vous-même",
                    session, ImportNames.CleanName(varname)));
            }
            // An unresolved template becomes an empty user, never the bracketed text.
            return "";
        }
        // The plain lookup uses the untrimmed field, so " name" does not match the key "name".
        return _sectionUsers.TryGetValue(field, out var plain) ? plain : field;
    }
}
