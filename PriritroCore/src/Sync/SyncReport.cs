namespace Priritro.Core.Sync;

public sealed record SyncDeviceSummary(
    string Id,
    string Name,
    string Platform,
    string App,
    ulong Counter,
    DateTimeOffset Written,
    bool IsThisDevice);

public sealed class SyncReport
{
    public int Applied { get; set; }
    public int Removed { get; set; }
    public int PendingDeletions { get; set; }
    public bool Published { get; set; }
    /// <summary>Trop de suppressions à la fois : rien n'a été publié, elles attendent une confirmation.</summary>
    public bool WithheldDeletions { get; set; }
    /// <summary>La boîte a été vidée : rien n'a été publié, le contenu attend une confirmation.</summary>
    public bool WithheldContent { get; set; }
    /// <summary>
    /// Conflicts and Devices can be replaced as a whole. Issues, Rejected and HostKeyMismatches are
    /// get-only, so callers add to the existing lists.
    /// </summary>
    public List<SyncMerge.Conflict> Conflicts { get; set; } = new();
    public List<SyncIssue> Issues { get; } = new();
    /// <summary>Appareils du groupe (y compris cet appareil) et leur état.</summary>
    public List<SyncDeviceSummary> Devices { get; set; } = new();
    /// <summary>Noms de fichiers rejetés.</summary>
    public List<string> Rejected { get; } = new();
    public bool BackupFailed { get; set; }

    /// <summary>Pairs dont l'empreinte de clé d'hôte ne correspond pas à celle déjà retenue.</summary>
    public List<string> HostKeyMismatches { get; } = new();

    /// <summary>Nombre d'empreintes de clé d'hôte proposées ce passage-ci.</summary>
    public int ProposedHostKeys { get; set; }
}
