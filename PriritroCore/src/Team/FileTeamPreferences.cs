using System.IO;
using System.Text.Json;
using Priritro.Core.Vault;

namespace Priritro.Core.Team;

/// <summary>
/// Non-secret local team preferences, kept in the data directory and written atomically. A file
/// that is damaged or unreadable signals nothing and behaves like an empty one: it merely loses the
/// last-team memory.
/// </summary>
public sealed class FileTeamPreferences : ITeamPreferences
{
    /// <summary>The file name.</summary>
    public const string FileName = "equipe.json";

    private readonly string? _file;
    private readonly Dictionary<string, string> _items = [];

    /// <summary>Creates an instance reading and keeping the file in "file".</summary>
    public FileTeamPreferences(string? file = null)
    {
        _file = file;
        // Without a file everything stays in memory; a missing file starts empty and is created by
        // the first Save.
        if (file is null || !File.Exists(file)) return;
        try
        {
            // A JSON null literal deserialises to null and leaves the preferences empty.
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(file));
            if (data is not null)
                foreach (var (key, value) in data)
                    _items[key] = value;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            // Damaged or unreadable: behave like an empty file.
        }
    }

    /// <summary>An instance bound to data-directory/equipe.json.</summary>
    public static FileTeamPreferences ForApp() => new(Path.Combine(AppPaths.DataDirectory, FileName));

    public string? Load(string key) => _items.GetValueOrDefault(key);

    public void Save(string key, string? value)
    {
        if (value is null)
        {
            // Removing an absent key changes nothing, so the file is not rewritten.
            if (!_items.Remove(key)) return;
        }
        else _items[key] = value;
        if (_file is null) return;
        // The whole map is rewritten on every change, and any other exception type still
        // propagates.
        try { AtomicFile.Write(_file, JsonSerializer.SerializeToUtf8Bytes(_items), false); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Failure to save: state stays in memory, no exception.
        }
    }
}
