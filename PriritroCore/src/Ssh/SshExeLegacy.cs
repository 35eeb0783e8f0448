namespace Priritro.Core.Ssh;

/// <summary>
/// Retient, par hôte et port, les algorithmes anciens à proposer à ssh.exe quand le serveur refuse ceux qu'il offre. Le nombre de relances est limité pour ne pas boucler.
/// </summary>
public sealed class SshExeLegacy
{
    private readonly LegacyAlgorithmStore _store;
    private int _relaunches;

    public SshExeLegacy(LegacyAlgorithmStore store, string host, int port)
    {
        _store = store;
        // Trimmed so store lookups ignore surrounding spaces.
        Host = host.Trim();
        // A zero or negative port falls back to 22, the SSH default.
        Port = port > 0 ? port : 22;
    }

    public string Host { get; }
    public int Port { get; }

    public int Relaunches => _relaunches;

    public IReadOnlyList<string> Algorithms => _store.Find(Host, Port);

    public IReadOnlyList<string> SshExeOnly => _store.FindSshExeOnly(Host, Port);

    public List<string> Options() => LegacyAlgorithms.SshExeOptions(Algorithms, SshExeOnly);

    /// <summary>
    /// Les algorithmes à ajouter d'après ce que ssh.exe vient d'annoncer, sans rien enregistrer : l'utilisateur valide ou non. Après quatre relances, plus rien n'est proposé.
    /// </summary>
    public List<string> WouldLearn(string? output)
    {
        SshExeRefusal? refusal;
        // The cap of four relaunches stops a server that keeps refusing from causing a loop;
        // output the parser rejects also yields nothing.
        if (_relaunches >= LegacyAlgorithms.MaximumSshExeRelaunches || (refusal = LegacyAlgorithms.ParseSshExeOutput(output)) is null)
        {
            return [];
        }

        IReadOnlyList<string> known = Algorithms;
        IReadOnlyList<string> knownMacs = SshExeOnly;
        List<string> added = [];
        // Only names not already stored are proposed, so an empty result means nothing new to try.
        added.AddRange(refusal.Legacy.Where(n => !known.Contains(n)));
        added.AddRange(refusal.SshExeOnly.Where(n => !knownMacs.Contains(n)));
        return added;
    }

    /// <summary>Enregistre ce que ssh.exe vient de refuser ; true signifie qu'il faut relancer la connexion.</summary>
    public bool Learn(string? output)
    {
        List<string> added = WouldLearn(output);
        if (added.Count == 0)
        {
            return false;
        }

        // A relaunch counts only once the store accepts the names; a failed save returns false
        // without using one up.
        if (!_store.Remember(Host, Port, Algorithms.Concat(added), SshExeOnly.Concat(added)))
        {
            return false;
        }

        _relaunches++;
        return true;
    }
}
