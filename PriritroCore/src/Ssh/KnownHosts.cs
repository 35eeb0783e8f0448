/*
 * Works out which known hosts files ssh consults for a session, finds the lines there that apply
 * to a host entry, and removes that entry from files that may be edited. The file list comes first
 * from a UserKnownHostsFile set in the profile's extra arguments, then from `ssh -G` output, and
 * last from the default known_hosts. Lines are parsed into marker, host patterns, key type and
 * key, then matched against plain, wildcard, negated or hashed names. The matching lines give
 * SHA256 fingerprints, which are compared with a key ssh rejected. Removal resolves each path,
 * checks it lies in the editable directory, writes a `.old` copy, and only then writes the
 * rewritten text. A separate helper builds and reads a handshake that only checks the host key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Microsoft.Win32.SafeHandles;

namespace Priritro.Core.Ssh;

/// <summary>
/// Reading host key records back out of the known hosts files and rewriting only the lines that
/// name a given entry, resolving where a path actually leads so an alias or a reparse point never
/// extends write access beyond the store the file was read from.
/// </summary>
public static class KnownHosts
{
    /// <summary>
    /// Win32 values for CreateFileW: read, write and delete sharing combined, so opening never
    /// conflicts with other handles.
    /// </summary>
    private const uint FileShareAll = 7;
    /// <summary>
    /// Opens only a path that already exists; a missing path gives an invalid handle instead of
    /// creating a file.
    /// </summary>
    private const uint OpenExisting = 3;
    /// <summary>
    /// Lets CreateFileW open a directory, which Resolved needs because it is also called on the
    /// editable directory.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x02000000;

    /// <summary>A word that starts a new path in a list of known hosts files.</summary>
    private static readonly Regex PathStart = new(@"^([A-Za-z]:[\\/]|[\\/]|~|__PROGRAMDATA__)", RegexOptions.Compiled);

    /// <summary>The blanks that separate the fields of a known hosts line.</summary>
    private static readonly char[] Blanks = { ' ', '\t' };

    /// <summary>Options the handshake takes over from the profile's extra arguments, so verification never widens what a connection trusts.</summary>
    private static readonly HashSet<string> VerificationOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "userknownhostsfile", "globalknownhostsfile", "hostkeyalias",
        "proxycommand", "proxyjump", "hostkeyalgorithms", "port",
    };

    /// <summary>The name OpenSSH stores a host under: the raw name at port 22, bracketed with the port otherwise.</summary>
    public static string EntryName(string host, int port)
    {
        // Lowercased so the name matches hashed entries, which are hashed in lowercase. A port of
        // 0 or below counts as the default, e.g. ("Example.org", 2222) gives "[example.org]:2222"
        // and ("Example.org", 22) gives "example.org".
        string name = host.ToLowerInvariant();
        if (port != 22 && port > 0)
        {
            return $"[{name}]:{port}";
        }

        return name;
    }

    /// <summary>The hops of a jump host list, each with its port.</summary>
    public static IReadOnlyList<(string Host, int Port)> JumpHosts(string list)
    {
        List<(string Host, int Port)> hops = new();
        foreach (string part in list.Split(','))
        {
            string host = part.Trim();
            // LastIndexOf drops any user part, even one containing '@', e.g. "a@b@bastion" keeps
            // "bastion".
            int at = host.LastIndexOf('@');
            if (at >= 0)
            {
                host = host.Substring(at + 1);
            }

            int port = 22;
            // The bracketed form is parsed first so an IPv6 address keeps its colons, e.g.
            // "[fe80::1]:2200" gives ("fe80::1", 2200). A missing or unparsable port after the
            // bracket leaves 22.
            int close = host.StartsWith('[') ? host.IndexOf(']') : -1;
            if (close > 0)
            {
                string rest = host.Substring(close + 1);
                if (rest.StartsWith(':') && int.TryParse(rest.AsSpan(1), out int bracketed))
                {
                    port = bracketed;
                }

                host = host.Substring(1, close - 1);
            }
            else if (host.Count(c => c == ':') == 1)
            {
                int colon = host.IndexOf(':');
                port = int.TryParse(host.AsSpan(colon + 1), out int parsed) ? parsed : 22;
                host = host.Substring(0, colon);
            }

            // Empty parts, such as those from "a,,b" or a trailing comma, add no hop.
            if (host.Length > 0)
            {
                hops.Add((host, port));
            }
        }

        return hops;
    }

    /// <summary>The files named by a key of <c>ssh -G</c> output.</summary>
    public static IReadOnlyList<string> ParseKnownHostsFiles(string sshG, string key = "userknownhostsfile")
    {
        foreach (string raw in sshG.Split('\n'))
        {
            string line = raw.Trim();
            // Only the first line whose key, in any case, is followed by a space counts. With no
            // such line the result is empty.
            if (line.StartsWith(key + " ", StringComparison.OrdinalIgnoreCase))
            {
                return SplitPaths(line.Substring(key.Length + 1));
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>The user known hosts files the profile's extra arguments set, or null when they set none.</summary>
    public static IReadOnlyList<string>? OverriddenFiles(string extraArguments)
    {
        List<string> arguments = SshLaunch.SplitArguments(extraArguments);
        IReadOnlyList<string> files = Array.Empty<string>();
        // The loop reads both "-o Name=value" and "-oName=value". A later UserKnownHostsFile
        // replaces an earlier one, so the last one wins.
        for (int i = 0; i < arguments.Count; i++)
        {
            string option;
            if (arguments[i] == "-o" && i + 1 < arguments.Count)
            {
                option = arguments[i + 1];
            }
            else if (arguments[i].StartsWith("-o", StringComparison.Ordinal))
            {
                option = arguments[i].Substring(2);
            }
            else
            {
                continue;
            }

            int equals = option.IndexOf('=');
            // Requires a name before '='; the space-separated form "UserKnownHostsFile file" is
            // not recognised here.
            if (equals > 0 && option.Substring(0, equals).Trim().Equals("userknownhostsfile", StringComparison.OrdinalIgnoreCase))
            {
                files = SplitPaths(option.Substring(equals + 1));
            }
        }

        // Null also when the option only names files SplitPaths filters out, e.g. "none", so the
        // caller falls back to `ssh -G`.
        return files.Count != 0 ? files : null;
    }

    /// <summary>
    /// Rebuilds paths containing spaces: a word that does not start like a path is joined to the
    /// previous one. E.g. "C:/Users/A B/kh ~/.ssh/k2" gives "C:/Users/A B/kh" and "~/.ssh/k2". The
    /// first word always starts a path.
    /// </summary>
    private static IReadOnlyList<string> SplitPaths(string text)
    {
        List<string> paths = new();
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (PathStart.IsMatch(word) || paths.Count == 0)
            {
                paths.Add(word);
            }
            else
            {
                paths[^1] = paths[^1] + " " + word;
            }
        }

        // Paths then lose surrounding quotes and get the placeholder and '~' expanded. Empty,
        // "none", "/dev/null", "NUL" and relative results are dropped.
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return
        [
            .. paths
                .Select(p => p.Trim().Trim('"').Replace("__PROGRAMDATA__", programData, StringComparison.Ordinal))
                .Select(SshLaunch.ExpandHome)
                .Where(p => p.Length > 0 && p != "none" && p != "/dev/null" &&
                    !p.Equals("NUL", StringComparison.OrdinalIgnoreCase) && Path.IsPathRooted(p)),
        ];
    }

    /// <summary>The existing user known hosts files ssh consults for the session.</summary>
    public static async Task<IReadOnlyList<string>> FilesForAsync(Session session, CancellationToken token = default)
    {
        IReadOnlyList<string> files = OverriddenFiles(session.Ssh.ExtraArguments) ?? Array.Empty<string>();
        // Asks ssh for its effective configuration for this host and port. "--" keeps a host
        // beginning with '-' from being read as an option. A nonzero exit leaves the list empty.
        if (files.Count == 0)
        {
            (int exitCode, string output) = await SshKeyStore.RunAsync(
                SshLaunch.SshExe,
                ["-G", "-p", session.Port.ToString(CultureInfo.InvariantCulture), "--", session.Host.Trim()],
                null,
                null,
                null,
                token).ConfigureAwait(false);
            if (exitCode == 0)
            {
                files = ParseKnownHostsFiles(output, "userknownhostsfile");
            }
        }

        if (files.Count == 0)
        {
            // Reached when neither source named a usable file.
            files = [Path.Combine(DefaultEditableDirectory, "known_hosts")];
        }

        // Only files that exist are returned, as full paths, with case-insensitive duplicates
        // removed and the first one kept.
        return [.. files.Select(FullPath).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    private static string FullPath(string path)
    {
        // A path GetFullPath rejects is returned unchanged, so one malformed entry does not fail
        // the whole list; File.Exists then judges it.
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>The existing global known hosts files ssh consults for the session.</summary>
    public static async Task<IReadOnlyList<string>> GlobalFilesForAsync(Session session, CancellationToken token = default)
    {
        (int exitCode, string output) = await SshKeyStore.RunAsync(
            SshLaunch.SshExe,
            ["-G", "-p", session.Port.ToString(CultureInfo.InvariantCulture), "--", session.Host.Trim()],
            null,
            null,
            null,
            token).ConfigureAwait(false);
        // A failed `ssh -G` yields no global files at all; unlike the user files there is no
        // default to fall back on.
        if (exitCode != 0)
        {
            return Array.Empty<string>();
        }

        return [.. ParseKnownHostsFiles(output, "globalknownhostsfile").Where(File.Exists)];
    }

    private static List<string> Fields(string line, int max)
    {
        List<string> fields = new();
        int position = 0;
        while (position < line.Length && fields.Count < max)
        {
            while (position < line.Length && Blanks.Contains(line[position]))
            {
                position++;
            }

            if (position >= line.Length)
            {
                break;
            }

            int start = position;
            if (fields.Count == max - 1)
            {
                fields.Add(line.Substring(start));
                break;
            }

            while (position < line.Length && !Blanks.Contains(line[position]))
            {
                position++;
            }

            fields.Add(line.Substring(start, position - start));
        }

        return fields;
    }

    private static (string? Marker, string Hosts, string KeyType, string? Key)? ParseLine(string line)
    {
        // Empty lines and lines starting with '#' are not entries.
        if (line.Length == 0 || line[0] == '#')
        {
            return null;
        }

        List<string> fields = Fields(line, 5);
        string? marker = null;
        // A leading word starting with '@' is a marker such as @revoked or @cert-authority.
        // Removing it lets the remaining fields line up the same way with or without a marker.
        if (fields.Count > 0 && fields[0].StartsWith('@'))
        {
            marker = fields[0];
            fields.RemoveAt(0);
        }

        if (fields.Count < 2)
        {
            return null;
        }

        // The key is cut at any blank and loses the carriage return left by splitting CRLF text on
        // '\n'. An empty key becomes null.
        string key = fields.Count > 2 ? fields[2].Split(Blanks)[0].TrimEnd('\r') : "";
        return (marker, fields[0], fields[1], key.Length == 0 ? null : key);
    }

    private static bool HashedMatches(string hosts, string entry)
    {
        // A hashed name splits as "", "1", salt, hash, so exactly four parts and version "1" are
        // required.
        string[] parts = hosts.Split('|');
        if (parts.Length != 4 || parts[1] != "1")
        {
            return false;
        }

        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] hash = Convert.FromBase64String(parts[3]);
            // The salt keys an HMAC-SHA1 of the lowercase entry, and the result is compared in
            // fixed time with the stored hash. Bad base64 means no match.
            return CryptographicOperations.FixedTimeEquals(
                HMACSHA1.HashData(salt, Encoding.UTF8.GetBytes(entry.ToLowerInvariant())),
                hash);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static bool Wildcard(string pattern, string text)
    {
        // Escaping first leaves only '*' (any run, including none) and '?' (one character)
        // special. The match is anchored and case-insensitive, so "*.example.org" matches
        // "a.example.org" but not "example.org".
        string expression = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*", StringComparison.Ordinal)
            .Replace("\\?", ".", StringComparison.Ordinal) + "$";
        return Regex.IsMatch(text, expression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static (bool Matches, bool Exact) Applies(string hosts, string entry)
    {
        if (hosts.StartsWith('|'))
        {
            // A hashed name either is the entry exactly or does not apply.
            return HashedMatches(hosts, entry) ? (true, true) : (false, false);
        }

        bool matches = false;
        bool exact = false;
        foreach (string pattern in hosts.Split(','))
        {
            string name = pattern;
            bool negated = name.StartsWith('!');
            if (negated)
            {
                name = name.Substring(1);
            }

            if (name.Length == 0 || !Wildcard(name, entry))
            {
                continue;
            }

            // Any matching negated pattern rules out the whole line, wherever it sits in the list.
            // E.g. "!h,*" never applies to "h".
            if (negated)
            {
                return (false, false);
            }

            matches = true;
            // Exact only for a literal pattern equal to the entry. For entry "h", "h,*.x" is
            // exact, while "*" matches but is not exact.
            if (string.Equals(name, entry, StringComparison.OrdinalIgnoreCase) && !name.Contains('*') && !name.Contains('?'))
            {
                exact = true;
            }
        }

        return (matches, exact);
    }

    /// <summary>Whether the line is an unmarked host key line that names the entry exactly.</summary>
    public static bool NamesEntry(string line, string entry)
    {
        // Marked lines never count, even when they name the entry literally.
        if (ParseLine(line) is not { } parsed || parsed.Marker != null)
        {
            return false;
        }

        (bool matches, bool exact) = Applies(parsed.Hosts, entry);
        return matches && exact;
    }

    /// <summary>Every line that applies to the entry, numbered from one.</summary>
    public static IReadOnlyList<KnownHostLine> FindLines(string content, string entry)
    {
        List<KnownHostLine> found = new();
        // Lines are numbered from one after splitting on '\n', the same numbering Rewrite uses, so
        // numbers from ExactLines feed it directly. Wildcard and marked lines are listed but not
        // flagged Exact.
        string[] lines = content.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (ParseLine(lines[i]) is not { } parsed)
            {
                continue;
            }

            (bool matches, bool exact) = Applies(parsed.Hosts, entry);
            if (matches)
            {
                found.Add(new KnownHostLine(
                    i + 1,
                    exact && parsed.Marker == null,
                    parsed.Marker,
                    TypeLabel(parsed.KeyType),
                    FingerprintOf(parsed.Key)));
            }
        }

        return found;
    }

    /// <summary>The short label shown for a key type.</summary>
    public static string TypeLabel(string keyType) => keyType switch
    {
        "ssh-ed25519" => "ED25519",
        "ssh-rsa" => "RSA",
        "ssh-dss" => "DSA",
        "sk-ssh-ed25519@openssh.com" => "ED25519-SK",
        "sk-ecdsa-sha2-nistp256@openssh.com" => "ECDSA-SK",
        "rsa-sha2-256" or "rsa-sha2-512" => "RSA",
        _ when keyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal) => "ECDSA",
        _ => keyType.ToUpperInvariant(),
    };

    private static string? FingerprintOf(string? base64)
    {
        if (base64 == null)
        {
            return null;
        }

        try
        {
            // Hashes the decoded key blob and prints it as unpadded base64 after "SHA256:", the
            // form OpenSSH shows. Invalid base64 gives null, which keeps the line out of
            // fingerprint comparisons.
            return "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(base64))).TrimEnd('=');
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string? ReadFile(string path)
    {
        try
        {
            // Reads through the resolved path. Latin-1 maps each byte to one character, so text
            // written back with Latin-1 keeps untouched bytes as they were. An unreadable file
            // gives null and is skipped by callers.
            return Encoding.Latin1.GetString(File.ReadAllBytes(Resolved(path)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The numbers of the lines naming the entry exactly, and whether other lines apply to it too.</summary>
    public static (IReadOnlySet<int> Lines, bool HasOthers) ExactLines(string entry, string file)
    {
        string? content = ReadFile(file);
        if (content == null)
        {
            // A missing or unreadable file counts as naming the entry nowhere.
            return (new HashSet<int>(), false);
        }

        IReadOnlyList<KnownHostLine> lines = FindLines(content, entry);
        HashSet<int> exact = lines.Where(l => l.Exact).Select(l => l.Number).ToHashSet();
        // HasOthers is true when some applying lines are wildcard or marked. E.g. three applying
        // lines, two exact, give the two numbers and true.
        return (exact, lines.Count > exact.Count);
    }

    /// <summary>The fingerprint stored for the entry, preferring the given key type.</summary>
    public static string? StoredFingerprint(string entry, string? keyType, IEnumerable<string> files)
    {
        List<KnownHostLine> stored = new();
        foreach (string file in files)
        {
            string? content = ReadFile(file);
            if (content != null)
            {
                // Only exact, unmarked lines with a valid key are kept, in the order of the files
                // given.
                stored.AddRange(FindLines(content, entry).Where(l => l.Exact && l.Fingerprint != null));
            }
        }

        if (keyType != null)
        {
            // The type is compared with the label TypeLabel produced, e.g. "ED25519", not with the
            // raw key type. Without a match the first stored fingerprint is used, or null when
            // none was stored.
            KnownHostLine? match = stored.FirstOrDefault(l => string.Equals(l.KeyType, keyType, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match.Fingerprint;
            }
        }

        return stored.FirstOrDefault()?.Fingerprint;
    }

    /// <summary>Whether the key ssh rejected differs from every key stored for its entry.</summary>
    public static async Task<bool> IsChangedAsync(Session session, HostKeyWarning rejected, CancellationToken token = default)
    {
        string? fingerprint = rejected.NewFingerprint;
        if (fingerprint == null)
        {
            return false;
        }

        // Without a fingerprint or an entry name nothing can be compared, so no change is
        // reported.
        string? entry = HostKeyChange.Make(rejected, session).EntryName;
        if (entry == null)
        {
            return false;
        }

        IReadOnlyList<string> own = await FilesForAsync(session, token).ConfigureAwait(false);
        IReadOnlyList<string> global = await GlobalFilesForAsync(session, token).ConfigureAwait(false);
        List<KnownHostLine> stored = new();
        foreach (string file in own.Concat(global))
        {
            string? content = ReadFile(file);
            if (content != null)
            {
                stored.AddRange(FindLines(content, entry).Where(l => l.Exact && l.Fingerprint != null));
            }
        }

        // A change needs at least one stored exact key, and none of them may equal the new
        // fingerprint. A host with no stored key is not reported as changed.
        return stored.Count > 0 && stored.All(l => l.Fingerprint != fingerprint);
    }

    /// <summary>The directory whose files may be rewritten.</summary>
    public static string DefaultEditableDirectory => SshKeyStore.DefaultDirectory;

    /// <summary>
    /// Where a path leads once every alias and reparse point is resolved, or its full path when it
    /// cannot be opened.
    /// </summary>
    public static string Resolved(string path)
    {
        // GetFullPath may throw here; IsEditable catches those exceptions. Off Windows, links are
        // not followed and the full path is used as is.
        string fullPath = Path.GetFullPath(path);
        // The calls below are Windows's own; elsewhere the full path is compared alone.
        if (!OperatingSystem.IsWindows())
        {
            return fullPath;
        }
        using SafeFileHandle handle = NativeMethods.CreateFileW(
            fullPath,
            0,
            FileShareAll,
            nint.Zero,
            OpenExisting,
            FileFlagBackupSemantics,
            nint.Zero);
        // A path that is missing or cannot be opened is returned as its full path, unresolved.
        if (handle.IsInvalid)
        {
            return fullPath;
        }

        StringBuilder buffer = new(1024);
        // Access 0 reads metadata only, and flags 0 ask for the normalised drive-letter form. A
        // result of zero, or one not smaller than the buffer, means failure or a path over 1023
        // characters, and the full path is used.
        uint length = NativeMethods.GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
        if (length == 0 || length >= buffer.Capacity)
        {
            return fullPath;
        }

        string resolved = buffer.ToString();
        if (resolved.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
        {
            // "\\?\UNC\server\share" becomes "\\server\share"; the prefix is eight characters.
            return @"\\" + resolved.Substring(8);
        }

        // "\\?\C:\x" becomes "C:\x", so resolved paths compare with ordinary ones.
        return resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved.Substring(4) : resolved;
    }

    /// <summary>Whether the file exists and resolves to a location inside the editable directory.</summary>
    public static bool IsEditable(string file, string? directory = null)
    {
        try
        {
            // Both sides are resolved, so an alias or link is judged by where it leads. Trimming
            // and re-adding the backslash keeps "C:\ssh2\x" from passing under "C:\ssh", and the
            // directory itself is never accepted. Any listed exception means not editable.
            string resolved = Resolved(file);
            string root = Resolved(directory ?? DefaultEditableDirectory).TrimEnd('\\');
            return resolved.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) && File.Exists(resolved);
        }
        catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Separates the files that may be rewritten from those that are only reported.</summary>
    public static (List<string> Editable, List<string> Reported) Classify(IEnumerable<string> files, string? directory = null)
    {
        List<string> all = files.ToList();
        // The list is materialised so the input is enumerated once. Each list keeps the input
        // order.
        return (all.Where(f => IsEditable(f, directory)).ToList(), all.Where(f => !IsEditable(f, directory)).ToList());
    }

    /// <summary>
    /// Drops the entry from the candidate lines that name it; a line naming other hosts too keeps
    /// them, every other line stays as it is.
    /// </summary>
    public static (string Content, int Removed, int Kept) Rewrite(string content, string entry, IReadOnlySet<int> candidateLines)
    {
        int removed = 0;
        int kept = 0;
        List<string> output = new();
        string[] lines = content.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Lines outside the candidate set, or that no longer name the entry exactly when
            // rewritten, are copied unchanged, carriage return included.
            if (!candidateLines.Contains(i + 1) || !NamesEntry(line, entry))
            {
                output.Add(line);
                continue;
            }

            // A hashed line cannot be split by name, so it is dropped whole.
            if (line.StartsWith('|'))
            {
                removed++;
                continue;
            }

            int end = 0;
            while (end < line.Length && !Blanks.Contains(line[end]))
            {
                end++;
            }

            // The first blank-delimited word is the name list. Every copy of the entry, in any
            // case, is removed, and the other names, wildcards and negations included, keep the
            // rest of the line. E.g. "h,[h]:2222 ssh-ed25519 AAAA" for "h" becomes "[h]:2222
            // ssh-ed25519 AAAA".
            string names = line.Substring(0, end);
            string rest = line.Substring(end);
            List<string> others = names.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(n => !string.Equals(n, entry, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (others.Count == 0)
            {
                removed++;
            }
            else
            {
                kept++;
                output.Add(string.Join(',', others) + rest);
            }
        }

        // Rejoining with '\n' restores the original endings, including a final newline, because
        // each line kept its own '\r'.
        return (string.Join('\n', output), removed, kept);
    }

    /// <summary>
    /// Removes the entry from each file, keeping a copy of the original beside it; stops at the
    /// first file outside the editable directory or that cannot be written.
    /// </summary>
    public static (int Changed, string? Failure) Remove(string entry, IEnumerable<string> files, string? directory = null)
    {
        int changed = 0;
        foreach (string file in files)
        {
            if (!IsEditable(file, directory))
            {
                // Files already changed stay changed; the count reports how many.
                return (changed, L.F("Priritro ne modifie pas ce fichier, hors de ~/.ssh : %@", file));
            }

            // Work is done on the link target, so the write lands in the real file rather than
            // replacing a link.
            string resolved = Resolved(file);
            try
            {
                byte[] original = File.ReadAllBytes(resolved);
                string content = Encoding.Latin1.GetString(original);
                // The line numbers come from a second read of the same resolved file. The rewrite
                // is applied to the bytes read just above.
                IReadOnlySet<int> lines = ExactLines(entry, resolved).Lines;
                if (lines.Count == 0)
                {
                    continue;
                }

                (string rewritten, int removed, int kept) = Rewrite(content, entry, lines);
                if (removed + kept == 0)
                {
                    continue;
                }

                // The backup is written before the new content, so if the second write fails,
                // `.old` still holds the original. An earlier `.old` is overwritten.
                ReplaceAtomically(resolved + ".old", original, resolved);
                ReplaceAtomically(resolved, Encoding.Latin1.GetBytes(rewritten), resolved);
                changed++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return (changed, e.Message);
            }
        }

        return (changed, null);
    }

    private static void ReplaceAtomically(string path, byte[] data, string like)
    {
        // The temporary file sits in the same directory, with a random name, so the final replace
        // or move stays on one volume.
        string temporary = Path.Combine(
            Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.priritro-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(temporary, data);
            if (File.Exists(path))
            {
                // An existing file is replaced without a backup, ignoring metadata errors.
                File.Replace(temporary, path, null, true);
                return;
            }

            try
            {
                // A new file first takes the access control of `like`, the original file, so the
                // `.old` copy is not more open than its source. A failure here is ignored and the
                // move still happens.
                new FileInfo(temporary).SetAccessControl(new FileInfo(like).GetAccessControl());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException)
            {
            }

            // Without overwrite, a file appearing at `path` meanwhile makes this throw an
            // IOException, which Remove reports.
            File.Move(temporary, path);
        }
        finally
        {
            try
            {
                // Deletes the temporary file left after a failure. Errors here are swallowed so
                // they do not hide the one already thrown.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The arguments of a handshake that only checks the host key at the port asked for, never
    /// authenticating, opening a session or forwarding.
    /// </summary>
    public static IReadOnlyList<string> VerificationArguments(Session session, LegacyAlgorithmStore? legacy = null)
    {
        // -N, -T, -a and -x ask for no command, no terminal and no agent or X11 forwarding. Batch
        // mode and strict checking make an unknown or changed key fail instead of prompting or
        // being added. Every authentication method is off, so ssh stops once the key is checked.
        List<string> arguments = new()
        {
            "-N", "-T", "-a", "-x",
            "-o", "BatchMode=yes",
            "-o", "StrictHostKeyChecking=yes",
            "-o", "ConnectTimeout=10",
            "-o", "LogLevel=ERROR",
            "-o", "PreferredAuthentications=none",
            "-o", "PubkeyAuthentication=no",
            "-o", "PasswordAuthentication=no",
            "-o", "KbdInteractiveAuthentication=no",
            "-o", "GSSAPIAuthentication=no",
            "-o", "HostbasedAuthentication=no",
            "-o", "IdentitiesOnly=yes",
            "-o", "IdentityAgent=none",
            "-o", "ControlMaster=no",
            "-o", "ControlPath=none",
            "-o", "PermitLocalCommand=no",
            "-o", "RemoteCommand=none",
            "-o", "ClearAllForwardings=yes",
        };
        if (session.Port != 22 && session.Port > 0)
        {
            arguments.AddRange(["-p", session.Port.ToString(CultureInfo.InvariantCulture)]);
        }

        // The jump host is passed so the key is checked over the same route the session uses.
        if (session.Ssh.JumpHost.Length > 0)
        {
            arguments.AddRange(["-J", session.Ssh.JumpHost]);
        }

        List<string> extra = SshLaunch.SplitArguments(session.Ssh.ExtraArguments);
        for (int i = 0; i < extra.Count; i++)
        {
            string argument = extra[i];
            // -F is copied with its value and both are consumed. A trailing "-o" with no value is
            // skipped.
            if (argument == "-F" && i + 1 < extra.Count)
            {
                arguments.AddRange(["-F", extra[++i]]);
                continue;
            }

            string option;
            if (argument == "-o" && i + 1 < extra.Count)
            {
                option = extra[++i];
            }
            else if (argument.StartsWith("-o", StringComparison.Ordinal) && argument.Length > 2)
            {
                option = argument.Substring(2);
            }
            else
            {
                continue;
            }

            int equals = option.IndexOf('=');
            string name = (equals < 0 ? option : option.Substring(0, equals)).Trim();
            // Only options in VerificationOptions are copied; all other extra arguments are
            // dropped.
            if (VerificationOptions.Contains(name))
            {
                arguments.AddRange(["-o", option]);
            }
        }

        arguments.AddRange(SshLaunch.LegacyOptions(session, legacy));
        // "--" and the host come last, so the host is never read as an option.
        arguments.AddRange(["--", session.Host.Trim()]);
        return arguments;
    }

    /// <summary>
    /// Reads the outcome of the handshake: a reported key change, an accepted key (including a
    /// later refusal of authentication), or nothing conclusive.
    /// </summary>
    public static HostKeyVerification Interpret(int exitCode, string output)
    {
        // 255 is ssh's own error exit. A recognised host key warning there means the key changed.
        if (exitCode == 255 && HostKeyOutput.Parse(output) is { } warning)
        {
            return new HostKeyVerification.Changed(warning);
        }

        string cleaned = HostKeyOutput.Clean(output);
        // A refusal of authentication comes after the key was accepted, and it is expected because
        // every method is disabled. Anything else, such as a timeout or network failure, is
        // inconclusive.
        if (exitCode == 0 || (exitCode == 255 && cleaned.Contains("Permission denied", StringComparison.Ordinal)))
        {
            return new HostKeyVerification.Unchanged();
        }

        return new HostKeyVerification.Inconclusive();
    }

    /// <summary>Runs the verification handshake for the session.</summary>
    public static async Task<HostKeyVerification> VerifyAsync(Session session, CancellationToken token = default)
    {
        (int exitCode, string output) = await SshKeyStore.RunAsync(
            SshLaunch.SshExe,
            VerificationArguments(session, null),
            null,
            null,
            TimeSpan.FromSeconds(20),
            token).ConfigureAwait(false);
        // The 20-second limit passed above is longer than the 10-second ConnectTimeout, leaving
        // ssh room to report its own connect timeout.
        return Interpret(exitCode, output);
    }

    /// <summary>Native pathname resolution.</summary>
    private static class NativeMethods
    {
        /// <summary>
        /// Returning SafeFileHandle lets the using in Resolved close the handle. SetLastError keeps
        /// the Win32 error available.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFileW(
            string name,
            uint access,
            uint share,
            nint security,
            uint disposition,
            uint flags,
            nint template);

        /// <summary>
        /// Size is counted in characters. The return value leaves out the terminator, or is the
        /// size needed when the buffer is too small.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle handle,
            StringBuilder path,
            uint size,
            uint flags);
    }
}
