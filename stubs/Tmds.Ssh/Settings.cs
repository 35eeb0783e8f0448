// Stand-in for the Tmds.Ssh library (not served here): the client settings, the OpenSSH options it
// honours and the subset of ~/.ssh/config it reads. An option it cannot honour throws
// NotSupportedException, which Priritro turns into its ssh.exe fallback.
using System.Globalization;

namespace Tmds.Ssh;

/// <summary>
/// The OpenSSH options this client honours. Priritro accepts a user's <c>-o</c> option only when it
/// names a member here: any other sends the session to ssh.exe.
/// </summary>
public enum SshConfigOption
{
    HostName,
    User,
    Port,
    IdentityFile,
    ProxyJump,
    UserKnownHostsFile,
    GlobalKnownHostsFile,
    ConnectTimeout,
    ServerAliveInterval,
    ServerAliveCountMax,
    Compression,
    ForwardAgent,
    ForwardX11,
    PreferredAuthentications,
    PasswordAuthentication,
    PubkeyAuthentication,
}

/// <summary>Settings of a client configured like OpenSSH: options, then the user's ~/.ssh/config.</summary>
public sealed class SshConfigSettings
{
    public bool AutoConnect { get; set; } = true;
    public bool AutoReconnect { get; set; }
    public Func<HostAuthenticationContext, CancellationToken, ValueTask<bool>>? HostAuthentication { get; set; }
    public Func<PasswordPromptContext, CancellationToken, ValueTask<string?>>? PasswordPrompt { get; set; }
    public Action<PostConfigureContext>? PostConfigure { get; set; }
    /// <summary>Options given on the command line (<c>-o</c>): they win over the config file.</summary>
    public IDictionary<SshConfigOption, string> Options { get; } = new Dictionary<SshConfigOption, string>();
    public IReadOnlyList<string> ConfigFilePaths { get; set; } = [Path.Combine(SshClientSettings.Home, ".ssh", "config")];

    /// <summary>The settings of one hop, before it is dialled: the last chance to change them.</summary>
    public sealed class PostConfigureContext(SshClientSettings settings, bool isProxy)
    {
        public SshClientSettings Settings { get; } = settings;
        public bool IsProxy { get; } = isProxy;
    }

    /// <summary>The settings of one hop: the options, then the config file entries of its host, then the defaults.</summary>
    internal SshClientSettings Resolve(string destination, bool useOptions)
    {
        var (user, host, port) = SshClientSettings.ParseDestination(destination);
        var values = new Dictionary<SshConfigOption, List<string>>();
        void Set(SshConfigOption option, string value)
        {
            // The first value obtained wins, as in OpenSSH; identity files add up.
            if (!values.TryGetValue(option, out var list)) values[option] = [value];
            else if (option == SshConfigOption.IdentityFile) list.Add(value);
        }
        if (useOptions)
            foreach (var (option, value) in Options) Set(option, value);
        if (user != null) Set(SshConfigOption.User, user);
        if (port != null) Set(SshConfigOption.Port, port.Value.ToString(CultureInfo.InvariantCulture));
        foreach (var file in ConfigFilePaths)
            ReadConfig(file, host, Set);

        string? Get(SshConfigOption option) => values.TryGetValue(option, out var list) ? list[0] : null;
        bool No(SshConfigOption option) => Get(option)?.Equals("no", StringComparison.OrdinalIgnoreCase) == true;
        bool Yes(SshConfigOption option) => Get(option)?.Equals("yes", StringComparison.OrdinalIgnoreCase) == true;
        var settings = new SshClientSettings
        {
            HostName = Expand(Get(SshConfigOption.HostName) ?? host, host),
            Port = int.TryParse(Get(SshConfigOption.Port), CultureInfo.InvariantCulture, out var p) && p > 0 ? p : 22,
            UserName = Get(SshConfigOption.User) ?? Environment.UserName,
            ProxyJump = Get(SshConfigOption.ProxyJump) is { } jump && !jump.Equals("none", StringComparison.OrdinalIgnoreCase) ? jump : null,
            Compression = Yes(SshConfigOption.Compression),
            ForwardAgent = Yes(SshConfigOption.ForwardAgent),
            ForwardX11 = Yes(SshConfigOption.ForwardX11),
            PreferredAuthentications = Get(SshConfigOption.PreferredAuthentications)?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
        };
        if (int.TryParse(Get(SshConfigOption.ConnectTimeout), CultureInfo.InvariantCulture, out var connect) && connect > 0)
            settings.ConnectTimeout = TimeSpan.FromSeconds(connect);
        if (int.TryParse(Get(SshConfigOption.ServerAliveInterval), CultureInfo.InvariantCulture, out var alive) && alive > 0)
            settings.KeepAliveInterval = TimeSpan.FromSeconds(alive);
        if (int.TryParse(Get(SshConfigOption.ServerAliveCountMax), CultureInfo.InvariantCulture, out var count) && count > 0)
            settings.KeepAliveCountMax = count;
        if (Get(SshConfigOption.UserKnownHostsFile) is { } known)
            settings.UserKnownHostsFilePaths = known.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(f => Expand(f, host)).ToList();
        if (Get(SshConfigOption.GlobalKnownHostsFile) is { } global)
            settings.GlobalKnownHostsFilePaths = global.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(f => Expand(f, host)).ToList();

        var credentials = new List<Credential>();
        if (!No(SshConfigOption.PubkeyAuthentication))
        {
            var identities = values.TryGetValue(SshConfigOption.IdentityFile, out var files)
                ? files.Select(f => Expand(f, host))
                : new[] { "id_ed25519", "id_ecdsa", "id_rsa" }.Select(f => Path.Combine(SshClientSettings.Home, ".ssh", f));
            credentials.AddRange(identities.Select(path => new PrivateKeyCredential(path, null, true, path)));
            if (AgentCredential.Available) credentials.Add(new AgentCredential());
        }
        if (!No(SshConfigOption.PasswordAuthentication))
            credentials.Add(new PasswordCredential());
        settings.Credentials = credentials;
        return settings;
    }

    private static string Expand(string value, string host)
    {
        var text = value.Trim().Trim('"');
        if (text == "~" || text.StartsWith("~/", StringComparison.Ordinal) || text.StartsWith("~\\", StringComparison.Ordinal))
            text = SshClientSettings.Home + text[1..];
        return text.Replace("%h", host).Replace("%d", SshClientSettings.Home).Replace("%%", "%");
    }

    /// <summary>Keywords that change how the connection is made and that this client cannot do.</summary>
    private static readonly HashSet<string> Unsupported = new(StringComparer.OrdinalIgnoreCase)
    {
        "Match", "Include", "ProxyCommand", "PKCS11Provider", "SecurityKeyProvider", "CertificateFile",
        "HostKeyAlias", "LocalForward", "RemoteForward", "DynamicForward", "IdentityAgent",
    };

    private static void ReadConfig(string file, string host, Action<SshConfigOption, string> set)
    {
        if (!File.Exists(file)) return;
        var applies = true;
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var separator = line.IndexOfAny([' ', '\t', '=']);
            var key = separator < 0 ? line : line[..separator];
            var value = separator < 0 ? "" : line[(separator + 1)..].Trim().TrimStart('=').Trim();
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                applies = HostMatches(value, host);
                continue;
            }
            if (!applies) continue;
            if (Unsupported.Contains(key))
                throw new NotSupportedException($"{key} ({file})");
            // Keywords with no effect on this client (SendEnv, HashKnownHosts, ...) are skipped.
            if (Enum.TryParse(key, ignoreCase: true, out SshConfigOption option) && value.Length > 0)
                set(option, value);
        }
    }

    private static bool HostMatches(string patterns, string host)
    {
        var matched = false;
        foreach (var pattern in patterns.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var negated = pattern.StartsWith('!');
            if (!KnownHostsFiles.Wildcard(negated ? pattern[1..] : pattern, host)) continue;
            if (negated) return false;
            matched = true;
        }
        return matched;
    }
}

/// <summary>The settings of one hop of a connection.</summary>
public sealed class SshClientSettings
{
    internal static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string HostName { get; set; } = "";
    public int Port { get; set; } = 22;
    public string UserName { get; set; } = "";
    public IReadOnlyList<Credential> Credentials { get; set; } = [];
    /// <summary>Legacy algorithms (see <see cref="AllLegacyAlgorithms"/>) this hop may also use.</summary>
    public List<string> ExtraLegacyAlgorithms { get; } = [];
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.Zero;
    public int KeepAliveCountMax { get; set; } = 3;
    public Func<CancellationToken, ValueTask<X11DisplayTarget?>>? X11DisplayProvider { get; set; }
    public string? XAuthLocation { get; set; }
    /// <summary>Called when an agent signature starts; the result is disposed when it ends.</summary>
    public Func<string?, IDisposable>? SshAgentSigning { get; set; }
    public IReadOnlyList<string> UserKnownHostsFilePaths { get; set; } =
        [Path.Combine(Home, ".ssh", "known_hosts"), Path.Combine(Home, ".ssh", "known_hosts2")];
    public IReadOnlyList<string> GlobalKnownHostsFilePaths { get; set; } = [OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ssh", "ssh_known_hosts")
        : "/etc/ssh/ssh_known_hosts"];
    internal string? ProxyJump { get; set; }
    internal bool Compression { get; set; }
    internal bool ForwardAgent { get; set; }
    internal bool ForwardX11 { get; set; }
    internal string[]? PreferredAuthentications { get; set; }

    public static IReadOnlyList<string> LegacyKeyExchangeAlgorithms { get; } =
        ["diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1", "diffie-hellman-group1-sha1"];
    public static IReadOnlyList<string> LegacyEncryptionAlgorithms { get; } =
        ["aes128-cbc", "aes192-cbc", "aes256-cbc", "3des-cbc"];
    /// <summary>None: the SHA-1 MACs are left to ssh.exe.</summary>
    public static IReadOnlyList<string> LegacyMacAlgorithms { get; } = [];
    public static IReadOnlyList<string> LegacyServerHostKeyAlgorithms { get; } = ["ssh-rsa", "ssh-rsa-cert-v01@openssh.com"];
    public static IReadOnlyList<string> LegacyClientKeyAlgorithms { get; } = ["ssh-rsa"];
    public static IReadOnlyList<string> AllLegacyAlgorithms { get; } =
        [.. LegacyKeyExchangeAlgorithms, .. LegacyEncryptionAlgorithms, .. LegacyMacAlgorithms,
         .. LegacyServerHostKeyAlgorithms, .. LegacyClientKeyAlgorithms.Except(LegacyServerHostKeyAlgorithms)];

    /// <summary>Algorithms that SSH.NET offers but that are only used once enabled as legacy extras.</summary>
    internal static readonly IReadOnlyList<string> Disabled = [.. AllLegacyAlgorithms, "hmac-sha1", "hmac-sha1-etm@openssh.com"];

    /// <summary><c>[user@]host[:port]</c>, with an IPv6 host in brackets.</summary>
    internal static (string? User, string Host, int? Port) ParseDestination(string destination)
    {
        string? user = null;
        var at = destination.LastIndexOf('@');
        if (at >= 0) { user = destination[..at]; destination = destination[(at + 1)..]; }
        int? port = null;
        var colon = destination.LastIndexOf(':');
        if (destination.StartsWith('['))
        {
            var close = destination.IndexOf(']');
            if (close > 0 && close + 1 < destination.Length && destination[close + 1] == ':'
                && int.TryParse(destination[(close + 2)..], CultureInfo.InvariantCulture, out var p)) port = p;
            destination = close > 0 ? destination[1..close] : destination;
        }
        else if (colon > 0 && destination.IndexOf(':') == colon
                 && int.TryParse(destination[(colon + 1)..], CultureInfo.InvariantCulture, out var p))
        {
            port = p;
            destination = destination[..colon];
        }
        return (user, destination, port);
    }
}

/// <summary>The X display the forwarded X11 connections would go to (X11 forwarding is not done by this client).</summary>
public sealed class X11DisplayTarget(string display, string authorityFile)
{
    public string Display { get; } = display;
    public string AuthorityFile { get; } = authorityFile;
}
