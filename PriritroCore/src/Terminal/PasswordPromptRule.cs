namespace Priritro.Core.Terminal;

using Priritro.Core.Sessions;

/// <summary>
/// La règle de réponse d'une session aux invites du terminal : les siennes seulement. Utilisateur et hôte viennent de sa configuration, les rebonds du champ « Rebond ». Tout ce qui ne l'est pas revient au terminal, sans réponse envoyée de côté.
/// </summary>
public sealed record PasswordPromptRule(string User, string Host, IReadOnlyCollection<string> JumpHosts)
{
    public static PasswordPromptRule For(Session session) => new(
        session.Username,
        session.Host.Trim(),
        session.Ssh.JumpHost
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(HostOf)
            .Where(h => h.Length > 0)
            .ToArray());

    /// <summary>L'hôte d'une entrée des rebonds, sans utilisateur, crochets IPv6 ni port, en minuscules.</summary>
    public static string HostOf(string entry)
    {
        var host = entry.Trim();
        // The last "@" is used, so a user part that holds "@" is dropped whole.
        var at = host.LastIndexOf('@');
        if (at >= 0)
        {
            host = host[(at + 1)..];
        }
        // A bracketed IPv6 entry returns its inside with the port dropped: "[::1]:2222" gives
        // "::1".
        if (host.StartsWith('['))
        {
            var closing = host.IndexOf(']');
            if (closing > 0)
            {
                return host[1..closing].ToLowerInvariant();
            }
        }
        // One colon marks a port: "host:22" gives "host". Several colons mean a bare IPv6 address,
        // which is kept whole.
        if (host.Count(c => c == ':') == 1)
        {
            host = host[..host.IndexOf(':')];
        }
        return host.ToLowerInvariant();
    }

    /// <summary>Le porteur de l'invite, l'utilisateur exact avant l'arobase, l'hôte après. Jamais quand l'hôte est aussi un rebond.</summary>
    public bool Matches(string prompt)
    {
        if (User.Length == 0 || Host.Length == 0)
        {
            return false;
        }
        // Jump hosts are already lowercase from HostOf. A host that is also a hop cannot be told
        // apart from the hop's own prompt, so nothing is answered.
        if (JumpHosts.Contains(Host.ToLowerInvariant()))
        {
            return false;
        }
        var text = prompt.TrimEnd();
        // Both forms compare the host case-insensitively, but the user must match case exactly.
        // AsSpan(1) skips the "(".
        return text.Equals($"{User}@{Host}'s password:", StringComparison.OrdinalIgnoreCase) && text.StartsWith(User, StringComparison.Ordinal)
            || text.Equals($"({User}@{Host}) Password:", StringComparison.OrdinalIgnoreCase) && text.AsSpan(1).StartsWith(User, StringComparison.Ordinal);
    }

    /// <summary>Une question d'hôte de clés.</summary>
    public static bool IsHostKeyQuestion(string prompt) =>
        prompt.Contains("(yes/no", StringComparison.OrdinalIgnoreCase)
        || prompt.Contains("continue connecting", StringComparison.OrdinalIgnoreCase);

    /// <summary>Une demande de phrase secrète d'une clé.</summary>
    public static bool IsPassphrase(string prompt) => prompt.Contains("passphrase", StringComparison.OrdinalIgnoreCase);
}
