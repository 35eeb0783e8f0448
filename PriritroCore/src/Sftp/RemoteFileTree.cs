/*
 * Uploads, downloads and deletes whole trees through an IRemoteFileClient, and also builds URLs
 * and replaces a remote file by renaming. Each public tree operation creates a TreeRun that holds
 * the client, a semaphore sized from the client's ParallelTransfers and the progress sink.
 * Recursion goes through TreeRun.ForEach, which runs items in list order when the parallelism is 1
 * and through Parallel.ForEachAsync otherwise. Uploads share one UploadPlan that caches remote
 * listings per directory and settles name conflicts before any MakeDirectoryAsync or UploadAsync
 * call. Downloads fix each directory's local destinations before transferring, and each walk
 * bounds its depth by MaximumDepth.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Sftp;

/// <summary>Recursive upload/download/deletion of remote trees, common to SFTP and FTP.</summary>
public static class RemoteFileTree
{
    /// <summary>Maximum descent before aborting a tree considered malicious (cycle,
    ///  infinite recursion).</summary>
    public const int MaximumDepth = 64;

    #region URL

    /// <summary>`{scheme}://host/component/component`, path escaped per segment.
    ///  IPv6 hosts are bracketed.</summary>
    public static string Url(string scheme, string host, string remote)
    {
        var h = host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;
        var path = string.Join('/',
            remote.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        return scheme + "://" + h + "/" + path;
    }

    #endregion

    #region Uploads

    public static Task UploadItemAsync(this IRemoteFileClient client, string local,
        string remoteDirectory, IProgress<(ulong Done, ulong? Total)>? progress = null,
        CancellationToken token = default, UploadConflictResolver? onConflict = null) =>
        client.UploadItemsAsync(new[] { local }, remoteDirectory, progress, onConflict, token);

    /// <summary>
    /// Uses one TreeRun and one UploadPlan for every branch of the selection, so conflict
    /// decisions, cached listings and the parallelism gate span all the local items together.
    /// </summary>
    public static Task UploadItemsAsync(this IRemoteFileClient client, IReadOnlyList<string> locals,
        string remoteDirectory, IProgress<(ulong Done, ulong? Total)>? progress = null,
        UploadConflictResolver? onConflict = null, CancellationToken token = default)
    {
        var run = new TreeRun(client, progress);
        var plan = new UploadPlan(client, onConflict);
        // When the progress sink is also an ITransferObserver, local totals are counted on the
        // thread pool alongside the transfers, so the observer learns the planned file count and
        // byte sum without delaying the first upload.
        var scan = run.Observer is { } observer
            ? Task.Run(() =>
            {
                var (files, bytes) = ScanLocal(locals);
                observer.FilesPlanned(files, bytes);
            })
            : null;
        // Upload is a local async function so that the scan task, already started above, is
        // awaited in its finally block even when a transfer fails or is cancelled; the returned
        // task therefore never completes before the scan does.
        return Upload();
        async Task Upload()
        {
            try
            {
                await run.ForEach(locals, (local, token) =>
                    UploadTo(run, plan, local, remoteDirectory, 0, token), token);
            }
            finally
            {
                if (scan != null) await scan;
            }
        }
    }

    /// <summary>Scans (mode parallèle seulement) ; arbre bloqué -> décompte partiel.</summary>
    internal static (int Files, ulong Bytes) ScanLocal(IReadOnlyList<string> locals)
    {
        // The counters are captured by the local Scan function, so files in nested directories add
        // into the same totals.
        var files = 0;
        var bytes = 0UL;
        foreach (var path in locals)
        {
            try
            {
                // A path that is neither a directory nor a file adds nothing; an I/O or access
                // error on one root abandons only that root and keeps what was already counted.
                if (Directory.Exists(path)) Scan(new DirectoryInfo(path), 0);
                else if (File.Exists(path))
                {
                    files++;
                    bytes += (ulong)new FileInfo(path).Length;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return (files, bytes);

        void Scan(DirectoryInfo directory, int depth)
        {
            // The root itself is entered even if it is a reparse point, but nested reparse points
            // are not, and the depth cap is the same one UploadTo applies.
            if (depth >= MaximumDepth
                || depth > 0 && directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
            try
            {
                // The catch sits inside each recursive call, so an error while enumerating one
                // directory drops the rest of that directory but not its siblings.
                foreach (var entry in directory.EnumerateFileSystemInfos())
                    if (entry is DirectoryInfo subdir) Scan(subdir, depth + 1);
                    else if (entry is FileInfo file)
                    {
                        files++;
                        bytes += (ulong)file.Length;
                    }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Claims a remote name for local inside remoteDirectory through the plan, then creates the
    /// remote directory or uploads the file; for a directory it recurses into the children under
    /// the claimed name at depth + 1.
    /// </summary>
    private static async Task UploadTo(TreeRun run, UploadPlan plan, string local,
        string remoteDirectory, int depth, CancellationToken token)
    {
        // Trailing backslashes are trimmed so that "C:\photos\" yields "photos" rather than an
        // empty name.
        var leaf = Path.GetFileName(local.TrimEnd('\\'));
        if (Directory.Exists(local))
        {
            // A root directory that is a reparse point is still uploaded; a nested one, or
            // anything at the depth cap, is skipped without an error.
            if (depth >= MaximumDepth
                || depth > 0 && new DirectoryInfo(local).Attributes.HasFlag(
                    FileAttributes.ReparsePoint)) return;
            var (name, outcome) = await plan.ClaimAsync(remoteDirectory, leaf, true, token);
            var directory = SftpPath.Join(remoteDirectory, name);
            // For directories ClaimAsync returns only Merge or Fresh; Merge means the remote
            // directory already exists, so creation is skipped.
            if (outcome != UploadPlan.Outcome.Merge)
            {
                try
                {
                    await run.Client.MakeDirectoryAsync(directory, /* 0o755 */ 0b111_101_101, token);
                    // Recording the new directory as empty lets later claims inside it skip a
                    // remote listing.
                    plan.Created(directory);
                }
                catch (SftpStatusException)
                {
                    // A failed mkdir is tolerated only when the path stats as a directory
                    // afterwards, for example when it already existed and no resolver listed it;
                    // any other status error propagates.
                    if (!await IsDirectoryAsync(run.Client, directory, token)) throw;
                }
            }
            // Children in ordinal order: repeatable decisions.
            var children = Directory.EnumerateFileSystemEntries(local)
                .Order(StringComparer.Ordinal).ToList();
            await run.ForEach(children, (child, token) =>
                UploadTo(run, plan, child, directory, depth + 1, token), token);
        }
        else if (File.Exists(local))
        {
            // The outcome is not needed for files: Fresh and Replace both lead to the same
            // UploadAsync call on the claimed name.
            var (name, _) = await plan.ClaimAsync(remoteDirectory, leaf, false, token);
            // run.File holds one gate slot for the whole transfer, and ForFile gives this file its
            // own progress wrapper in parallel mode.
            await run.File(token => run.Client.UploadAsync(
                local, SftpPath.Join(remoteDirectory, name), run.ForFile(), token), token);
        }
    }

    private static async Task<bool> IsDirectoryAsync(IRemoteFileClient client, string path,
        CancellationToken token)
    {
        // Any status error answers false, which makes UploadTo rethrow its original mkdir error.
        try { return (await client.StatAsync(path, true, token)).IsDirectory; }
        catch (SftpStatusException) { return false; }
    }

    #endregion

    #region Downloads

    /// <summary>Downloads entry's tree into localDirectory; returns the path of its
    ///  root entry if it was downloaded.</summary>
    public static async Task<string?> DownloadItemAsync(this IRemoteFileClient client,
        SftpEntry entry, string remoteDirectory, string localDirectory,
        IProgress<(ulong Done, ulong? Total)>? progress = null,
        Func<string, string?>? sourceUrl = null, int depth = 0,
        CancellationToken token = default)
    {
        // The root destination is made unique in localDirectory, then rejected unless IsInside
        // accepts it; the same guard is applied to every child name further down.
        var target = SftpPath.UniqueLocalPath(localDirectory, entry.Name);
        if (!SftpPath.IsInside(localDirectory, target))
            throw new SftpException(L.F("Nom refusé : %@", entry.Name));
        // Each call creates its own TreeRun, so a caller that passes a nonzero depth does not
        // share the gate or the progress sum with any other call.
        var run = new TreeRun(client, progress);
        return await DownloadTo(run, entry, SftpPath.Join(remoteDirectory, entry.Name), target, sourceUrl, depth, token);
    }

    /// <summary>
    /// Creates the local directory and recurses into the remote listing, or transfers a single
    /// file. Returns target, or null when the depth cap, a nested directory symlink or a dangling
    /// nested symlink caused a skip.
    /// </summary>
    private static async Task<string?> DownloadTo(TreeRun run, SftpEntry entry, string remote,
        string target, Func<string, string?>? sourceUrl, int depth, CancellationToken token)
    {
        if (entry.IsDirectory)
        {
            // Returning null instead of throwing lets the parent continue with its other children;
            // a symlinked directory at depth 0 is still followed.
            if (depth >= MaximumDepth
                || depth > 0 && entry.Attributes.IsSymlink) return null;
            Directory.CreateDirectory(target);
            // Case-insensitive dedup: a server may give Readme and README, which
            // collide on Windows.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plan = new List<(SftpEntry Entry, string Target)>();
            foreach (var child in await run.Client.ListAsync(remote, token))
            {
                // All child destinations are fixed sequentially here, before the parallel ForEach,
                // so concurrent children never choose names against each other; which of two
                // colliding names keeps its plain form follows the server's listing order.
                var destination = Path.Combine(target, SftpPath.ReserveLocalName(taken, child.Name));
                // One refused child name aborts the whole directory before any of its children is
                // transferred.
                if (!SftpPath.IsInside(target, destination))
                    throw new SftpException(L.F("Nom refusé : %@", child.Name));
                plan.Add((child, destination));
            }
            // Observer only (parallel mode): listing already gives sizes server side.
            if (run.Observer is { } observer)
            {
                // Only files are counted, because each subdirectory reports its own children when
                // its listing is read; a size the server omits counts as 0, so the byte total is
                // then a lower bound.
                var files = 0;
                var bytes = 0UL;
                foreach (var (childEntry, _) in plan)
                    if (!childEntry.IsDirectory)
                    {
                        files++;
                        bytes += childEntry.Attributes.Size ?? 0;
                    }
                if (files > 0) observer.FilesPlanned(files, bytes);
            }
            await run.ForEach(plan, (item, token) => DownloadTo(run, item.Entry,
                SftpPath.Join(remote, item.Entry.Name), item.Target,
                sourceUrl, depth + 1, token), token);
        }
        else
        {
            // A file at the root plans itself; nested ones were planned by the
            // parent's listing.
            if (depth == 0) run.Observer?.FilesPlanned(1, entry.Attributes.Size ?? 0);
            // Only a missing-file status on a nested symlink is swallowed; the same error on the
            // root entry or on a regular file propagates to the caller.
            try
            {
                await run.File(token => run.Client.DownloadAsync(remote, target, run.ForFile(),
                    sourceUrl?.Invoke(remote), token), token);
            }
            // Dangling symlink below the root: skipped.
            catch (SftpStatusException e) when (e.IsNoSuchFile && depth > 0
                && entry.Attributes.IsSymlink) { return null; }
        }
        // A directory returns its target even when some of its children were skipped.
        return target;
    }

    /// <summary>
    /// Returns the root paths actually produced, in selection order, and adds each one to completed
    /// as soon as it finishes, so a caller still has partial results after a failure or a
    /// cancellation.
    /// </summary>
    public static async Task<List<string>> DownloadItemsAsync(this IRemoteFileClient client,
        IReadOnlyList<SftpEntry> entries, string remoteDirectory, string localDirectory,
        IProgress<(ulong Done, ulong? Total)>? progress = null,
        Func<string, string?>? sourceUrl = null, CancellationToken token = default,
        ICollection<string>? completed = null)
    {
        var run = new TreeRun(client, progress);
        // Unique destinations decided up front, so parallel transfers never
        // race over a target.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new List<(SftpEntry Entry, string Target)>();
        // Entries are reserved in selection order: with two entries named "a.txt", an existing
        // a.txt on disk and LocalName leaving the name as it is, the targets become "a (1).txt"
        // and "a (2).txt".
        foreach (var entry in entries)
        {
            // The entry's local basename, not the raw remote name.
            var name = Path.Combine(localDirectory, ReserveSelectionName(localDirectory, entry.Name, taken));
            if (!SftpPath.IsInside(localDirectory, name))
                throw new SftpException(L.F("Nom refusé : %@", entry.Name));
            targets.Add((entry, name));
        }
        // Null for skipped entries: dropped at the end.
        var roots = new string?[targets.Count];
        // Iterating over indices lets each worker write only its own slot of roots, so no lock is
        // needed and the results keep selection order whatever the completion order.
        await run.ForEach(Enumerable.Range(0, targets.Count).ToList(), async (i, token) =>
        {
            roots[i] = await DownloadTo(run, targets[i].Entry,
                SftpPath.Join(remoteDirectory, targets[i].Entry.Name), targets[i].Target,
                sourceUrl, 0, token);
            // completed is locked on itself because workers finish concurrently and the collection
            // belongs to the caller.
            if (completed != null && roots[i] is { } root)
                lock (completed) completed.Add(root);
        }, token);
        // OfType<string> drops the null slots left by skipped entries.
        return roots.OfType<string>().ToList();
    }

    /// <summary>A local name free on disk and in taken (which records it), numbered
    ///  before the extension.</summary>
    private static string ReserveSelectionName(string directory, string name,
        ISet<string> taken)
    {
        var basename = SftpPath.LocalName(name);
        var uniqueName = basename;
        var stem = Path.GetFileNameWithoutExtension(basename);
        var extension = Path.GetExtension(basename);
        // The disk checks run before taken.Add, so a candidate that exists on disk is never
        // recorded; only the first free candidate is added to taken.
        var n = 1;
        while (File.Exists(Path.Combine(directory, uniqueName))
            || Directory.Exists(Path.Combine(directory, uniqueName))
            || !taken.Add(uniqueName))
            uniqueName = $"{stem} ({n++}){extension}";
        return uniqueName;
    }

    #endregion

    #region Deletions

    /// <summary>depth: recursivity nesting (size guard shared with the walk).</summary>
    public static Task DeleteItemAsync(this IRemoteFileClient client, SftpEntry entry,
        string directory, int depth = 0, CancellationToken token = default) =>
        DeleteTo(new TreeRun(client, null), entry, directory, depth, token);

    /// <summary>
    /// Deletes a selection with one TreeRun and no progress, up to the client's parallel limit;
    /// failures propagate out of ForEach.
    /// </summary>
    public static Task DeleteItemsAsync(this IRemoteFileClient client,
        IReadOnlyList<SftpEntry> entries, string directory, CancellationToken token = default)
    {
        var run = new TreeRun(client, null);
        return run.ForEach(entries, (entry, token) =>
            DeleteTo(run, entry, directory, 0, token), token);
    }

    /// <summary>
    /// Children are deleted before their directory, because RemoveDirectoryAsync runs only after
    /// the recursive ForEach over the listing completes; a file is removed directly.
    /// </summary>
    private static async Task DeleteTo(TreeRun run, SftpEntry entry, string directory,
        int depth, CancellationToken token)
    {
        var path = SftpPath.Join(directory, entry.Name);
        if (entry.Attributes.IsDirectory)
        {
            // A client that deletes whole trees does it itself; otherwise walk the tree.
            if (run.Client is ITreeDeleting treeDeleting)
            {
                await treeDeleting.DeleteTreeAsync(path, token);
                return;
            }
            // Unlike uploads and downloads, deletion throws at the cap instead of skipping, so a
            // tree that was only partly walked is never reported as deleted.
            if (depth >= MaximumDepth) throw new SftpException(L.T("Arborescence trop profonde."));
            var children = await run.Client.ListAsync(path, token);
            await run.ForEach(children, (child, token) =>
                DeleteTo(run, child, path, depth + 1, token), token);
            // Only the removals take a gate slot; the listing and the recursion do not, so a
            // directory never holds a slot while it waits for its children.
            await run.Leaf(token => run.Client.RemoveDirectoryAsync(path, token), token);
        }
        else
        {
            await run.Leaf(token => run.Client.RemoveFileAsync(path, token), token);
        }
    }

    #endregion

    #region Atomic replacement

    /// <summary>rename doesn't overwrite anywhere (SFTP: no flag): destination
    ///  moved aside, source then to destination; the old one removed afterwards.
    ///  destination absent: a single rename.</summary>
    public static async Task ReplaceByMovingAsideAsync(
        Func<string, string, CancellationToken, Task> rename,
        Func<string, CancellationToken, Task> remove,
        string from, string to, CancellationToken token)
    {
        // Hidden, 12 lowercase hex characters: a name doesn't collide.
        var aside = SftpPath.Join(SftpPath.Parent(to), ".euk-"
            + Guid.NewGuid().ToString("N")[..12] + ".old");
        // moved records whether the old destination now sits at aside, which decides both the
        // rollback and the final cleanup.
        var moved = false;
        try
        {
            // A missing destination is the single-rename case: the error is swallowed and moved
            // stays false; any other failure propagates before the source is touched.
            await rename(to, aside, token);
            moved = true;
        }
        catch (SftpStatusException e) when (e.IsNoSuchFile) { }
        try
        {
            await rename(from, to, token);
        }
        catch
        {
            // Source left where it was: destination never removed, put it back
            // at least.
            if (moved) { try { await rename(aside, to, CancellationToken.None); } catch (SftpException) { } }
            // The rename failure is rethrown after the restore attempt, which uses
            // CancellationToken.None so that a cancelled token does not also stop the destination
            // from being put back; if the restore fails, the old file stays at aside.
            throw;
        }
        // Cleanup errors are swallowed because the replacement has already succeeded; the old file
        // then remains under its hidden aside name.
        if (moved) { try { await remove(aside, CancellationToken.None); } catch (SftpException) { } }
    }

    /// <summary>StatAsync following links; any status error counts as missing.</summary>
    public static async Task<bool> ExistsAsync(this IRemoteFileClient client, string path,
        CancellationToken token = default)
    {
        try { await client.StatAsync(path, true, token); return true; }
        catch (SftpStatusException) { return false; }
    }

    #endregion

    /// <summary>Shared state of a recursive run: the client, its parallelism gate
    ///  and the progress sink.</summary>
    private sealed class TreeRun
    {
        /// <summary>
        /// Guards _sum, the running byte total across all files in parallel mode.
        /// </summary>
        private readonly object _lock = new();
        private readonly IProgress<(ulong Done, ulong? Total)>? _progress;
        private ulong _sum;

        public TreeRun(IRemoteFileClient client, IProgress<(ulong Done, ulong? Total)>? progress)
        {
            Client = client;
            // A ParallelTransfers value of 0 or less is treated as 1, meaning sequential, so
            // Parallel and the semaphore always agree on the slot count.
            Parallel = Math.Max(1, client.ParallelTransfers);
            Gate = new SemaphoreSlim(Math.Max(1, client.ParallelTransfers));
            _progress = progress;
            Observer = progress as ITransferObserver;
        }

        public IRemoteFileClient Client { get; }
        public int Parallel { get; }
        public SemaphoreSlim Gate { get; }

        /// <summary>The progress sink as a transfer observer, if it is one.</summary>
        public ITransferObserver? Observer { get; }

        /// <summary>The caller's sink (mirrored straight through sequentially),
        ///  cumulative-sum wrapper in parallel mode.</summary>
        public IProgress<(ulong Done, ulong? Total)>? ForFile()
        {
            // In sequential mode the file's own progress values pass straight through, so Total
            // stays known; in parallel mode each file gets a fresh FileShare whose deltas add into
            // the shared sum.
            if (_progress == null || Parallel == 1) return _progress;
            return new FileShare(this);
        }

        /// <summary>Runs work within one slot of the parallelism gate.</summary>
        public async Task Leaf(Func<CancellationToken, Task> work, CancellationToken token)
        {
            // WaitAsync honours token, so a cancellation while queued throws before work runs and
            // before the try block, and no slot that was never acquired is released.
            await Gate.WaitAsync(token);
            try { await work(token); }
            finally { Gate.Release(); }
        }

        /// <summary>A file transfer within one slot: begun on the observer when
        ///  sequential, reported complete on success.</summary>
        public async Task File(Func<CancellationToken, Task> work, CancellationToken token)
        {
            await Gate.WaitAsync(token);
            try
            {
                // BeginFile is announced only in sequential mode, where one file runs at a time;
                // FileCompleted fires in both modes, but only when work does not throw.
                if (Parallel == 1) Observer?.BeginFile();
                await work(token);
                Observer?.FileCompleted();
            }
            finally { Gate.Release(); }
        }

        /// <summary>Parallèle : un worker par élément, dans la limite du client ;
        ///  séquentiel : l'ordre de la liste.</summary>
        public Task ForEach<T>(IReadOnlyList<T> items, Func<T, CancellationToken, Task> body,
            CancellationToken token)
        {
            // Sequential keeps strict list order and checks token between items.
            if (Parallel == 1) return Sequential(items, body, token);
            // Each nested ForEach may run up to Parallel bodies, while the shared Gate bounds how
            // many transfers and removals actually run at once.
            return System.Threading.Tasks.Parallel.ForEachAsync(items,
                new ParallelOptions { MaxDegreeOfParallelism = Parallel, CancellationToken = token },
                (item, token) => new ValueTask(body(item, token)));
        }

        private static async Task Sequential<T>(IReadOnlyList<T> items,
            Func<T, CancellationToken, Task> body, CancellationToken token)
        {
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                await body(item, token);
            }
        }

        /// <summary>Per-file seen progress (delta from the last report) plus the
        ///  sum of other files' -> requested progress.</summary>
        private sealed class FileShare(TreeRun run) : IProgress<(ulong Done, ulong? Total)>
        {
            private ulong _last;
            public void Report((ulong Done, ulong? Total) value)
            {
                // Holding the run's lock across Report serialises the callbacks, so the caller
                // sees non-decreasing totals.
                lock (run._lock)
                {
                    // A Done lower than the previous value is treated as a restart of this file
                    // and counted in full; reports of 100, 250 and then 40 add 100, 150 and 40,
                    // for a sum of 290.
                    var delta = value.Done >= _last ? value.Done - _last : value.Done;
                    _last = value.Done;
                    // The sum saturates at ulong.MaxValue instead of wrapping around.
                    run._sum = ulong.MaxValue - run._sum < delta ? ulong.MaxValue : run._sum + delta;
                    // Total unknown in parallel mode.
                    run._progress!.Report((run._sum, null));
                }
            }
        }
    }

    /// <summary>Conflict decisions of an upload, shared by parallel walks. Remote
    ///  listings read lazily, once per directory (a missing folder counts as
    ///  empty); names claimed under the folder's lock.</summary>
    private sealed class UploadPlan
    {
        private readonly IRemoteFileClient _client;
        private readonly UploadConflictResolver? _resolve;
        /// <summary>
        /// One lazily read listing per remote directory path, keyed ordinally; Lazy makes
        /// concurrent claims in the same directory share a single ListAsync call.
        /// </summary>
        private readonly Dictionary<string, Lazy<Task<Folder>>> _folders;

        public UploadPlan(IRemoteFileClient client, UploadConflictResolver? resolver)
        {
            _client = client;
            _resolve = resolver;
            _folders = new(StringComparer.Ordinal);
        }

        private Task<Folder> FolderAsync(string path, CancellationToken token)
        {
            Lazy<Task<Folder>> slot;
            // The lock covers only the lookup and the insertion; the listing starts when Value is
            // first read, outside the lock, using the token of whichever caller created the slot.
            lock (_folders) if (!_folders.TryGetValue(path, out slot!))
                _folders[path] = slot = new(() => ReadAsync(path, token));
            return slot.Value;
        }

        private async Task<Folder> ReadAsync(string path, CancellationToken token)
        {
            var folder = new Folder();
            try
            {
                foreach (var entry in await _client.ListAsync(path, token))
                    folder.Names[entry.Name] = entry.IsDirectory;
            }
            catch (SftpStatusException) { }   // folder not created yet
            return folder;
        }

        /// <summary>A directory just created: known to be empty.</summary>
        public void Created(string path)
        {
            // Replaces any cached slot for path, so claims inside the new directory no longer list
            // it remotely.
            lock (_folders) _folders[path] =
                new Lazy<Task<Folder>>(System.Threading.Tasks.Task.FromResult(new Folder()));
        }

        /// <summary>Claims a name in a remote directory: new (Fresh), existing
        ///  directory kept (Merge) or file overwritten (Replace). Without a
        ///  resolver nothing is listed.</summary>
        public async Task<(string Name, Outcome Outcome)> ClaimAsync(string directory,
            string name, bool localIsDirectory, CancellationToken token)
        {
            // With no resolver, directories are always Fresh, so UploadTo attempts
            // MakeDirectoryAsync and falls back to IsDirectoryAsync, while files are Replace.
            if (_resolve == null) return (name, localIsDirectory ? Outcome.Fresh : Outcome.Replace);
            var folder = await FolderAsync(directory, token);
            bool remoteIsDirectory;
            // Lookup and reservation happen under the folder's lock, so two parallel claims of the
            // same new name cannot both get Fresh; the second one sees the first one's entry.
            lock (folder)
            {
                if (!folder.Names.TryGetValue(name, out remoteIsDirectory))
                {
                    folder.Names[name] = localIsDirectory;
                    return (name, Outcome.Fresh);
                }
                // Two directories merge without asking the resolver; every other collision reaches
                // it.
                if (localIsDirectory && remoteIsDirectory)
                    return (name, Outcome.Merge);
            }
            // The resolver is awaited outside the lock so that a prompt does not block other
            // claims in this folder.
            var choice = await _resolve(new UploadConflict(name, directory,
                localIsDirectory, remoteIsDirectory), token);
            token.ThrowIfCancellationRequested();
            switch (choice)
            {
                // Replace only between two files; otherwise renamed.
                case UploadConflictChoice.Replace when !localIsDirectory && !remoteIsDirectory:
                    // Any other choice, including Replace between a file and a directory, falls
                    // through to a numbered name.
                    return (name, Outcome.Replace);
                case UploadConflictChoice.Cancel:
                    throw new OperationCanceledException();
            }
            lock (folder)
            {
                // The numbered name is chosen against the folder's current names, which include
                // claims made while the resolver was waiting, and is recorded at once so that no
                // later claim reuses it.
                var unique = SftpTree.NumberedName(name, new HashSet<string>(folder.Names.Keys,
                    StringComparer.Ordinal));
                folder.Names[unique] = localIsDirectory;
                return (unique, Outcome.Fresh);
            }
        }

        private sealed class Folder
        {
            public readonly Dictionary<string, bool> Names = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Fresh: the name was free or has been renamed; Replace: a file is uploaded over an
        /// existing name; Merge: an existing remote directory is reused.
        /// </summary>
        public enum Outcome { Fresh, Replace, Merge }
    }
}
