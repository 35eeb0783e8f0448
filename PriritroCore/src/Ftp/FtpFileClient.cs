using Priritro.Core.Editor;
using Priritro.Core.Net;
using Priritro.Core.Sftp;
using FluentFTP;
using FluentFTP.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Priritro.Core.Ftp
{
    /// <summary>
    /// FTP as a <see cref="IRemoteFileClient"/>, optionally explicit FTPS, on top of FluentFTP.
    /// Every failure becomes an <see cref="SftpException"/>, so callers handle FTP exactly like SFTP.
    /// Connections are rented from a small pool: at most <see cref="MaximumOpen"/> in use at once,
    /// at most <see cref="MaximumIdle"/> kept warm for reuse.
    /// </summary>
    public sealed partial class FtpFileClient : IRemoteFileClient, IAsyncDisposable
    {
        /// <summary>The most entries a listing will read.</summary>
        public const int MaximumEntries = 250_000;

        private readonly FtpLogin _login;
        private readonly ICertificatePins _pins;
        private readonly Func<CertificatePrompt, bool>? _askCertificate;
        private bool _closed;
        private bool _certificateRefused;

        /// <summary>Marks a failure that left the control connection usable.</summary>
        private const string CleanKey = "priritro.ftp.clean";

        /// <summary>Marks a failure worth retrying a transfer for.</summary>
        private const string TransientKey = "priritro.ftp.transient";

        /// <summary>
        /// How long an idle connection is trusted without a NOOP; a freshly parked connection is
        /// not probed.
        /// </summary>
        private static readonly TimeSpan ProbeAfter = TimeSpan.FromSeconds(5);

        /// <summary>Not connected means not alive; past <see cref="ProbeAfter"/> a NOOP decides.</summary>
        private static async Task<bool> IsAliveAsync(AsyncFtpClient client, long since, CancellationToken token)
        {
            if (!client.IsConnected)
                return false;
            // A connection parked within the last five seconds is returned without a round trip.
            if (Stopwatch.GetElapsedTime(since) < ProbeAfter)
                return true;
            // The NOOP gets its own five-second limit linked to the caller's token. Any failure,
            // including that limit running out, counts as dead. Only a cancellation of the
            // caller's token propagates.
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                limit.CancelAfter(TimeSpan.FromSeconds(5));
                return (await client.Execute("NOOP", limit.Token)).Success;
            }
            catch (Exception e) when (e is not OperationCanceledException || !token.IsCancellationRequested)
            {
                return false;
            }
        }

        /// <summary>The message when the server refuses the credentials.</summary>
        public static string LoginRefused => Localization.L.T("identifiants refusés par le serveur");

        /// <summary>True when the failure is the server refusing the username/password.</summary>
        public static bool IsLoginRefused(Exception e) =>
            e is SftpStatusException status && status.Message.Equals(LoginRefused, StringComparison.OrdinalIgnoreCase);

        public string ProtocolName => "FTP";

        /// <summary>
        /// This becomes false once DisposeAsync has run.
        /// </summary>
        public bool IsOpen => !_closed;

        /// <summary>Never raised.</summary>
        public event Action<Exception>? Closed
        {
            // The accessors store nothing, so handlers are never called.
            add { }
            remove { }
        }

        /// <summary>At most three connections rented at once; more wait.</summary>
        public const int MaximumOpen = 3;

        /// <summary>Idle connections kept warm for reuse; the oldest beyond this is closed.</summary>
        public const int MaximumIdle = 2;

        /// <summary>How long the server may take to accept a connection and answer during login.</summary>
        private const int ConnectReadTimeout = 15000;

        /// <summary>
        /// The gaps between connection attempts refused before the server spoke (a reset or
        /// aborted connection, a 421 reply, a read timeout).
        /// </summary>
        private static readonly TimeSpan[] RetryDelays =
            [TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];

        /// <summary>Connects and learns the login directory. Without pins a memory-only store is used.</summary>
        public static async Task<FtpFileClient> ConnectAsync(
            FtpLogin login,
            ICertificatePins? pins = null,
            Func<CertificatePrompt, bool>? askCertificate = null,
            CancellationToken token = default)
        {
            var client = new FtpFileClient(login, pins ?? new MemoryCertificatePins(), askCertificate);
            try
            {
                var home = await client.Use(c => c.GetWorkingDirectory(token), null, token);
                // A home that is not absolute or not a safe path falls back to "/".
                client._home = home.StartsWith('/') && IsSafePath(home) ? SftpPath.Normalized(home) : "/";
            }
            catch
            {
                // The client is disposed so a partly opened pool is not left behind.
                await client.DisposeAsync();
                throw;
            }
            return client;
        }

        private FtpFileClient(FtpLogin login, ICertificatePins pins, Func<CertificatePrompt, bool>? askCertificate)
        {
            _login = login;
            _pins = pins;
            _askCertificate = askCertificate;
        }

        /// <summary>
        /// Diagnostic: every FluentFTP log line goes here prefixed by the connection's hash.
        /// </summary>
        public static Action<string>? Trace { get; set; }

        /// <summary>
        /// Opens a connection, retrying after the <see cref="RetryDelays"/> gaps when it was
        /// refused before the server spoke.
        /// </summary>
        private async Task<AsyncFtpClient> OpenAsync(CancellationToken token)
        {
            // There are four attempts at most. The waits after the first three early refusals are
            // 0.5, 1 and 2 seconds (3.5 s in all), and the fourth refusal throws its translation.
            var tries = 0;
            while (true)
            {
                try
                {
                    return await OpenOnceAsync(token);
                }
                catch (EarlyRefusalException) when (tries < RetryDelays.Length)
                {
                    await Task.Delay(RetryDelays[tries], token);
                }
                catch (EarlyRefusalException refusal)
                {
                    throw refusal.Translated;
                }
                // This is reached only after a retry delay, since the other paths return or throw.
                tries++;
            }
        }

        /// <summary>
        /// Carries the translated failure of a connection refused early, so that
        /// <see cref="OpenAsync"/> can retry it and finally throw the translation.
        /// </summary>
        private sealed partial class EarlyRefusalException : Exception
        {
            public SftpException Translated { get; }

            public EarlyRefusalException(SftpException translated) : base(translated.Message, translated) => Translated = translated;
        }

        /// <summary>
        /// True for a failure before the server had spoken: an aborted or reset connection, a 421
        /// reply, or a timeout other than the connect timeout, anywhere in the exception chain.
        /// </summary>
        internal static bool IsEarlyRefusal(Exception e)
        {
            for (var x = e; x is not null; x = x.InnerException)
            {
                // A timeout while trying to connect is not an early refusal, so OpenAsync does not
                // retry it.
                if (x is SocketException { SocketErrorCode: SocketError.ConnectionAborted or SocketError.ConnectionReset }
                    || x is FtpCommandException { CompletionCode: "421" }
                    || x is TimeoutException t && !t.Message.Contains("trying to connect", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private async Task<AsyncFtpClient> OpenOnceAsync(CancellationToken token)
        {
            // Credentials are checked before any socket is opened.
            CheckCredentials(_login);
            var config = new FtpConfig
            {
                EncryptionMode = _login.Secure ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None,
                DataConnectionEncryption = true,
                ValidateAnyCertificate = false,
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ConnectTimeout = ConnectReadTimeout,
                DataConnectionConnectTimeout = ConnectReadTimeout,
                ReadTimeout = ConnectReadTimeout,
                DataConnectionReadTimeout = 60_000,
                // Passive mode, PASV.
                DataConnectionType = FtpDataConnectionType.PASV,
                // Listing lines and names are taken as the server sends them.
                SanitizeMode = FtpSanitize.Disabled,
                SanitizeUrlEncoding = false,
                RetryAttempts = 1,
                SocketKeepAlive = true,
                // Credentials and host stay out of the library's log.
                LogPassword = false,
                LogUserName = false,
                LogHost = false,
            };
            // A port of zero or less means the FTP default, 21.
            var client = new CappedFtpClient(_login.Host.Trim(),
                _login.EffectiveUser, _login.EffectivePassword,
                _login.Port > 0 ? _login.Port : 21, config);
            // UTF-8 without a byte order mark on the control connection.
            client.Encoding = new System.Text.UTF8Encoding(false);
            // Trace is read once here. A later change applies only to connections opened
            // afterwards.
            var sink = Trace;
            if (sink is not null)
                client.LegacyLogger = (level, message) =>
                {
                    try
                    {
                        // Only IOException is swallowed, and any other exception from the sink
                        // propagates.
                        sink($"{client.GetHashCode():x8} {level} {message}");
                    }
                    catch (IOException)
                    {
                        // The line is diagnostic; a failed write must not break the connection.
                    }
                };
            client.ValidateCertificate += (_, e) =>
            {
                // The validation callback alone decides acceptance, because ValidateAnyCertificate
                // is off. A refusal sets _certificateRefused, which Translate and OpenOnceAsync
                // read afterwards.
                e.Accept = CertificateTrust.Validate(e.Certificate, e.PolicyErrors, _login.Host.Trim(), _login.Port > 0 ? _login.Port : 21, _pins, _askCertificate);
                if (!e.Accept)
                    _certificateRefused = true;
            };
            try
            {
                // The connect runs on the thread pool. A caller cancellation escapes untranslated
                // through the filter below.
                await Task.Run(() => client.Connect(token), token);
                // After login a single read may take longer, e.g. a long listing.
                client.Config.ReadTimeout = 60000;
                return client;
            }
            catch (Exception e) when (e is not OperationCanceledException || !token.IsCancellationRequested)
            {
                client.Dispose();
                // Once a certificate has been refused, a failure is not retried as an early
                // refusal.
                if (!_certificateRefused && IsEarlyRefusal(e))
                    throw new EarlyRefusalException(Translate(e, null));
                throw Translate(e, null);
            }
        }

        /// <summary>How many control connections have been opened; a diagnostic counter.</summary>
        public int ConnectionsOpened { get; private set; }

        /// <summary>Transfers re-run on a transient failure, for the UI.</summary>
        public int TransferRetries { get; private set; }

        /// <summary>
        /// The most recently parked connection's usage against its TLS session budget, as "n/m";
        /// "-" when no connection is idle.
        /// </summary>
        public string SessionUsage
        {
            get
            {
                lock (_pool)
                {
                    // Park appends, so the last entry is the most recently parked.
                    if (_idle.Count > 0 && _idle[^1].Client is CappedFtpClient c)
                        return $"{c.Transactions}/{c.Config.SslSessionLength}";
                    return "-";
                }
            }
        }

        /// <summary>
        /// A transport that died (reset, abort, shutdown, timeout, refusal) or a 421/425/426 reply,
        /// found by walking the exception chain.
        /// </summary>
        internal static bool IsTransient(Exception e)
        {
            for (var x = e; x is not null; x = x.InnerException)
            {
                // The first SocketException or FtpCommandException in the chain decides, even when
                // a deeper exception would have matched.
                if (x is SocketException s)
                    return s.SocketErrorCode is SocketError.NetworkReset or SocketError.ConnectionAborted
                        or SocketError.ConnectionReset or SocketError.Shutdown or SocketError.TimedOut
                        or SocketError.ConnectionRefused;
                if (x is FtpCommandException f)
                    return f.CompletionCode is "421" or "425" or "426";
                // Any TimeoutException is transient, unlike in IsEarlyRefusal.
                if (x is TimeoutException)
                    return true;
            }
            return false;
        }

        private readonly object _pool = new();
        // Guarded by the pool lock.
        private readonly List<(AsyncFtpClient Client, long IdleSince)> _idle = [];

        /// <summary>The login directory, learned at connect time.</summary>
        private string _home = "/";

        /// <summary>Bounds how many connections are rented at once; the rest wait here.</summary>
        private readonly SemaphoreSlim _slots = new(MaximumOpen, MaximumOpen);

        /// <summary>
        /// The newest idle connection is taken first. A dead one is disconnected and the loop tries
        /// the next, and a new connection is opened only when none is left. The pool lock is not
        /// held across the awaits.
        /// </summary>
        private async Task<AsyncFtpClient> RentAsync(CancellationToken token)
        {
            while (true)
            {
                (AsyncFtpClient Client, long IdleSince) idle;
                lock (_pool)
                {
                    if (_idle.Count == 0)
                        break;
                    idle = _idle[^1];
                    _idle.RemoveAt(_idle.Count - 1);
                }
                if (await IsAliveAsync(idle.Client, idle.IdleSince, token))
                    return idle.Client;
                await DisconnectQuietly(idle.Client); // the server closed or timed it out while idle
            }
            var client = await OpenAsync(token);
            ConnectionsOpened++;
            return client;
        }

        /// <summary>
        /// Parking appends with the current time, and the oldest entry (index 0) is evicted beyond
        /// MaximumIdle. With two idle, parking a third closes the oldest. The eviction runs outside
        /// the lock and is not awaited.
        /// </summary>
        private void Park(AsyncFtpClient client)
        {
            AsyncFtpClient? evicted = null;
            lock (_pool)
            {
                _idle.Add((client, Stopwatch.GetTimestamp()));
                if (_idle.Count > MaximumIdle)
                {
                    evicted = _idle[0].Client;
                    _idle.RemoveAt(0);
                }
            }
            if (evicted is not null)
                _ = DisconnectQuietly(evicted);
        }

        /// <summary>A short command on a rented connection, without retry.</summary>
        private Task<T> Control<T>(Func<AsyncFtpClient, Task<T>> operation, string? path, CancellationToken token)
            => Use(operation, path, token);

        private Task Control(Func<AsyncFtpClient, Task> operation, string? path, CancellationToken token)
            => Use(async c => { await operation(c); return true; }, path, token);

        /// <summary>
        /// An upload or download: a failure marked transient is re-run after the
        /// <see cref="TransferRetryDelays"/> gaps.
        /// </summary>
        private async Task<T> Transfer<T>(Func<AsyncFtpClient, Task<T>> operation, string? path, CancellationToken token)
        {
            // There are four attempts at most, with waits of 0.7, 2 and 4 seconds between them.
            // Each attempt goes through Use again, so it may run on a different connection.
            var attempt = 0;
            while (true)
            {
                try
                {
                    return await Use(operation, path, token);
                }
                catch (SftpException e) when (attempt < TransferRetryDelays.Length && !token.IsCancellationRequested
                                              && e.Data.Contains(TransientKey))
                {
                    TransferRetries++;
                    await Task.Delay(TransferRetryDelays[attempt], token);
                }
                attempt++;
            }
        }

        private static readonly TimeSpan[] TransferRetryDelays =
            [TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];

        /// <summary>
        /// One FluentFTP call on a rented connection. Errors are translated to
        /// <see cref="SftpException"/>; a connection left usable goes back to the pool, any
        /// other is closed.
        /// </summary>
        private async Task<T> Use<T>(Func<AsyncFtpClient, Task<T>> operation, string? path, CancellationToken token)
        {
            if (_closed)
                throw new SftpClosedException("", sftp: false);
            // A slot is taken before renting and released in the finally. If the wait itself is
            // cancelled, no slot was taken and none is released.
            await _slots.WaitAsync(token);
            AsyncFtpClient? client = null;
            var healthy = false;
            try
            {
                try
                {
                    client = await RentAsync(token);
                    var leased = client;
                    var result = await Task.Run(() => operation(leased), token);
                    healthy = true;
                    return result;
                }
                catch (Exception e)
                {
                    // A negative reply leaves the control dialogue synchronized and the
                    // connection open, so it comes back to the pool like a success.
                    healthy = e is FtpCommandException || e.Data.Contains(CleanKey);
                    // These pass through untranslated and carry no TransientKey, so Transfer does
                    // not retry them. A cancellation by the caller's own token propagates as
                    // itself.
                    if (e is SftpException or FileTooLargeException
                        || e is OperationCanceledException && token.IsCancellationRequested)
                        throw;
                    // A size overflow wrapped by FluentFTP's transfer code is thrown as itself.
                    for (var x = e.InnerException; x is not null; x = x.InnerException)
                        if (x is FileTooLargeException too)
                            throw too;
                    var translated = Translate(e, path);
                    // Transience is judged on the original exception chain, not on the
                    // translation.
                    if (IsTransient(e))
                        translated.Data[TransientKey] = true;
                    throw translated;
                }
            }
            finally
            {
                if (client is not null)
                {
                    // A connection is parked only when the call left it healthy, the client is
                    // still open, the socket is connected and it is not worn out. Once
                    // DisposeAsync has emptied the pool, connections still in use are closed here
                    // on return instead of being parked.
                    if (healthy && !_closed && client.IsConnected && !IsWornOut(client))
                        Park(client);
                    else
                        await DisconnectQuietly(client);
                }
                _slots.Release();
            }
        }

        /// <summary>A connection close to its TLS session budget is closed instead of parked.</summary>
        private static bool IsWornOut(AsyncFtpClient client) =>
            client is CappedFtpClient capped && capped.NearSessionLimit(60);

        /// <summary>QUIT within three seconds where possible, then dispose.</summary>
        private static async Task DisconnectQuietly(AsyncFtpClient client)
        {
            try
            {
                // QUIT gets three seconds. Dispose follows whether or not it succeeded, for the
                // swallowed failure types.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await client.Disconnect(cts.Token);
            }
            catch (Exception e) when (e is FtpException or IOException or SocketException
                                      or OperationCanceledException or TimeoutException
                                      or ObjectDisposedException) { }
            client.Dispose();
        }

        /// <summary>Closes the client and every idle connection.</summary>
        public async ValueTask DisposeAsync()
        {
            // The flag is set first so that calls returning during the disconnects close their
            // connections instead of parking them.
            _closed = true;
            List<(AsyncFtpClient Client, long IdleSince)> idle;
            lock (_pool)
            {
                // The pool is copied under the lock and disconnected outside it, because the lock
                // cannot be held across awaits.
                idle = [.. _idle];
                _idle.Clear();
            }
            foreach (var (client, _) in idle)
                await DisconnectQuietly(client);
        }

        /// <summary>
        /// Server text made fit for a single-line message: control characters become spaces,
        /// trimmed, at most 300 characters.
        /// </summary>
        internal static string Clean(string? text)
        {
            // Example: "a\r\nb" becomes "a  b". The result is trimmed and then cut to 300
            // characters.
            var cleaned = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            cleaned = cleaned.Trim();
            return cleaned.Length <= 300 ? cleaned : cleaned[..300];
        }

        internal SftpException Translate(Exception e, string? path)
        {
            if (e is SftpException already)
                return already;
            // The chain is walked from the outermost exception, and the first match decides. TLS
            // failures are checked before the switch.
            for (var x = e; x is not null; x = x.InnerException)
            {
                if (x is FtpSecurityNotAvailableException or AuthenticationException)
                    return new SftpClosedException(Localization.L.T("connexion chiffrée impossible (certificat ou protocole non accepté par le serveur)"), sftp: false);
                switch (x)
                {
                    // The server refuses the username/password: retrying with the same
                    // credentials cannot succeed.
                    case FtpAuthenticationException:
                        return new SftpStatusException(SftpStatus.Failure, LoginRefused, null);
                    case FtpCommandException c:
                        return Command(c.CompletionCode, c.Message, path);
                    case FtpSanitizeException:
                        return new SftpStatusException(SftpStatus.Failure, Localization.L.T("nom de fichier invalide"), path);
                    case SocketException s:
                        return s.SocketErrorCode switch
                        {
                            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                                => new SftpClosedException(Localization.L.T("hôte introuvable"), false),
                            SocketError.ConnectionRefused
                                => new SftpClosedException(Localization.L.T("connexion refusée (le serveur FTP est-il lancé, le port est-il bon ?)"), false),
                            SocketError.TimedOut => new SftpClosedException(Localization.L.T("le serveur ne répond pas"), false),
                            _ => new SftpClosedException(Clean(s.Message), false),
                        };
                    case TimeoutException or OperationCanceledException:
                        return new SftpClosedException(Localization.L.T("le serveur ne répond pas"), false);
                }
            }
            // This is reached only when no exception in the chain matched. A refused certificate
            // then explains the failure better than the raw message.
            if (_certificateRefused)
                return new SftpClosedException(Localization.L.T("connexion chiffrée impossible (certificat ou protocole non accepté par le serveur)"), false);
            return new SftpStatusException(SftpStatus.Failure, Clean(e.Message), path);
        }

        /// <summary>
        /// A server's negative reply as an <see cref="SftpStatusException"/>, marked as leaving
        /// the control connection usable.
        /// </summary>
        internal static SftpStatusException Command(string? code, string? message, string? path)
        {
            var status = Negative(code, message, path);
            // CleanKey lets Use park the connection after this failure.
            status.Data[CleanKey] = true;
            return status;
        }

        private static SftpStatusException Negative(string? code, string? message, string? path)
        {
            var detail = Clean(message);
            // 530 and 532 always mean refused credentials, whatever the text. The path is dropped.
            if (code is "530" or "532")
                return new SftpStatusException(SftpStatus.Failure, LoginRefused, null);
            var lower = detail.ToLowerInvariant();
            // The wording is checked before the 550 test, so a denial under any code becomes
            // PermissionDenied. "refus" matches French server text.
            if (lower.Contains("permission") || lower.Contains("denied") || lower.Contains("not allowed")
                || lower.Contains("refus"))
                return new SftpStatusException(SftpStatus.PermissionDenied, "", path);
            // Only a 550 worded as not-found becomes NoSuchFile. Any other 550 stays a Failure
            // with the server's text.
            if (code == "550" && (lower.Contains("no such") || lower.Contains("not found")
                                  || lower.Contains("not exist") || lower.Contains("introuvable")))
                return new SftpStatusException(SftpStatus.NoSuchFile, "", path);
            return new SftpStatusException(SftpStatus.Failure, detail.Length == 0 ? Localization.L.T("refusé par le serveur") : detail, path);
        }

        /// <summary>
        /// Refuses credentials holding a control character or line break before any protocol
        /// work: they would break the command line they travel on.
        /// </summary>
        public static void CheckCredentials(FtpLogin login)
        {
            if (Sessions.SessionSafety.HasControlCharacter(login.Username)
                || Sessions.SessionSafety.HasControlCharacter(login.Password))
                throw new SftpStatusException(SftpStatus.Failure,
                    Localization.L.T("identifiants FTP invalides (caractère de contrôle ou saut de ligne)"), null);
        }

        /// <summary>
        /// Paths an FTP command line can carry: not empty, at most 4096 characters, and no CR,
        /// LF or NUL.
        /// </summary>
        private static bool IsSafePath(string path)
        {
            var len = path.Length;
            // Paths are pasted into command lines such as "DELE " + path. A CR, LF or NUL would
            // end or split the command.
            return len > 0 && len <= 4096 && !path.Any(c =>
                c == '\n' || c == '\r' || c == '\0');
        }

        private static string Checked(string path)
        {
            if (!IsSafePath(path))
                throw new SftpStatusException(SftpStatus.Failure,
                    Localization.L.T("nom de fichier invalide"), path.Length > 100 ? path[..100] : path);
            return SftpPath.Normalized(path);
        }

        private async Task Execute(string command, string? path, CancellationToken token)
        {
            var reply = await Control(c => c.Execute(command, token), path, token);
            if (!reply.Success)
                throw Command(reply.Code, reply.ErrorMessage is { Length: > 0 } error ? error : reply.Message, path);
        }

        public Task<string> RealPathAsync(string path, CancellationToken token = default)
        {
            // Paths are resolved locally, without a server round trip. Relative paths are joined
            // to the login directory.
            if (path is "." or "")
                return Task.FromResult(_home);
            return Task.FromResult(SftpPath.Normalized(path.StartsWith('/') ? path : SftpPath.Join(_home, path)));
        }

        /// <summary>The ftp URL of a remote path on this connection's host.</summary>
        public string SourceUrl(string remotePath)
            => RemoteFileTree.Url("ftp", _login.Host.Trim(), remotePath);

        /// <summary>How long a directory listing may take before it is abandoned.</summary>
        public static TimeSpan ListingTimeout { get; set; } = TimeSpan.FromMinutes(2);

        public async Task<SftpAttributes> StatAsync(string path, bool followLinks = true, CancellationToken token = default)
        {
            var normalized = Checked(path);
            // 0x41ED is directory 0x4000 combined with 0x1ED, which is mode 0755.
            if (normalized == "/")
                return new SftpAttributes(null, null, null, 0x41EDu, null, null);
            var name = SftpPath.Name(normalized);
            var parent = SftpPath.Parent(normalized);
            // A stat is a full listing of the parent directory, matched by exact ordinal name. The
            // root has no parent to list, so it is synthesized above.
            var entry = (await ListAsync(parent, token)).FirstOrDefault(e => e.Name == name)
                ?? throw new SftpStatusException(SftpStatus.NoSuchFile, "", path);
            return entry.Attributes;
        }

        public async Task<List<SftpEntry>> ListAsync(string path, CancellationToken token = default)
        {
            var normalized = Checked(path);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(ListingTimeout);
            var entries = Entries(await Control(async c =>
            {
                try
                {
                    // Every connection comes from OpenOnceAsync as a CappedFtpClient, so this cast
                    // holds for pooled connections.
                    return await ((CappedFtpClient)c).CappedListingAsync(normalized, MaximumEntries, deadline.Token);
                }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested && !token.IsCancellationRequested)
                {
                    // The listing's own deadline, not the caller's token.
                    throw new SftpStatusException(SftpStatus.Failure,
                        Localization.L.T("le serveur met trop de temps à envoyer la liste de ce dossier"), path);
                }
            }, path, token));
            // An empty listing, or one naming only the path itself, may mean the directory is gone.
            bool missing = normalized != "/"
                && (entries.Count == 0 || entries.Count == 1 && entries[0].Name == SftpPath.Name(normalized))
                && !await Control(c => c.DirectoryExists(normalized, token), path, token);
            if (missing)
                throw new SftpStatusException(SftpStatus.NoSuchFile, "", path);
            return entries;
        }

        /// <summary>
        /// FluentFTP items as this program's entries: unsafe names, "." and "..", names holding
        /// a line break and repeated names are dropped.
        /// </summary>
        internal static List<SftpEntry> Entries(IEnumerable<FtpListItem> items)
        {
            var result = new List<SftpEntry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                string name = item.Name ?? "";
                if (!SftpPath.IsSafeName(name) || name is "." or "..")
                    continue;
                if (name.Any(c => c is '\n' or '\r'))
                    continue;
                // The first of repeated names wins. The comparison is ordinal, so names differing
                // only in case are both kept.
                if (seen.Add(name))
                    result.Add(new SftpEntry(name, Clean(item.Input), Attributes(item)));
            }
            return result;
        }

        private static SftpAttributes Attributes(FtpListItem item)
        {
            // These are the POSIX file-type bits: 0x4000 directory, 0xA000 symbolic link and
            // 0x8000 regular file. Any other type counts as a regular file.
            uint kind = item.Type is FtpObjectType.Directory ? 0x4000u
                : item.Type is FtpObjectType.Link ? 0xA000u : 0x8000u;
            // The fallbacks are 0x1ED (0755) for directories and 0x1A4 (0644) for everything else.
            uint permission = item.Chmod > 0 && OctalDigits(item.Chmod) is { } m ? m
                : item.Type == FtpObjectType.Directory ? 0x1EDu : 0x1A4u;
            // Directories report no size, and a negative size means unknown.
            ulong? size = item.Type != FtpObjectType.Directory && item.Size >= 0 ? (ulong)item.Size : null;
            // The time is taken as UTC. Years up to 1970 and from 9999 give no time, and the
            // seconds are clamped to the uint range.
            uint? modified = item.Modified > DateTime.MinValue && item.Modified.Year is > 1970 and < 9999
                ? (uint?)Math.Clamp(new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc)).ToUnixTimeSeconds(), 0, uint.MaxValue)
                : null;
            return new SftpAttributes(size, null, null, kind | permission, null, modified);
        }

        /// <summary>
        /// A mode whose decimal digits are octal (755 for rwxr-xr-x) as its value; null when a
        /// digit is not octal or the number is out of range.
        /// </summary>
        internal static uint? OctalDigits(int chmod)
        {
            // This converts decimal digits as octal. For example 755 gives 7*64+5*8+5 = 493
            // (0x1ED), and 644 gives 420 (0x1A4). A digit 8 or 9 gives null, and 0 gives 0.
            if (chmod is < 0 or > 7777)
                return null;
            uint value = 0;
            uint factor = 1;
            for (var n = chmod; n > 0; n /= 10)
            {
                var digit = n % 10;
                if (digit > 7)
                    return null;
                value += (uint)digit * factor;
                factor *= 8;
            }
            return value;
        }

        public Task MakeDirectoryAsync(string path, uint mode = 0x1ED, CancellationToken token = default)
            => Execute("MKD " + Checked(path), path, token);

        public Task RemoveFileAsync(string path, CancellationToken token = default)
            => Execute("DELE " + Checked(path), path, token);

        public Task RemoveDirectoryAsync(string path, CancellationToken token = default)
            => Execute("RMD " + Checked(path), path, token);

        public async Task RenameAsync(string from, string to, CancellationToken token = default)
        {
            var source = Checked(from);
            var target = Checked(to);
            // RNFR and RNTO run in one Control call so the pair stays on one connection. A pooled
            // connection in between would lose the rename state.
            await Control(async c =>
            {
                var fr = await c.Execute("RNFR " + source, token);
                if (!fr.Success)
                    throw Command(fr.Code, fr.ErrorMessage is { Length: > 0 } e1 ? e1 : fr.Message, from);
                var nto = await c.Execute("RNTO " + target, token);
                if (!nto.Success)
                    throw Command(nto.Code, nto.ErrorMessage is { Length: > 0 } e2 ? e2 : nto.Message, from);
            }, from, token);
        }

        public Task SetPermissionsAsync(string path, uint mode, CancellationToken token = default)
            => Execute("SITE CHMOD " + Convert.ToString(mode & 0xFFFu, 8) + " " + Checked(path), path, token);

        public async Task CreateFileAsync(string path, uint mode = 0x1A4, CancellationToken token = default)
        {
            var normalized = Checked(path);
            if (await Sftp.RemoteFileTree.ExistsAsync(this, normalized, token))
                throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("existe déjà"), path);
            await Transfer(async c =>
            {
                // An empty upload creates a zero-byte file.
                var reply = await c.UploadBytes([], normalized, FtpRemoteExists.NoCheck, createRemoteDir: false, progress: null, token: token);
                if (reply != FtpStatus.Success)
                    throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("refusé par le serveur"), path);
                return true;
            }, path, token);
        }

        public async Task DownloadAsync(string remote, string local, IProgress<(ulong Transferred, ulong? Total)>? progress = null, string? sourceUrl = null, CancellationToken token = default)
        {
            var normalized = Checked(remote);
            ulong? total = null;
            // The size is looked up only when progress is reported. A failed stat leaves the total
            // unknown.
            if (progress is not null)
                try { total = (await StatAsync(normalized, true, token)).Size; }
                catch (SftpStatusException) { /* the transfer stands without a known total */ }
            var resume = false;
            try
            {
                await Transfer(async c =>
                {
                    // The first attempt overwrites any existing local file; Resume lets a retried
                    // attempt continue from the bytes already written to the local file.
                    var mode = resume ? FtpLocalExists.Resume : FtpLocalExists.Overwrite;
                    resume = true;
                    var reply = await c.DownloadFile(local, normalized, mode, FtpVerify.None, new Relay(progress, total), token);
                    if (reply != FtpStatus.Success)
                        throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("refusé par le serveur"), remote);
                    return true;
                }, remote, token);
            }
            catch
            {
                // No partial file is left behind.
                try { File.Delete(local); } catch (IOException) { }
                throw;
            }
            // Marked with the given source, or this connection's URL for the path.
            MarkOfTheWeb.Mark(local, sourceUrl ?? SourceUrl(normalized));
            // The final count, also for a zero-byte transfer.
            var transferred = (ulong)new FileInfo(local).Length;
            progress?.Report((transferred, total ?? transferred));
        }

        public async Task UploadAsync(string local, string remote, IProgress<(ulong Transferred, ulong? Total)>? progress = null, CancellationToken token = default)
        {
            var normalized = Checked(remote);
            var total = (ulong)new FileInfo(local).Length;
            // Every remote file this upload created, removed again if it fails.
            var written = new List<string>();
            string? consumed = null;
            try
            {
                await Transfer(async c =>
                {
                    // A new file is uploaded directly; an existing one is replaced through a
                    // temporary file, so a failed upload does not destroy it.
                    if (!await c.FileExists(normalized, token))
                    {
                        // The path is recorded before the upload starts, so a partial file from a
                        // failed upload is removed too.
                        written.Add(normalized);
                        var reply = await c.UploadFile(local, normalized, FtpRemoteExists.NoCheck, createRemoteDir: false, verifyOptions: FtpVerify.None, progress: new Relay(progress, total), token: token);
                        if (reply != FtpStatus.Success)
                            throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("refusé par le serveur"), remote);
                        return true;
                    }
                    // The temporary name is ".euk-", then 12 hex characters, then ".part". It sits
                    // in the target's directory, so the later rename stays within it.
                    var temp = SftpPath.Join(SftpPath.Parent(normalized), ".euk-" + Guid.NewGuid().ToString("N")[..12] + ".part");
                    written.Add(temp);
                    var first = await c.UploadFile(local, temp, FtpRemoteExists.NoCheck, createRemoteDir: false, verifyOptions: FtpVerify.None, progress: new Relay(progress, total), token: token);
                    if (first != FtpStatus.Success)
                        throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("refusé par le serveur"), remote);
                    await ReplaceAsync(c, temp, normalized, token);
                    // The temporary file no longer exists after the rename, so cleanup skips it.
                    consumed = temp;
                    return true;
                }, remote, token);
            }
            catch
            {
                await RemoveQuietlyAsync(written);
                throw;
            }
            // Leftovers of attempts that were retried.
            if (written.Count > 1)
                await RemoveQuietlyAsync(written.Where(path => path != normalized && path != consumed));
            progress?.Report((total, total));
        }

        /// <summary>Best effort within eight seconds; a failed removal leaves the file.</summary>
        private async Task RemoveQuietlyAsync(IEnumerable<string> paths)
        {
            // One eight-second limit covers all the removals together.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            foreach (var path in paths)
                try { await RemoveFileAsync(path, limit.Token); }
                catch (Exception e) when (e is SftpException or OperationCanceledException) { }
        }

        private static async Task ReplaceAsync(AsyncFtpClient c, string from, string to, CancellationToken token)
        {
            // A plain rename first; when the server refuses it, the target is moved aside.
            try
            {
                // The temporary file and the target are in the same directory, so a plain rename
                // is tried first. Only a refused status reply falls back to moving the target
                // aside, and other failures propagate.
                await Move(from, to, token);
                return;
            }
            catch (SftpStatusException) { }
            await RemoteFileTree.ReplaceByMovingAsideAsync(
                Move,
                async (path, ct) =>
                {
                    var reply = await c.Execute("DELE " + path, ct);
                    if (!reply.Success)
                        throw Command(reply.Code, reply.Message, path);
                },
                from, to, token);

            async Task Move(string source, string target, CancellationToken ct)
            {
                var first = await c.Execute("RNFR " + source, ct);
                if (!first.Success)
                    throw Command(first.Code, first.ErrorMessage is { Length: > 0 } e1 ? e1 : first.Message, source);
                var second = await c.Execute("RNTO " + target, ct);
                if (!second.Success)
                    throw Command(second.Code, second.ErrorMessage is { Length: > 0 } e2 ? e2 : second.Message, source);
            }
        }

        public async Task<(byte[] Content, SftpAttributes Attributes)> ReadFileAsync(string path, long limit, CancellationToken token = default)
        {
            var normalized = Checked(path);
            // The stat comes first, so a directory or a known oversize fails before any bytes are
            // transferred.
            var attributes = await StatAsync(normalized, token: token);
            if (attributes.IsDirectory)
                throw new SftpException(Localization.L.T("Ce n'est pas un fichier."));
            // For example, a limit of 1,000,000 with a listed size of 2,000,000 fails at once.
            // Sizes beyond long.MaxValue are reported as long.MaxValue.
            if (attributes.Size is { } size && size > (ulong)limit)
                throw new FileTooLargeException((long)Math.Min(size, long.MaxValue), limit);
            var buffer = new LimitedStream(limit);
            try
            {
                await Transfer(async c =>
                {
                    buffer.SetLength(0);
                    if (!await c.DownloadStream(buffer, normalized, token: token))
                        throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("refusé par le serveur"), path);
                    return true;
                }, path, token);
                return (buffer.ToArray(), attributes);
            }
            finally
            {
                buffer.Dispose();
            }
        }

        // The editor's save path.
        public async Task WriteFileAsync(string path, ReadOnlyMemory<byte> data, CancellationToken token = default)
        {
            var normalized = Checked(path);
            await Transfer(async c =>
            {
                // Overwrite replaces the remote file in place, and the data is copied into a new
                // array for the upload.
                var reply = await c.UploadBytes(data.ToArray(), normalized, FtpRemoteExists.Overwrite, createRemoteDir: false, progress: null, token: token);
                if (reply != FtpStatus.Success)
                    throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("refusé par le serveur"), path);
                return true;
            }, path, token);
        }

        /// <summary>Transfer progress relayed with a known total, or none.</summary>
        private sealed class Relay(IProgress<(ulong Transferred, ulong? Total)>? progress, ulong? total)
            : IProgress<FtpProgress>
        {
            /// <summary>
            /// A negative byte count is reported as zero.
            /// </summary>
            public void Report(FtpProgress value) => progress?.Report(
                ((ulong)Math.Max(0, value.TransferredBytes), total));
        }

        /// <summary>
        /// A MemoryStream that refuses writes past its limit and throws
        /// <see cref="FileTooLargeException"/> instead of truncating.
        /// </summary>
        private sealed class LimitedStream(long limit) : MemoryStream
        {
            public override void Write(byte[] buffer, int offset, int count)
            {
                // A write that lands exactly on the limit is allowed. With a limit of 10 and 8
                // bytes stored, writing 3 throws and stores nothing.
                if (Length + count > limit)
                    throw new FileTooLargeException(Length + count, limit);
                base.Write(buffer, offset, count);
            }

            public override void Write(ReadOnlySpan<byte> buffer)
            {
                if (Length + buffer.Length > limit)
                    throw new FileTooLargeException(Length + buffer.Length, limit);
                base.Write(buffer);
            }

            /// <summary>
            /// The async writes route through the checked Write, so the limit holds on that path
            /// too, and they complete synchronously.
            /// </summary>
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }

            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            {
                Write(buffer.Span);
                return ValueTask.CompletedTask;
            }
        }
    }
}
