using System.Text.Json;
using Priritro.Core.Policy;
using Priritro.Core.Vault;

namespace Priritro.Core.Ssh;

/// <summary>
/// Mémoire, par hôte et port, des algorithmes hérités qu'une connexion a prouvés : proposés de
/// nouveau à la prochaine connexion intégrée, et à ssh.exe par des options <c>-o</c>.
/// </summary>
public sealed class LegacyAlgorithmStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, LegacyEntry>? _entries;

    public LegacyAlgorithmStore(string path) => _path = path;

    /// <summary>Le fichier de l'application.</summary>
    public static LegacyAlgorithmStore Default { get; } = new(Path.Combine(AppPaths.DataDirectory, "anciens-algorithmes.json"));

    /// <summary>Clé d'un hôte : <c>hôte:port</c>, l'hôte en minuscules ; la dernière colonne sépare le port.</summary>
    public static string Key(string host, int port) => $"{host.Trim().ToLowerInvariant()}:{port}";

    public IReadOnlyList<string> Find(string host, int port)
    {
        lock (_gate) return Entries().GetValueOrDefault(Key(host, port))?.Algorithms ?? [];
    }

    public IReadOnlyList<string> FindSshExeOnly(string host, int port)
    {
        lock (_gate) return Entries().GetValueOrDefault(Key(host, port))?.SshExeOnlyNames ?? [];
    }

    /// <summary>
    /// Retient les algorithmes d'un hôte (la liste entière, pas un ajout). Sans
    /// <paramref name="sshExeOnly"/>, les MAC réservés à ssh.exe déjà retenus restent. False si
    /// l'écriture a échoué.
    /// </summary>
    public bool Remember(string host, int port, IEnumerable<string> algorithms, IEnumerable<string>? sshExeOnly = null)
    {
        lock (_gate)
        {
            var key = Key(host, port);
            var old = Entries().GetValueOrDefault(key);
            var now = DateTime.UtcNow;
            return Save(key, new LegacyEntry(LegacyAlgorithms.Sanitize(algorithms), old?.Since ?? now, now,
                sshExeOnly == null ? old?.SshExeOnly : LegacyAlgorithms.SanitizeSshExeOnly(sshExeOnly)));
        }
    }

    /// <summary>Oublie un hôte : true s'il était retenu.</summary>
    public bool Forget(string host, int port)
    {
        lock (_gate) return Entries().ContainsKey(Key(host, port)) && Save(Key(host, port), null);
    }

    /// <summary>Note que les algorithmes retenus pour l'hôte viennent de servir.</summary>
    public void Touch(string host, int port)
    {
        lock (_gate)
            if (Entries().GetValueOrDefault(Key(host, port)) is { } entry)
                Save(Key(host, port), entry with { LastUsed = DateTime.UtcNow });
    }

    private Dictionary<string, LegacyEntry> Entries()
    {
        if (_entries != null) return _entries;
        try
        {
            // A missing or damaged file reads as an empty memory.
            _entries = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, LegacyEntry>>(File.ReadAllBytes(_path)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _entries = [];
        }
        return _entries;
    }

    private bool Save(string key, LegacyEntry? entry)
    {
        var entries = new Dictionary<string, LegacyEntry>(Entries());
        if (entry == null) entries.Remove(key);
        else entries[key] = entry;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(entries), replaceBackup: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        _entries = entries;
        return true;
    }
}
