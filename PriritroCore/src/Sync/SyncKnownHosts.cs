/*
 * Reads, checks and appends OpenSSH known_hosts content. TextOf reads a file up to a fixed size,
 * and Lines splits the text into Line records. Parse turns the plain lines into Entry values that
 * pass IsValid, one per host and key type. Apply reads the same file and uses Matches to find
 * lines whose patterns cover each entry's host. It then classifies each entry as an Outcome and
 * hands the ones it would add to Append, unless write is false. Fingerprint and BatchModeHint work
 * on a single entry or on ssh output and keep no state.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Priritro.Core.Localization;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;

namespace Priritro.Core.Sync;

/// <summary>Trusted OpenSSH presentation already validated at its source; batch mode must not prompt for it.</summary>
public static class SyncKnownHosts
{
    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes, and TextOf returns null for anything larger.
    /// </summary>
    public const int MaximumFileSize = 2 * 1024 * 1024;
    /// <summary>
    /// Parse stops as soon as this many entries are collected and ignores the rest of the file.
    /// </summary>
    public const int MaximumEntries = 5000;

    public static string StandardFile =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".ssh",
            "known_hosts");

    /// <summary>
    /// Example: "[example.org]:2222" passes because close is 12, port is ":2222", and the bracketed
    /// "example.org" is a plain name. "[host]:0" fails the port range, and "[host]:+22" fails
    /// because NumberStyles.None rejects a sign.
    /// </summary>
    public static bool IsPlainHost(string host)
    {
        // The 260 limit counts UTF-8 bytes, not characters.
        if (host.Length == 0 || Encoding.UTF8.GetByteCount(host) > 260) return false;
        if (host.StartsWith('['))
        {
            var close = host.IndexOf(']');
            if (close < 0) return false;
            var port = host[(close + 1)..];
            return port.StartsWith(':') &&
                   int.TryParse(port.AsSpan(1), NumberStyles.None, null, out var number) &&
                   number is >= 1 and <= 65535 &&
                   IsPlainName(host[1..close]);
        }
        return IsPlainName(host);
    }

    private static bool IsPlainName(string name) =>
        name.Length > 0 && name.All(c => (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') ||
                                         (c is >= '0' and <= '9') || c is '-' or '.' or ':' or '_');

    /// <summary>Whether the record cannot make ssh behave differently from the pinned trusted content.</summary>
    public static bool IsValid(Entry entry)
    {
        // An uppercase host is rejected rather than lowercased, so callers must lowercase it
        // first.
        if (entry.Host != entry.Host.ToLowerInvariant() || !IsPlainHost(entry.Host) || !AllowedKeyTypes.Contains(entry.KeyType)) return false;
        if (entry.Key.Length < 20 || entry.Key.Length > 1600 || !entry.Key.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '/' or '=')) return false;
        byte[] decoded;
        try { decoded = Convert.FromBase64String(entry.Key); }
        catch (FormatException) { return false; }
        if (decoded.Length < 8) return false;
        // The decoded blob must start with a big-endian four-byte length followed by the key type
        // name. For "ssh-ed25519" that length is 11, so the blob must begin 00 00 00 0B and then
        // those 11 characters, which ties the blob to the declared type.
        var typeLength = (decoded[0] << 24) | (decoded[1] << 16) | (decoded[2] << 8) | decoded[3];
        return typeLength == Encoding.UTF8.GetByteCount(entry.KeyType) && decoded.Length >= 4 + typeLength &&
               Encoding.UTF8.GetString(decoded, 4, typeLength) == entry.KeyType;
    }

    /// <summary>
    /// Each of these characters ends a line, so text after a vertical tab or a Unicode line
    /// separator is read as a line of its own.
    /// </summary>
    private static readonly char[] NewLines = ['\n', '\r', '\u0085', '\u2028', '\u2029', '\u000B', '\u000C'];

    private static List<Line> Lines(string text)
    {
        var lines = new List<Line>();
        // RemoveEmptyEntries drops the empty piece between '\r' and '\n', so CRLF files give the
        // same lines as LF files.
        foreach (var raw in text.Split(NewLines, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = raw.Trim(' ', '\t');
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
            // Markers can change whether a later key is trusted (@cert-authority, @revoked).
            if (trimmed.StartsWith('@')) { lines.Add(new Line([], false, true, "", "")); continue; }
            // The fields are host list, key type and key; anything after the third field, such as
            // a comment, is ignored.
            var fields = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3) continue;
            // Host names are lowercased here. A hashed line keeps its name starting with '|' but
            // is flagged so that Parse and Apply can treat it apart.
            lines.Add(new Line(
                fields[0].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => n.ToLowerInvariant()).ToList(),
                fields[0].StartsWith('|'),
                false,
                fields[1],
                fields[2]));
        }
        return lines;
    }

    public static List<Entry> Parse(string text)
    {
        // Keyed on host plus "|" plus key type, so the first valid line for a pair wins and later
        // ones are skipped. A line "a,b ssh-rsa K" yields two entries, one for each name.
        var keys = new HashSet<string>();
        var entries = new List<Entry>();
        foreach (var line in Lines(text).Where(l => !l.Hashed && !l.Marker))
            foreach (var host in line.Names)
            {
                var candidate = new Entry(host, line.KeyType, line.Key);
                if (!IsValid(candidate) || !keys.Add(host + "|" + line.KeyType)) continue;
                entries.Add(candidate);
                if (entries.Count >= MaximumEntries) return entries;
            }
        return entries;
    }

    public static List<Entry> Read(string file)
    {
        var text = TextOf(file);
        return text == null ? [] : Parse(text);
    }

    private static string? TextOf(string file)
    {
        try
        {
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // One byte more than the limit is read. A file of exactly MaximumFileSize bytes is
            // kept, and any larger file is detected without reading all of it.
            var data = new byte[MaximumFileSize + 1];
            var count = 0;
            int read;
            while (count < data.Length && (read = source.Read(data, count, data.Length - count)) > 0) count += read;
            // Bound the memory use; a trusted-key file that large is not a normal OpenSSH file.
            return count > MaximumFileSize ? null : Encoding.UTF8.GetString(data, 0, count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>OpenSSH's host pattern: '*' any sequence, '?' one character.</summary>
    public static bool Matches(string pattern, string host)
    {
        pattern = pattern.ToLowerInvariant();
        host = host.ToLowerInvariant();
        // Greedy matching with backtracking: star remembers the last '*', and mark remembers the
        // host position where it began. On a mismatch, the star absorbs one more host character.
        // Example: "*.example" against "a.b.example" first fails at 'a' against '.', then retries
        // with the star covering "a", "a." and "a.b" until ".example" lines up.
        var p = 0;
        var h = 0;
        var star = -1;
        var mark = 0;
        while (h < host.Length)
        {
            if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = h; }
            else if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == host[h])) { p++; h++; }
            else if (star >= 0) { p = star + 1; h = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        // Trailing stars match the empty rest, so "host*" matches "host".
        return p == pattern.Length;
    }

    public enum Outcome { Added, Unchanged, Mismatch, Invalid }

    /// <summary>Adds keys exactly as OpenSSH understands them. Existing content is never rewritten or reordered.</summary>
    public static List<Outcome> Apply(IReadOnlyList<Entry> entries, string file, bool write = true)
    {
        // A missing file counts as empty, so every valid entry can be added to it.
        var existing = File.Exists(file) ? TextOf(file) : "";
        // An unreadable or oversized file gets no additions: valid entries report Unchanged and
        // invalid ones Invalid.
        if (existing == null) return entries.Select(e => IsValid(e) ? Outcome.Unchanged : Outcome.Invalid).ToList();
        var lines = Lines(existing);
        // A hashed line may name any host: appending cannot be reasoned about, so nothing is added.
        var complex = lines.Any(l => l.Hashed);
        var result = new List<Outcome>();
        var additions = new List<Entry>();
        foreach (var entry in entries)
        {
            if (!IsValid(entry)) { result.Add(Outcome.Invalid); continue; }
            // A negated pattern can exempt a host ("!host" wins over a later match): different trust.
            var relevant = lines
                .Where(l => !l.Hashed && !l.Marker && l.Names.Any(n => !n.StartsWith('!') && Matches(n, entry.Host)))
                .ToList();
            // Keys already added in this batch count as present too.
            relevant.AddRange(additions.Where(a => a.Host == entry.Host)
                .Select(a => new Line([a.Host], false, false, a.KeyType, a.Key)));
            // Example: with "h ssh-rsa K1" in the file, (h, ssh-rsa, K1) is Unchanged and (h,
            // ssh-rsa, K3) is Mismatch. (h, ssh-ed25519, K2) is also Unchanged, because the host
            // is already known under another type.
            var same = relevant.FirstOrDefault(l => l.KeyType == entry.KeyType);
            if (same != null) result.Add(same.Key == entry.Key ? Outcome.Unchanged : Outcome.Mismatch);
            else if (relevant.Count > 0 || complex) result.Add(Outcome.Unchanged);
            else
            {
                // This is the only place an entry is queued. result keeps one Outcome per input,
                // in input order.
                additions.Add(entry);
                result.Add(Outcome.Added);
            }
        }
        // With write false, the caller gets the classification and the file is not touched.
        if (additions.Count == 0 || !write) return result;
        // If appending fails, Added is turned into Unchanged, so a returned Added means the line
        // was written.
        return Append(additions, file, existing) ? result : result.Select(o => o == Outcome.Added ? Outcome.Unchanged : o).ToList();
    }

    private static bool Append(List<Entry> entries, string file, string existingText)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(file));
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                AtomicFile.RestrictToCurrentUser(directory);
            }
            // This is checked before opening, because FileMode.Append creates a missing file. Only
            // a newly created file is passed to RestrictToCurrentUser.
            var created = !File.Exists(file);
            var text = new StringBuilder();
            // Without this separator, the first new line would be joined onto the file's last
            // line.
            if (existingText.Length > 0 && !existingText.EndsWith('\n')) text.Append('\n');
            foreach (var entry in entries) text.Append($"{entry.Host} {entry.KeyType} {entry.Key}\n");
            // Append without replacing the file: a concurrently written line would otherwise be lost.
            using var output = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
            output.Write(new UTF8Encoding(false).GetBytes(text.ToString()));
            if (created) AtomicFile.RestrictToCurrentUser(file);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The JSON attributes store the properties under the names host, keyType and key.
    /// </summary>
    public sealed record Entry([property: JsonPropertyName("host")] string Host, [property: JsonPropertyName("keyType")] string KeyType, [property: JsonPropertyName("key")] string Key);
    private sealed record Line(IReadOnlyList<string> Names, bool Hashed, bool Marker, string KeyType, string Key);

    /// <summary>The fingerprint OpenSSH prints, so it can be read out for comparison on the other device.</summary>
    public static string? Fingerprint(Entry entry)
    {
        byte[] decoded;
        try { decoded = Convert.FromBase64String(entry.Key); }
        catch (FormatException) { return null; }
        // The hash covers the decoded key blob and the Base64 padding is removed, giving the
        // "SHA256:" form. The result is null only when the key is not valid Base64.
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(decoded)).TrimEnd('=');
    }

    public static readonly IReadOnlySet<string> AllowedKeyTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ssh-rsa",
        "sk-ssh-ed25519@openssh.com", "sk-ecdsa-sha2-nistp256@openssh.com",
    };

    /// <summary>ssh cannot ask while this app talks to it, so an unverified key fails with a chain of
    /// diagnostics and no way to act. Say once what is actually possible instead.</summary>
    public static string? BatchModeHint(string output)
    {
        // A hint is returned only when verification failed and HostKeyOutput.Parse returns null
        // for the output; otherwise the result is null.
        if (!output.Contains("Host key verification failed", StringComparison.Ordinal) ||
            HostKeyOutput.Parse(output) != null) return null;
        return L.T("La clé de ce serveur n'est pas encore connue de ce PC : ouvrez une fois la session SSH pour la vérifier, ou acceptez la clé proposée par votre autre appareil dans Réglages › Synchronisation.");
    }
}
