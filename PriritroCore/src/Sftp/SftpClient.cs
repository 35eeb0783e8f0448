/*
 * An SFTP client that runs over a pair of streams, one toward the server and one from it.
 * ConnectAsync starts a background read loop, sends Init, waits for Version and may then negotiate
 * raised limits. Each request takes a fresh id and registers a waiter in _pending before its frame
 * is written under a single write lock; Dispatch, fed by the read loop, completes the waiter whose
 * id the reply carries. Fail closes the client once, faulting every waiter and raising Closed.
 * Listings, downloads, uploads and whole-file reads and writes are built on these requests, with
 * windows of parallel reads or writes and retries for short replies, and the streamed transfers
 * share the InFlight byte budget.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Priritro.Core.Sftp;

/// <summary>
/// Robust file transfer over an encrypted channel
/// </summary>
public sealed partial class SftpClient : IRemoteFileClient, IAsyncDisposable
{
    /// <summary>
    /// Largest read ReadSmallFileAsync asks for in one request: 32768 bytes.
    /// </summary>
    public const int ChunkSize = 32768;
    public const int MaxPacket = 1048576;
    /// <summary>
    /// AdvertisesLimits examines at most this many extension name/data pairs from a Version packet,
    /// so a packet full of tiny pairs cannot keep it looping.
    /// </summary>
    public const int MaximumExtensionPairs = 64;

    public string ProtocolName => "SFTP";
    /// <summary>
    /// Null until Host has been set; after that the URL is built by RemoteFileTree.Url with the
    /// "sftp" scheme.
    /// </summary>
    public string? SourceUrl(string remotePath) => Host.Length == 0 ? null : RemoteFileTree.Url("sftp", Host, remotePath);

    public SftpLimits Limits => _limits;
    public int ParallelTransfers => 8;

    /// <summary>
    /// Raised by Fail with the reason that closed the client. Fail runs its body only once, so this
    /// fires at most once.
    /// </summary>
    public event Action<Exception>? Closed;

    /// <summary>
    /// Recent remote error messages.
    /// </summary>
    public Func<string>? ErrorTail { get; set; }

    /// <summary>
    /// Starts at SftpLimits.Default. Only NegotiateLimitsAsync replaces it, and only when the
    /// server answers the limits extension. It supplies the block sizes and windows that reads and
    /// writes use.
    /// </summary>
    private SftpLimits _limits = SftpLimits.Default;

    /// <summary>
    /// Bytes of block data (and block prefixes) in flight to this one server,
    /// shared by every file it is moving so neither the pool memory nor the network pipe is overcommitted.
    /// </summary>
    public ByteBudget InFlight { get; } = new(32L * 1024 * 1024);

    /// <summary>
    /// The remote host, set once by whoever opened the connection (shown in transfer names).
    /// </summary>
    public string Host { get; set; } = "";

    /// <summary>
    /// Budget for one ListAsync call. It covers both the paging and the symbolic-link probes. When
    /// it runs out, paging fails and no new probes start.
    /// </summary>
    public TimeSpan ListTimeout { get; set; } = TimeSpan.FromSeconds(300);

    /// <summary>
    /// Makes Send exclusive, so frames from concurrent requests never interleave on _toServer.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Stream _toServer, _fromServer;
    /// <summary>
    /// Maps request ids to their waiters. Dispatch, cancellation, a failed send and Fail all
    /// complete a waiter only after they have removed it here. Only the one whose TryRemove wins
    /// completes it.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<(SftpPacketType type, SftpReader reader)>> _pending = new();
    /// <summary>
    /// Waiter for the Version reply. It is set before the read loop starts and is taken exactly
    /// once, through Interlocked.Exchange, by either Dispatch or Fail.
    /// </summary>
    private TaskCompletionSource<(SftpPacketType, SftpReader)>? _init;
    /// <summary>
    /// Request passes this to Interlocked.Increment, so the first request uses id 2. Init carries
    /// no id.
    /// </summary>
    private uint _nextId = 1;
    /// <summary>
    /// Null while the client is open. Otherwise it holds the first failure reason, which Fail
    /// stores with CompareExchange and which Request, Submit and WriteAsync throw.
    /// </summary>
    private Exception? _closed;
    private Task? _readLoop;
    /// <summary>
    /// Set once the server answers posix-rename with OperationUnsupported. After that,
    /// RenameReplacingAsync goes straight to moving the old file aside.
    /// </summary>
    private bool _posixRenameUnsupported;

    private SftpClient(Stream toServer, Stream fromServer)
    {
        // ConnectAsync passes the stream toward the server first, so _toServer is the stream Send
        // writes to and flushes.
        _toServer = toServer; _fromServer = fromServer;
    }

    public bool IsOpen => _closed is null;

    /// <summary>
    /// The order matters here. _init must exist before the read loop starts, so that a fast Version
    /// reply finds its waiter. A reply that is not Version, or that reports a version below 3,
    /// disposes the client and throws. If no Version arrives within 60 seconds, WaitAsync throws
    /// TimeoutException.
    /// </summary>
    public static async Task<SftpClient> ConnectAsync(Stream toServer, Stream fromServer, CancellationToken token = default)
    {
        var client = new SftpClient(toServer, fromServer);
        // Asynchronous continuations keep the read loop, which completes this waiter through
        // Dispatch, from running the rest of ConnectAsync inline.
        var init = new TaskCompletionSource<(SftpPacketType, SftpReader)>(TaskCreationOptions.RunContinuationsAsynchronously);
        client._init = init;
        client._readLoop = Task.Run(client.ReadLoop);

        // Init carries only the protocol version, 3, with no request id.
        await client.Send(new SftpWriter().U32(3).Framed(SftpPacketType.Init), token);
        var (type, reader) = await init.Task.WaitAsync(TimeSpan.FromSeconds(60), token);
        // Dispatch has already read the type byte, so the next 32-bit value is the server's
        // version. Whatever follows it is extension pairs.
        if (type != SftpPacketType.Version || reader.U32() < 3)
        {
            await client.DisposeAsync();
            throw new SftpProtocolException(Localization.L.T("version SFTP non prise en charge"));
        }
        if (AdvertisesLimits(reader))
            await client.NegotiateLimitsAsync(token);
        return client;
    }

    /// <summary>
    /// Whether the Version packet advertises the server's raised bounds.
    /// </summary>
    internal static bool AdvertisesLimits(SftpReader version)
    {
        try
        {
            var pairs = 0;
            while (version.Remaining >= 8 && pairs++ < MaximumExtensionPairs)
            {
                var name = version.String();
                var data = version.String();
                if (name == "limits@openssh.com" && data == "1") return true;
            }
        }
        catch (SftpProtocolException) { }
        return false;
    }

    /// <summary>
    /// Sends the limits extension and gives the reply 10 seconds. An ExtendedReply of at least 32
    /// bytes has its first three 64-bit values handed to SftpLimits.From. A shorter reply, another
    /// packet type, a timeout or a status error leaves _limits unchanged.
    /// </summary>
    private async Task NegotiateLimitsAsync(CancellationToken token)
    {
        try
        {
            (SftpPacketType type, SftpReader reader) = await Request(SftpPacketType.Extended, w => w.String("limits@openssh.com"), token, capacity: 128)
                .WaitAsync(TimeSpan.FromSeconds(10), token);
            if (type == SftpPacketType.ExtendedReply && reader.Remaining >= 32)
                _limits = SftpLimits.From(reader.U64(), reader.U64(), reader.U64());
        }
        // A server that stays silent about the extension keeps the conservative bounds.
        catch (TimeoutException) { }
        catch (SftpException) { }
    }

    private const int PooledFrameMinimum = 16 * 1024;

    /// <summary>
    /// Ownership of the frame passes to whichever waiter accepts the reader. In every other case,
    /// the finally releases the frame. That covers an empty frame, a missing id, an id nobody waits
    /// for (for example, a request already cancelled), and a second Version.
    /// </summary>
    private void Dispatch(byte[] frame, int length, bool pooled)
    {
        var reader = new SftpReader(frame, 0, length, pooled);
        var consumed = false;
        try
        {
            if (length < 1) return;
            var type = (SftpPacketType)reader.U8();
            if (type == SftpPacketType.Version)
            {
                // Exchange hands the first Version to the waiter and clears _init. Any later
                // Version finds null and is released.
                consumed = Interlocked.Exchange(ref _init, null) is { } init && init.TrySetResult((type, reader));
                return;
            }
            if (reader.Remaining < 4) return;
            var id = reader.U32();
            // TryRemove races with cancellation and Fail. Only the winner completes the waiter, so
            // it is never completed twice.
            if (_pending.TryRemove(id, out var waiter))
                consumed = waiter.TrySetResult((type, reader));
        }
        finally { if (!consumed) reader.Release(); }
    }

    /// <summary>
    /// CompareExchange keeps the first reason. Any later call returns at once, so waiters are
    /// faulted and Closed is raised only once. Keys are copied before iterating, and each waiter is
    /// faulted only if this call removed it.
    /// </summary>
    private void Fail(Exception reason)
    {
        if (Interlocked.CompareExchange(ref _closed, reason, null) is not null) return;
        Interlocked.Exchange(ref _init, null)?.TrySetException(reason);
        foreach (var id in _pending.Keys.ToList())
            if (_pending.TryRemove(id, out var waiter)) waiter.TrySetException(reason);
        Closed?.Invoke(reason);
    }

    /// <summary>
    /// The token only limits the wait for the lock. Once the lock is held, the write and flush use
    /// CancellationToken.None, so cancellation cannot leave half a frame on the stream. An IO or
    /// disposal error closes the whole client and throws _closed, which may be an earlier failure's
    /// reason.
    /// </summary>
    private async Task Send(ReadOnlyMemory<byte> packet, CancellationToken token)
    {
        await _writeLock.WaitAsync(token);
        try { await _toServer.WriteAsync(packet, CancellationToken.None); await _toServer.FlushAsync(CancellationToken.None); }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { Fail(new SftpClosedException(error.Message, true)); throw _closed!; }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Throws at once if the client is closed. Otherwise the writer starts with the new id, build
    /// appends the body, and Framed adds the length and type before Submit sends it. capacity is
    /// only the writer's starting size.
    /// </summary>
    private async Task<(SftpPacketType type, SftpReader reader)> Request(SftpPacketType type, Action<SftpWriter> build, CancellationToken token = default, int capacity = 128)
    {
        if (_closed is { } closed) throw closed;
        var id = Interlocked.Increment(ref _nextId);
        var writer = new SftpWriter(capacity).U32(id);
        build(writer);
        return await Submit(id, writer.Framed(type), token);
    }

    /// <summary>
    /// The waiter is registered before sending, so a reply that arrives before Send returns still
    /// finds it. A failed send removes the entry again. The sent callback runs right after the
    /// frame has been written and flushed; WriteAsync uses it to give back its pooled frame.
    /// </summary>
    private async Task<(SftpPacketType, SftpReader)> Submit(uint id, ReadOnlyMemory<byte> packet, CancellationToken token, Action? sent = null)
    {
        var waiter = new TaskCompletionSource<(SftpPacketType, SftpReader)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = waiter;
        try { await Send(packet, token); }
        catch { _pending.TryRemove(id, out _); throw; }
        sent?.Invoke();
        // A close that raced the send would otherwise never answer.
        if (_closed is { } late && _pending.TryRemove(id, out _)) throw late;
        // Registered only after the send, so cancellation never stops a frame mid-write.
        // Cancelling removes and cancels the waiter; a reply that comes later is dropped by
        // Dispatch. If the reply already removed the entry, the callback does nothing.
        using var registration = token.Register(() => { if (_pending.TryRemove(id, out var w)) w.TrySetCanceled(token); });
        return await waiter.Task;
    }

    /// <summary>
    /// A status reply that ends right after the code gives an empty message.
    /// </summary>
    private static (uint code, string message) Status(SftpReader reader)
    {
        var code = reader.U32();
        var message = reader.Remaining >= 4 ? reader.String() : "";
        return (code, message);
    }

    /// <summary>
    /// Anything other than Status Ok throws. A different packet type is a protocol error, and a
    /// non-Ok code becomes SftpStatusException. Handle operations pass a null path.
    /// </summary>
    private static void ExpectOk((SftpPacketType type, SftpReader reader) r, string? path)
    {
        if (r.type != SftpPacketType.Status) throw new SftpProtocolException(Localization.L.F("réponse inattendue (%@)", r.type));
        var (code, message) = Status(r.reader);
        if (code != SftpStatus.Ok) throw new SftpStatusException(code, message, path);
    }

    private static List<SftpEntry> Names((SftpPacketType type, SftpReader reader) r, string path, bool listing = false)
    {
        // The reader views a received frame; release it once its strings are copied out.
        try { return ParseNames(r, path, listing); }
        finally { r.reader.Release(); }
    }

    /// <summary>
    /// A count above 100000 is rejected before anything is allocated. With listing set, names that
    /// fail SftpPath.IsSafeName are skipped but still parsed, so the reader stays aligned.
    /// RealPathAsync and ReadLinkAsync pass false and keep their single name as it stands.
    /// </summary>
    private static List<SftpEntry> ParseNames((SftpPacketType type, SftpReader reader) r, string path, bool listing)
    {
        if (r.type == SftpPacketType.Status)
        {
            var (code, message) = Status(r.reader);
            throw new SftpStatusException(code, message, path);
        }
        if (r.type != SftpPacketType.Name) throw new SftpProtocolException(Localization.L.F("réponse inattendue (%@)", r.type));
        var count = r.reader.U32();
        if (count > 100000) throw new SftpProtocolException(Localization.L.T("trop d'entrées"));
        // The starting capacity is capped, so a claimed count of 50000 allocates room for 1024
        // entries and the list grows as names are actually parsed.
        var entries = new List<SftpEntry>((int)Math.Min(count, 1024));
        for (uint i = 0; i < count; i++)
        {
            string name = r.reader.String(), longName = r.reader.String();
            var attributes = r.reader.Attributes();
            // A listing must not carry traversal or hidden-file names into
            // local path building, while GET of one named file stays open.
            if (!listing || SftpPath.IsSafeName(name)) entries.Add(new SftpEntry(name, longName, attributes));
        }
        return entries;
    }

    /// <summary>
    /// Turns an Open or Opendir reply into the server's handle bytes. A Status reply becomes
    /// SftpStatusException carrying the path.
    /// </summary>
    private static byte[] Handle((SftpPacketType type, SftpReader reader) r, string path)
    {
        if (r.type == SftpPacketType.Status)
        {
            var (code, message) = Status(r.reader);
            throw new SftpStatusException(code, message, path);
        }
        if (r.type != SftpPacketType.Handle) throw new SftpProtocolException(Localization.L.F("réponse inattendue (%@)", r.type));
        return r.reader.Data();
    }

    /// <summary>
    /// Absolute canonical form of a path on the server.
    /// </summary>
    public async Task<string> RealPathAsync(string path, CancellationToken token = default)
    {
        // Uses the first name of the Name reply. An empty reply throws instead of returning null.
        var entry = Names(await Request(SftpPacketType.Realpath, w => w.String(path), token), path).FirstOrDefault();
        return entry?.Name ?? throw new SftpProtocolException(Localization.L.T("realpath vide"));
    }

    public async Task<SftpAttributes> StatAsync(string path, bool followLinks = true, CancellationToken token = default)
    {
        // followLinks picks Stat, which reports on a link's target, or Lstat, which reports on the
        // link itself.
        var r = await Request(followLinks ? SftpPacketType.Stat : SftpPacketType.Lstat, w => w.String(path), token);
        if (r.type == SftpPacketType.Status)
        {
            var (code, message) = Status(r.reader);
            throw new SftpStatusException(code, message, path);
        }
        if (r.type != SftpPacketType.Attrs) throw new SftpProtocolException(Localization.L.F("réponse inattendue (%@)", r.type));
        return r.reader.Attributes();
    }

    public async Task<bool> ExistsAsync(string path, CancellationToken token = default)
    {
        // Any status error, not only a missing file, counts as absent. Protocol and
        // closed-connection errors still propagate.
        try { await StatAsync(path, true, token); return true; }
        catch (SftpStatusException) { return false; }
    }

    /// <summary>
    /// The default mode 0b111101101 is 0755, rwxr-xr-x.
    /// </summary>
    public async Task MakeDirectoryAsync(string path, uint mode = 0b111101101, CancellationToken token = default)
    {
        ExpectOk(await Request(SftpPacketType.Mkdir, w => w.String(path).Attributes(new SftpAttributes(null, null, null, mode, null, null)), token), path);
    }

    public async Task RemoveFileAsync(string path, CancellationToken token = default)
    {
        ExpectOk(await Request(SftpPacketType.Remove, w => w.String(path), token), path);
    }

    public async Task RemoveDirectoryAsync(string path, CancellationToken token = default)
    {
        ExpectOk(await Request(SftpPacketType.Rmdir, w => w.String(path), token), path);
    }

    public async Task RenameAsync(string from, string to, CancellationToken token = default)
    {
        ExpectOk(await Request(SftpPacketType.Rename, w => w.String(from).String(to), token), from);
    }

    public async Task SetPermissionsAsync(string path, uint mode, CancellationToken token = default)
    {
        ExpectOk(await Request(SftpPacketType.Setstat, w => w.String(path).Attributes(new SftpAttributes(null, null, null, mode, null, null)), token), path);
    }

    /// <summary>
    /// Modified and access times in seconds since the epoch, valid until 2106.
    /// </summary>
    public async Task SetTimesAsync(string path, DateTimeOffset modified, CancellationToken token = default)
    {
        // Attributes carry 32-bit seconds, so dates before 1970 become 0 and very late dates
        // become uint.MaxValue. Access and modified times get the same value.
        var seconds = (uint)Math.Clamp(modified.ToUnixTimeSeconds(), 0, uint.MaxValue);
        ExpectOk(await Request(SftpPacketType.Setstat, w => w.String(path).Attributes(new SftpAttributes(null, null, null, null, seconds, seconds)), token), path);
    }

    /// <summary>
    /// Reads pages until an Eof status, under a deadline linked to the caller's token. The
    /// directory handle is always closed with CancellationToken.None. The entry and character caps
    /// are checked after each page is added, so the result can exceed a cap by up to one page
    /// before the exception. Afterwards, up to MaximumLinkLookups symbolic links are stat'ed, at
    /// most LinkLookupWindow at a time, to fill in LinkTargetIsDirectory.
    /// </summary>
    public async Task<List<SftpEntry>> ListAsync(string path, CancellationToken token = default)
    {
        // A directory the server never stops naming must not hold the session
        // nor grow without bound.
        var watch = Stopwatch.StartNew();
        var limit = ListTimeout;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(limit);
        var all = new List<SftpEntry>();
        var listedChars = 0L;
        (SftpPacketType type, SftpReader reader) opened, answer;
        List<SftpEntry> page;
        uint code;
        string message;
        try
        {
            opened = await Request(SftpPacketType.Opendir, w => w.String(path),
                                   deadline.Token, capacity: 128);
            var dir = Handle(opened, path);
            try
            {
                while (true)
                {
                    // Checked before each Readdir, so a server that answers every page quickly
                    // still stops at the deadline.
                    deadline.Token.ThrowIfCancellationRequested();
                    answer = await Request(SftpPacketType.Readdir, w => w.Data(dir),
                                           deadline.Token, capacity: 128);
                    if (answer.type == SftpPacketType.Status)
                    {
                        (code, message) = Status(answer.reader);
                        // Eof is the normal end of a listing. Any other status is an error for
                        // this path.
                        if (code == SftpStatus.Eof) break;
                        throw new SftpStatusException(code, message, path);
                    }
                    page = Names(answer, path, listing: true);
                    foreach (var e in page)
                        listedChars += e.Name.Length + e.LongName.Length;
                    all.AddRange(page);
                    // 64L << 20 is 67,108,864 characters, counted as the sum of each entry's name
                    // and long name lengths.
                    if (listedChars > MaximumListChars)
                        throw new SftpStatusException(SftpStatus.Failure,
                            Localization.L.T("réponse du serveur SFTP trop volumineuse (plus de 64 Mio) : ouvrez un sous-dossier"), path);
                    if (all.Count > MaximumListEntries)
                        throw new SftpStatusException(SftpStatus.Failure,
                            Localization.L.F("plus de %lld éléments dans ce dossier : ouvrez un sous-dossier", MaximumListEntries), path);
                }
            }
            finally
            {
                // CA1031: best effort, and shielded from the listing's token.
                try { await CloseHandleAsync(dir, CancellationToken.None); }
                catch (SftpException) { }
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !token.IsCancellationRequested)
        {
            throw new SftpStatusException(SftpStatus.Failure, Localization.L.T("le serveur met trop de temps à envoyer la liste de ce dossier"), path);
        }
        var entries = all.Where(e => e.Name is not "." and not "..")
                         .ToList();
        // Resolve a bounded number of links, with a small window, while the
        // listing's time budget lasts.
        var links = Enumerable.Range(0, entries.Count)
                              .Where(i => entries[i].Attributes.IsSymlink)
                              .Take(MaximumLinkLookups).ToList();
        var running = new List<Task<(int, bool?)>>();
        var next = 0;
        // Starts the first wave of probes, for example 16 when 40 links were found.
        while (next < links.Count && running.Count < LinkLookupWindow)
            running.Add(Probe(links[next++]));
        try
        {
            while (running.Count > 0)
            {
                // Each finished probe may start one more, so up to LinkLookupWindow probes keep
                // running until the links run out.
                var finished = await Task.WhenAny(running);
                running.Remove(finished);
                var (index, directory) = await finished;
                // A null result, meaning the stat failed as it does for a dangling link, leaves
                // the entry's flag at its default.
                if (directory is { } known) entries[index] = entries[index] with { LinkTargetIsDirectory = known };
                // The stopwatch started with the listing, so time spent paging also counts against
                // the probe budget. Probes use the caller's token, not the expired deadline.
                if (next < links.Count && !token.IsCancellationRequested && watch.Elapsed < limit)
                    running.Add(Probe(links[next++]));
            }
        }
        catch
        {
            // A probe that lost the race still owns its pool buffer until it
            // finishes; wait for them so none escapes into the GC.
            try { await Task.WhenAll(running); }
            catch (Exception error) when (error is SftpException or OperationCanceledException or IOException) { }
            throw;
        }
        // Covers a cancellation that only stopped new probes from starting without making any
        // running probe throw.
        token.ThrowIfCancellationRequested();
        return entries;

        async Task<(int, bool?)> Probe(int index) =>
            (index, await LinkTargetIsDirectoryAsync(SftpPath.Join(path, entries[index].Name), token));
    }

    /// <summary>
    /// Null means unknown: any status error from following the link yields null, not false.
    /// </summary>
    private async Task<bool?> LinkTargetIsDirectoryAsync(string path, CancellationToken token)
    {
        try { return (await StatAsync(path, true, token)).IsDirectory; }
        catch (SftpStatusException) { return null; }
    }

    public async Task CreateFileAsync(string path, uint mode = 0b110100100, CancellationToken token = default)
    {
        // An existing file is not touched: the create is exclusive.
        var handle = await OpenAsync(path, (uint)(SftpOpenFlag.Write | SftpOpenFlag.Create | SftpOpenFlag.Exclusive), mode, token);
        await CloseHandleAsync(handle, token);
    }

    /// <summary>
    /// A null mode leaves permissions out of the attributes sent with Open.
    /// </summary>
    private async Task<byte[]> OpenAsync(string path, uint flags, uint? mode, CancellationToken token)
    {
        var r = await Request(SftpPacketType.Open, w => w.String(path).U32(flags).Attributes(new SftpAttributes(null, null, null, mode, null, null)), token);
        return Handle(r, path);
    }

    private async Task CloseHandleAsync(byte[] handle, CancellationToken token)
    {
        ExpectOk(await Request(SftpPacketType.Close, w => w.Data(handle), token), null);
    }

    /// <summary>
    /// Reads up to length bytes; empty at end of file. A count below the
    /// request is legal, so callers keep reading until empty.
    /// The returned span views a pool buffer the caller must Release.
    /// </summary>
    private readonly struct ReadChunk(ReadOnlyMemory<byte> data, SftpReader reader) : IDisposable
    {
        /// <summary>
        /// default(ReadChunk) has empty Data and a null reader, which is what ReadChunkAsync
        /// returns at end of file. Disposing it does nothing.
        /// </summary>
        public ReadOnlyMemory<byte> Data => data;
        public void Dispose() => reader?.Release();
    }

    /// <summary>
    /// On success, the reply's reader moves into the returned chunk, which releases it on Dispose.
    /// On Eof it is released before returning default. Any exception releases it in the catch. A
    /// reply longer than requested is a protocol error.
    /// </summary>
    private async Task<ReadChunk> ReadChunkAsync(byte[] handle, ulong offset, int length, CancellationToken token)
    {
        var r = await Request(SftpPacketType.Read, w => w.Data(handle).U64(offset).U32((uint)length), token);
        try
        {
            if (r.type == SftpPacketType.Status)
            {
                var (code, message) = Status(r.reader);
                if (code == SftpStatus.Eof) { r.reader.Release(); return default; }
                throw new SftpStatusException(code, message, null);
            }
            if (r.type != SftpPacketType.Data) throw new SftpProtocolException(Localization.L.F("réponse inattendue (%@)", r.type));
            var data = r.reader.DataView();
            if (data.Length > length) throw new SftpProtocolException(Localization.L.T("bloc plus grand que demandé"));
            return new ReadChunk(data, r.reader);
        }
        catch { r.reader.Release(); throw; }
    }

    private async Task<ReadOnlyMemory<byte>> ReadAsync(byte[] handle, ulong offset, int length, CancellationToken token)
    {
        using var chunk = await ReadChunkAsync(handle, offset, length, token);
        // Copies the data out before the using releases the pooled reply buffer. The null becomes
        // an empty memory at end of file.
        return chunk.Data.Length == 0 ? null : chunk.Data.ToArray();
    }

    /// <summary>
    /// Builds the Write frame directly in a pooled array: 4-byte length, type, id, handle length,
    /// handle, 8-byte offset, data length, data. For a 4-byte handle and 32768 data bytes, length
    /// is 32797 and the length field holds 32793. Rent may return a larger array, but only the
    /// first length bytes are sent.
    /// </summary>
    private async Task WriteAsync(byte[] handle, ulong offset, ReadOnlyMemory<byte> bytes, CancellationToken token)
    {
        if (_closed is { } closed) throw closed;
        var length = 4 + 1 + 4 + 4 + handle.Length + 8 + 4 + bytes.Length;
        var frame = ArrayPool<byte>.Shared.Rent(length);
        // Exactly one path may give the buffer back, and only after the server has answered.
        var returned = 0;
        void Return()
        {
            // Interlocked.Exchange lets the sent callback and the finally both call Return while
            // the array goes back to the pool only once.
            if (Interlocked.Exchange(ref returned, 1) == 0) ArrayPool<byte>.Shared.Return(frame);
        }
        try
        {
            var id = Interlocked.Increment(ref _nextId);
            var span = frame.AsSpan(0, length);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(span, (uint)(length - 4));
            span[4] = (byte)SftpPacketType.Write;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(span[5..], id);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(span[9..], (uint)handle.Length);
            handle.CopyTo(span[13..]);
            var at = 13 + handle.Length;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(span[at..], offset);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(span[(at + 8)..], (uint)bytes.Length);
            bytes.Span.CopyTo(span[(at + 12)..]);
            // Sending through Submit with sent: Return hands the array back as soon as the frame
            // is written, before the reply is awaited.
            ExpectOk(await Submit(id, frame.AsMemory(0, length), token, sent: Return), null);
        }
        finally { Return(); }
    }

    public async Task DownloadAsync(string remote, string local, IProgress<(ulong Transferred, ulong? Total)>? progress = null,
                                    string? sourceUrl = null, CancellationToken token = default)
    {
        ulong? size = null;
        // A status error here leaves the size unknown and selects sequential reading.
        try { size = (await StatAsync(remote, true, token)).Size; } catch (SftpStatusException) { }
        // Know the size and ask for a whole window of blocks at once, laying each one down where it belongs.
        var handle = await OpenAsync(remote, (uint)SftpOpenFlag.Read, null, token);
        var file = File.OpenHandle(local, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.Asynchronous);
        try
        {
            if (size is { } total)
                await DownloadKnownSizeAsync(handle, total, file, progress, token);
            else
            {
                // No size to parallelize with: read till an empty block.
                ulong done = 0;
                while (true)
                {
                    var data = await ReadAsync(handle, done, _limits.ReadBlock, token);
                    if (data.IsEmpty) break;
                    await RandomAccess.WriteAsync(file, data, (long)done, token);
                    done += (ulong)data.Length;
                    progress?.Report((done, null));
                }
            }
            // Closed first, so the file is no longer held open when MarkOfTheWeb.Mark is applied
            // with sourceUrl.
            file.Dispose();
            MarkOfTheWeb.Mark(local, sourceUrl);
        }
        catch
        {
            file.Dispose();
            // Any failure, cancellation included, deletes the partial local file before
            // rethrowing.
            try { File.Delete(local); } catch (IOException) { /* gone */ }
            throw;
        }
        finally
        {
            // The remote handle is closed on every path, with CancellationToken.None so a
            // cancelled transfer still closes it.
            try { await CloseHandleAsync(handle, CancellationToken.None); } catch (SftpException) { }
        }
    }

    /// <summary>
    /// Workers first take pending retries, then claim the next block by advancing next with
    /// Interlocked.Add. A claim at or past total ends the worker. A short reply is written at its
    /// offset and the rest is queued; for example, 20000 of 32768 bytes at 0 queues (20000, 12768).
    /// An empty reply drops its range without a retry.
    /// </summary>
    private async Task DownloadKnownSizeAsync(byte[] handle, ulong total, SafeFileHandle file,
                                              IProgress<(ulong done, ulong? total)>? progress, CancellationToken token)
    {
        var block = _limits.ReadBlock;
        var next = 0L;
        ulong done = 0;
        var gate = new object();
        // A reply cut short is asked again from where it stopped.
        var retry = new ConcurrentStack<(ulong offset, int length)>();
        // A retry pushed after the other workers had already exited would be stranded, so another
        // round runs while the stack is not empty. In later rounds next is already past total, so
        // only retries are served.
        do
        {
            // Worker count is the smaller of the read window and the number of blocks plus pending
            // retries. For example, total 100000 with block 32768 gives (100000+32767)/32768 = 4
            // blocks, so 4 workers.
            await RunWorkers((int)Math.Min((ulong)_limits.ReadWindow, ((ulong)((long)total + block - 1)) / (ulong)block + (ulong)retry.Count), async ct =>
            {
                while (true)
                {
                    if (!retry.TryPop(out var range))
                    {
                        var start = (ulong)Interlocked.Add(ref next, block) - (ulong)block;
                        if (start >= total) return;
                        range = (start, (int)Math.Min((ulong)block, total - start));
                    }
                    // Reserved before the read and released in the finally. The early continue
                    // also passes through the finally, so every reservation is given back.
                    await InFlight.AcquireAsync(range.length, ct);
                    try
                    {
                        using var chunk = await ReadChunkAsync(handle, range.offset, range.length, ct);
                        var data = chunk.Data;
                        if (data.Length == 0) continue;
                        await RandomAccess.WriteAsync(file, data, (long)range.offset, ct);
                        if (data.Length < range.length)
                            retry.Push((range.offset + (ulong)data.Length, range.length - data.Length));
                        if (progress is null) continue;
                        // Workers finish in any order, so the running total is updated and
                        // reported under the lock.
                        lock (gate) { done += (ulong)data.Length; progress.Report((done, total)); }
                    }
                    finally { InFlight.Release(range.length); }
                }
            }, token);
        } while (!retry.IsEmpty);
    }

    /// <summary>
    /// Runs count workers on a shared token; the first failure cancels the rest
    /// and is rethrown once all of them are back.
    /// </summary>
    private static async Task RunWorkers(int count, Func<CancellationToken, Task> worker, CancellationToken token)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        Exception? first = null;
        Task Worker()
        {
            async Task Run()
            {
                try { await worker(cancel.Token); }
                catch (Exception error) { Interlocked.CompareExchange(ref first, error, null); cancel.Cancel(); }
            }
            return Run();
        }
        var tasks = new Task[Math.Max(count, 0)];
        for (var i = 0; i < tasks.Length; i++) tasks[i] = Worker();
        await Task.WhenAll(tasks);
        if (first is null) return;
        token.ThrowIfCancellationRequested();
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
    }

    public async Task UploadAsync(string local, string remote, IProgress<(ulong Transferred, ulong? Total)>? progress = null, CancellationToken token = default)
    {
        // total is fixed here. Bytes a growing file gains later are not uploaded, and a shrinking
        // file stops the upload early.
        var info = new FileInfo(local);
        var total = (ulong)info.Length;
        byte[]? handle = null;
        // Mode 420 is 0644, rw-r--r--. A status error here means the destination exists or cannot
        // be created, and leads to the replacing path below.
        try { handle = await OpenAsync(remote, (uint)(SftpOpenFlag.Write | SftpOpenFlag.Create | SftpOpenFlag.Exclusive), 420, token); }
        catch (SftpStatusException) { }

        if (handle is not null)
        {
            // A new file is written in place.
            var complete = false;
            try { await WriteContentAsync(handle, local, total, progress, token); complete = true; }
            finally
            {
                // A transfer that died on cancellation mid-write must not leave a truncated file behind.
                if (!complete) await RemoveQuietlyAsync(remote);
            }
            // Failing to set the time does not fail the upload.
            try { await SetTimesAsync(remote, info.LastWriteTimeUtc, token); } catch (SftpStatusException) { }
            return;
        }

        // The exclusive create failed: the destination exists or cannot be made.
        // Its attributes tell a directory apart and give the mode to carry over.
        SftpAttributes? existing = null;
        try { existing = await StatAsync(remote, true, token); } catch (SftpStatusException) { }
        // A directory at the destination is reported as a conflict instead of being replaced. If
        // the stat failed, existing stays null and the upload goes on through a temporary file.
        if (existing is { IsDirectory: true }) throw new SftpConflictException(SftpPath.Name(remote), SftpPath.Parent(remote));
        // The temporary file sits in the destination's parent directory, named ".euk-" plus 12 hex
        // characters plus ".part", so the final rename stays within one directory.
        var temp = SftpPath.Join(SftpPath.Parent(remote), ".euk-" + Guid.NewGuid().ToString("N")[..12] + ".part");
        try { handle = await OpenAsync(temp, (uint)(SftpOpenFlag.Write | SftpOpenFlag.Create | SftpOpenFlag.Exclusive), 420, token); }
        catch (SftpStatusException error) { throw new SftpStatusException(error.Code, "", remote); }
        var replaced = false;
        try
        {
            await WriteContentAsync(handle, local, total, progress, token);
            if (existing is { Permissions: { } permissions, IsRegular: true })
            { try { await SetPermissionsAsync(temp, permissions & 0b111111111111U, token); } catch (SftpStatusException) { } }
            try { await SetTimesAsync(temp, info.LastWriteTimeUtc, token); } catch (SftpStatusException) { }
            await RenameReplacingAsync(temp, remote, token);
            replaced = true;
        }
        finally
        {
            // A write that failed, or an upload that was cancelled mid-copy, must not leave the .part file behind.
            if (!replaced) await RemoveQuietlyAsync(temp);
        }
    }

    /// <summary>
    /// Removing a leftover, best effort, without waiting long on a cleanup nobody reports.
    /// </summary>
    private async Task RemoveQuietlyAsync(string path)
    {
        // The timeout only stops waiting. The remove request itself stays pending with no
        // cancellation.
        try { await RemoveFileAsync(path, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception error) when (error is SftpException or TimeoutException) { }
    }

    /// <summary>
    /// One producer reads the local file block by block. It waits for a window slot, then reserves
    /// InFlight bytes, rents a buffer and fills it, looping over short reads. It then starts Run,
    /// which writes the block and gives back the buffer, the reservation and the slot. The handle
    /// is closed on every path.
    /// </summary>
    private async Task WriteContentAsync(byte[] handle, string local, ulong total, IProgress<(ulong done, ulong? total)>? progress, CancellationToken token)
    {
        try
        {
            using var source = File.OpenHandle(local, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var block = _limits.WriteBlock;
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            var ct = cancel.Token;
            // Back-pressure: never more than a window of blocks buffered.
            using var window = new SemaphoreSlim(_limits.WriteWindow);
            var running = new List<Task>();
            Exception? first = null;
            Exception? producerError = null;
            ulong done = 0;
            var gate = new object();

            async Task Run(ulong at, byte[] buffer, int count, int reserved)
            {
                try
                {
                    await WriteAsync(handle, at, buffer.AsMemory(0, count), ct);
                    if (progress is not null)
                        lock (gate) { done += (ulong)count; progress.Report((done, total)); }
                }
                catch (Exception error) { Interlocked.CompareExchange(ref first, error, null); cancel.Cancel(); }
                finally { ArrayPool<byte>.Shared.Return(buffer); InFlight.Release(reserved); window.Release(); }
            }
            try
            {
                var blocks = 0;
                for (ulong start = 0; start < total;)
                {
                    ct.ThrowIfCancellationRequested();
                    var length = (int)Math.Min((ulong)block, total - start);
                    var read = 0;
                    await window.WaitAsync(ct);
                    // Reserved for the block itself before it is read.
                    try { await InFlight.AcquireAsync(length, ct); }
                    catch { window.Release(); throw; }
                    var buffer = ArrayPool<byte>.Shared.Rent(length);
                    try
                    {
                        while (read < length)
                        {
                            var n = await RandomAccess.ReadAsync(source, buffer.AsMemory(read, length - read), (long)start + read, ct);
                            if (n == 0) break;
                            read += n;
                        }
                    }
                    catch { ArrayPool<byte>.Shared.Return(buffer); InFlight.Release(length); window.Release(); throw; }
                    // Zero bytes means the file ended before total, so nothing is sent for this
                    // block.
                    if (read == 0) { ArrayPool<byte>.Shared.Return(buffer); InFlight.Release(length); window.Release(); break; }
                    running.Add(Run(start, buffer, read, length));
                    start += (ulong)read;
                    // A short read also means the file shrank. That partial block is the last one
                    // sent.
                    if (read < length) break;
                    // Drop what already finished from time to time instead of keeping every task until the last block.
                    if ((blocks & 255) == 255) running.RemoveAll(t => t.IsCompleted);
                    blocks++;
                }
            }
            catch (Exception error) { producerError = error; cancel.Cancel(); }
            await Task.WhenAll(running);
            // If the caller cancelled, that wins. Next comes a writer's failure: it cancels ct,
            // which also makes the producer throw, so checking first before producerError reports
            // the real cause and not the cancellation it caused.
            token.ThrowIfCancellationRequested();
            if (first is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
            if (producerError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(producerError).Throw();
        }
        finally
        {
            // CA1031: best effort, and shielded from the transfer's (maybe cancelled) token.
            try { await CloseHandleAsync(handle, CancellationToken.None); }
            catch (SftpException) { }
        }
    }

    /// <summary>
    /// Replaces a destination: posix-rename@openssh.com where the server has it,
    /// otherwise by moving the old file aside first.
    /// </summary>
    public async Task RenameReplacingAsync(string from, string to, CancellationToken token = default)
    {
        if (!_posixRenameUnsupported)
        {
            var r = await Request(SftpPacketType.Extended, w => w.String("posix-rename@openssh.com").String(from).String(to), token);
            if (r.type != SftpPacketType.Status) throw new SftpProtocolException(Localization.L.F("réponse inattendue (%@)", r.type));
            var (code, message) = Status(r.reader);
            if (code == SftpStatus.Ok) return;
            // Only an unsupported verb is remembered; a plain failure falls back for this one call.
            if (code == SftpStatus.OperationUnsupported) _posixRenameUnsupported = true;
            else if (code != SftpStatus.Failure) throw new SftpStatusException(code, message, from);
        }
        await RemoteFileTree.ReplaceByMovingAsideAsync(RenameAsync, (path, ct) => RemoveFileAsync(path, ct), from, to, token);
    }

    public Task UploadItemAsync(string local, string remoteDirectory, IProgress<(ulong done, ulong? total)>? progress = null, CancellationToken token = default)
        => RemoteFileTree.UploadItemAsync(this, local, remoteDirectory, progress, token);

    public Task<string> DownloadItemAsync(SftpEntry entry, string remoteDirectory, string localDirectory, IProgress<(ulong done, ulong? total)>? progress = null, string? sourceHost = null, int depth = 0, CancellationToken token = default)
        => RemoteFileTree.DownloadItemAsync(this, entry, remoteDirectory, localDirectory, progress, sourceHost is null ? null : remote => RemoteFileTree.Url("sftp", sourceHost, remote), depth, token);

    public Task DeleteItemAsync(SftpEntry entry, string directory, int depth = 0, CancellationToken token = default)
        => RemoteFileTree.DeleteItemAsync(this, entry, directory, depth, token);

    /// <summary>
    /// Calling Fail first faults every pending waiter and makes new requests throw. Both streams
    /// are then closed, and the read loop gets at most 3 seconds. A second call finds Fail already
    /// done and only repeats the stream disposal and the wait.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Fail(new SftpClosedException("", true));
        try { await _toServer.DisposeAsync(); } catch (IOException) { }
        try { await _fromServer.DisposeAsync(); } catch (IOException) { }
        if (_readLoop is not null)
            try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(3)); } catch (Exception error) when (error is IOException or ObjectDisposedException or TimeoutException) { }
    }

    /// <summary>
    /// Rejects directories, and also other non-regular types when their permissions are known; a
    /// symbolic link is allowed. An announced size over limit is rejected before opening. Every
    /// block is checked again against limit as it arrives, so growth past the announced size is
    /// caught too.
    /// </summary>
    public async Task<(byte[] Content, SftpAttributes Attributes)> ReadFileAsync(string path, long limit, CancellationToken token = default)
    {
        var attributes = await StatAsync(path, true, token);
        if (attributes.IsDirectory || (attributes.Permissions is { } && !attributes.IsRegular && !attributes.IsSymlink))
            throw new SftpException(Localization.L.T("Ce n'est pas un fichier."));
        if (attributes.Size is { } announced && announced > (ulong)limit)
            throw new Editor.FileTooLargeException((long)Math.Min(announced, long.MaxValue), limit);
        // A file that grows after its size was read still gets rejected,
        // block by block.
        var handle = await OpenAsync(path, (uint)SftpOpenFlag.Read, null, token);
        using var content = new MemoryStream();
        try
        {
            // Windowed reads straight into place, like downloads; what the
            // announced size did not cover is read on in sequence.
            var size = attributes.Size.GetValueOrDefault();
            ulong next = 0;
            var running = new List<Task<(ulong at, int length, ReadOnlyMemory<byte> data)>>();
            var retry = new Stack<(ulong at, int length)>();
            while (true)
            {
                while (running.Count < _limits.ReadWindow)
                {
                    (ulong at, int length) slice;
                    if (retry.Count > 0) slice = retry.Pop();
                    else
                    {
                        if (next >= size) break;
                        slice = (next, (int)Math.Min((ulong)_limits.ReadBlock, size - next));
                        next += (ulong)slice.length;
                    }
                    // ReadAsync returns its own copy of the bytes, so blocks may finish in any
                    // order and still be placed by offset.
                    running.Add(Task.Run(async () => (slice.at, slice.length, await ReadAsync(handle, slice.at, slice.length, token)), token));
                }
                if (running.Count == 0) break;
                var finished = await Task.WhenAny(running);
                running.Remove(finished);
                var (at, requested, block) = await finished;
                // An empty reply drops the range without a retry.
                if (block.Length == 0) continue;
                if ((long)at + block.Length > limit)
                    throw new Editor.FileTooLargeException((long)at + block.Length, limit);
                // Seeking past the current end and writing leaves zeros in the gap until the
                // earlier block arrives.
                content.Seek((long)at, SeekOrigin.Begin);
                content.Write(block.Span);
                // The unread rest of a short reply is read again in the next pass of the window.
                if (block.Length < requested) retry.Push((at + (ulong)block.Length, requested - block.Length));
            }
            // Continues from the stream's length, which is the end of the furthest block written,
            // to catch data beyond the announced size.
            var offset = (ulong)content.Length;
            while ((await ReadAsync(handle, offset, _limits.ReadBlock, token)) is { IsEmpty: false } data)
            {
                if ((long)offset + data.Length > limit)
                    throw new Editor.FileTooLargeException((long)offset + data.Length, limit);
                content.Seek((long)offset, SeekOrigin.Begin);
                content.Write(data.Span);
                offset += (ulong)data.Length;
            }
        }
        finally
        {
            // CA1031: best effort, and shielded from the read's (maybe cancelled) token.
            try { await CloseHandleAsync(handle, CancellationToken.None); }
            catch (SftpException) { }
        }
        return (content.ToArray(), attributes);
    }

    public async Task WriteFileAsync(string path, ReadOnlyMemory<byte> data, CancellationToken token = default)
    {
        // Mode 420 (0644) applies only when the file is created; Truncate empties an existing one.
        // Empty data sends no writes and leaves an empty file.
        var handle = await OpenAsync(path, (uint)(SftpOpenFlag.Write | SftpOpenFlag.Create | SftpOpenFlag.Truncate), 420, token);
        try
        {
            var offset = 0;
            var inflight = new List<Task>();
            while (offset < data.Length || inflight.Count > 0)
            {
                // Keeps up to WriteWindow writes in flight. Each takes its own slice and offset,
                // captured before offset moves on.
                while (offset < data.Length && inflight.Count < _limits.WriteWindow)
                {
                    var length = Math.Min(_limits.WriteBlock, data.Length - offset);
                    var chunk = data.Slice(offset, length);
                    var at = (ulong)offset;
                    offset += length;
                    inflight.Add(Task.Run(() => WriteAsync(handle, at, chunk, token), token));
                }
                var done = await Task.WhenAny(inflight);
                inflight.Remove(done);
                // Awaiting in completion order rethrows the first write that fails.
                await done;
            }
        }
        finally
        {
            // CA1031: best effort, and shielded from the write's (maybe cancelled) token.
            try { await CloseHandleAsync(handle, CancellationToken.None); }
            catch (SftpException) { }
        }
    }

    public async Task<string> ReadLinkAsync(string path, CancellationToken token = default)
    {
        var entry = Names(await Request(SftpPacketType.Readlink, w => w.String(path), token), path).FirstOrDefault();
        // Uses the first name of the Readlink reply. An empty reply throws.
        return entry?.Name ?? throw new SftpProtocolException(Localization.L.T("lien vide"));
    }

    /// <summary>
    /// Content of a regular file, up to limit bytes, through bounded reads;
    /// the size announced by the server decides nothing, and reading stops at
    /// the limit instead of the file's end.
    /// </summary>
    public async Task<byte[]> ReadSmallFileAsync(string path, int limit, CancellationToken token = default)
    {
        var handle = await OpenAsync(path, (uint)SftpOpenFlag.Read, null, token);
        try
        {
            using var buffer = new MemoryStream();
            ulong offset = 0;
            while (buffer.Length < limit)
            {
                // Never asks for more than what is left under limit. For a limit of 100000, the
                // requests are 32768, 32768, 32768, then 1696, unless a reply comes back short or
                // empty first.
                var chunk = await ReadAsync(handle, offset, (int)Math.Min(ChunkSize, limit - buffer.Length), token);
                // An empty reply is end of file. Shorter replies simply advance offset by what
                // arrived.
                if (chunk.Length == 0) break;
                buffer.Write(chunk.Span);
                offset += (ulong)chunk.Length;
            }
            return buffer.ToArray();
        }
        finally
        {
            // CA1031: best effort, and shielded from the read's (maybe cancelled) token.
            try { await CloseHandleAsync(handle, CancellationToken.None); }
            catch (SftpException) { }
        }
    }

    /// <summary>
    /// Upper bound on names per listing and on cumulated name characters,
    /// so a server that never stops saying Eof does not exhaust memory.
    /// </summary>
    public const int MaximumListEntries = 250000;
    /// <summary>
    /// 64L &lt;&lt; 20 is 67,108,864, matching the 64 Mio quoted in ListAsync's error message.
    /// </summary>
    public const long MaximumListChars = 64L << 20;

    /// <summary>
    /// Symbolic links resolved per listing, and how many of those lookups run
    /// at once. The target's type decides an open and what a recursive
    /// transfer recurses into, and each lookup is its own round trip.
    /// </summary>
    public const int MaximumLinkLookups = 2000;
    private const int LinkLookupWindow = 16;
}
