using System.Security;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Vault;

namespace Priritro.Core.Import;

/// <summary>
/// A single-file copy of sessions (and empty folders), for moving a library between
/// machines or keeping a portable one: no vault, no master password. The same
/// .priritro file (format: "priritro-sessions", version 1) is shared by both
/// apps, written pretty-printed with its keys sorted, and stores nothing that could log
/// in: secrets are stripped from a copy on the way out, per-machine pointers are
/// dropped, and a password saved in a vault entry is replaced by that entry's login.
/// Reading never touches the secure store, the vault, or configured accounts: whatever
/// the file contains is the same untrusted text a paste or a .rdp file is, and a
/// private key path, a jump host, a startup command, or tunneling/RDP settings come in
/// exactly like any other import would carry them.
/// </summary>
public static class SessionArchive
{
    public const string FileExtension = "priritro";

    /// <summary>
    /// The pre-rename spelling of <see cref="FileExtension"/>, for opening or importing only.
    /// Nothing is written under it and a save always targets <see cref="FileExtension"/>.
    /// </summary>
    public const string LegacyFileExtension = "eucalyptus";

    public const string FormatName = "priritro-sessions";

    /// <summary>The pre-rename spelling of <see cref="FormatName"/>, accepted when reading.</summary>
    public const string LegacyFormatName = "eucalyptus-sessions";

    public const int Version = 1;

    /// <summary>The largest file the app will read; past that it is not a plausible export.</summary>
    public const int MaximumSize = 20_000_000;

    /// <summary>
    /// The largest single session a file may carry, in bytes of its JSON form. Caps one session's
    /// fields; the whole file is bounded by <see cref="MaximumSize"/>.
    /// </summary>
    public const int MaxSessionJsonBytes = 256 * 1024;

    /// <summary>True when the path's extension names a session archive, current (<see cref="FileExtension"/>) or pre-rename (<see cref="LegacyFileExtension"/>).</summary>
    public static bool IsArchiveFile(string path)
    {
        string extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return extension is FileExtension or LegacyFileExtension;
    }

    /// <summary>
    /// The safety pass applied to every copy written: secrets and machine-specific
    /// pointers blanked, a vault-backed password replaced by its entry's login, the
    /// private key stored as a portable "~/..." path when it lives under home, sessions
    /// ordered by folder then by name, folders sorted.
    /// </summary>
    public static (List<Session> Sessions, List<string> Folders) Prepare(
        IEnumerable<Session> sessions, IEnumerable<string> folders,
        Func<Guid, Credential?> credential, string? homeDirectory = null)
    {
        // Trailing separators are trimmed so "/Users/ann/" and "/Users/ann" match alike. An empty
        // home turns the "~/" rewrite off.
        string home = (homeDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\', '/');

        List<Session> list = sessions.Select(original =>
        {
            // Everything below changes the clone only. The library's own session keeps its
            // credential, last use and secrets.
            Session copy = original.Clone();
            if (copy.CredentialId is { } id)
            {
                // When the entry no longer exists, the user name stays as stored, but the pointer
                // is still cleared below.
                Credential? match = credential(id);
                if (match is not null)
                {
                    copy.Username = match.Username;
                    if (copy.Type == SessionType.Rdp && match.Domain.Length > 0)
                    {
                        // The entry's domain, put on the copy so a file with no user name
                        // in DOMAIN\user form still names the right account after a round trip.
                        JsonObject rdp = RdpJson.ReadOrDefault(copy);
                        rdp["domain"] = match.Domain;
                        RdpJson.Write(copy, rdp);
                    }
                }
            }
            // Cleared whether or not the entry was found, so no file points into this machine's
            // vault.
            copy.CredentialId = null;
            copy.LastUsed = null;
            ImportSafety.StripSecrets(copy);
            string key = copy.Ssh.PrivateKeyPath;
            // The separator must come right after home, with at least one character past it. That
            // way home "/Users/ann" doesn't match "/Users/anna/key". The match ignores case.
            if (home.Length > 0 && key.Length > home.Length + 1 &&
                key.StartsWith(home, StringComparison.OrdinalIgnoreCase) &&
                key[home.Length] is '/' or '\\')
            {
                copy.Ssh = copy.Ssh.Clone();
                // For example, home "C:\Users\ann" and key "C:\Users\ann\keys\id" give
                // "~/keys/id". Backslashes become slashes.
                copy.Ssh.PrivateKeyPath = "~/" + key[(home.Length + 1)..].Replace('\\', '/');
            }
            return copy;
        }).ToList();

        // Ordinal comparisons on the folder, then on the lower-cased name, so the order doesn't
        // depend on the machine's culture. List.Sort is not stable, so two names equal once
        // lower-cased may come out in either order.
        list.Sort((a, b) =>
        {
            int byFolder = string.CompareOrdinal(a.Folder, b.Folder);
            return byFolder != 0 ? byFolder : string.CompareOrdinal(a.DisplayName.ToLowerInvariant(), b.DisplayName.ToLowerInvariant());
        });

        // The empty root folder is dropped. Every folder a session is filed in is added even if
        // the caller left it out, and the set removes duplicates.
        SortedSet<string> set = new(folders.Where(f => f.Length > 0), StringComparer.Ordinal);
        foreach (Session session in list)
        {
            if (session.Folder.Length > 0)
            {
                set.Add(session.Folder);
            }
        }
        return (list, set.ToList());
    }

    /// <summary>
    /// The file's bytes: an object of its own with "format", "version", "app",
    /// "exportedAt", "folders" and "sessions", written pretty-printed (slashes and
    /// international characters unescaped) with every key sorted a-z recursively, so
    /// the same library exports the same file whatever order it is listed in, and a
    /// text diff between two copies shows only what changed. A "~/..." private key
    /// path is written literally.
    /// </summary>
    public static byte[] ToJson(
        IEnumerable<Session> sessions, IEnumerable<string> folders,
        Func<Guid, Credential?> credential, string appLabel, DateTimeOffset exportedAt,
        string? homeDirectory = null)
    {
        var (list, folderList) = Prepare(sessions, folders, credential, homeDirectory);

        JsonObject root = new()
        {
            ["app"] = appLabel,
            ["exportedAt"] = VaultContents.FormatDate(exportedAt),
            ["folders"] = new JsonArray(folderList.Select(f => (JsonNode)f).ToArray()),
            ["format"] = FormatName,
            ["sessions"] = new JsonArray(list.Select(
                    s => JsonNode.Parse(s.ToJson())).ToArray()),
            ["version"] = Version,
        };

        using MemoryStream buffer = new();
        // Relaxed escaping keeps accents and '/' literal. The writer is disposed, which flushes
        // it, before the buffer is read.
        using (Utf8JsonWriter writer = new(buffer, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            WriteSorted(writer, root);
        }
        return buffer.ToArray();
    }

    private static void WriteSorted(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                writer.WriteStartObject();
                // Ordinal order puts upper case first: "Zone" sorts before "alpha".
                foreach (var (name, child) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(name);
                    WriteSorted(writer, child);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (JsonNode? child in array)
                {
                    WriteSorted(writer, child);
                }
                writer.WriteEndArray();
                break;
            // A null child has no node to write itself, so the null is written here.
            case null:
                writer.WriteNullValue();
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }

    /// <summary>Write the portable copy to a file (write-through, temp file then rename).</summary>
    public static int Write(string path,
        IReadOnlyCollection<Session> sessions, IEnumerable<string> folders,
        Func<Guid, Credential?> credential, string appLabel,
        DateTimeOffset? exportedAt = null)
    {
        // An empty export is refused before any file is touched.
        if (sessions.Count == 0)
        {
            throw new ImportException(L.T("Il n'y a aucune session à exporter."));
        }
        byte[] bytes = ToJson(sessions, folders, credential, appLabel,
            exportedAt ?? DateTimeOffset.UtcNow);

        string? temp = null;
        try
        {
            string fullPath = Path.GetFullPath(path);
            // The temp file sits beside the target so the move stays on one volume. The leading
            // dot and the GUID keep it out of sight on macOS and unique. CreateNew fails rather
            // than overwrite an existing file.
            temp = Path.Combine(
                Path.GetDirectoryName(fullPath)!,
                $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 64 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // The target is swapped whole, never rewritten in place.
            File.Move(temp, fullPath, overwrite: true);
            // Marks success, so finally doesn't try to delete a path that was moved away.
            temp = null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // Only file-system failures become an ImportException. Anything else propagates as is.
            throw new ImportException(SystemMessage.For(error));
        }
        finally
        {
            if (temp is not null)
            {
                // Best effort: a leftover temp file is harmless, the container is replaced whole.
                try
                {
                    File.Delete(temp);
                }
                catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        return sessions.Count;
    }

    /// <summary>The report line after an export.</summary>
    public static string ExportReport(int count, string path)
        => L.F("%lld session(s) enregistrée(s) dans « %@ ».\n\nLes mots de passe ne sont pas inclus.",
            (long)count, ImportText.SafeFileName(path));

    /// <summary>The sessions filed in a folder or anywhere beneath it, in the list's own order.</summary>
    public static List<Session> SessionsInFolder(IEnumerable<Session> sessions, string path)
        => path.Length == 0
            ? sessions.ToList()
            : sessions.Where(s => s.Folder == path || s.Folder.StartsWith(path + "/", StringComparison.Ordinal)).ToList();

    /// <summary>The folders of a tree branch, or every folder when <paramref name="path"/> is empty.</summary>
    public static List<string> FoldersInFolder(IEnumerable<string> folders, string path)
        => path.Length == 0
            ? folders.ToList()
            : folders.Where(f => f == path || f.StartsWith(path + "/", StringComparison.Ordinal)).ToList();

    /// <summary>What a file carries: its sessions in document order, its folders, plus the names of entries set aside as unreadable.</summary>
    public sealed class Contents
    {
        public List<Session> Sessions { get; } = new();
        public List<string> Folders { get; } = new();
        public List<string> Unreadable { get; } = new();
    }

    /// <summary>
    /// Read an export. A file that isn't one (xml, a row export, anything else) is not read as an archive at
    /// all, read errors surface as <see cref="ImportException"/>: the container is checked,
    /// the sessions are read one by one, and an invalid one is set aside rather than
    /// failing the whole file. Secret- and portability-cleaning happens when a session
    /// is added, not here.
    /// </summary>
    public static Contents Read(ReadOnlySpan<byte> data)
    {
        // The same cap bounds folders and sessions. Extra folders are dropped silently, while
        // extra sessions fail the whole read.
        const int MaxSessions = 20_000;

        // Checked before any decoding or copying.
        if (data.Length > MaximumSize)
        {
            throw new ImportException(L.T("Ce fichier est trop volumineux pour être un export de sessions."));
        }

        // A UTF-8 BOM is stripped, a UTF-16 BOM is transcoded, anything else must
        // already be valid UTF-8.
        if (data.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
        {
            // The UTF-8 BOM goes first, so the UTF-16 check below sees the real start of the data.
            data = data[3..];
        }
        byte[] utf8 = data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) || data.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])
            ? Encoding.UTF8.GetBytes(ImportText.Decode(data))
            : data.ToArray();

        // Bad UTF-8 is reported as not an archive, not as a read error.
        if (!Utf8.IsValid(utf8))
        {
            throw NotAnArchive();
        }

        JsonDocument document;
        try
        {
            // Comments are rejected, and so are trailing commas (off by default). Nesting deeper
            // than 64 fails the parse.
            document = JsonDocument.Parse(utf8, new JsonDocumentOptions
            {
                MaxDepth = 64,
                CommentHandling = JsonCommentHandling.Disallow,
            });
        }
        catch (JsonException)
        {
            throw NotAnArchive();
        }

        using (document)
        {
            try
            {
                JsonElement root = document.RootElement;
                // The format must be a string equal, case included, to either spelling.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out JsonElement format) ||
                    format.ValueKind != JsonValueKind.String || format.GetString() is not (FormatName or LegacyFormatName))
                {
                    throw NotAnArchive();
                }
                // A missing or null version reads as current. One that isn't an integer, such as
                // 1.5, is not an archive. Zero or a negative number is accepted.
                if (root.TryGetProperty("version", out JsonElement version) && version.ValueKind != JsonValueKind.Null)
                {
                    if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt64(out long number))
                    {
                        throw NotAnArchive();
                    }
                    if (number > Version)
                    {
                        throw new ImportException(L.F("Ce fichier vient d'une version plus récente d'Priritro (format %lld). Mettez l'application à jour pour l'ouvrir.", number));
                    }
                }

                Contents contents = new();

                // A "folders" value of the wrong shape is ignored, and non-string entries are
                // skipped. Names are not checked here, so empty names and duplicates pass through.
                if (root.TryGetProperty("folders", out JsonElement folderList) && folderList.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement folder in folderList.EnumerateArray().Take(MaxSessions))
                    {
                        if (folder.ValueKind == JsonValueKind.String)
                        {
                            contents.Folders.Add(folder.GetString()!);
                        }
                    }
                }

                if (root.TryGetProperty("sessions", out JsonElement sessionList) && sessionList.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement element in sessionList.EnumerateArray())
                    {
                        // Unreadable entries count too, so a file full of junk objects is also
                        // capped. Entry 20,001 fails the whole read.
                        if (contents.Sessions.Count + contents.Unreadable.Count >= MaxSessions)
                        {
                            throw new ImportException(L.F("Trop de sessions dans ce fichier (plus de %lld).", (long)MaxSessions));
                        }
                        Session? session = ReadSession(element);
                        if (session is not null)
                        {
                            contents.Sessions.Add(session);
                        }
                        else
                        {
                            contents.Unreadable.Add(NameOf(element));
                        }
                    }
                }
                else if (root.TryGetProperty("sessions", out _))
                {
                    throw NotAnArchive();
                }

                return contents;
            }
            catch (InvalidOperationException)
            {
                throw NotAnArchive();
            }
        }
    }

    private static ImportException NotAnArchive()
        => new(L.T("Ce fichier n'est pas un export de sessions Priritro."));

    /// <summary>
    /// One session object, or null when it isn't an object, is larger than
    /// <see cref="MaxSessionJsonBytes"/>, or can't be read as a session. A session
    /// with no port gets its protocol's default.
    /// </summary>
    private static Session? ReadSession(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string raw = element.GetRawText();
        // Measured in UTF-8 bytes of the raw text. A 300 KB object is set aside even when the
        // whole file is within MaximumSize.
        if (Encoding.UTF8.GetByteCount(raw) > MaxSessionJsonBytes)
        {
            return null;
        }

        try
        {
            Session session = Session.FromJson(Encoding.UTF8.GetBytes(raw));
            // Checked on the file's element, not on the parsed session, so an explicit port, even
            // 0, is kept.
            if (!element.TryGetProperty("port", out _))
            {
                // A file with no port reads as the protocol's default.
                session.Port = SessionTypeInfo.DefaultPort(session.Type);
            }
            return session;
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException or ArgumentException or OverflowException or NotSupportedException)
        {
            return null;
        }
    }

    private static string NameOf(JsonElement element)
    {
        // The name serves only the report of set-aside entries. Anything unusable shows as "(sans
        // nom)".
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
        {
            string? cleaned = ImportNames.CleanName(name.GetString());
            if (cleaned is not null && cleaned.Length > 0)
            {
                return cleaned;
            }
        }
        return L.T("(sans nom)");
    }

    /// <summary>
    /// Whether two sessions are the same one for duplicate detection: name, type, host,
    /// port, user name and folder, the fields an export round trip carries.
    /// </summary>
    public static bool IsSame(Session a, Session b)
        => a.Name == b.Name && a.Type == b.Type && a.Host == b.Host &&
           a.Port == b.Port && a.Username == b.Username && a.Folder == b.Folder;
}
