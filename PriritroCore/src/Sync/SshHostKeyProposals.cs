using System.IO;
using System.Text.Json;
using Priritro.Core.Vault;

namespace Priritro.Core.Sync;

/// <summary>Keys learned from the other device, kept apart from known_hosts until the person confirms.
/// One proposal per host and key type: proposing again replaces rather than accumulates.</summary>
public sealed class SshHostKeyProposals(string file)
{
    public string File { get; } = file;
    public const int MaximumCount = 500;

    private const int MaximumFileSize = 2 * 1024 * 1024;

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public List<SyncKnownHosts.Entry> All()
    {
        try
        {
            var info = new FileInfo(File);
            // A missing or oversized file counts as having no proposals.
            if (!info.Exists || info.Length > MaximumFileSize) return [];
            // A key that stopped validating would be rejected by ssh anyway; keep the file coherent.
            return (JsonSerializer.Deserialize<List<SyncKnownHosts.Entry>>(System.IO.File.ReadAllBytes(File)) ?? [])
                .OfType<SyncKnownHosts.Entry>()
                .Where(e => e.Host != null && e.KeyType != null && e.Key != null && SyncKnownHosts.IsValid(e))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>Proposals this device would still need to decide on; also forgets ones it already accepted.</summary>
    public List<SyncKnownHosts.Entry> Pending(string knownHosts)
    {
        var all = All();
        // A dry run: known_hosts is not touched, and outcome i belongs to entry i.
        var outcomes = SyncKnownHosts.Apply(all, knownHosts, false);
        // Only proposals that would still be added stay. Unchanged and Mismatch ones are dropped.
        var pending = all.Where((_, i) => outcomes[i] == SyncKnownHosts.Outcome.Added).ToList();
        // The file is rewritten only when something was dropped.
        if (pending.Count != all.Count) Save(pending);
        return pending;
    }

    public bool Propose(SyncKnownHosts.Entry entry)
    {
        if (!SyncKnownHosts.IsValid(entry)) return false;
        var all = All();
        // Records compare by value, so an identical proposal causes no write.
        if (all.Contains(entry)) return false;
        var before = all.Count;
        all.RemoveAll(e => e.Host == entry.Host && e.KeyType == entry.KeyType);
        // Replacing an existing proposal creates no new claim, so a stuck host cannot lose its latest answer.
        if (all.Count == before && all.Count >= MaximumCount) return false;
        all.Add(entry);
        return Save(all);
    }

    /// <summary>Adds the key to known_hosts and drops the proposal; true only when the key was added.</summary>
    public bool Accept(SyncKnownHosts.Entry entry, string knownHosts)
    {
        // Unlike Pending, this call writes to known_hosts.
        var outcomes = SyncKnownHosts.Apply([entry], knownHosts);
        var wrote = outcomes is [SyncKnownHosts.Outcome.Added];
        // The proposal is dropped whatever the outcome, including a Mismatch or a failed write.
        Dismiss(entry);
        return wrote;
    }

    /// <summary>Drops this proposal.</summary>
    public void Dismiss(SyncKnownHosts.Entry entry)
    {
        var all = All();
        // The file is rewritten only when a proposal was actually removed.
        if (all.RemoveAll(e => e == entry) > 0) Save(all);
    }

    private bool Save(List<SyncKnownHosts.Entry> entries)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(File));
            if (directory != null) Directory.CreateDirectory(directory);
            // A crash during a plain write would lose every proposal already recorded (possibly the only
            // copy of a key the user has not yet inspected); replace the whole file atomically instead.
            AtomicFile.Write(File, JsonSerializer.SerializeToUtf8Bytes(entries, Indented), false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { return false; }
    }
}
