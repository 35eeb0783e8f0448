namespace Priritro.Core.Team;

/// <summary>
/// Un coffre par adresse, issue de la phrase secrète ou de l'invitation : les deux ne voient
/// jamais les mêmes fichiers, et un nom d'invitation n'ouvre rien d'autre.
/// </summary>
public sealed class TeamRelayHub : ITeamRelay, IDisposable
{
    private readonly TeamRelayLink _link;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, TeamRelayStorage> _boxes = new();

    internal TeamRelayHub(TeamRelayLink link) => _link = link;

    public void Dispose() => _link.Dispose();

    /// <summary>
    /// One storage per box id, created on first use under the lock, so every open of the same
    /// address shares it.
    /// </summary>
    private TeamRelayStorage Storage(TeamCrypto.RelayAddress address)
    {
        using var _ = _lock.EnterScope();
        if (!_boxes.TryGetValue(address.Box, out var storage))
            _boxes[address.Box] = storage = new TeamRelayStorage(address, _link);
        return storage;
    }

    public ITeamStorage OpenBox(byte[] relaySecret)
    {
        try
        {
            // A secret that cannot be turned into an address gives a box whose every operation
            // throws Unavailable.
            return Storage(TeamCrypto.RelayAddressOf(relaySecret,
                "priritro-team/v1/relay-id", "priritro-team/v1/relay-token"));
        }
        catch (TeamCryptoException) { return new UnavailableTeamStorage(); }
    }

    public ITeamStorage OpenInvitationBox(TeamInviteCode code) => Storage(code.Address());

    /// <summary>
    /// Only drops the cached storage; a later open builds a new one.
    /// </summary>
    public void Forget(TeamInviteCode code)
    {
        using var _ = _lock.EnterScope();
        _boxes.Remove(code.Address().Box);
    }
}
