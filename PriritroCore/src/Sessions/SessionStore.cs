/*
 * Keeps an in-memory list of sessions and a set of folder paths, mirrored as vault items of kind
 * "session" and "folder". The constructor loads both from the vault's live items. Mutating methods
 * update the memory state, put or delete the matching vault items, and end with Commit, which
 * saves the vault and raises Changed. Folder items are keyed by FolderId, a hash of the path, so
 * equal paths map to one item. Upsert and AddRange run SessionSafety.Validate first; ApplySynced
 * stores merged sessions without it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Priritro.Core.Localization;
using Priritro.Core.Rdp;
using Priritro.Core.Vault;

namespace Priritro.Core.Sessions;

/// <summary>
/// Sessions and empty folders, stored in the vault with their version. Folders
/// exist on their own (<c>kind = "folder"</c>, id derived from the path): two
/// devices that create a folder share it once synchronized. Deleting a
/// session never removes a folder.
/// </summary>
public sealed class SessionStore
{
    /// <summary>
    /// Replaced sessions keep their position; new sessions are appended.
    /// </summary>
    private readonly List<Session> _sessions = [];
    /// <summary>
    /// Normalized folder paths. A session's folder is added here too when the session is saved.
    /// </summary>
    private readonly HashSet<string> _folders = [];
    private readonly TimeProvider _clock;

    private readonly Vault.Vault _vault;

    public SessionStore(Vault.Vault vault, TimeProvider? clock = null)
    {
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
        // Only JSON, format and argument errors are counted as unreadable; any other exception
        // from the constructor propagates.
        foreach (VaultItem item in vault.Contents.Live("session"))
        {
            try
            {
                _sessions.Add(Session.FromJson(item.Data.ReadOnlySpan));
            }
            catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
            {
                // Unreadable item: decrypted but not usable; counted, not thrown.
                UnreadableCount++;
            }
        }
        foreach (VaultItem item in vault.Contents.Live("folder"))
        {
            using var document = JsonDocument.Parse(
                new ReadOnlyMemory<byte>(item.Data.ReadOnlySpan.ToArray()));
            // Folder items without a non-empty "path" string are skipped.
            if (document.RootElement.TryGetProperty("path", out var value) &&
                value.GetString() is { Length: > 0 } path)
            {
                _folders.Add(SessionTree.Normalize(path));
            }
        }
    }

    public IReadOnlyList<Session> Sessions => _sessions;

    /// <summary>Stored sessions that were decrypted but could not be read.</summary>
    public int UnreadableCount { get; private set; }
    public IReadOnlyCollection<string> Folders => _folders;
    public event Action? Changed;

    public Session? Get(Guid id) => _sessions.FirstOrDefault(s => s.Id == id);

    /// <summary>True if the session was deleted, including by a synchronization on another device.</summary>
    public bool IsDeleted(Guid id)
    {
        // Needs both a deletion tombstone in the vault and no session in memory.
        return _vault.Contents.Get("session", id) is { Deleted: true } && Get(id) is null;
    }

    /// <summary>The session tree filtered by <paramref name="filter"/>.</summary>
    public List<SessionNode> Tree(string filter = "") =>
        SessionTree.Build(_sessions, _folders, filter);

    public List<Session> Recent => SessionTree.Recent(_sessions, 12);

    /// <summary>All known folders, including empty folders.</summary>
    public List<string> AllFolderPaths => SessionTree.AllFolderPaths(_sessions, _folders);

    public void Upsert(Session session)
    {
        // Validation runs first, so an unsafe session throws before memory or the vault changes.
        // The folder is then normalized on the caller's object.
        SessionSafety.Validate(session);
        session.Folder = SessionTree.Normalize(session.Folder);
        int index = _sessions.FindIndex(s => s.Id == session.Id);
        if (index >= 0) _sessions[index] = session;
        else _sessions.Add(session);
        PutSession(session);
        // Gives the session's folder its own item, so the folder survives after its last session
        // is deleted.
        if (session.Folder.Length > 0) AddFolderItem(session.Folder);
        Commit();
    }

    /// <summary>Imports several sessions and the folders in one transaction.</summary>
    public void AddRange(IReadOnlyCollection<Session> sessions,
        IEnumerable<string> folders)
    {
        // Every session is validated before any change, so one unsafe session rejects the whole
        // batch.
        foreach (var session in sessions) SessionSafety.Validate(session);
        var index = new Dictionary<Guid, int>();
        // The id-to-position map replaces a linear search for each session. TryAdd keeps the first
        // position if ids repeat.
        for (int i = 0; i < _sessions.Count; i++) index.TryAdd(_sessions[i].Id, i);
        foreach (var session in sessions)
        {
            session.Folder = SessionTree.Normalize(session.Folder);
            if (index.TryGetValue(session.Id, out int existing)) _sessions[existing] = session;
            else
            {
                // Recording the new position lets a repeated id later in the same batch replace
                // the session just appended.
                index[session.Id] = _sessions.Count;
                _sessions.Add(session);
            }
            PutSession(session);
            if (session.Folder.Length > 0) AddFolderItem(session.Folder);
        }
        foreach (string folder in folders)
        {
            string normalized = SessionTree.Normalize(folder);
            if (normalized.Length > 0) AddFolderItem(normalized);
        }
        Commit();
    }

    /// <summary>
    /// Applies a synchronization. <paramref name="upserts"/> and
    /// <paramref name="deletedIds"/> come from merging the vaults of both
    /// devices; the folder parameters are the folders added or removed on
    /// the other device, which are added or removed here as well.
    /// </summary>
    public void ApplySynced(IReadOnlyCollection<Session> upserts, IReadOnlySet<Guid> deletedIds,
        IEnumerable<string> addedFolders, IReadOnlySet<string> removedFolders)
    {
        // Added folders are normalized and empty results are dropped; removedFolders are matched
        // as given.
        var added = addedFolders.Select(SessionTree.Normalize).Where(f => f.Length > 0).ToList();
        // With nothing to apply, the method neither saves nor raises Changed.
        if (upserts.Count == 0 && deletedIds.Count == 0 && added.Count == 0 &&
            removedFolders.Count == 0) return;
        DateTimeOffset now = _clock.GetUtcNow();
        foreach (Guid id in deletedIds)
        {
            // Only sessions held locally get a vault deletion and have their RDP password items
            // forgotten at the same time.
            if (_sessions.RemoveAll(s => s.Id == id) > 0)
            {
                _vault.Contents.Delete("session", id, now);
                RdpPasswords.ForgetItems(_vault.Contents, id, now);
            }
        }
        foreach (string folder in removedFolders)
        {
            if (_folders.Remove(folder))
                _vault.Contents.Delete("folder", FolderId(folder), now);
        }
        // Upserts run after deletions, so an id found in both ends up present.
        foreach (var session in upserts)
        {
            session.Folder = SessionTree.Normalize(session.Folder);
            int index = _sessions.FindIndex(s => s.Id == session.Id);
            if (index >= 0) _sessions[index] = session;
            else _sessions.Add(session);
            PutSession(session);
            if (session.Folder.Length > 0) AddFolderItem(session.Folder);
        }
        foreach (string folder in added) AddFolderItem(folder);
        Commit();
    }

    /// <summary>
    /// Moves sessions into a folder (drag and drop). False if nothing changed.
    /// </summary>
    public bool MoveSessions(IEnumerable<string> ids, string folderPath)
    {
        // Session ids arrive as strings. Unparseable or unknown ids, and sessions already in the
        // target folder, are skipped.
        string normalized = SessionTree.Normalize(folderPath);
        bool changed = false;
        foreach (string raw in ids)
        {
            if (!Guid.TryParse(raw, out Guid id)) continue;
            Session? session = Get(id);
            if (session is null || session.Folder == normalized) continue;
            session.Folder = normalized;
            PutSession(session);
            changed = true;
        }
        // Nothing is saved when no session moved. An empty target is the root and gets no folder
        // item.
        if (!changed) return false;
        if (normalized.Length > 0) AddFolderItem(normalized);
        Commit();
        return true;
    }

    public void Delete(Guid id) => DeleteSessions([id]);

    public int DeleteSessions(IEnumerable<Guid> ids)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        int removed = 0;
        // Unknown ids are ignored, and only sessions actually removed are counted and trigger a
        // save.
        foreach (Guid id in ids.Distinct())
        {
            if (_sessions.RemoveAll(s => s.Id == id) == 0) continue;
            _vault.Contents.Delete("session", id, now);
            RdpPasswords.ForgetItems(_vault.Contents, id, now);
            removed++;
        }
        if (removed > 0) Commit();
        return removed;
    }

    public Session? Duplicate(Guid id)
    {
        Session? original = Get(id);
        if (original is null) return null;
        // The copy gets a new id and an empty LastUsed. It goes through Upsert, so it is validated
        // and saved like any edit.
        var copy = original.Clone();
        copy.Id = Guid.NewGuid();
        copy.Name = original.DisplayName + L.T(" (copie)");
        copy.LastUsed = null;
        Upsert(copy);
        return copy;
    }

    public void MarkUsed(Guid id)
    {
        Session? session = Get(id);
        if (session is null) return;
        // Each use rewrites the session item and saves the whole vault.
        session.LastUsed = _clock.GetUtcNow();
        PutSession(session);
        Commit();
    }

    /// <summary>Creates an empty folder.</summary>
    public void AddFolder(string path)
    {
        string normalized = SessionTree.Normalize(path);
        if (normalized.Length == 0) return;
        AddFolderItem(normalized);
        Commit();
    }

    /// <summary>
    /// The deleted folder's own item is dropped. Sessions directly in it move to
    /// SessionTree.Parent(path); deeper folders and their sessions keep their part below the
    /// deleted path, joined onto that parent.
    /// </summary>
    public void DeleteFolder(string path) =>
        RewriteFolders(path, p => p == path ? SessionTree.Parent(path)
            : p.StartsWith(path + "/", StringComparison.Ordinal)
                ? SessionTree.Join(SessionTree.Parent(path), p[(path.Length + 1)..]) : p, removeExact: true);

    public void RenameFolder(string path, string newName)
    {
        string? target = SessionTree.Renamed(path, newName);
        // A null target means the new name is not accepted, and nothing changes.
        if (target is null) return;
        RewriteFolders(path, p => SessionTree.MovedWith(p, path, target), removeExact: false);
    }

    /// <summary>
    /// Rewrites every folder equal to or below path. Each folder item is deleted and re-added under
    /// its moved path. The "/" suffix keeps "ab" from being treated as under "a". Commit runs even
    /// when nothing matched.
    /// </summary>
    private void RewriteFolders(string path, Func<string, string> move, bool removeExact)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // A snapshot of the set is iterated, because the loop removes and adds folders.
        foreach (string folder in _folders.ToList())
        {
            if (folder != path && !folder.StartsWith(path + "/", StringComparison.Ordinal)) continue;
            _folders.Remove(folder);
            _vault.Contents.Delete("folder", FolderId(folder), now);
            if (!removeExact || folder != path)
            {
                string moved = move(folder);
                // A move to the root yields an empty path, which is not stored as a folder.
                if (moved.Length > 0) AddFolderItem(moved);
            }
        }
        foreach (Session session in _sessions.Where(s =>
            s.Folder == path || s.Folder.StartsWith(path + "/", StringComparison.Ordinal)))
        {
            session.Folder = move(session.Folder);
            PutSession(session);
        }
        Commit();
    }

    /// <summary>Deterministic folder identity (same path, same id).</summary>
    public static Guid FolderId(string path)
    {
        // The id is a SHA-256 of a fixed prefix plus the path, so the same path gives the same id
        // on every device, while different spellings of a path give different ids.
        Span<byte> hash = SHA256.HashData(Encoding.UTF8.GetBytes("priritro/folder/" + path));
        // Sets the version nibble to 8 and the variant bits to binary 10, so the first 16 bytes
        // form a well-formed UUID.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash[..16], bigEndian: true);
    }

    /// <summary>
    /// Writing an item with the session's id overwrites the stored copy and stamps it with the
    /// current time.
    /// </summary>
    private void PutSession(Session session) => _vault.Contents.Put(new VaultItem
    { Id = session.Id, Kind = "session", Modified = _clock.GetUtcNow(), Data = SecretBuffer.CopyOf(session.ToJson()) });

    private void AddFolderItem(string path)
    {
        // A path already known is neither written again nor re-stamped.
        if (!_folders.Add(path)) return;
        using var buffer = new ZeroingBufferWriter(256);
        // The writer is disposed, and so flushed, before the buffer is read below; without this
        // the item could hold incomplete JSON.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("path", path);
            writer.WriteEndObject();
        }
        _vault.Contents.Put(new VaultItem
        { Id = FolderId(path), Kind = "folder", Modified = _clock.GetUtcNow(), Data = buffer.ToSecretBuffer() });
    }

    private void Commit()
    {
        // The vault is saved before listeners are told, so handlers see persisted state.
        _vault.Save();
        Changed?.Invoke();
    }
}

/// <summary>Node of the session tree: a folder or a session.</summary>
public sealed record SessionNode(string Id, string Name,
    string? FolderPath, Session? Session, IReadOnlyList<SessionNode> Children)
{
    public bool IsFolder => FolderPath != null;
    /// <summary>
    /// A session node counts 1, and a folder sums its children recursively.
    /// </summary>
    public int SessionCount => Session != null ? 1 : Children.Sum(c => c.SessionCount);
}
