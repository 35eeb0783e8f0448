namespace Priritro.Core.Terminal;

/// <summary>Une commande de l'historique : combien de fois, quand pour la dernière fois, sur quels hôtes et après quelles commandes.</summary>
public sealed class HistoryEntry
{
    public required string Command { get; init; }
    public int Count { get; set; }
    public DateTimeOffset LastUsed { get; set; }
    /// <summary>Hôte → nombre d'usages.</summary>
    public Dictionary<string, int> Hosts { get; init; } = new(StringComparer.Ordinal);
    /// <summary>Commande précédente → nombre de fois où celle-ci l'a suivie.</summary>
    public Dictionary<string, int> After { get; init; } = new(StringComparer.Ordinal);
}
