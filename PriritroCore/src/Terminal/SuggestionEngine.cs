namespace Priritro.Core.Terminal;

/// <summary>Un dossier sous le shell, proposé pour compléter le dernier mot de la ligne.</summary>
public sealed record PathCandidate(string Name);

/// <summary>Une ligne complète proposée ; elle commence par ce qui a été tapé.</summary>
public sealed record Suggestion(string Line, double Score);

/// <summary>Ce que la suggestion sait de la ligne en cours : l'hôte, la commande d'avant et l'heure.</summary>
public sealed record SuggestionContext(string Host, string? PreviousCommand, DateTimeOffset Now)
{
    public IReadOnlyList<PathCandidate> PathCandidates { get; init; } = [];
}

/// <summary>Classe les suites possibles d'une ligne : l'historique (usage, hôte, commande précédente, fraîcheur), puis les dossiers pour le dernier mot.</summary>
public static class SuggestionEngine
{
    public static IReadOnlyList<Suggestion> Suggest(string line, IEnumerable<HistoryEntry> history, SuggestionContext context, int limit)
    {
        var best = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var entry in history)
        {
            if (entry.Command.Length <= line.Length || !entry.Command.StartsWith(line, StringComparison.Ordinal)) continue;
            var score = Math.Log(1 + entry.Count)
                + 1 / (1 + Math.Max(0, (context.Now - entry.LastUsed).TotalDays));
            if (entry.Hosts.TryGetValue(context.Host, out var onHost)) score += 1 + Math.Log(1 + onHost);
            if (context.PreviousCommand is { } previous && entry.After.TryGetValue(previous, out var after)) score += 2 + Math.Log(1 + after);
            best[entry.Command] = score;
        }
        // Le dernier mot d'une ligne qui a déjà sa commande se complète par un dossier : « ls ap » → « ls apps/ ».
        var space = line.LastIndexOf(' ');
        if (space > 0 && line[..space].Trim().Length > 0)
        {
            var word = line[(space + 1)..];
            foreach (var candidate in context.PathCandidates)
            {
                if (!IsPlainName(candidate.Name) || candidate.Name.Contains('/') || candidate.Name.Contains(' ')
                    || !candidate.Name.StartsWith(word, StringComparison.Ordinal)) continue;
                best.TryAdd(line[..(space + 1)] + candidate.Name + "/", 0);
            }
        }
        return best.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
            .Take(limit).Select(p => new Suggestion(p.Key, p.Value)).ToList();
    }

    /// <summary>Texte qu'on peut taper tel quel dans le terminal : non vide, sans caractère de contrôle.</summary>
    public static bool IsPlainName(string text) => text.Length > 0 && !text.Any(char.IsControl);
}
