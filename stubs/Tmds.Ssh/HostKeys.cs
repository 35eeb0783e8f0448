// Stand-in for the Tmds.Ssh library (not served here): connection facts, host keys and known_hosts.
// SSH.NET has no known_hosts support: the files are read and appended to here, in OpenSSH's format.
using System.Security.Cryptography;
using System.Text;

namespace Tmds.Ssh;

/// <summary>What is known of a connection: where it goes, as whom, and the server's key once received.</summary>
public sealed class SshConnectionInfo
{
    public string HostName { get; internal set; } = "";
    public int Port { get; internal set; } = 22;
    public string UserName { get; internal set; } = "";
    public bool IsProxy { get; internal set; }
    public HostKey? ServerKey { get; internal set; }
}

/// <summary>The server's host key.</summary>
public sealed class HostKey(PublicKey key)
{
    public PublicKey Key { get; } = key;
}

/// <summary>A public key: its type (<c>ssh-ed25519</c>, <c>ssh-rsa</c>, ...) and its blob.</summary>
public sealed class PublicKey
{
    internal PublicKey(byte[] blob)
    {
        Blob = blob;
        // The blob starts with its type as an SSH string.
        var length = blob.Length >= 4 ? (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(blob) : 0;
        Type = length > 0 && length <= blob.Length - 4 ? Encoding.ASCII.GetString(blob, 4, length) : "";
        SHA256FingerPrint = Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
    }

    internal byte[] Blob { get; }
    public string Type { get; }
    /// <summary>Base64 of the SHA-256 of the blob, without padding nor <c>SHA256:</c> prefix.</summary>
    public string SHA256FingerPrint { get; }
}

/// <summary>What the known_hosts files say of a server key.</summary>
public enum KnownHostResult { Trusted, Unknown, Changed, Revoked }

/// <summary>Handed to <see cref="SshConfigSettings.HostAuthentication"/> when the server key is not trusted yet.</summary>
public sealed class HostAuthenticationContext(KnownHostResult result, SshConnectionInfo info, ConnectTimer timer)
    : ConnectContext(info, timer)
{
    public KnownHostResult KnownHostResult { get; } = result;
}

/// <summary>Reads and extends OpenSSH known_hosts files (plain and hashed names, <c>[host]:port</c>, <c>@revoked</c>).</summary>
internal static class KnownHostsFiles
{
    public static KnownHostResult Check(IEnumerable<string> files, string host, int port, PublicKey key)
    {
        var found = KnownHostResult.Unknown;
        foreach (var file in files)
        {
            if (!File.Exists(file)) continue;
            foreach (var raw in File.ReadLines(file))
            {
                var fields = raw.Trim().Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith('#')) continue;
                var marker = fields[0].StartsWith('@') ? fields[0] : null;
                if (marker != null) fields = fields[1..];
                if (fields.Length < 3 || marker == "@cert-authority" || !Matches(fields[0], host, port)) continue;
                byte[] blob;
                try { blob = Convert.FromBase64String(fields[2]); }
                catch (FormatException) { continue; }
                var same = blob.AsSpan().SequenceEqual(key.Blob);
                if (marker == "@revoked")
                {
                    if (same) return KnownHostResult.Revoked;
                }
                else if (same) found = found == KnownHostResult.Changed ? found : KnownHostResult.Trusted;
                else if (fields[1] == key.Type && found != KnownHostResult.Trusted) found = KnownHostResult.Changed;
            }
        }
        return found;
    }

    /// <summary>Adds the key to the first file, as <c>host</c> or <c>[host]:port</c>.</summary>
    public static void Add(string file, string host, int port, PublicKey key)
    {
        var directory = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var line = $"{EntryName(host, port)} {key.Type} {Convert.ToBase64String(key.Blob)}\n";
        // A file not ending with a new line gets one first, so the entry stays on its own line.
        var prefix = File.Exists(file) && new FileInfo(file).Length > 0 && !File.ReadAllText(file).EndsWith('\n') ? "\n" : "";
        File.AppendAllText(file, prefix + line);
    }

    private static string EntryName(string host, int port) => port == 22 ? host : $"[{host}]:{port}";

    private static bool Matches(string patterns, string host, int port)
    {
        var name = EntryName(host, port);
        if (patterns.StartsWith("|1|", StringComparison.Ordinal))
        {
            var parts = patterns.Split('|');
            if (parts.Length != 4) return false;
            try
            {
                var hash = HMACSHA1.HashData(Convert.FromBase64String(parts[2]), Encoding.UTF8.GetBytes(name));
                return Convert.ToBase64String(hash) == parts[3];
            }
            catch (FormatException) { return false; }
        }
        var matched = false;
        foreach (var pattern in patterns.Split(','))
        {
            var negated = pattern.StartsWith('!');
            var text = negated ? pattern[1..] : pattern;
            if (!Wildcard(text, name)) continue;
            if (negated) return false;
            matched = true;
        }
        return matched;
    }

    internal static bool Wildcard(string pattern, string text)
    {
        // '*' matches any run, '?' one character; the comparison ignores case like OpenSSH.
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(text, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
