namespace Priritro.Core.Team;

/// <summary>Un fichier tel que la boîte le connaît.</summary>
public sealed record TeamRemoteFile(string Name, int Size, DateTimeOffset? Modified = null);

public sealed class TeamFileNotFoundException : Exception
{
    public TeamFileNotFoundException() : base("Ce fichier n'est plus dans la boîte.") { }
}

/// <summary>
/// Le coffre d'équipe : une boîte de fichiers opaques. Il ne sait rien des membres ni des rôles ;
/// c'est le client qui fait respecter ces règles, le serveur n'en est pas une frontière (voir
/// TeamFormat.md).
/// </summary>
public interface ITeamStorage
{
    string DisplayName { get; }
    Task<IReadOnlyList<TeamRemoteFile>> ListFilesAsync();
    Task<byte[]> ReadAsync(string name);
    Task WriteAsync(byte[] data, string name);
    Task DeleteAsync(string name);

    /// <summary>Ramasse ce que cette boîte garde d'elle-même, hors des fichiers adressés par nom.</summary>
    Task MaintainAsync() => Task.CompletedTask;
}

public sealed class UnavailableTeamStorage : ITeamStorage
{
    public string DisplayName => "";
    /// <summary>
    /// Throws at the call itself, not through a faulted task.
    /// </summary>
    public Task<IReadOnlyList<TeamRemoteFile>> ListFilesAsync() => throw new TeamException(TeamError.Unavailable);
    public Task<byte[]> ReadAsync(string name) => throw new TeamException(TeamError.Unavailable);
    public Task WriteAsync(byte[] data, string name) => throw new TeamException(TeamError.Unavailable);
    public Task DeleteAsync(string name) => throw new TeamException(TeamError.Unavailable);
}

/// <summary>Une boîte en mémoire, pour les deux côtés du relais et les tests.</summary>
public sealed class MemoryTeamStorage : ITeamStorage
{
    private readonly MemoryTeamBoxes? _owner;
    private readonly object _lock = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public MemoryTeamStorage(MemoryTeamBoxes? owner = null) => _owner = owner;

    public string DisplayName => "mémoire";

    /// <summary>
    /// Counted before the failure check, so failing calls still count; while Failure is set, every
    /// call throws it.
    /// </summary>
    private void Enter(string operation)
    {
        _owner?.Count(operation);
        if (_owner?.Failure is { } failure) throw failure;
    }

    public Task<IReadOnlyList<TeamRemoteFile>> ListFilesAsync()
    {
        Enter("GET");
        lock (_lock)
            return Task.FromResult<IReadOnlyList<TeamRemoteFile>>(
                _files.Select(p => new TeamRemoteFile(p.Key, p.Value.Length)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList());
    }

    public Task<byte[]> ReadAsync(string name)
    {
        Enter("GET");
        // Hands back a copy so callers cannot change the stored bytes; an unknown name throws.
        lock (_lock)
            return _files.TryGetValue(name, out var data)
                ? Task.FromResult((byte[])data.Clone())
                : throw new TeamFileNotFoundException();
    }

    public async Task WriteAsync(byte[] data, string name)
    {
        // Une seule fois, et la porte se ferme avant l'attente : un seul relancement.
        if (_owner?.TakeBeforeNextWrite() is { } action)
            await action();
        // The hook runs before counting and name checking, so it fires even for a write that then
        // fails.
        Enter("PUT");
        // Checked after Enter, so a rejected name still counts as one PUT.
        if (!TeamFileCodec.IsTeamFileName(name)) throw new ArgumentException("Nom de fichier d'équipe invalide.", nameof(name));
        // Replaces any file of that name with a copy of the caller's bytes.
        lock (_lock) _files[name] = (byte[])data.Clone();
    }

    public Task DeleteAsync(string name)
    {
        Enter("DELETE");
        // Removing an absent name does nothing, unlike ReadAsync.
        lock (_lock) _files.Remove(name);
        return Task.CompletedTask;
    }

    public List<string> Names { get { lock (_lock) return _files.Keys.Order(StringComparer.Ordinal).ToList(); } }
    public byte[]? Peek(string name) { lock (_lock) return _files.TryGetValue(name, out var d) ? (byte[])d.Clone() : null; }
}

/// <summary>Des boîtes selon la phrase, pour un relais en mémoire.</summary>
public sealed class MemoryTeamBoxes : ITeamRelay
{
    private readonly object _lock = new();
    private readonly Dictionary<string, MemoryTeamStorage> _boxes = new();
    private readonly Dictionary<string, int> _counts = new();

    public Exception? Failure { get; set; }

    /// <summary>Appelée une fois, juste avant la prochaine écriture.</summary>
    public Func<Task>? BeforeNextWrite { get; set; }

    /// <summary>Prend l'action à sa première lecture et referme la porte : hors du verrou, comme
    /// la descente, appelée plus tard — s'y tenir bloquerait l'écriture que l'on teste.</summary>
    internal Func<Task>? TakeBeforeNextWrite()
    {
        // Read and clear under one lock, so two concurrent writes cannot both run the hook.
        lock (_lock) { var a = BeforeNextWrite; BeforeNextWrite = null; return a; }
    }

    internal void Count(string operation)
    {
        lock (_lock) _counts[operation] = _counts.GetValueOrDefault(operation) + 1;
    }

    public int Operations(string operation) { lock (_lock) return _counts.GetValueOrDefault(operation); }
    public int TotalOperations { get { lock (_lock) return _counts.Values.Sum(); } }
    public void ResetCounts() { lock (_lock) _counts.Clear(); }

    public MemoryTeamStorage Storage(byte[] secret) => Box(TeamCrypto.RelayAddressOf(secret,
        "priritro-team/v1/relay-id", "priritro-team/v1/relay-token").Box);
    public MemoryTeamStorage Invitation(TeamInviteCode code) => Box(code.Address().Box);

    public MemoryTeamStorage Box(string id)
    {
        // Boxes are made on first use and report to this instance's counts and Failure.
        lock (_lock) return _boxes.TryGetValue(id, out var s) ? s : (_boxes[id] = new MemoryTeamStorage(this));
    }

    public Func<byte[], ITeamStorage> Opener => secret => Storage(secret);

    public ITeamStorage OpenBox(byte[] relaySecret) => Storage(relaySecret);
    public ITeamStorage OpenInvitationBox(TeamInviteCode code) => Invitation(code);
    /// <summary>
    /// Boxes are kept, so a reopened invitation finds the same files.
    /// </summary>
    public void Forget(TeamInviteCode code) { }

    public List<string> BoxIds { get { lock (_lock) return _boxes.Keys.Order(StringComparer.Ordinal).ToList(); } }
}
