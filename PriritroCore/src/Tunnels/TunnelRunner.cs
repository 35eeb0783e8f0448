/*
 * Starts each SSH tunnel as its own ssh process, with arguments passed as a list, and tracks it in
 * `_running` by tunnel id. State changes go into `_status` and out through `StatusChanged`. Start
 * checks the settings, local port conflicts, the ssh executable and, for password tunnels, the
 * askpass helper and the user before it builds the process. A per-tunnel AskPassServer is started
 * just before ssh so ssh can query it. PromoteAsync turns Starting into Running after a grace
 * period. EndedAsync handles exits: it replays the start when the legacy helper learns from
 * stderr, and otherwise records Stopped or Failed.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Priritro.Core.Launch;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Priritro.Core.Vault;

namespace Priritro.Core.Tunnels;

/// <summary>Lance les tunnels SSH, chacun dans son propre <c>ssh.exe</c>, rattaché à un Job Object. Process safety: ArgumentList, jamais de shell.</summary>
public sealed class TunnelRunner : IDisposable
{
    private readonly ProcessJob _job = new();
    /// <summary>
    /// Holds only launched processes. Stop and EndedAsync both remove entries atomically, so
    /// whichever removes the entry first decides how the tunnel's end is reported.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Running> _running = new();
    /// <summary>
    /// Outlives the process: the last state, including a Failed message, stays here until Forget
    /// removes it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, TunnelStatus> _status = new();
    private readonly Func<IReadOnlyList<string>> _extraOptions;
    private readonly string _sshExe;
    private readonly LegacyAlgorithmStore? _legacyStore;

    public TunnelRunner(Func<IReadOnlyList<string>>? extraOptions = null, string? sshExe = null,
        LegacyAlgorithmStore? legacyStore = null)
    {
        // The delegate is called on every Start, so options changed between starts apply to the
        // next process.
        _extraOptions = extraOptions ?? (() => []);
        _sshExe = sshExe ?? SshLaunch.SshExe;
        _legacyStore = legacyStore;
    }

    /// <summary>Identifiants pour un tunnel SSH avec mot de passe. Sans eux, un tunnel mot de passe échoue nettement au lieu de rester bloqué sur une invite cachée.</summary>
    public TunnelLogins? Logins { get; set; }

    public event Action<Guid, TunnelStatus>? StatusChanged;

    public TunnelStatus StatusOf(Guid id) =>
        _status.GetValueOrDefault(id, TunnelStatus.Stopped);

    /// <summary>
    /// Counts recorded statuses, not processes, so it relies entirely on TunnelStatus.IsActive.
    /// </summary>
    public int ActiveCount => _status.Values.Count(s => s.IsActive);

    public int? ProcessId(Guid id) => _running.TryGetValue(id, out var running) ? running.Process.Id : null;

#pragma warning disable CA1416

    public void Start(Tunnel tunnel) => Start(tunnel, null);

    /// <summary>
    /// `legacy` is non-null only when EndedAsync replays a start after learning an algorithm, which
    /// keeps what was learned for the retry.
    /// </summary>
    private void Start(Tunnel tunnel, SshExeLegacy? legacy)
    {
        var id = tunnel.Id;
        // A tunnel id that already has a process makes the call a no-op, and its status is left
        // untouched.
        if (_running.ContainsKey(id))
        {
            return;
        }
        if (!tunnel.IsValid)
        {
            Set(id, new TunnelStatus(TunnelState.Failed, Localization.L.T("Réglages incomplets.")));
            return;
        }
        if (IsLocalPortTaken(tunnel) ||
            tunnel.Kind != TunnelKind.Remote && _running.Values.Any(r => r.Tunnel.Kind != TunnelKind.Remote && r.Tunnel.ListenPort == tunnel.ListenPort))
        {
            Set(id, new TunnelStatus(TunnelState.Failed, Localization.L.F("Le port %lld est déjà utilisé sur ce PC.", tunnel.ListenPort)));
            return;
        }
        if (!File.Exists(_sshExe))
        {
            Set(id, new TunnelStatus(TunnelState.Failed, Localization.L.F("La commande « %@ » est introuvable. %@", "ssh.exe", Localization.L.T("Installez le client OpenSSH dans Paramètres › Système › Fonctionnalités facultatives."))));
            return;
        }

        TunnelAskPass? policy = null;
        string? user = null;
        AskPassServer? askPass = null;
        if (tunnel.UsesPassword)
        {
            var logins = Logins;
            if (logins is null || !File.Exists(logins.AskPassHelper))
            {
                Set(id, new TunnelStatus(TunnelState.Failed, Localization.L.F("La commande « %@ » est introuvable. %@", "priritro-askpass.exe", Localization.L.T("Réinstallez Priritro."))));
                return;
            }
            var credential = logins.Find(tunnel);
            // The tunnel's own SshUser wins. The credential's username is used only when the
            // tunnel has none, and an empty result fails just below.
            user = tunnel.SshUser.Length > 0 ? tunnel.SshUser : credential?.Username ?? "";
            if (user.Length == 0)
            {
                Set(id, new TunnelStatus(TunnelState.Failed, Localization.L.T("Indiquez l'utilisateur du serveur SSH : ni le tunnel ni son identifiant n'en donnent un.")));
                return;
            }
            if (!Sessions.SessionSafety.IsSafeUser(user))
            {
                Set(id, new TunnelStatus(TunnelState.Failed, Localization.L.T("Réglages incomplets.")));
                return;
            }
            // The policy answers the helper's prompts using the expected user and trimmed host,
            // the stored password if any, and a callback that asks the logins interactively.
            policy = new TunnelAskPass(new PasswordPromptRule(user, tunnel.SshHost.Trim(), []),
                credential?.Password, token => logins.Ask(tunnel, user, token));
            askPass = new AskPassServer(logins.AskPassHelper, policy.Decide);
        }

        var info = new ProcessStartInfo(_sshExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var option in _extraOptions())
        {
            info.ArgumentList.Add(option);
        }
        // When not replaying, a fresh helper is made for this host and port, backed by the given
        // store or else the shared default.
        legacy ??= new SshExeLegacy(_legacyStore ?? LegacyAlgorithmStore.Default, tunnel.SshHost, tunnel.SshPort);
        foreach (var argument in tunnel.SshArguments(legacy.Options(), user))
        {
            info.ArgumentList.Add(argument);
        }
        // Inherited PRIRITRO_* and SSH_ASKPASS* variables are stripped, so only the values set
        // below reach ssh. A tunnel without a password gets none of them.
        foreach (var key in info.Environment.Keys
                     .Where(k => k.StartsWith("PRIRITRO_", StringComparison.OrdinalIgnoreCase) ||
                                 k.StartsWith("SSH_ASKPASS", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            info.Environment.Remove(key);
        }
        if (askPass is not null)
        {
            foreach (var (key, value) in askPass.Environment)
            {
                info.Environment[key] = value;
            }
        }

        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        // Caps the kept stderr. Once the buffer reaches 4,000 characters further lines are
        // dropped, though a line appended just under the cap can push it past.
        const int maxErrorLength = 4_000;
        var running = new Running(process, tunnel.Clone(), legacy, askPass, policy);
        // Runs on a thread-pool thread while ssh writes, hence the lock on the builder, which
        // EndedAsync also takes.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is { } line)
            {
                lock (running.Errors)
                {
                    if (running.Errors.Length < maxErrorLength)
                    {
                        running.Errors.AppendLine(line);
                    }
                }
            }
        };
        // The empty handler still lets BeginOutputReadLine drain redirected stdout, so ssh does
        // not stall on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        // Fire-and-forget: Exited is raised only because EnableRaisingEvents is set above.
        process.Exited += (_, _) => _ = EndedAsync(id, running);

        // Covers a concurrent Start of the same id that also passed the ContainsKey check. The
        // losing call discards its process without ever starting it.
        if (!_running.TryAdd(id, running))
        {
            process.Dispose();
            return;
        }
        Set(id, new TunnelStatus(TunnelState.Starting, ""));
        try
        {
            // Le serveur doit écouter avant que ssh cherche à pousser le mot de passe.
            askPass?.Start();
            process.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // The entry is removed before the Failed status is set, so a later Start of the id can
            // proceed.
            _running.TryRemove(id, out _);
            process.Dispose();
            Release(running);
            Set(id, new TunnelStatus(TunnelState.Failed, exception.Message));
            return;
        }
        if (askPass is not null)
        {
            // The pid exists only after Start succeeds, so it is handed over here.
            askPass.SshProcessId = process.Id;
        }
        // The process is added to the job only once it has been started.
        _job.Add(process);
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        // Fire-and-forget: Start returns while the tunnel is still Starting.
        _ = PromoteAsync(id, running);
    }

    /// <summary>Donne deux secondes au tunnel pour échouer, puis 15 secondes à la pré-demande de mot de passe.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Limit on waiting for a password prompt when no password has been sent.
    /// </summary>
    static readonly TimeSpan PasswordPromptLimit = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Requires the very same Running instance, so a task left over from an earlier start of the
    /// same id sees false after Stop and a new Start.
    /// </summary>
    bool Alive(Guid id, Running running) =>
        _running.TryGetValue(id, out var current) && ReferenceEquals(current, running) && !running.Process.HasExited;

    /// <summary>
    /// For key tunnels, Running is set after 2 s if ssh is still alive. For password tunnels, the
    /// status is polled every 100 ms until no prompt is open and either the password was sent at
    /// least 2 s ago or none was sent and 15 s of polling passed. For example, a password sent 1 s
    /// into polling gives Running no earlier than 5 s after the start.
    /// </summary>
    async Task PromoteAsync(Guid id, Running running)
    {
        await Task.Delay(StartupDelay).ConfigureAwait(false);
        if (running.Policy is { } policy)
        {
            var waited = Stopwatch.StartNew();
            while (Alive(id, running))
            {
                if (!policy.Asking && (policy.PasswordSent ||
                                       waited.Elapsed >= PasswordPromptLimit) && (!policy.PasswordSent || policy.SinceSent >= StartupDelay))
                {
                    break;
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
        // The Starting check keeps a Failed or Stopped status set meanwhile from being
        // overwritten.
        if (Alive(id, running) && StatusOf(id).State == TunnelState.Starting)
        {
            Set(id, new TunnelStatus(TunnelState.Running, ""));
        }
    }

    /// <summary>
    /// Disposal of the askpass server is not awaited.
    /// </summary>
    private static void Release(Running running) => _ = running.AskPass?.DisposeAsync().AsTask();

    private async Task EndedAsync(Guid id, Running running)
    {
        // Gives the asynchronous stderr reader up to 3 s to finish after Exited, so the last error
        // lines reach the buffer. A timeout is swallowed.
        using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
        {
            try
            {
                await running.Process.WaitForExitAsync(cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        var code = running.Process.ExitCode;
        // Succeeds only if the entry is still this Running. It fails when Stop already removed it
        // or a newer start replaced it.
        if (!_running.TryRemove(new KeyValuePair<Guid, Running>(id, running)))
        {
            // L'utilisateur a stoppé : l'état « arrêté » a déjà été posé.
            running.Process.Dispose();
            return;
        }

        string errors, cleaned;
        lock (running.Errors)
        {
            errors = running.Errors.ToString();
            cleaned = Clean(errors);
        }
        running.Process.Dispose();
        Release(running);
        // Algorithme inconnu : mémorise, retire, et rejoue.
        if (code != 0 && running.Legacy.Learn(errors))
        {
            Start(running.Tunnel, running.Legacy);
            return;
        }
        // Exit code 0 means Stopped. Otherwise the status is Failed, with the policy's explanation
        // for password tunnels and FailureText for the rest.
        Set(id, code == 0
            ? TunnelStatus.Stopped
            : new TunnelStatus(TunnelState.Failed, running.Policy?.Explain(cleaned) ?? FailureText(cleaned, code)));
    }

    /// <summary>
    /// With empty stderr the message falls back to a localized line carrying the exit code. A hint
    /// from BatchModeHint is added on a new line when it returns one.
    /// </summary>
    public static string FailureText(string errors, int code)
    {
        var message = errors.Length == 0 ? Localization.L.F("ssh s'est arrêté (code %d).", code) : errors;
        var hint = Sync.SyncKnownHosts.BatchModeHint(errors);
        return hint is null ? message : $"{message}\n{hint}";
    }

    /// <summary>Regroupe stderr en une ligne, supprime les lignes du style <c>Warning: Permanently added '[host]:port' (ED25519) to the list of known hosts.</c>.</summary>
    public static string Clean(string stderr)
    {
        var noisePrefix = "Warning: Permanently added";
        // Example: "Warning: Permanently added x\r\nConnection refused\r\n" gives "Connection
        // refused". TrimEntries drops the \r, and remaining control characters such as tabs are
        // removed.
        return string.Join(" ", stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith(noisePrefix, StringComparison.Ordinal))
            .Select(line => new string([.. line.Where(c => !char.IsControl(c))])));
    }

    /// <summary>Défini comme True, il indique que le port local du tunnel est déjà attribué sur la machine.</summary>
    public static bool IsLocalPortTaken(Tunnel tunnel)
    {
        if (tunnel.Kind == TunnelKind.Remote) // le port s'ouvre côté serveur, rien à vérifier ici
        {
            return false;
        }
        // "localhost" maps to the IPv4 loopback, and "*" or "" to the IPv4 any address. Any other
        // text that does not parse as an IP address, such as a host name, is reported as free
        // without a probe.
        if (!IPAddress.TryParse(tunnel.ListenHost switch
        {
            "localhost" => IPAddress.Loopback.ToString(),
            "*" or "" => IPAddress.Any.ToString(),
            var other => other,
        }, out var address))
        {
            return false;
        }
        // The probe socket is disposed on return, so it releases the port before ssh binds it.
        using var socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp)
        {
            ExclusiveAddressUse = true,
        };
        try
        {
            socket.Bind(new IPEndPoint(address, tunnel.ListenPort));
            return false;
        }
        catch (System.Net.Sockets.SocketException exception) when (
            exception.SocketErrorCode is System.Net.Sockets.SocketError.AccessDenied or System.Net.Sockets.SocketError.AddressAlreadyInUse)
        {
            // AccessDenied counts as taken along with AddressAlreadyInUse. Any other socket error
            // reports the port as free and leaves ssh to report the problem.
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

#pragma warning restore CA1416

    /// <summary>
    /// The status is set to Stopped before the kill, so EndedAsync finds the entry gone and only
    /// disposes the process.
    /// </summary>
    public void Stop(Guid id)
    {
        if (!_running.TryRemove(id, out var running))
        {
            return;
        }
        Set(id, TunnelStatus.Stopped);
        try
        {
            if (!running.Process.HasExited)
            {
                running.Process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        Release(running);
    }

    public void StartAll(IEnumerable<Tunnel> tunnels)
    {
        foreach (var tunnel in tunnels)
        {
            Start(tunnel);
        }
    }

    public void StopAll()
    {
        // A snapshot of the keys is taken because Stop removes entries while the loop runs.
        foreach (var id in _running.Keys.ToList())
        {
            Stop(id);
        }
    }

    public void Forget(Guid id)
    {
        Stop(id);
        // With the entry removed, StatusOf returns the Stopped default for this id.
        _status.TryRemove(id, out _);
    }

    private void Set(Guid id, TunnelStatus status)
    {
        _status[id] = status;
        // The handler runs on whatever thread calls Set, including thread-pool threads from
        // PromoteAsync and EndedAsync.
        StatusChanged?.Invoke(id, status);
    }

    public void Dispose()
    {
        StopAll();
        _job.Dispose();
    }

    /// <summary>Une paire processus/tunnel en cours, avec le tampon des lignes stderr (collectées en direct pour capter l'erreur précise d'un tunnel tombé).</summary>
    private sealed class Running(Process process, Tunnel tunnel, SshExeLegacy legacy,
        AskPassServer? askPass, TunnelAskPass? policy)
    {
        public Process Process { get; } = process;
        public Tunnel Tunnel { get; } = tunnel;
        public SshExeLegacy Legacy { get; } = legacy;
        /// <summary>
        /// Also serves as the lock object shared by the stderr handler and EndedAsync.
        /// </summary>
        public StringBuilder Errors { get; } = new();
        public AskPassServer? AskPass { get; } = askPass;
        public TunnelAskPass? Policy { get; } = policy;
    }
}
