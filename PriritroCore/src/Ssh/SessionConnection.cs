using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;
using Microsoft.Extensions.Logging;
using Tmds.Ssh;

namespace Priritro.Core.Ssh;

/// <summary>
/// The SSH connection of <b>one</b> session: the authentication questions are<br/>
/// answered here, and the stored password is sent once to the server.
/// </summary>
public sealed partial class SessionConnection : IAsyncDisposable
{
    /// <summary>How many connections Priritro dials at most for one session.</summary>
    internal const int MaxConnections = 16;

    private readonly object _gate = new();
    private readonly Session _session;
    private readonly Func<SecretBuffer?> _storedPassword;
    private readonly ISshPrompts _prompts;
    private readonly Dictionary<SshConfigOption, string> _options;
    private Task<SshClient>? _connecting;
    private SshClient? _client;
    private int _leases;
    private readonly bool _keyboardInteractive;
    private ConnectionWatchdog? _watchdog;
    // Every connection of the session, first one included: the extra ones are
    // dialled only while the server keeps refusing new sessions.
    private readonly List<Member> _members = [];
    private Task<SshClient>? _extraConnecting;
    private bool _extraConnectingInteractive;

    /// <summary>How many connections of the session are open.</summary>
    public int ConnectionCount
    {
        get { lock (_gate) { return _members.Count(m => m.IsAlive); } }
    }

    /// <summary>The session this connection belongs to.</summary>
    public Session Session => _session;

    private sealed class Member(SshClient client)
    {
        public readonly SshClient Client = client;
        /// <summary>
        /// Volatile because it is read under the open gate while ForgetFull clears it under the
        /// other lock.
        /// </summary>
        public volatile bool Full;
        public int Opened;
        // Held around the channel-open request: the opens on one connection
        // take their turn one after the other.
        public readonly SemaphoreSlim OpenGate = new(1, 1);

        public bool IsAlive
        {
            get
            {
                // A disposed client counts as dead rather than throwing.
                try
                {
                    return !Client.Disconnected.IsCancellationRequested;
                }
                catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException)
                {
                    return false;
                }
            }
        }
    }
    private readonly List<ConnectionWatchdog> _extraWatchdogs = [];
    /// <summary>
    /// Replaced by PostConfigure on each primary connection before the watchdog starts.
    /// </summary>
    private KeepAliveSettings _keepAlive = new(TimeSpan.FromSeconds(KeepAlivePolicy.DefaultSeconds), KeepAlivePolicy.DefaultMaxMissed);

    /// <summary>
    /// The legacy algorithms negotiated by this session's connection: empty<br/>
    /// when the modern exchange sufficed.
    /// </summary>
    public IReadOnlyList<string> LegacyAlgorithmsUsed { get; private set; } = [];

    /// <summary>Where the legacy algorithms learned per host are remembered.</summary>
    public LegacyAlgorithmStore LegacyStore { get; set; } = LegacyAlgorithmStore.Default;

    /// <summary>How long the check of a connection in question waits for the server.</summary>
    public TimeSpan SuspectProbeTimeout { get; set; } = TimeSpan.FromSeconds(3);

    private Attempt _attempt = new(interactive: true);
    private readonly ShellRegistry _shells = new();
    // Which connection a channel was opened on: the shell registry is keyed by
    // the owner and this member, never by anything of the protocol — two
    // connections of one session may carry the same channel number.
    private readonly ConditionalWeakTable<RemoteProcess, object> _channelConnection = [];

    /// <summary>
    /// The owner of the channels the next call dials: the terminal it belongs to<br/>
    /// in a tab, nothing (<c>null</c>) for the port-forwarding tunnels. The<br/>
    /// async-local flows into the spawned task that connects and into the awaiters.
    /// </summary>
    private static readonly AsyncLocal<object?> TerminalOwner = new();

    /// <summary>
    /// The X server of the user for the channels of this connection, <c>null</c><br/>
    /// when there is none. Only consulted at channel open time, not at connection<br/>
    /// establishment: an X session that is never used opens no X server.
    /// </summary>
    public Func<CancellationToken, Task<Launch.X11Environment?>> X11 { get; set; } =
        _ => Task.FromResult<Launch.X11Environment?>(Launch.X11Support.Environment());

    /// <summary>Raised when the server of the first connection falls silent (true) or answers again (false).</summary>
    public event Action<bool>? ServerSilence;

    /// <summary>Extra identity files tried with <b>every</b> connection (jump host first).</summary>
    public IReadOnlyList<string> ExtraIdentityFiles { get; set; } = [];

    private SessionConnection(Session session, Func<SecretBuffer?> storedPassword, ISshPrompts prompts,
        Dictionary<SshConfigOption, string> options)
    {
        _session = session;
        _storedPassword = storedPassword;
        _prompts = prompts;
        _options = options;
        // Read once: later changes to the session's extra arguments do not affect this connection.
        _keyboardInteractive = KeyboardInteractiveAllowed(session.Ssh.ExtraArguments);
    }

    /// <summary>
    /// The connection of a session. Fails with <see cref="SshConnectException"/>,
    /// without fallback, when the session is not safe to use or has no host.
    /// </summary>
    public static SessionConnection For(Session session, Func<SecretBuffer?> storedPassword, ISshPrompts prompts)
    {
        try { SessionSafety.Validate(session); }
        catch (SessionSafetyException e) { throw new SshConnectException(e.Message, isNetwork: false); }
        // A host made only of blanks is rejected like an empty one.
        if (session.Host.Trim().Length == 0)
            throw new SshConnectException(L.T("Aucun hôte n'est renseigné pour cette session."), isNetwork: false);
        return new SessionConnection(session, storedPassword, prompts, OptionsFor(session));
    }

    /// <summary>
    /// The established connection, or the one being dialled: concurrent callers<br/>
    /// share one dial, and a connection in question is verified first.
    /// </summary>
    public Task<SshClient> ConnectAsync(CancellationToken token)
    {
        lock (_gate)
        {
            var existing = _client;
            if (existing != null && !existing.Disconnected.IsCancellationRequested)
            {
                if (!_distrusted) return Task.FromResult(existing);
                // Already in question: the opens of all our uses wait for a
                // single verification.
                var pending = _connecting;
                // A verification already running is joined. Only a finished one is replaced, so
                // concurrent opens trigger a single check.
                if (pending == null || pending.IsCompleted)
                    _connecting = VerifyThenConnectAsync(existing, _lifetime.Token);
                // The caller's token only ends this caller's wait. The shared dial runs on the
                // lifetime token, so one caller giving up does not cancel the dial for the others
                // sharing it.
                return _connecting.WaitAsync(token);
            }
            var running = _connecting;
            if (running == null || running.IsCompleted)
                _connecting = ConnectCoreAsync(_lifetime.Token);
            return _connecting.WaitAsync(token);
        }
    }

    /// <summary>Puts the established connection in question: the next open has it verified first.</summary>
    public void Distrust()
    {
        lock (_gate)
        {
            var client = _client;
            if (client != null && !client.Disconnected.IsCancellationRequested)
                _distrusted = true;
        }
    }

    private async Task<SshClient> ConnectCoreAsync(CancellationToken token)
    {
        StopWatchdog();
        _client?.Dispose();
        _client = null;
        // Replacing the attempt resets StoredSent, which PasswordSent reports for the latest dial.
        var attempt = _attempt = new Attempt(interactive: true);

        // One attempt is enough when the server takes the modern exchange: a
        // server that only offers legacy algorithms costs a second attempt.
        var client = await ConnectClientAsync(attempt, token).ConfigureAwait(false);
        lock (_gate)
        {
            _client = client;
            _distrusted = false;
            LegacyAlgorithmsUsed = LegacyUsed(client);
            // The primary connection goes first in the list, so FirstWithRoom tries it before any
            // extra connection.
            _members.RemoveAll(m => !m.IsAlive);
            _members.Insert(0, new Member(client));
        }
        StartWatchdog(client, primary: true);
        return client;
    }

    private async Task<SshClient> ConnectClientAsync(Attempt attempt, CancellationToken token)
    {
        var relaunched = false;
        while (true)
        {
            try
            {
                var client = await ConnectClientOnceAsync(attempt, token).ConfigureAwait(false);
                AfterLegacyConnect(attempt, client);
                return client;
            }
            catch (SshConnectException error) when (!relaunched && LearnFrom(attempt, error))
            {
                // One retry with the learned algorithms, no more.
                relaunched = true;
            }
            catch (Exception e) { RememberReached(attempt, succeeded: false, error: e); throw; }
        }
    }

    /// <summary>
    /// Learns the legacy algorithms brought by a connection that was refused for<br/>
    /// the lack of a common one — true when the connection is worth retrying.
    /// </summary>
    private bool LearnFrom(Attempt attempt, SshConnectException error)
    {
        if (LegacyAlgorithms.FindNoCommon(error) is not { } noCommon)
            return false;
        var offered = LegacyAlgorithms.RetryList(noCommon);
        if (offered.Count == 0)
            return false;
        var key = LegacyAlgorithmStore.Key(noCommon.ConnectionInfo.HostName, noCommon.ConnectionInfo.Port);
        var known = ExtrasFor(attempt, key);
        // A retry would bring nothing new when every offered algorithm is already known for the
        // host. In that case the error propagates.
        if (offered.All(known.Contains))
            return false;
        attempt.Learned[key] = LegacyAlgorithms.Sanitize(known.Concat(offered));
        Logging?.CreateLogger("Priritro.Ssh")
            .LogInformation("{Host} : aucun algorithme commun ({Category}), nouvelle tentative avec d'anciens algorithmes : {Names}",
                key, noCommon.Category, string.Join(", ", attempt.Learned[key]));
        return true;
    }

    /// <summary>The legacy algorithms remembered or learned for a host.</summary>
    private List<string> ExtrasFor(Attempt attempt, string key)
    {
        // The key is split at its last colon, so colons earlier in the host stay in the host part.
        // For example, "host:2222" gives "host" and port 2222.
        var colon = key.LastIndexOf(':');
        return LegacyAlgorithms.Sanitize(
            LegacyStore.Find(key[..colon], int.Parse(key[(colon + 1)..], CultureInfo.InvariantCulture))
                .Concat(attempt.Learned.GetValueOrDefault(key) ?? []));
    }

    /// <summary>
    /// Keeps what the exchanges proved: the algorithms learned for a host are<br/>
    /// remembered when the connection succeeded, when it failed after the key<br/>
    /// exchange, or when that host's key exchange was reached.
    /// </summary>
    private void RememberReached(Attempt attempt, bool succeeded, Exception? error = null)
    {
        var proved = succeeded || AfterKeyExchange(error);
        foreach (var (key, learned) in attempt.Learned)
        {
            bool proves;
            lock (attempt.Negotiated) proves = attempt.Negotiated.Contains(key);
            // A host is remembered when its key exchange was reached in this attempt, even if the
            // overall connection failed.
            if (!proves && !proved) continue;
            var colon = key.LastIndexOf(':');
            LegacyStore.Remember(key[..colon],
                int.Parse(key[(colon + 1)..], CultureInfo.InvariantCulture), learned);
        }
    }

    /// <summary>
    /// After a successful connection: what was learned is remembered, a target<br/>
    /// that negotiates modern algorithms again is withdrawn from the list, and<br/>
    /// one that still needs the legacy ones has its entry refreshed.
    /// </summary>
    private void AfterLegacyConnect(Attempt attempt, SshClient client)
    {
        RememberReached(attempt, succeeded: true);
        var key = attempt.TargetKey;
        if (key == null) return;
        var colon = key.LastIndexOf(':');
        var host = key[..colon];
        var portNumber = int.Parse(key[(colon + 1)..], CultureInfo.InvariantCulture);
        // Nothing is recorded when no stored extras were applied to the target, or when they were
        // learned in this attempt, since RememberReached has already stored those.
        if (attempt.TargetExtras.Count == 0 || attempt.Learned.ContainsKey(key)) return;
        // A null NegotiatedAlgorithms is not a proof of a modern exchange, so the entry is
        // refreshed rather than forgotten.
        if (client.NegotiatedAlgorithms is { LegacyAlgorithms.Count: 0 } )
        {
            if (LegacyStore.Forget(host, portNumber))
                Logging?.CreateLogger("Priritro.Ssh").LogInformation(
                    "{Host} : le serveur négocie de nouveau des algorithmes modernes, il est retiré de la liste des anciens algorithmes", key);
        }
        else LegacyStore.Touch(host, portNumber);
    }

    /// <summary>
    /// True when the connection failed after the key exchange: the host key<br/>
    /// was not trusted or the authentication failed.
    /// </summary>
    private static bool AfterKeyExchange(Exception? error)
    {
        for (Exception? e = error; e != null; e = e.InnerException)
            if (e is ConnectFailedException { Reason: ConnectFailedReason.UntrustedPeer or ConnectFailedReason.AuthenticationFailed })
                return true;
        return false;
    }

    private static IReadOnlyList<string> LegacyUsed(SshClient client)
    {
        try
        {
            return LegacyAlgorithms.Sanitize(client.NegotiatedAlgorithms?.LegacyAlgorithms ?? []);
        }
        catch (InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// One opening round. The connection is dialled from a background thread —<br/>
    /// synchronous name resolution and connection would block the caller — and<br/>
    /// the questions asked during authentication suspend Tmds.Ssh's connect<br/>
    /// timeout, so the time the user takes to answer is not counted.
    /// </summary>
    private async Task<SshClient> ConnectClientOnceAsync(Attempt attempt, CancellationToken token)
    {
        // Both automatic modes are off: the connect happens below, and a reconnect goes through
        // ConnectAsync with a fresh client.
        var settings = new SshConfigSettings
        {
            AutoConnect = false,
            AutoReconnect = false,
            HostAuthentication = (ctx, t) => AuthenticateHostAsync(attempt, ctx, t),
            PasswordPrompt = (ctx, t) => PasswordAsync(attempt, ctx, t),
            PostConfigure = context => PostConfigure(attempt, context)
        };
        foreach (var (key, value) in _options)
            settings.Options[key] = value;

        var client = new SshClient(_session.Host.Trim(), settings, Logging);
        try
        {
            // Passing the token to Task.Run also keeps a dial from starting once it is already
            // cancelled.
            await Task.Run(() => client.ConnectAsync(token), token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            client.Dispose();
            if (e is NotSupportedException or NotImplementedException)
                throw new SshFallbackException(L.F("Une option de ~/.ssh/config n'est pas prise en charge par la connexion intégrée (%@) : la session utilise ssh.exe.", e.Message));
            // The server refused while the bytes were flowing: the refusal is what
            // to tell, not the connection closed right after it.
            var refusal = attempt.RefusedReason;
            // A reason recorded by the callbacks wins over the exception's text. Fallback to
            // ssh.exe is only offered when no such reason exists and the failure is a network
            // failure. A refused host key is handed on either way: a changed key always records
            // its reason.
            throw new SshConnectException(refusal ?? Explain(e),
                e, isNetwork: refusal == null && IsNetworkFailure(e))
            { RejectedHostKey = RejectedKey(e) };
        }
        return client;
    }

    /// <summary>
    /// The host key facts of a connection refused over an untrusted host key by<br/>
    /// Tmds.Ssh — found by name: its reason and the reached server key.<br/>
    /// <c>null</c> otherwise.
    /// </summary>
    internal static HostKeyWarning? RejectedKey(Exception e)
    {
        for (Exception? item = e; item != null; item = item.InnerException)
        {
            var type = item.GetType();
            // Matched by type name and string values through reflection. If the library renames
            // them, this returns null rather than throwing.
            if (type.Name != "ConnectFailedException") continue;
            if (type.GetProperty("Reason")?.GetValue(item)?.ToString() != "UntrustedPeer")
                continue;
            if (type.GetProperty("ConnectionInfo")?.GetValue(item) is not SshConnectionInfo connection
                || connection.ServerKey is not { } key)
                return null;
            var fingerprint = key.Key.SHA256FingerPrint;
            const string SHA256 = "SHA256:";
            return new HostKeyWarning
            {
                KeyType = KnownHosts.TypeLabel(key.Key.Type),
                NewFingerprint = fingerprint.StartsWith(SHA256, StringComparison.Ordinal)
                    ? fingerprint : SHA256 + fingerprint,
                HostKeyName = KnownHosts.EntryName(connection.HostName, connection.Port)
            };
        }
        return null;
    }

    /// <summary>
    /// True when the server closed the connection unexpectedly.
    /// </summary>
    internal static bool PeerClosed(Exception e)
    {
        for (Exception? item = e; item != null; item = item.InnerException)
            if (item.GetType().Name == "ProtocolException"
                && item.Message == "Peer unexpectedly closed connection.")
                return true;
        return false;
    }

    private static readonly System.Reflection.PropertyInfo? IdentifierProperty =
        typeof(PrivateKeyCredential).GetProperty("Identifier",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// The failures where falling back to ssh.exe may help: a network error, a<br/>
    /// timeout, an aborted connection, an identification exchange cut short by<br/>
    /// the server — never a refusal by the server.
    /// </summary>
    internal static bool IsNetworkFailure(Exception e)
    {
        // A refusal of the server is no network failure.
        if (ServerRefusal.IsRefusal(e)) return false;
        // The identification exchange ended by the server closing the connection.
        if (ServerRefusal.Find(e)?.ConnectionClosed == true) return true;
        for (Exception? item = e; item != null; item = item.InnerException)
            if (item is System.Net.Sockets.SocketException or IOException)
                return true;
        // Only the outermost exception's Reason is read here; inner exceptions were only checked
        // for socket and I/O errors.
        var reason = e.GetType().GetProperty("Reason")?.GetValue(e)?.ToString();
        return reason is "Timeout" or "ConnectionAborted";
    }

    internal string Explain(Exception e)
    {
        var reason = ServerRefusal.Describe(e);
        if (reason != null) return reason;
        for (Exception? item = e; item != null; item = item.InnerException)
            if (item is System.Net.Sockets.SocketException socket)
                return socket.SocketErrorCode switch
                {
                    System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain
                        or System.Net.Sockets.SocketError.NoData
                        => L.F("Hôte introuvable : %@.", _session.Host.Trim()),
                    System.Net.Sockets.SocketError.ConnectionRefused
                        => L.F("%@ refuse la connexion sur ce port.", _session.Host.Trim()),
                    System.Net.Sockets.SocketError.NetworkUnreachable
                        or System.Net.Sockets.SocketError.TimedOut
                        or System.Net.Sockets.SocketError.HostUnreachable
                        => L.F("%@ ne répond pas.", _session.Host.Trim()),
                    _ => ServerText.Clean(socket.Message)
                };
        if (PeerClosed(e))
            return L.T("Le serveur a fermé la connexion.");
        return e.GetType().GetProperty("Reason")?.GetValue(e)?.ToString() switch
        {
            "AuthenticationFailed" => L.T("Le serveur a refusé l'authentification (clé, agent ou mot de passe)."),
            "UntrustedPeer" => L.F("La clé du serveur %@ a changé depuis la dernière connexion : connexion refusée. Si le changement est attendu, retirez l'ancienne clé de votre fichier known_hosts.", _session.Host.Trim()),
            "Timeout" => L.F("%@ ne répond pas.", _session.Host.Trim()),
            "KeyExchangeFailed" => L.T("Le serveur et Priritro n'ont aucun algorithme de chiffrement en commun."),
            "ConnectionAborted" => L.T("Le serveur a fermé la connexion."),
            _ => ServerText.Clean(e.Message)
        };
    }

    private void PostConfigure(Attempt attempt, SshConfigSettings.PostConfigureContext context)
    {
        var settings = context.Settings;
        var key = LegacyAlgorithmStore.Key(settings.HostName, settings.Port);
        var extras = ExtrasFor(attempt, key);
        foreach (var name in extras)
            settings.ExtraLegacyAlgorithms.Add(name);
        // Jump hosts get their own extras but never become the target recorded for history.
        if (!context.IsProxy)
        {
            attempt.TargetKey = key;
            attempt.TargetExtras = extras;
        }
        // The polling is the program's own logic: the SSH keep-alive requests are
        // never wanted.
        if (!context.IsProxy)
        {
            var zero = _options.TryGetValue(SshConfigOption.ServerAliveInterval, out var sai)
                       && sai.Trim() == "0";
            // PostConfigure runs during the connect, before StartWatchdog reads this value. A "0"
            // interval disables the polling regardless of the session's own setting.
            _keepAlive = KeepAlivePolicy.Resolve(
                zero ? 0 : _session.Ssh.KeepAliveSeconds, settings.KeepAliveInterval, settings.KeepAliveCountMax);
            settings.KeepAliveInterval = TimeSpan.Zero;
        }
        // The display is answered at open time: a session that never uses X11
        // opens no X server.
        if (!context.IsProxy && _session.Ssh.X11Forwarding)
        {
            settings.X11DisplayProvider = async token =>
            {
                var environment = await X11(token).ConfigureAwait(false);
                return environment == null ? null : new X11DisplayTarget(environment.Display, environment.AuthorityFile);
            };
            var stub = Launch.X11Support.XAuthStubPath();
            if (stub != null)
                settings.XAuthLocation = stub;
        }
        settings.SshAgentSigning = comment => new AgentWait(this, comment);

        // The passphrase of a key file is asked through the prompts of the session.
        var credentials = settings.Credentials.Select(credential => credential switch
        {
            PrivateKeyCredential privateKey => KeyPath(privateKey) is { } path
                ? new PrivateKeyCredential(path,
                    () => AskPassphrase(attempt, path), true, path)
                : credential,
            _ => credential
        }).ToList();
        if (!context.IsProxy && ExtraIdentityFiles.Count > 0)
        {
            // Extra identity files go right after the last private key, or first when there is
            // none. For example, [key a, key b, password] becomes [a, b, extra1, extra2,
            // password].
            var insertAt = credentials.FindLastIndex(c => c is PrivateKeyCredential);
            var known = credentials.OfType<PrivateKeyCredential>()
                .Select(KeyPath).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Add returns false for a path already configured or already listed, so each key file
            // is tried once, compared case-insensitively.
            var extraKeys = ExtraIdentityFiles
                .Where(p => known.Add(p))
                .Select(p => (Tmds.Ssh.Credential)new PrivateKeyCredential(p,
                    () => AskPassphrase(attempt, p), true, p))
                .ToList();
            credentials.InsertRange(insertAt < 0 ? 0 : insertAt + 1, extraKeys);
        }
        // Without PreferredAuthentications the server is assumed to accept keyboard-interactive.
        // With the option set, the list must name it.
        var serverAllowsKeyboardInteractive = !_options.TryGetValue(SshConfigOption.PreferredAuthentications, out var values)
                     || values.Split(',').Any(m => m.Trim().Equals("keyboard-interactive", StringComparison.OrdinalIgnoreCase));
        if (_keyboardInteractive && serverAllowsKeyboardInteractive)
        {
            var insertAt = credentials.FindIndex(c => c is PasswordCredential);
            // Keyboard-interactive goes before the password credential, or last when there is
            // none.
            credentials.Insert(insertAt < 0 ? credentials.Count : insertAt,
                new KeyboardInteractiveCredential((ctx, t) => KeyboardInteractiveAsync(attempt, ctx, t)));
        }
        settings.Credentials = credentials;
    }

    /// <summary>Tells the owner that an authentication signature waits for the<br/>
    /// user (agent): true while it waits, false once settled.</summary>
    public event Action<bool, string?>? AgentWaitChanged;

    /// <summary>Pause before warning that the authentication waits for the user authorization.</summary>
    public static TimeSpan AgentWaitDelay { get; set; } = TimeSpan.FromMilliseconds(700);

    // Lifetime of the dials in flight, shared: cancelled when the connection is
    // disposed, so no dial keeps running for nobody.
    private CancellationTokenSource _lifetime = new();
    // Set while the established connection is in question: the next open has it
    // verified before it is used again.
    private bool _distrusted;

    private static bool IsYes(string value) => value.Equals("yes", StringComparison.OrdinalIgnoreCase);

    private static bool IsKeyboardInteractiveOption(string key)
        => key.Equals("KbdInteractiveAuthentication", StringComparison.OrdinalIgnoreCase)
           || key.Equals("ChallengeResponseAuthentication", StringComparison.OrdinalIgnoreCase);

    /// <summary>False when the extra options turn keyboard-interactive authentication off (the last one wins).</summary>
    public static bool KeyboardInteractiveAllowed(string? extra)
    {
        var allowed = true;
        var tokens = Launch.SshLaunch.SplitArguments(extra);
        for (var i = 0; i < tokens.Count; i++)
        {
            // Both "-o Key=value" and "-oKey=value" are read. The index skips the value in the
            // first form.
            var raw = tokens[i] == "-o" && i + 1 < tokens.Count ? tokens[++i]
                : tokens[i].StartsWith("-o", StringComparison.Ordinal) && tokens[i].Length > 2 ? tokens[i][2..]
                : null;
            if (raw == null) continue;
            var keyLength = raw.IndexOfAny(['=', ' ']);
            // A key must come before the separator. A later occurrence overrides an earlier one,
            // and any value other than "no" allows it.
            if (keyLength > 0 && IsKeyboardInteractiveOption(raw[..keyLength]))
                allowed = !raw[(keyLength + 1)..].Trim().Equals("no", StringComparison.OrdinalIgnoreCase);
        }
        return allowed;
    }

    private bool IsTarget(SshConnectionInfo info)
        => !info.IsProxy
           && string.Equals(info.HostName, _session.Host.Trim(), StringComparison.OrdinalIgnoreCase)
           && (_session.Username.Length == 0 || info.UserName == _session.Username);

    /// <summary>True for the plain "Password:" prompt of keyboard-interactive authentication.</summary>
    internal static bool IsPlainPasswordPrompt(string text)
        => string.Equals(text.Trim(), "Password:", StringComparison.OrdinalIgnoreCase);

    private async ValueTask<string[]?> KeyboardInteractiveAsync(Attempt attempt, KeyboardInteractiveContext context,
        CancellationToken token)
    {
        var info = context.ConnectionInfo;
        var targetHost = IsTarget(info);
        var items = context.Prompts;
        // One single hidden prompt asking for the password of the account: the stored one answers.
        if (targetHost && items.Count == 1 && !items[0].Echo && IsPlainPasswordPrompt(items[0].Text)
            && Interlocked.CompareExchange(ref attempt.StoredSent, 1, 0) == 0)
        {
            // The buffer is disposed as soon as the string is built.
            using var stored = _storedPassword();
            if (stored != null)
                // UTF-8: same encoding as SecretBuffer.ToString, which checks the pad.
                return [Encoding.UTF8.GetString(stored.ReadOnlySpan)];
        }
        // The server's own questions: the time taken to answer is the user's.
        context.SuspendConnectTimeout();
        try
        {
            var answers = new string[items.Count];
            var header = string.Join("\n", new[] { context.Name, context.Instruction }
                .Select(s => ServerText.Clean(s)).Where(s => s.Length > 0));
            for (var i = 0; i < items.Count; i++)
            {
                // The name and instruction are shown once, above the first prompt only.
                var prefix = i == 0 && header.Length > 0 ? header + "\n" : "";
                var prompt = prefix + $"({info.UserName}@{info.HostName}) " + ServerText.Clean(items[i].Text);
                var kind = targetHost && attempt.StoredSent != 0 && IsPlainPasswordPrompt(items[i].Text)
                    ? AskPassKind.Retry : AskPassKind.Login;
                var answer = await AskAsync(attempt, prompt, kind, token).ConfigureAwait(false);
                if (answer == null)
                {
                    // An earlier reason, such as a refused question on a non-interactive attempt,
                    // is kept.
                    attempt.RefusedReason ??= L.T("Mot de passe non saisi : connexion annulée.");
                    return null;
                }

                answers[i] = answer;
            }
            return answers;
        }
        finally { context.ResumeConnectTimeout(); }
    }

    /// <summary>Full path of a credential, read through reflection.</summary>
    internal static string? KeyPath(PrivateKeyCredential key)
        => IdentifierProperty?.GetValue(key) is string path && path.Length > 0 ? path : null;

    /// <summary>
    /// The passphrase callback is synchronous, so this blocks the calling thread until the user
    /// answers. The connect token does not cancel it.
    /// </summary>
    private string? AskPassphrase(Attempt attempt, string path)
        => AskAsync(attempt, $"Enter passphrase for key '{path}': ",
            AskPassKind.Secret, CancellationToken.None).GetAwaiter().GetResult();

    private static string NoQuestionsMessage => L.T("Cette connexion de plus demanderait une confirmation (clé du serveur, mot de passe ou code) : elle n'est pas ouverte sans vous le demander.");

    private async Task<string?> AskAsync(Attempt attempt, string prompt, AskPassKind kind,
        CancellationToken token)
    {
        // Extra connections dialled for tunnels ask nothing. The refusal reason is recorded so
        // that the failure can explain itself.
        if (!attempt.Interactive)
        {
            attempt.RefusedReason = NoQuestionsMessage;
            return null;
        }
        return await _prompts.AskSecretAsync(prompt, kind, token).ConfigureAwait(false);
    }

    private async ValueTask<bool> AuthenticateHostAsync(Attempt attempt, HostAuthenticationContext context,
        CancellationToken token)
    {
        var info = context.ConnectionInfo;
        var key = info.ServerKey.Key;
        // The hosts whose key exchange was reached — a connection behind a jump
        // host reaches this callback too.
        lock (attempt.Negotiated) attempt.Negotiated.Add(LegacyAlgorithmStore.Key(info.HostName, info.Port));
        // A key that changed or was revoked stops the connection, as OpenSSH does.
        if (context.KnownHostResult is KnownHostResult.Changed or KnownHostResult.Revoked)
        {
            attempt.RefusedReason = L.F("La clé du serveur %@ a changé depuis la dernière connexion : connexion refusée. Si le changement est attendu, retirez l'ancienne clé de votre fichier known_hosts.", info.HostName);
            return false;
        }
        // Unknown host key: the same prompt as OpenSSH / PuTTY, fingerprint included.
        if (!attempt.Interactive)
        {
            attempt.RefusedReason = NoQuestionsMessage;
            return false;
        }
        // The question is asked by Tmds.Ssh's reception loop: suspending its timer keeps
        // the time the user takes to answer out of the connect timeout.
        context.SuspendConnectTimeout();
        try
        {
            var trusted = await _prompts.ConfirmUnknownHostAsync(info.HostName, info.Port, key.Type, key.SHA256FingerPrint, token).ConfigureAwait(false);
            if (!trusted)
                attempt.RefusedReason = L.T("Clé du serveur refusée : connexion annulée.");
            return trusted;
        }
        finally { context.ResumeConnectTimeout(); }
    }

    private async ValueTask<string?> PasswordAsync(Attempt attempt, PasswordPromptContext context,
        CancellationToken token)
    {
        var info = context.ConnectionInfo;
        if (IsTarget(info) && Interlocked.CompareExchange(ref attempt.StoredSent, 1, 0) == 0)
        {
            using var password = _storedPassword();
            if (password != null)
                // UTF-8: same encoding as SecretBuffer.ToString, which checks the pad.
                return Encoding.UTF8.GetString(password.ReadOnlySpan);
        }
        // The question is asked by Tmds.Ssh's reception loop: suspending its timer keeps
        // the time the user takes to answer out of the connect timeout.
        context.SuspendConnectTimeout();
        try
        {
            // Attempt above 1 means the server rejected a previous password in this exchange.
            var kind = IsTarget(info) && attempt.StoredSent != 0 && context.Attempt > 1
                ? AskPassKind.Retry : AskPassKind.Login;
            var password = await AskAsync(attempt, $"{info.UserName}@{info.HostName}'s password: ", kind, token).ConfigureAwait(false);
            attempt.RefusedReason ??= password == null ? L.T("Mot de passe non saisi : connexion annulée.") : null;
            return password;
        }
        finally { context.ResumeConnectTimeout(); }
    }

    /// <summary>
    /// Opens the session of a terminal, with the dimensions of its zone. With a<br/>
    /// remote command, the command runs in place of the shell.
    /// </summary>
    public async Task<RemoteProcess> OpenTerminalAsync(int columns, int rows, CancellationToken token)
    {
        var connection = ConnectAsync(token);
        var options = new ExecuteOptions
        {
            AllocateTerminal = true,
            TerminalType = "xterm-256color",
            TerminalSize = new TerminalSize(Math.Max(1, columns), Math.Max(1, rows), 0, 0),
            ForwardAgent = _options.TryGetValue(SshConfigOption.ForwardAgent, out var agent) && IsYes(agent)
                ? ForwardMode.ClientSession : ForwardMode.None,
            ForwardX11 = ForwardsX11 ? ForwardMode.ClientSession : ForwardMode.None
        };
        // The locale variables of the environment only.
        foreach (var (key, value) in Launch.SshLaunch.BaseEnvironment()
                     .Where(kv => kv.Key.StartsWith("LC_", StringComparison.Ordinal) || kv.Key == "LANG"))
            options.EnvironmentVariables[key] = value;
        var command = _session.Ssh.RemoteCommand.Trim();
        // Read before any await, so the owner is the one in scope when the call was made.
        var owner = TerminalOwner.Value;
        return await OpenSessionChannelAsync(connection, interactive: true,
            client => command.Length > 0
                ? client.ExecuteAsync(command, options, token)
                : client.ExecuteShellAsync(options, token), token,
            (member, process) =>
            {
                _channelConnection.AddOrUpdate(process, member);
                CancellationToken aborted;
                // A process already disposed is registered with a cancelled token, so its shell
                // counts as ended at once.
                try { aborted = process.ExecutionAborted; }
                catch (ObjectDisposedException) { aborted = new CancellationToken(canceled: true); }
                _shells.Add(owner, member, aborted);
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens an <c>sftp</c> subsystem channel: its input side, its output side
    /// (the error side ignored) and the channel itself, which the caller closes.
    /// </summary>
    public async Task<(Stream ToServer, Stream FromServer, RemoteProcess Remote)> OpenSftpChannelAsync(
        CancellationToken token)
    {
        // The window is 8 MiB, that is 8,388,608 bytes.
        var options = new ExecuteOptions { WindowSize = 8 * 1024 * 1024 };
        var remote = await OpenSessionChannelAsync(ConnectAsync(token), interactive: true,
            client => client.ExecuteSubsystemAsync("sftp", options, token), token,
            (member, channel) => _channelConnection.AddOrUpdate(channel, member))
            .ConfigureAwait(false);
        return (remote.StandardInputStream, remote.ReadAsStream(StderrHandler.Ignore), remote);
    }

    /// <summary>
    /// Channels opened within the scope go to shells of <paramref name="owner"/>.
    /// </summary>
    public static IDisposable OwnTerminals(object owner)
    {
        // Disposing the scope restores the previous owner, so nested scopes unwind in order.
        var previous = TerminalOwner.Value;
        TerminalOwner.Value = owner;
        return new OwnerScope(previous);
    }
    /// <summary>
    /// The position of the owner's shell on the connection that carries an sftp<br/>
    /// channel, <c>null</c> when unknown.
    /// </summary>
    public ShellPosition? ShellPositionOf(object owner, RemoteProcess? sftpChannel)
    {
        if (sftpChannel == null || !_channelConnection.TryGetValue(sftpChannel, out var connection))
            return null;
        return _shells.PositionOf(owner, connection);
    }

    /// <summary>
    /// A channel running a single command with no terminal — the port forwarding<br/>
    /// tunnels. Opened on the established connection, or the one being dialled,<br/>
    /// and never asks the user anything.
    /// </summary>
    public async Task<RemoteProcess> OpenCommandAsync(string command, CancellationToken token)
    {
        Task<SshClient>? connection;
        lock (_gate)
        {
            var current = _client;
            // This never starts a dial, since a tunnel must ask nothing. It uses the live client
            // or a dial still running, and otherwise fails.
            connection = !(current == null || current.Disconnected.IsCancellationRequested)
                ? Task.FromResult(current)
                : _connecting is { IsCompleted: false } pending ? pending : null;
        }
        if (connection == null)
            throw new SshConnectException(L.T("La connexion SSH a été interrompue."), isNetwork: false);
        return await OpenSessionChannelAsync(connection, interactive: false,
            client => client.ExecuteAsync(command, new ExecuteOptions { AllocateTerminal = false }, token), token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The one place where a client session is opened: the connection
    /// establishment, the open gate of a connection and the refusal of the server
    /// are decided here, for the three entry points alike.
    /// </summary>
    private async Task<T> OpenSessionChannelAsync<T>(Task<SshClient> connected, bool interactive,
        Func<SshClient, Task<T>> open, CancellationToken token, Action<object, T>? opened = null)
    {
        await connected.WaitAsync(token).ConfigureAwait(false);
        // Bounded: a new connection is dialled only once the existing ones
        // refuse sessions, and the number of turns has a limit.
        for (var turn = 0; turn < 64; turn++)
        {
            var member = FirstWithRoom();
            if (member == null)
            {
                await AddConnectionAsync(interactive, token).ConfigureAwait(false);
                continue;
            }
            await member.OpenGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Taken while another caller held it: the refusal that filled
                // this connection is already drawn, the next one is sought.
                if (member.Full || !member.IsAlive)
                    continue;
                var result = await open(member.Client).ConfigureAwait(false);
                // Counted only after a successful open. A refusal while this is still 0 means the
                // server refuses sessions outright rather than past a limit.
                member.Opened++;
                opened?.Invoke(member, result);
                return result;
            }
            catch (SshChannelOpenException full) when (SessionLimitReached(full))
            {
                // Refused on a connection that opened nothing yet: the server
                // refuses sessions regardless of their number.
                if (member.Opened == 0)
                    throw new SshConnectException(L.F("Le serveur %@ refuse d'ouvrir une session.", _session.Host.Trim()), full, isNetwork: false);
                member.Full = true;
                Logging?.CreateLogger("Priritro.Ssh")
                    .LogInformation("{Host} : le serveur limite le nombre de sessions par connexion ({Opened} ouvertes) : {Reason}",
                        _session.Host.Trim(), member.Opened, full.Message);
            }
            finally { member.OpenGate.Release(); }
        }
        throw new SshConnectException(L.F("Le serveur %@ refuse d'ouvrir d'autres sessions, même sur %lld connexions.", _session.Host.Trim(), MaxConnections), isNetwork: false);
    }
    /// <summary>
    /// What the server answers with when it will open no more session:<br/>
    /// administratively prohibited, connect failed or resource shortage.
    /// </summary>
    internal static bool SessionLimitReached(SshChannelOpenException e)
        => e.ReasonCode is 1u or 2u or 4u;

    /// <summary>
    /// A connection to keep on giving sessions to: still up, and not full yet.
    /// </summary>
    private Member? FirstWithRoom()
    {
        lock (_gate)
            return _members.FirstOrDefault(m => m.IsAlive && !m.Full);
    }

    /// <summary>
    /// Dials an extra connection — single-flight like the first one, but kept<br/>
    /// apart from the distrust of the host key.
    /// </summary>
    private async Task AddConnectionAsync(bool interactive, CancellationToken token)
    {
        while (true)
        {
            bool pendingInteractive;
            Task<SshClient> dialing;
            lock (_gate)
            {
                // Dead extra connections are dropped here. The member of the current primary
                // client stays, even when dead, and ConnectCoreAsync clears it.
                _members.RemoveAll(m => !m.IsAlive && !ReferenceEquals(m.Client, _client));
                // Room may have appeared while waiting, for example a finished dial or a lease
                // release that cleared the Full marks. In that case nothing is dialled.
                if (_members.Any(m => m.IsAlive && !m.Full))
                    break;
                if (_extraConnecting == null || _extraConnecting.IsCompleted)
                {
                    // Only live connections count toward the cap. With MaxConnections at 16, a
                    // seventeenth dial is refused while sixteen are up.
                    if (_members.Count(m => m.IsAlive) >= MaxConnections)
                        throw new SshConnectException(L.F("Le serveur %@ refuse d'ouvrir d'autres sessions, même sur %lld connexions.", _session.Host.Trim(), MaxConnections), isNetwork: false);
                    // Recorded with the dial so that callers joining it know whether it could ask
                    // questions.
                    _extraConnectingInteractive = interactive;
                    _extraConnecting = ConnectExtraAsync(interactive, _lifetime.Token);
                }
                dialing = _extraConnecting;
                pendingInteractive = _extraConnectingInteractive;
            }
            try
            {
                await dialing.WaitAsync(token).ConfigureAwait(false);
            }
            // A dial that could ask nothing failed: an interactive caller dials
            // again, where the questions may be asked.
            catch (SshConnectException) when (interactive && !pendingInteractive) { continue; }
            break;
        }
    }

    /// <summary>Dials a new connection of the session next to the established one.</summary>
    private async Task<SshClient> ConnectExtraAsync(bool interactive, CancellationToken token)
    {
        Logging?.CreateLogger("Priritro.Ssh")
            .LogInformation("{Host} : nouvelle connexion (limite de sessions par connexion atteinte)", _session.Host.Trim());
        var client = await ConnectClientAsync(new Attempt(interactive), token).ConfigureAwait(false);
        lock (_gate)
        {
            // The session may have been disposed while dialling: the orphan
            // connection does not survive it.
            if (!token.IsCancellationRequested)
            {
                _members.Add(new Member(client));
                StartWatchdog(client, primary: false);
                return client;
            }
        }
        client.Dispose();
        throw new OperationCanceledException(token);
    }

    /// <summary>
    /// Lifts the marking of the full connections: a session closed there makes<br/>
    /// room for one opened afterwards.
    /// </summary>
    private void ForgetFull()
    {
        // Runs when a lease is released, so a connection that refused a session is tried again
        // afterwards.
        lock (_gate)
            foreach (var member in _members)
                member.Full = false;
    }

    /// <summary>
    /// Starts the keep-alive polling of one connection: each connection of the<br/>
    /// session is pinged on its own.
    /// </summary>
    private void StartWatchdog(SshClient client, bool primary = true)
    {
        var host = _session.Host.Trim();
        var logger = Logging?.CreateLogger("Priritro.KeepAlive");
        var watchdog = new ConnectionWatchdog(
            (timeout, token) => client.PingAsync(timeout, token),
            () =>
                {
                    // The client may already be disposed or closed when the
                    // watchdog breaks the connection.
                    try { client.CloseUnresponsive(); }
                    catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
                },
            _keepAlive, SystemNetworkEvents.Instance,
            line => logger?.LogInformation("{Host} : {Line}", host, line),
            null,
            silent => { if (primary) ServerSilence?.Invoke(silent); });
        ConnectionWatchdog? replaced = null;
        if (primary)
            // A new connection of the session cancels the polling of the discarded one.
            lock (_gate) { replaced = _watchdog; _watchdog = watchdog; }
        else
            lock (_gate) _extraWatchdogs.Add(watchdog);
        replaced?.Dispose();
        try
        {
            // A token already cancelled runs the callback at once, inside Register.
            client.Disconnected.Register(() =>
            {
                watchdog.Dispose();
                if (!primary)
                    lock (_gate) _extraWatchdogs.Remove(watchdog);
            });
        }
        catch (ObjectDisposedException)
        {
            // Disconnected already disposed: no callback would come.
            watchdog.Dispose();
            return;
        }
        // After the Disconnected registration: a connection that drops at the
        // first ping still has its watchdog disposed.
        watchdog.Start();
    }

    private void StopWatchdog()
    {
        ConnectionWatchdog? watchdog;
        lock (_gate) { watchdog = _watchdog; _watchdog = null; }
        watchdog?.Dispose();
    }

    /// <summary>Lease taken by each user of the connection: the connection stays up as long as there is one of them.</summary>
    public IAsyncDisposable Lease()
    {
        Interlocked.Increment(ref _leases);
        return new LeaseHandle(this);
    }

    public ValueTask DisposeAsync()
    {
        StopWatchdog();
        SshClient? client;
        List<Member> others;
        List<ConnectionWatchdog> watchdogs;
        lock (_gate)
        {
            client = _client;
            _client = null;
            _connecting = null;
            _extraConnecting = null;
            // The primary client is left out here and disposed on its own after the lock, so each
            // client is disposed exactly once.
            others = _members.Where(m => !ReferenceEquals(m.Client, client)).ToList();
            _members.Clear();
            watchdogs = _extraWatchdogs.ToList();
            _extraWatchdogs.Clear();
            // Cancels the dials in flight; a later connection gets a new lifetime.
            _lifetime.Cancel();
            _lifetime.Dispose();
            _lifetime = new CancellationTokenSource();
        }
        foreach (var watchdog in watchdogs)
            watchdog.Dispose();
        foreach (var member in others)
            member.Client.Dispose();
        client?.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class LeaseHandle(SessionConnection owner) : IAsyncDisposable
    {
        private SessionConnection _owner = owner;
        private int _released;

        public async ValueTask DisposeAsync()
        {
            // A second dispose of the same handle does nothing, so each lease decrements the count
            // exactly once.
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            // The last lease closes the connection; otherwise the connections
            // marked full get another chance.
            if (Interlocked.Decrement(ref _owner._leases) == 0)
                await _owner.DisposeAsync().ConfigureAwait(false);
            else
                _owner.ForgetFull();
        }
    }

    private sealed class Attempt(bool interactive)
    {
        public readonly bool Interactive = interactive;
        public int StoredSent;
        public string? RefusedReason;
        // Legacy algorithms put in the retry connection, by host:port: remembered
        // once the connection proves them.
        public readonly Dictionary<string, List<string>> Learned = [];
        // Hosts whose key exchange was reached in this attempt: what was learned
        // for them is remembered even when the connection fails afterwards.
        public readonly HashSet<string> Negotiated = [];
        // Algorithms attached to the target host, for recording them into its
        // history when the connection succeeds.
        public string? TargetKey;
        public List<string> TargetExtras = [];
    }

    /// <summary>True when the session forwards X11.</summary>
    public bool ForwardsX11 => _session.Ssh.X11Forwarding;

    /// <summary>
    /// Shared by every connection; when it is null, nothing is logged.
    /// </summary>
    public static Microsoft.Extensions.Logging.ILoggerFactory? Logging { get; set; }
    /// <summary>Cancelled when the current connection drops.</summary>
    public CancellationToken Disconnected => _client?.Disconnected ?? CancellationToken.None;

    /// <summary>True as long as a connection is established.</summary>
    public bool IsConnected => _client is { Disconnected.IsCancellationRequested: false };

    /// <summary>True once the stored password has been sent for this session.</summary>
    public bool PasswordSent => _attempt.StoredSent != 0;

    private sealed class AgentWait : IDisposable
    {
        private readonly SessionConnection _owner;
        private readonly string? _comment;
        private readonly Timer _timer;
        private int _state; // 0 waiting, 1 in foreground (reported), 2 settled

        public AgentWait(SessionConnection owner, string? comment)
        {
            _owner = owner;
            _comment = ServerText.Clean(comment);
            _timer = new Timer(_ =>
            {
                // The warning fires only if the signature is still pending after AgentWaitDelay.
                // Dispose sends the matching false only when true was sent, so a signature settled
                // within 700 ms raises nothing.
                if (Interlocked.CompareExchange(ref _state, 1, 0) == 0)
                    _owner.AgentWaitChanged?.Invoke(true, _comment);
            }, null, AgentWaitDelay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            _timer.Dispose();
            if (Interlocked.Exchange(ref _state, 2) == 1)
                _owner.AgentWaitChanged?.Invoke(false, _comment);
        }
    }

    private sealed class OwnerScope(object? previous) : IDisposable
    {
        public void Dispose() => TerminalOwner.Value = previous;
    }

    public static Dictionary<SshConfigOption, string> OptionsFor(Session session)
    {
        var ssh = session.Ssh;
        var options = new Dictionary<SshConfigOption, string>();
        // Port 22, zero or negative ports are not written, and the client default applies.
        if (session.Port is > 0 and not 22)
            options[SshConfigOption.Port] = session.Port.ToString(CultureInfo.InvariantCulture);
        if (session.Username.Length > 0)
            options[SshConfigOption.User] = session.Username;
        // keepalive through SshClient: the polling of the program is its own logic
        // — the post-configuration hook takes this value over afterwards;
        if (KeepAlivePolicy.OptionSeconds(ssh.KeepAliveSeconds) is { } seconds)
            options[SshConfigOption.ServerAliveInterval] = seconds.ToString(CultureInfo.InvariantCulture);
        // Always written so that the explicit yes or no is set. MapExtraArguments runs later and
        // may override it.
        options[SshConfigOption.ForwardAgent] = ssh.AgentForwarding ? "yes" : "no";
        if (ssh.Compression)
            options[SshConfigOption.Compression] = "yes";
        if (ssh.PrivateKeyPath.Length > 0)
        {
            var key = Launch.SshLaunch.ExpandHome(ssh.PrivateKeyPath);
            if (SecurityKeys.IsSecurityKeyFile(key))
                throw new SshFallbackException(L.T("La clé de cette session est une clé de sécurité physique : la connexion intégrée ne les gère pas, la session utilise ssh.exe."));
            options[SshConfigOption.IdentityFile] = key;
        }
        if (ssh.JumpHost.Length > 0)
            options[SshConfigOption.ProxyJump] = ssh.JumpHost;
        if (ssh.X11Forwarding)
            options[SshConfigOption.ForwardX11] = "yes";
        // The extra options are mapped where an equivalent exists; any other one
        // makes the session fall back to ssh.exe.
        MapExtraArguments(ssh.ExtraArguments, options);
        return options;
    }

    /// <summary>
    /// The options of the connection found behind the options the user wrote in their session.
    /// </summary>
    public static void MapExtraArguments(string? extra, Dictionary<SshConfigOption, string> options)
    {
        var arguments = Launch.SshLaunch.SplitArguments(extra);
        for (var i = 0; i < arguments.Count; i++)
        {
            if (arguments[i] is "-C" or "-A" or "-a" or "-Y" or "-X")
            {
                options[arguments[i] switch
                {
                    "-C" => SshConfigOption.Compression,
                    "-A" => SshConfigOption.ForwardAgent,
                    "-a" => SshConfigOption.ForwardAgent,
                    "-Y" => SshConfigOption.ForwardX11,
                    _ => SshConfigOption.ForwardX11
                }] = arguments[i] is "-C" or "-A" or "-Y" or "-X" ? "yes" : "no";
                continue;
            }
            var raw = arguments[i] == "-o" && i + 1 < arguments.Count ? arguments[++i]
                : arguments[i].StartsWith("-o", StringComparison.Ordinal) && arguments[i].Length > 2 ? arguments[i][2..]
                : null;
            if (raw == null)
                throw new SshFallbackException(L.F("L'option « %@ » n'est pas prise en charge par la connexion intégrée : la session utilise ssh.exe.", arguments[i]));
            // "-o Port=2222" gives Port and "2222", and "-oCompression yes" gives Compression and
            // "yes". A key with no value falls back to ssh.exe.
            var separator = raw.IndexOfAny(['=', ' ']);
            var key = separator < 0 ? raw : raw[..separator];
            var value = separator < 0 ? "" : raw[(separator + 1)..].Trim();
            if (IsKeyboardInteractiveOption(key))
                // Applied after the credentials are built: the boolean (already checked) is enough here.
                continue;
            // Unknown option names, matched case-insensitively against the enum, fall back to
            // ssh.exe.
            if (!Enum.TryParse(key, ignoreCase: true, out SshConfigOption option) || value.Length == 0)
                throw new SshFallbackException(L.F("L'option « %@ » n'est pas prise en charge par la connexion intégrée : la session utilise ssh.exe.", key));
            options[option] = value;
        }
    }
}
