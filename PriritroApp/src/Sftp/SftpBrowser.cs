using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using Priritro.Core.Editor;
using Priritro.Core.Localization;
using Priritro.Core.S3;
using Priritro.Core.Sessions;
using Priritro.Core.Sftp;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Priritro.App.Terminal;

namespace Priritro.App.Sftp;

/// One remote's browser. The SSH connection behind it may be lent by another component, such as the terminal
/// tab. A browser owns only its channel: it opens one and frees it.
///
/// It has the same lifecycle as a terminal tab: it connects, lays its own tab, and disposes.
public sealed class SftpBrowser : IAsyncDisposable
{
    /// Several transfers run at once: small files do not all wait behind a large one, and a transfer
    /// never blocks navigation.
    public const int MaxParallelTransfers = 4;

    /// Free space left untouched on the local disk when downloading a drag (256 MiB).
    private const ulong DiskMargin = 256UL * 1024 * 1024;

    private readonly Session _session;
    private readonly Func<CancellationToken, Task<(IRemoteFileClient Client, IAsyncDisposable Owner)>> _connector;
    private IRemoteFileClient? _client;
    private IAsyncDisposable? _owner;
    private readonly bool _sharesTerminalConnection;

    /// Whether the browser follows the terminal's current directory.
    private bool _followTerminal;

    /// Bumped at the start of every changing load. Each asynchronous load no longer applies its
    /// result as soon as a more recent navigation has begun.
    private int _generation;

    /// The prompt announces the directory the cursor arrived in. In follow mode, we observe it.
    public bool FollowTerminal
    {
        get => _followTerminal;
        set
        {
            // Setting the same value raises no event.
            if (_followTerminal == value) return;
            _followTerminal = value;
            FollowTerminalChanged?.Invoke();
        }
    }

    public Guid Id { get; } = Guid.NewGuid();

    public SftpBrowser(Session session, Func<AskPassExpectation> policy, SessionConnection? ssh = null,
        Func<Priritro.Core.Vault.SecretBuffer?>? password = null)
    {
        _session = session;
        ProtocolName = "SFTP";
        // The terminal's connection is shared only when one is passed in.
        _sharesTerminalConnection = ssh is not null;

        _connector = async token =>
        {
            Task<SftpTransport> OverSshExe() => SftpTransport.ConnectAsync(
                session,
                System.IO.Path.Combine(AppContext.BaseDirectory, "priritro-askpass.exe"),
                policy(),
                password,
                token);
            SftpTransport transport;
            try { transport = ssh is not null ? await SftpTransport.OpenAsync(ssh, token) : await OverSshExe(); }
            // The terminal's connection hands the session to ssh.exe (agent or X11 forwarding): so
            // does the browser.
            catch (SshFallbackException) when (ssh is not null) { transport = await OverSshExe(); }

            // The client gets the host without surrounding spaces.
            transport.Client.Host = session.Host.Trim();
            return (transport.Client, (IAsyncDisposable)transport);
        };
    }

    /// A standalone client, without any SSH connection to borrow: FTP is the first to arrive,
    /// but S3 and BackBlaze will use it just as well. It brings its own error messages.
    public SftpBrowser(Session session, string protocolName, Func<CancellationToken, Task<IRemoteFileClient>> connector)
    {
        _session = session;
        ProtocolName = protocolName;
        _connector = async token =>
        {
            var client = await connector(token);
            return (client, (IAsyncDisposable)client);
        };
    }

    /// What appears in place of "SFTP": FTP for that protocol.
    public string ProtocolName { get; }

    /// FTP protocol: no permissions or ownership to edit.
    public bool IsFtp => ProtocolName == "FTP";

    /// S3: an object or a bucket, not a Unix file.
    public bool IsObjectStorage => ProtocolName == "S3";

    /// Whether this client exposes Unix permissions. Object storage has no owner/group model.
    public bool SupportsPermissions => !IsObjectStorage;

    /// FTP and S3 clients have nothing in common with a Unix connection; they cannot act as a terminal directory.
    public bool IsStandalone => IsFtp || IsObjectStorage;
    public event Action? FollowTerminalChanged;
    public State Status { get; private set; } = State.Idle;
    public string? Error { get; private set; }
    public string Host => _session.Host;

    /// The SFTP client when it rides on the terminal's own SSH connection.
    internal SftpClient? ProcClient => _sharesTerminalConnection ? _client as SftpClient : null;
    internal Tmds.Ssh.RemoteProcess? Channel => (_owner as SftpTransport)?.Channel;
    public bool TerminalFollowUnavailable { get; private set; }
    public void SetTerminalFollowUnavailable(bool unavailable) => TerminalFollowUnavailable = unavailable;

    public string Path { get; private set; } = "";
    public string Home { get; private set; } = "";
    public long LastListMilliseconds { get; private set; }
    public long LastSortMilliseconds { get; private set; }
    public List<SftpEntry> Entries { get; private set; } = [];
    public bool CanGoBack => _back.Count > 0;
    public bool CanGoForward => _forward.Count > 0;
    public bool IsTransferring => Transfers.IsBusy;

    /// Why the last transfer failed, or that it was cancelled; null after a success.
    public string? LastTransferError { get; private set; }

    /// Whether hidden entries are shown.
    public bool ShowHidden { get; set; } = true;

    public event Action? Changed;

    private readonly Stack<string> _back = new();
    private readonly Stack<string> _forward = new();

    /// A burst of prompts collapses into two refreshes: one right away,
    /// the other once the gap is over (see <see cref="TerminalPromptShown(string)"/>).
    internal static readonly TimeSpan PromptRefreshEvery = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Starting far in the past makes the first prompt's gap negative, so it refreshes at once.
    /// Half of MinValue leaves room for Stopwatch.GetElapsedTime to subtract it from the current
    /// timestamp without overflowing.
    /// </summary>
    private long _lastPromptRefresh = long.MinValue / 2;
    private bool _promptRefreshQueued;

    // ------------------------------------------------------------------ connection & navigation

    /// Freeing the account means closing its channel, not stopping it. It runs again when reconnecting.
    private async Task ReleaseAsync()
    {
        // The fields are cleared before the await, so Client already throws while the owner is
        // being disposed.
        var owner = _owner;
        _owner = null;
        _client = null;
        if (owner is not null) await owner.DisposeAsync();
    }

    private string Explain(Exception e)
    {
        var message = ServerText.Clean(e.Message);

        // A standalone client has no terminal to accept a host key in: its own message stands.
        if (IsStandalone)
            return e is OperationCanceledException ? L.T("le serveur ne répond pas") : message;

        if (message.Contains("Host key verification failed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("No ED25519 host key is known", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("host key is known", StringComparison.OrdinalIgnoreCase))
            return L.T("La clé de ce serveur n'est pas encore connue : acceptez-la d'abord dans le terminal, puis réessayez.");

        // The connection budget ran out, most likely while authentication was still waiting.
        if (e is OperationCanceledException)
            return L.T("La connexion SFTP n'a pas été établie à temps (authentification en attente ?).");

        return message;
    }

    /// Opens the browser's connection, then lists the home folder. Nothing happens while it is
    /// connecting or once it is ready.
    public async Task ConnectAsync()
    {
        if (Status is State.Connecting or State.Ready) return;
        Status = State.Connecting;
        Error = null;
        Changed?.Invoke();
        try
        {
            await ReleaseAsync();
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            (_client, _owner) = await _connector(limit.Token);
            _client.Closed += ReportClosed;
            Home = await _client.RealPathAsync(".", limit.Token);
            Status = State.Ready;
        }
        catch (Exception e)
        {
            await ReleaseAsync();
            Status = State.Failed;
            Error = Explain(e);
            Changed?.Invoke();
            return;
        }
        await LoadAsync(Home, record: false);
    }

    /// The connection behind the browser has just closed.
    private void OnClosed(Exception e)
    {
        // Only a ready browser turns into a failed one.
        if (Status != State.Ready) return;
        // Only a ready browser turns failed. A close during connecting or after disposal changes
        // nothing.
        Status = State.Failed;
        Error = e.Message;
        Changed?.Invoke();
    }

    /// <summary>
    /// Any access after release or before a connection throws as a closed connection.
    /// </summary>
    private IRemoteFileClient Client => _client ?? throw new SftpClosedException("");
    internal IRemoteFileClient? RemoteClient => _client;

    /// Loads a directory, then records it in history. A newer navigation takes over from the previous
    /// one: the older result is dropped when it arrives.
    ///
    /// `quiet` is for a refresh that nobody asked for, notably one following the terminal. An error
    /// then does not overwrite the listing.
    private async Task LoadAsync(string path, bool record, bool quiet = false)
    {
        // Taken before any await. Every later check compares it to the field to tell whether a
        // newer load has started since.
        var mine = ++_generation;

        try
        {
            // Captured on the UI thread, so the background listing keeps using this client even if
            // it is released meanwhile.
            var client = Client;
            var (sorted, fetchedIn, sortedIn) = await Task.Run(async () =>
            {
                var clock = Stopwatch.StartNew();
                var raw = await client.ListAsync(path);
                var fetched = clock.ElapsedMilliseconds;
                clock.Restart();
                return (Sorted(raw), fetched, clock.ElapsedMilliseconds);
            });

            LastListMilliseconds = fetchedIn;
            if (mine != _generation) return; //< A newer navigation has begun: this listing no longer counts.

            // In object storage, a path that is an object's key lists as an empty folder. When a path
            // asked for by hand lists as nothing and names an object, say it is not a folder instead
            // of showing an empty one.
            var looksLikeAFile = !quiet && IsObjectStorage && sorted.Count == 0 && path != "/" && await IsFileAsync(path);
            if (looksLikeAFile)
                throw new SftpException(L.F("« %@ » n'est pas un dossier.", SftpPath.Name(path)));

            // What is shown is unchanged since the last refresh: keep it as is. Rebuilding the list would
            // also lose the selection, as it lives in the row itself.
            if (quiet && path == Path && Error is null && sorted.SequenceEqual(Entries))
            {
                LastSortMilliseconds = sortedIn;
                return;
            }

            // An empty Path means nothing has loaded yet, so the first load records no history.
            if (record && Path.Length > 0 && Path != path)
            {
                _back.Push(Path);
                _forward.Clear(); //< Navigating by hand severs the forward branch, as in any browser.
            }

            Path = path;
            Entries = sorted;
            LastSortMilliseconds = sortedIn;
            Error = null;
        }
        catch (SftpException e)
        {
            // Applies to the error path as well: a stale failure does not overwrite a newer
            // listing.
            if (mine != _generation) return;  //< A newer navigation has begun.
            if (quiet) return;                //< A refresh no one asked for does not overwrite the listing.

            // "No such file" for a path that is in fact a file: say it is not a folder.
            var missing = e is SftpStatusException { IsNoSuchFile: true };
            var looksLikeAFile = missing && await IsFileAsync(path);

            Error = looksLikeAFile
                ? L.F("« %@ » n'est pas un dossier.", SftpPath.Name(path))
                : e.Message;
        }

        Changed?.Invoke();
    }

    /// Whether the path names a file rather than a folder. A failed stat counts as no.
    private async Task<bool> IsFileAsync(string path)
    {
        try
        {
            var attributes = await Client.StatAsync(path, true);
            return !attributes.IsDirectory;
        }
        catch (SftpException)
        {
            return false;
        }
    }

    /// A catalogue's order: folders first, then files, by name (case insensitive,
    /// each run of digits compared as a whole number).
    internal static List<SftpEntry> Sorted(IEnumerable<SftpEntry> entries)
    {
        // NumericOrdering puts "file2" before "file10". OrderByDescending on the bool puts folders
        // (true) first.
        var cultural = StringComparer.Create(CultureInfo.CurrentCulture,
            CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
        return entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, cultural).ToList();
    }

    /// The terminal has just announced a directory: we only go there if asked to follow it, and
    /// if we are not already there - otherwise, every prompt would produce a listing.
    public void TerminalDirectoryChanged(string directory)
    {
        // Comparable is applied to both sides, so two spellings of the same directory do not
        // trigger a listing.
        if (!FollowTerminal || Status != State.Ready || _client is null ||
            TerminalDirectory.Comparable(directory) == TerminalDirectory.Comparable(Path))
            return;

        // `quiet`: moving along with the terminal is not an alert.
        _ = LoadAsync(directory, record: true, quiet: true);
    }

    /// A prompt means a command has finished, and it may have changed the folder's contents without
    /// changing directory. Prompts come in bursts, so at most one refresh runs every
    /// <see cref="PromptRefreshEvery"/>, and the last prompt is caught up afterwards.
    public void TerminalPromptShown(string directory)
    {
        if (!PromptRefreshWanted(directory)) return;

        // Time left before another prompt refresh may run. For example, if the last one ran 0.5 s
        // ago, the gap is 1.5 s. If it ran 3 s ago, the gap is negative and the refresh runs now.
        var gap = PromptRefreshEvery - Stopwatch.GetElapsedTime(_lastPromptRefresh);
        if (gap <= TimeSpan.Zero)
        {
            RefreshForPrompt();
            return;
        }

        // In the middle of a burst, the latest command is the one to catch up with, once the gap
        // has elapsed - otherwise the browser would stay one prompt behind.
        if (_promptRefreshQueued) return;
        _promptRefreshQueued = true;

        _ = Task.Delay(gap).ContinueWith(_ => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            _promptRefreshQueued = false;
            // State may have changed during the delay, so it is checked again on the UI thread
            // before refreshing.
            if (Status == State.Ready && FollowTerminal) RefreshForPrompt();
        }), TaskScheduler.Default);

        // Refreshes only while following, connected, idle in transfers, and still in the directory
        // the prompt announced.
        bool PromptRefreshWanted(string announced) =>
            FollowTerminal && Status == State.Ready && _client is not null &&
            !Transfers.IsBusy && //< A listing would wait behind the transfer anyway.
            TerminalDirectory.Comparable(announced) == TerminalDirectory.Comparable(Path);
    }

    private void RefreshForPrompt()
    {
        _lastPromptRefresh = Stopwatch.GetTimestamp();

        // `quiet` for the same reason as above: no alert for an automatic refresh.
        _ = LoadAsync(Path, record: false, quiet: true);
    }

    public Task OpenAsync(string path) => LoadAsync(Normalize(path), record: true);

    public Task OpenAsync(SftpEntry entry) => LoadAsync(SftpPath.Join(Path, entry.Name), record: true);

    public Task UpAsync() => LoadAsync(SftpPath.Parent(Path), record: true);

    public Task HomeAsync() => LoadAsync(Home, record: true);

    /// Reloads the current directory.
    public Task RefreshAsync() => LoadAsync(Path, record: false);

    public async Task BackAsync()
    {
        if (_back.Count == 0) return;
        _forward.Push(Path);
        await LoadAsync(_back.Pop(), record: false);
    }

    public async Task ForwardAsync()
    {
        if (_forward.Count == 0) return;
        _back.Push(Path);
        await LoadAsync(_forward.Pop(), record: false);
    }

    // ------------------------------------------------------------------ file operations

    private string Normalize(string typed) =>
        typed.Trim() switch
        {
            "" or "~" => Home,
            // In object storage, an s3:// address is the path itself, bucket first.
            var s when IsObjectStorage && s.StartsWith("s3://", StringComparison.OrdinalIgnoreCase)
                => SftpPath.Collapse(s["s3:/".Length..]),
            var s when s.StartsWith("~/", StringComparison.Ordinal) => SftpPath.Collapse(SftpPath.Join(Home, s[2..])),
            var s => SftpPath.Collapse(s.StartsWith('/') ? s : SftpPath.Join(Path, s))
        };

    /// Runs an operation that changes the remote tree off the UI thread, then reloads the listing.
    /// An error from the operation outlives a successful reload.
    private async Task Run(Func<Task> operation, bool refresh = true)
    {
        try { await Task.Run(operation); Error = null; }
        catch (SftpException e) { Error = e.Message; }
        catch (IOException e) { Error = SystemMessage.For(e); }
        catch (UnauthorizedAccessException e) { Error = SystemMessage.For(e); }

        // RefreshAsync clears Error when the listing succeeds, so the operation's error is kept
        // aside here.
        var operationError = Error;

        // Reload first, then notify: clearing Error before the reload would show a blank frame in between.
        if (refresh)
            await RefreshAsync();
        else
            Changed?.Invoke();

        // A successful reload clears Error: bring back the operation's own error.
        if (refresh && operationError is not null && Error is null)
        {
            Error = operationError;
            Changed?.Invoke();
        }
    }

    public Task MakeDirectoryAsync(string name) => Run(async () =>
    {
        var newName = CheckName(name);
        // Only the current listing is checked, by exact name. A name that has appeared on the
        // server since the listing is left to the server to refuse.
        if (Entries.Any(e => e.Name == newName)) throw new SftpConflictException(newName, Path);
        await Client.MakeDirectoryAsync(SftpPath.Join(Path, newName));
    });

    public Task CreateFileAsync(string name) => Run(async () =>
    {
        var newName = CheckName(name);
        if (Entries.Any(e => e.Name == newName)) throw new SftpConflictException(newName, Path);
        await Client.CreateFileAsync(SftpPath.Join(Path, newName));
    });

    public Task RenameAsync(SftpEntry entry, string name) => Run(async () =>
    {
        var newName = CheckName(name);
        var target = SftpPath.Join(Path, newName);

        // A name differing only by case may point to the same item on a case-insensitive server:
        // only a truly different name is checked on the server.
        var collides = Entries.Any(e => e.Name == newName && e.Name != entry.Name) ||
                       (!string.Equals(entry.Name, newName, StringComparison.OrdinalIgnoreCase)
                        && await RemoteFileTree.ExistsAsync(Client, target));
        if (collides) throw new SftpConflictException(newName, Path);

        await Client.RenameAsync(SftpPath.Join(Path, entry.Name), target);
    });

    public Task DeleteAsync(IReadOnlyList<SftpEntry> entries)
    {
        // Client and directory are captured now. The browser may navigate or reconnect before the
        // queued job starts.
        var client = Client;
        var directory = Path;
        return Transfer(TransferKind.Delete, L.F("Suppression de %@", Names(entries)),
            async (token, report) => await RemoteFileTree.DeleteItemsAsync(client, entries, directory, token),
            immediate: true);
    }

    /// A name typed by the user, trimmed; "." and ".." and unsafe names are refused.
    private static string CheckName(string name)
    {
        var trimmed = name.Trim();
        // Beyond IsSafeName, "." and ".." are refused explicitly.
        if (!SftpPath.IsSafeName(trimmed) || trimmed is "." or "..")
            throw new SftpException(L.F("Nom refusé : %@", name));
        return trimmed;
    }

    // ------------------------------------------------------------------ transfers

    /// Asks the user how to resolve an upload conflict; set by the view.
    public Func<UploadConflict, bool, CancellationToken, Task<(UploadConflictChoice Choice, bool All)>>? AskConflict { get; set; }

    /// Uploads local files or folders into `remoteDirectory` (the current directory by default).
    /// The target is captured now: the browser may navigate before the transfer has actually started.
    public Task UploadAsync(IReadOnlyList<string> localPaths, string? remoteDirectory = null)
    {
        var target = remoteDirectory ?? Path;

        // The bucket level is not a place to write: S3 refuses it. The message tells the user
        // why nothing happened.
        if (IsObjectStorage && SftpPath.Normalized(target) == "/")
        {
            Error = L.T("Ouvrez d'abord un bucket : la racine ne contient que des buckets, on ne peut pas y envoyer de fichiers.");
            Changed?.Invoke();
            return Task.CompletedTask;
        }

        // A single folder also counts as a batch, since it may hold many conflicts.
        var batch = localPaths.Count > 1 || localPaths.Any(Directory.Exists);
        var client = Client;
        var resolver = ConflictResolver(batch);

        return Transfer(TransferKind.Upload, LocalNames(localPaths), async (token, report) =>
            await RemoteFileTree.UploadItemsAsync(client, localPaths, target, report, resolver, token),
            refresh: true);
    }

    /// <summary>
    /// Trailing separators are trimmed first, so "C:\dir\" is named "dir" and not "".
    /// </summary>
    private static string LocalNames(IReadOnlyList<string> paths) =>
        paths.Count == 1 ? System.IO.Path.GetFileName(paths[0].TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)) : L.F("%lld éléments", paths.Count);

    /// An answer given "for all" serves the rest of the batch; a remembered Replace is asked again
    /// where the conflict cannot be replaced. Without AskConflict, there is no resolver.
    private UploadConflictResolver? ConflictResolver(bool batch)
    {
        if (AskConflict is not { } ask) return null;

        // One decision serves for the whole batch, and an upload may run several workers: only one may ask.
        var gate = _conflictGate;
        UploadConflictChoice? remembered = null;

        return async (conflict, token) =>
        {
            await gate.WaitAsync(token);
            try
            {
                // A remembered Replace is skipped where this conflict cannot be replaced, and the
                // user is asked again. Any other remembered choice is reused as is.
                if (remembered is { } choice && (choice != UploadConflictChoice.Replace || conflict.CanReplace))
                    return choice;

                var (picked, all) = await ask(conflict, batch, token);
                // KeepBoth is never remembered, even with "for all", so each later conflict asks
                // again.
                if (all && picked != UploadConflictChoice.KeepBoth) remembered = picked;
                return picked;
            }
            finally { gate.Release(); }
        };
    }

    /// Downloads `entries` into `localDirectory`; returns the local paths written.
    public async Task<List<string>> DownloadAsync(IReadOnlyList<SftpEntry> entries, string localDirectory)
    {
        var done = new List<string>();
        // Captured before queuing for the same reason as in DeleteAsync.
        var client = Client;
        var directory = Path;

        await Transfer(TransferKind.Download, Names(entries), async (token, report) =>
            await RemoteFileTree.DownloadItemsAsync(client, entries, directory, localDirectory, report,
                client.SourceUrl, token, done), refresh: false);

        return done;
    }

    /// Stops every pending or running transfer.
    public void CancelTransfer() => Transfers.CancelAll();
    public void CancelTransfer(Guid id) => Transfers.Cancel(id);

    /// At the root of object storage, the listing is the buckets.
    public bool IsBucketList => IsObjectStorage && Path == "/";

    /// This browser's transfers, run a few at a time.
    public TransferQueue Transfers { get; } = new(MaxParallelTransfers, null, true, DescribeTransferError);

    /// The message shown for a failed transfer.
    private static string DescribeTransferError(Exception e) =>
        e is SftpException ? e.Message :
        e is IOException or UnauthorizedAccessException ? SystemMessage.For(e) :
        e.Message;

    /// Enqueues a job and waits for it. The outcome lands in LastTransferError, then the listing is
    /// refreshed when asked for.
    ///
    /// `total` announces the expected amount, when it is known beforehand.
    private async Task<TransferItem> Transfer(
        TransferKind kind, string title, Func<CancellationToken, TransferItem, Task> work,
        bool refresh = true, ulong? total = null, bool immediate = false)
    {
        // The queue passes the item first and the token second; the lambda swaps them into work's
        // order.
        var item = Transfers.Enqueue(kind, title,
            (it, token) => work(token, it), immediate, total);

        await item.Completion;
        // With several transfers running, this holds the outcome of whichever finished last.
        LastTransferError = item.State switch
        {
            TransferState.Failed => item.Error,
            TransferState.Cancelled => L.T("Transfert annulé."),
            _ => null
        };

        if (refresh && Status == State.Ready)
            await RefreshAsync();
        else
            Changed?.Invoke();

        return item;
    }

    private static void PostToUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, action);

    /// A size in binary units, for display.
    public static string FormatSize(ulong? bytes)
    {
        if (bytes is not { } count) return "";
        // Below 1024 the count is shown exactly, in bytes.
        if (count < 1024) return L.F("%lld octets", (long)count);

        string[] units = ["Ko", "Mo", "Go", "To"];
        double scaled = count;
        int unit = -1;
        // The unit starts at -1 because the first division moves into Ko. For example, 1536 gives
        // 1.5 Ko. Beyond To, the number keeps growing: 5 PiB shows as 5120 To.
        while (scaled >= 1024 && unit < units.Length - 1) { scaled /= 1024; unit++; }

        // "0.#" shows at most one decimal, and none when it is zero, in the current culture.
        return string.Create(CultureInfo.CurrentCulture, $"{scaled:0.#} {L.T(units[unit])}");
    }

    /// The current user's Downloads folder. Not `Environment.SpecialFolder.UserProfile` concatenated with a hardcoded "Downloads": that is
    /// wrong as soon as the folder has been moved or redirected to a file server.
    ///
    /// There is no `Environment.SpecialFolder.Downloads`: we ask the shell, and fall back on the profile folder.
    public static string DownloadsFolder()
    {
        // A nonzero HRESULT means the shell gave no path; the profile-based folder is used
        // instead.
        if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var wide) != 0)
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        // The shell allocates the string with CoTaskMem. It is copied into a managed string and
        // then freed.
        try { return Marshal.PtrToStringUni(wide)!; }
        finally { Marshal.FreeCoTaskMem(wide); }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    public async ValueTask DisposeAsync()
    {
        // Transfers and the prefetch are cancelled before the client is released, so they stop
        // instead of failing on a closed client.
        Transfers.CancelAll();
        CancelPrefetch();
        await ReleaseAsync();
        Status = State.Idle;
    }

    /// <summary>
    /// Null unless the browser is ready and its client is still open.
    /// </summary>
    public IRemoteFileClient? EditorClient => Status == State.Ready && _client is { IsOpen: true } client ? client : null;

    /// The title of the session this browser belongs to.
    public string SessionTitle => _session.TabTitle;

    public Guid SessionId => _session.Id;

    /// Downloads the file to provide it to the editor. Returns `false` when the download did not
    /// complete or left no local file.
    public async Task<bool> DownloadForOpeningAsync(string remote, string local, string name)
    {
        var done = false;
        // Computed when the job is enqueued. If no client is open at that point, the URL is null.
        var baseUrl = _client?.SourceUrl(remote);
        await Transfer(TransferKind.Download, name, async (token, report) =>
        {
            await Client.DownloadAsync(remote, local, report, baseUrl, token);
            done = true;
        }, refresh: false);
        // A download that claims success but left no file still counts as failed.
        return done && File.Exists(local);
    }

    /// Sends `local` back to `remote` after the editor has saved it.
    public async Task<bool> ResendAsync(string local, string remote, string name)
    {
        var done = false;
        // The file is read whole into memory: above 1 GB it is refused.
        await Transfer(TransferKind.Upload, L.F("%@ (modifié)", name), async (token, report) =>
        {
            var size = new FileInfo(local).Length;
            // 1_073_741_824 bytes is 1 GiB.
            if (size > 1_073_741_824) throw new FileTooLargeException(size, 1_073_741_824);

            var data = await File.ReadAllBytesAsync(local, token);
            await Client.WriteFileAsync(remote, data, token);
            // Progress is reported once, at the end, as complete.
            report.Report(((ulong)data.Length, (ulong)data.Length));
            done = true;
        }, refresh: false);
        return done;
    }

    // ------------------------------------------------------------------ display helpers

    /// An entry's full path for display, as an s3:/ address in object storage.
    public string DisplayPath(SftpEntry entry)
    {
        var joined = SftpPath.Join(Path, entry.Name);
        return IsObjectStorage ? "s3:/" + joined : joined;
    }

    public string DisplayCurrentPath => IsObjectStorage ? "s3:/" + Path : Path;

    /// A time-limited link to download an object without logging in; null for folders and
    /// clients other than S3.
    public string? PresignedUrl(SftpEntry entry, int expires)
    {
        if (_client is not S3Client s3 || entry.IsDirectory) return null;
        try { return s3.PresignedUrl(SftpPath.Join(Path, entry.Name), expires); }
        catch (SftpException) { return null; }
    }

    /// Applies permissions to the items, down the tree as far as `scope` says.
    public Task SetPermissionsAsync(IReadOnlyList<SftpEntry> items, uint mode, Core.Sftp.PermissionScope scope)
    {
        // Object storage has no permissions, and an empty selection queues nothing.
        if (!SupportsPermissions || items.Count == 0) return Task.CompletedTask;
        var source = Path;
        var description = items.Count == 1 ? L.F("Droits de %@", items[0].Name) : L.F("Droits de %lld éléments", items.Count);

        return Transfer(TransferKind.Permissions, description, async (token, _) =>
        {
            foreach (var item in items)
                await RemotePermissions.ApplyPermissionsAsync(Client, item, source, mode, scope, 0, token);
        }, immediate: true);
    }

    /// Moves by renaming on the server: no data passes through the client. A failure on one item
    /// does not stop the others; the first one is reported at the end.
    public Task MoveAsync(IReadOnlyList<SftpEntry> items, string source, string target)
    {
        var names = new List<string>();
        names.AddRange(items.Select(e => e.Name));

        // A move into itself or onto its own place: nothing to do.
        if (!SftpTree.CanTransfer(names, source, target)) return Task.CompletedTask;

        var client = Client;
        return Transfer(TransferKind.Move, L.F("Déplacement de %@", Names(items)), async (token, _) =>
        {
            SftpException? first = null;

            foreach (var entry in items)
            {
                var from = SftpPath.Join(source, entry.Name);
                var to = SftpPath.Join(target, entry.Name);

                try
                {
                    // An existing target is reported as a conflict instead of being handed to the
                    // server's rename.
                    if (await RemoteFileTree.ExistsAsync(client, to, token))
                        throw new SftpConflictException(entry.Name, target);

                    await client.RenameAsync(from, to, token);
                }
                catch (SftpException e)
                {
                    // Only the first failure is kept. The remaining items are still attempted.
                    first ??= e;
                }
            }

            if (first is not null) throw first;
        }, immediate: true);
    }

    /// Copies through the client: each file is downloaded then uploaded again, so the progress
    /// counts twice its size.
    public Task CopyAsync(IReadOnlyList<SftpEntry> items, string source, string target)
    {
        // Copying into the same folder is allowed even though CanTransfer would refuse it. Each
        // copy gets a fresh name instead.
        var sameFolder = SftpTree.Normalized(source) == SftpTree.Normalized(target);

        // Nothing to copy, or a copy into itself: nothing begins.
        if (items.Count == 0 || (!sameFolder && !SftpTree.CanTransfer(items.Select(e => e.Name).ToList(), source, target)))
            return Task.CompletedTask;

        // Files only: the total is known beforehand.
        ulong? total = items.All(e => !e.IsDirectory)
            ? 2UL * (ulong)items.Sum(e => (decimal)(e.Attributes.Size ?? 0))
            : null;

        var client = Client;
        return Transfer(TransferKind.Copy, L.F("Copie de %@", Names(items)), async (token, report) =>
        {
            // Copying into the same folder needs a free name for each copy.
            var taken = sameFolder
                ? (await client.ListAsync(target, token)).Select(f => f.Name).ToHashSet(StringComparer.Ordinal)
                : [];

            var scratch = TransferStaging.Default.Create("copie");
            try
            {
                foreach (var item in items)
                {
                    var name = sameFolder ? SftpTree.CopyName(item.Name, taken) : item.Name;
                    // The chosen name is added so the next item in the same folder cannot pick it
                    // too.
                    taken.Add(name);

                    await SftpTree.CopyItemAsync(client, item, source,
                        SftpPath.Join(target, name), scratch, report, token);
                }
            }
            finally
            {
                // A staging folder that cannot be deleted does not replace the copy's own outcome.
                try { TransferStaging.Default.Delete(scratch); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }, total: total == 0 ? null : total);
    }

    private static string Names(IReadOnlyList<SftpEntry> items)
        => items.Count == 1 ? items[0].Name : L.F("%lld éléments", items.Count);

    // ------------------------------------------------------------------ clipboard

    /// Copies or cuts within this application. Cutting removes nothing: a move is only
    /// deferred to paste.
    public void CopyToClipboard(IReadOnlyList<SftpEntry> items, bool cut = false)
    {
        if (items.Count == 0 || Status != State.Ready) return;

        var source = Path;
        var data = new DataObject();
        data.SetText(string.Join("\r\n", items.Select(e => SftpPath.Join(source, e.Name))));

        // The paths go on the clipboard at once, tagged with a token that later steps check
        // to know the clipboard is still ours.
        var token = SftpClipboard.NewToken();
        // When the clipboard could not be taken, nothing is recorded and nothing is prefetched.
        if (!SftpClipboard.Publish(data, token)) return;

        SftpClipboard.Set(new(Id, source, items, cut, token));

        // A copy may be pasted into Explorer: download it in the background so that the files
        // are ready by then.
        if (!cut) PrefetchAsync(items, source, token);
    }

    /// Lets only one upload worker ask about a conflict at a time.
    private readonly SemaphoreSlim _conflictGate = new(1, 1);

    /// The background download for the clipboard; only one runs at a time.
    private CancellationTokenSource? _prefetch;

    private void CancelPrefetch()
    {
        _prefetch?.Cancel();
    }

    private async Task PrefetchAsync(IReadOnlyList<SftpEntry> items, string source, string token)
    {
        // Only one prefetch runs: a new copy cancels the previous one's download.
        _prefetch?.Cancel();
        using var cts = new CancellationTokenSource();
        _prefetch = cts;

        string? staging = null;
        var done = false;
        var paths = new List<string>();
        var client = Client;

        try
        {
            // The download is a queue item like any other; the files are published only once it has succeeded.
            var outcome = await Transfer(TransferKind.Download, L.F("%@ (pour coller dans l'Explorateur)", Names(items)),
                async (queueToken, report) =>
                {
                    // Either the queue's cancellation or a newer clipboard copy (through
                    // _prefetch) stops this download.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(queueToken, cts.Token);

                    // Measured first: more than 1 GB is not held for the clipboard.
                    var total = 0UL;
                    foreach (var entry in items)
                    {
                        var size = await SftpTree.TotalSizeAsync(client, entry, source, linked.Token);
                        // The addition saturates at ulong.MaxValue instead of wrapping around, so
                        // a huge tree still exceeds the limit.
                        total = ulong.MaxValue - total < size ? ulong.MaxValue : total + size;
                    }

                    if (total > 1_073_741_824 /* 1 Go */ )
                        throw new SftpException(L.T("Trop volumineux pour le presse-papiers (plus de 1 Go) : collez-le dans le SFTP, ou glissez-le vers le Bureau pour le télécharger."));

                    report.SetTotal(total);
                    staging = TransferStaging.Default.Create("presse-papiers");
                    // Besides the measured total, the bytes actually downloaded are capped at the
                    // same 1 GiB.
                    var budget = new ProgressBudget(1_073_741_824, linked, report);
                    paths.AddRange(await RemoteFileTree.DownloadItemsAsync(client, items, source,
                        staging, budget, client.SourceUrl, linked.Token));
                }, refresh: false);

            // The clipboard may have changed in the meantime.
            if (outcome.State != TransferState.Succeeded || !SftpClipboard.StillOurs(token) || paths.Count == 0) return;

            var data = new DataObject();
            var drop = new StringCollection();
            drop.AddRange([.. paths]);
            data.SetFileDropList(drop);
            data.SetText(string.Join("\r\n", items.Select(e => SftpPath.Join(source, e.Name))));
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy))); //< DROPEFFECT_COPY: Explorer copy, never move.

            // Publishing fails when the clipboard changed under us; the staged files are then removed.
            if (!SftpClipboard.Publish(data, token)) return;

            SftpClipboard.Set(new(Id, source, items, IsCut: false, token, staging));
            done = true;
        }
        finally
        {
            // A newer prefetch may already own the field; only this one's own source is cleared.
            if (_prefetch == cts) _prefetch = null;
            // Staged files are kept only once published on the clipboard.
            if (!done && staging is not null)
                try { TransferStaging.Default.Delete(staging); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public bool CanPaste => Status == State.Ready && (SftpClipboard.Current is not null || SftpClipboard.Files().Count > 0);

    /// Pastes what this application copied or cut, or files copied in Explorer, into the current
    /// directory. Returns `false` when there is nothing to paste.
    public async Task<bool> PasteAsync()
    {
        if (Status != State.Ready) return false;

        var content = SftpClipboard.Current;
        if (content is not null)
        {
            // From another browser: upload the files downloaded for the clipboard, once they are ready.
            if (content.BrowserId != Id)
            {
                if (SftpClipboard.Files() is { Count: > 0 } files) await UploadAsync(files);
                else
                {
                    Error = L.T("Les fichiers de l'autre serveur ne sont pas encore prêts (téléchargement en cours) ou sont trop gros pour le presse-papiers.");
                    Changed?.Invoke();
                }
                return true;
            }

            if (content.IsCut)
            {
                // Cleared before the move, so a second paste cannot move the same items again.
                SftpClipboard.Clear();
                await MoveAsync(content.Items, content.Directory, Path);
            }
            else await CopyAsync(content.Items, content.Directory, Path);

            return true;
        }

        // Files copied in Explorer: uploaded here.
        var pasted = SftpClipboard.Files();
        if (pasted is not { Count: > 0 }) return false;
        await UploadAsync(pasted);
        return true;
    }

    // ------------------------------------------------------------------ drag to Explorer

    /// Remote files dragged into an Explorer window: their contents do not exist locally.
    ///
    /// The transfer happens once the drop has been accepted, in <see cref="FulfillDragAsync"/>.
    /// Until then, the staging folder holds empty placeholders at the paths the items are offered under.
    public sealed record DragOut(Guid BrowserId, string Directory, IReadOnlyList<SftpEntry> Items,
        string Staging, IReadOnlyList<string> Paths)
    {
        /// Whether the drag is over this same browser.
        public bool OverSelf { get; set; }

        /// The last effect offered during the drag.
        public DragDropEffects LastEffect { get; set; }

        public bool Downloading { get; set; }
    }

    public DragOut PrepareDrag(IReadOnlyList<SftpEntry> items)
    {
        var directory = Path;
        // The drag's own staging folder. Only the placeholders go into it for now.
        var staging = TransferStaging.Default.Create("glisser");

        // Placeholders only: nothing is downloaded before the drop.
        var locals = new List<string>();
        foreach (var (entry, place) in items.Zip(SftpTree.PlannedLocalNames(items.Select(e => e.Name))))
        {
            var destination = System.IO.Path.Combine(staging, place);
            // A remote name that would resolve outside the staging folder is refused before
            // anything is written.
            if (!SftpPath.IsInside(staging, destination))
                throw new SftpException(L.F("Nom refusé : %@", entry.Name));

            // An empty folder or file, replaced by the real one once downloaded.
            if (entry.IsDirectory) Directory.CreateDirectory(destination);
            else File.WriteAllBytes(destination, []);
            locals.Add(destination);
        }

        return new(Id, directory, items, staging, locals);
    }

    public async Task<bool> FulfillDragAsync(DragOut drag)
    {
        var copied = false;
        var client = Client;

        await Transfer(TransferKind.Download, Names(drag.Items), async (token, report) =>
        {
            // Measure everything first: the disk must hold it all, with a margin.
            var total = 0UL;
            foreach (var entry in drag.Items)
            {
                var size = await SftpTree.TotalSizeAsync(client, entry, drag.Directory, token);
                // Saturating sum, as in the clipboard prefetch. A wrapped total could wrongly fit
                // the free space.
                total = ulong.MaxValue - total < size ? ulong.MaxValue : total + size;
            }

            // AvailableFreeSpace is a long; it is clamped at 0 before the unsigned cast.
            var free = (ulong)Math.Max(0L, new DriveInfo(drag.Staging).AvailableFreeSpace);
            // Space usable after keeping the margin. For example, 1 GiB free leaves 768 MiB.
            // Anything at or below 256 MiB free leaves 0.
            var room = free > DiskMargin ? free - DiskMargin : 0;

            if (total > room)
                throw new SftpException(L.F("Pas assez de place sur le disque pour télécharger %@ (%@ libres).",
                    FormatSize(total), FormatSize(free)));

            report.SetTotal(total);

            using var budgetCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The budget also caps what is actually written at the room computed above, through
            // its own cancellation source.
            var budget = new ProgressBudget(room, budgetCancel, report);

            // Each item downloads into its own scratch folder, then replaces its placeholder.
            for (var i = 0; i < drag.Items.Count; i++)
            {
                var entry = drag.Items[i];
                var place = drag.Paths[i];
                // The index keeps each item's scratch folder distinct within the staging folder.
                var part = System.IO.Path.Combine(drag.Staging, $".telechargement-{i}");
                Directory.CreateDirectory(part);

                try
                {
                    var brought = await RemoteFileTree.DownloadItemAsync(
                        client, entry, drag.Directory, part, budget, client.SourceUrl, 0, budgetCancel.Token);
                    // Nothing was brought for this item: its placeholder stays as it was.
                    if (brought is null) continue;

                    // Replacing the placeholder by the real item.
                    if (Directory.Exists(place)) Directory.Delete(place, true);
                    else if (File.Exists(place)) File.Delete(place);

                    if (Directory.Exists(brought)) Directory.Move(brought, place);
                    else File.Move(brought, place);
                }
                catch (OperationCanceledException) when (budget.Exceeded)
                {
                    // The budget ran out: the disk has no room left.
                    throw new SftpException(L.F("Pas assez de place sur le disque pour télécharger %@ (%@ libres).",
                        FormatSize(budget.Transferred), FormatSize(free)));
                }
                finally
                {
                    // The scratch folder goes, whatever happened.
                    try { Directory.Delete(part, true); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }

            // Reached only when every item went through without an exception.
            copied = true;
        }, refresh: false, immediate: true);

        return copied;
    }

    /// Deletes the drag's staging folder and its placeholders.
    public static void ForgetDrag(DragOut drag)
    {
        try { TransferStaging.Default.Delete(drag.Staging); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// The close is reported from the connection's side and handled on the UI thread.
    /// </summary>
    private void ReportClosed(Exception e) => Application.Current?.Dispatcher.BeginInvoke(() => OnClosed(e));

    // ------------------------------------------------------------------

    public enum State { Idle, Connecting, Ready, Failed }
}
