namespace Priritro.Core.Net;

/// <summary>Fingerprints that another device accepted for a server, waiting for this device's OK.</summary>
public interface IHostKeyProposals
{
    /// <summary>Proposed fingerprints, per "host:port".</summary>
    IReadOnlyDictionary<string, string> All();

    void Remove(string entryKey);

    /// <summary>False when nothing changed.</summary>
    bool Propose(string entryKey, string fingerprint);
}
