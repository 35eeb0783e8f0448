/*
 * Runs one packet capture or opened file from start to cleanup. StartAsync checks the filter,
 * clears old content, builds the helper's start info and enters WaitingForAuthorization.
 * StartAsyncCore then launches the helper and hands it to MonitorAsync, which waits for the
 * process to exit (or for a state file) and passes the resulting pcapng to LoadFile. Stop and
 * ShutDown tell the helper to stop by creating an empty stop file, and its temporary folder is
 * removed by ForgetFiles or WaitThenDeleteAsync. Fields are read and written under _gate, and
 * Raise signals Changed after a phase or content change.
 */
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Principal;
using Priritro.Core.Localization;

namespace Priritro.Core.Capture;

/// <summary>
/// Drives one capture from the GUI: start it (after the elevation prompt),
/// stop and finalise it, load a capture file, filter the packets, and clean
/// up what the capture leaves behind (temporary files).
/// </summary>
public sealed class CaptureSession : IDisposable
{
    /// <summary>Largest capture file the GUI will analyse, in bytes.</summary>
    public const long MaxFileBytes = 400L * 1024 * 1024;

    /// <summary>Most packets that will be decoded in memory when a file is opened.</summary>
    public const int MaxOpenedPackets = 500_000;

    /// <summary>
    /// Supplies the launcher, base directory, user SID override, live packet limit, leftover age
    /// and an optional local-address provider.
    /// </summary>
    private readonly CaptureSessionOptions _options;
    /// <summary>
    /// Guards every mutable field below; it is only held for short field swaps and is never held
    /// across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Its token goes to MonitorAsync; ShutDown cancels it and installs a fresh source, so an
    /// abandoned monitor stops without loading while later captures get an uncancelled token.
    /// </summary>
    private CancellationTokenSource _cancel = new();

    /// <summary>
    /// The whole capture file in memory; each DecodedPacket's Offset and CapturedLength index into
    /// this array, so _data, _records and _packets are always replaced together.
    /// </summary>
    private byte[] _data = [];
    private List<PacketRecord> _records = [];
    private PcapReader.FileFormat _format = PcapReader.FileFormat.Unknown;

    /// <summary>
    /// Replaced as a whole list, never mutated in place, so a reference returned by Packets stays
    /// consistent.
    /// </summary>
    private IReadOnlyList<DecodedPacket> _packets = [];
    private CaptureAnalysis _analysis = new(null);
    private ISet<string> _localAddresses = new HashSet<string>();

    /// <summary>
    /// The temporary folder and stop flag of the current capture, or null when the session owns
    /// none; StartAsyncCore also compares _directory to tell whether its capture is still the
    /// current one.
    /// </summary>
    private string? _directory;
    private string? _stopFile;
    private ICaptureProcess? _process;

    /// <summary>
    /// Moves Ready → WaitingForAuthorization → Capturing → Converting → Finished, or to Failed;
    /// ShutDown and a refused prompt go back to Ready.
    /// </summary>
    private CapturePhase _phase;
    private string? _message;
    private bool _messageIsError;
    private string? _sourceName;
    private DateTimeOffset? _startedAt;
    private CaptureFilter _filter;
    private bool _disposed;

    /// <summary>
    /// Called after the session has changed and the display should be refreshed.
    /// Invoked from a background thread; the owner dispatches to the UI thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>Where new captures are created and old ones are cleaned up.</summary>
    public static string DefaultBaseDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public CaptureSession() : this(new CaptureSessionOptions()) { }

    internal CaptureSession(CaptureSessionOptions options)
    {
        _options = options;
        _filter = CaptureFilter.All;
        // Seeds the analysis with this machine's addresses, so an empty session already has a
        // usable Analysis.
        _analysis = new CaptureAnalysis(LocalAddressesNow());
    }

    public CapturePhase Phase { get { lock (_gate) return _phase; } }
    /// <summary>
    /// Reads Phase, which takes the lock, so all three busy phases are tested against one snapshot.
    /// </summary>
    public bool IsBusy => Phase is CapturePhase.WaitingForAuthorization or CapturePhase.Capturing or CapturePhase.Converting;
    public bool IsCapturing => Phase == CapturePhase.Capturing;
    public bool HasData => Packets.Count > 0;
    public string? Message { get { lock (_gate) return _message; } }
    public bool MessageIsError { get { lock (_gate) return _messageIsError; } }
    public string? SourceName { get { lock (_gate) return _sourceName; } }
    public DateTimeOffset? StartedAt { get { lock (_gate) return _startedAt; } }

    /// <summary>How long the capture has been running, or how long the finished capture lasted.</summary>
    public TimeSpan Elapsed
    {
        get
        {
            lock (_gate)
            {
                // While capturing this is wall-clock time since start, e.g. started 90 s ago gives
                // 00:01:30; otherwise it is the analysis duration.
                if (_phase == CapturePhase.Capturing && _startedAt is { } started)
                    return DateTimeOffset.UtcNow - started;
                return TimeSpan.FromSeconds(_analysis.Duration);
            }
        }
    }

    /// <summary>Packets that pass the filter, in capture order.</summary>
    public IReadOnlyList<DecodedPacket> Packets { get { lock (_gate) return _packets; } }
    public CaptureAnalysis Analysis { get { lock (_gate) return _analysis; } }

    /// <summary>The filter. Setting it refilters instantly: the whole capture is kept in memory.</summary>
    public CaptureFilter Filter
    {
        get { lock (_gate) return _filter; }
        // A null value falls back to All; setting the filter does not raise Changed.
        set { lock (_gate) _filter = value ?? CaptureFilter.All; }
    }

    /// <summary>The line under the list: "Capture en direct · Ethernet · … paquets · … o · mm:ss".</summary>
    public string StatusLine()
    {
        lock (_gate)
        {
            // Uses the same rule as Elapsed, so the status line and the timer agree.
            double elapsed = _phase == CapturePhase.Capturing && _startedAt is { } started
                ? (DateTimeOffset.UtcNow - started).TotalSeconds
                : _analysis.Duration;
            return CaptureFormat.StatusLine(_sourceName, elapsed, _analysis.Packets, _analysis.Bytes);
        }
    }

    /// <summary>The raw bytes of a packet, for the hex view.</summary>
    public byte[] BytesOf(DecodedPacket packet)
    {
        // Snapshots the array under the lock; the bounds check then runs on that snapshot without
        // holding it. The long cast keeps Offset + CapturedLength from overflowing int, e.g.
        // 2,000,000,000 + 500,000,000 would otherwise wrap to a negative number and pass the
        // check.
        byte[] data; lock (_gate) data = _data;
        if (packet.Offset < 0 || packet.CapturedLength < 0 ||
            (long)packet.Offset + packet.CapturedLength > data.Length)
            return [];
        // Returns a copy, so the hex view cannot alter the session's buffer.
        return data.AsSpan(packet.Offset, packet.CapturedLength).ToArray();
    }

    // ---- capture ----------------------------------------------------------

    /// <summary>
    /// Runs the capture. The helper elevates itself (the standard administrator
    /// prompt); the GUI does not. Failures come back in <see cref="Message"/>:
    /// the awaited task itself never throws for an expected problem.
    /// </summary>
    public Task StartAsync()
    {
        CaptureFilter filter;
        lock (_gate)
        {
            // A second start during a running capture, or after Dispose, is ignored without a
            // message.
            if (_disposed || _phase is CapturePhase.WaitingForAuthorization or CapturePhase.Capturing or CapturePhase.Converting)
                return Task.CompletedTask;
            filter = _filter;
        }
        // An invalid filter is rejected before anything is started.
        if (!filter.IsValid)
        {
            Fail(CapturePhase.Failed,
                L.T("Le filtre n'est pas valable : une adresse IP (ou un nom de machine que ce PC sait trouver), ou un port entre 1 et 65535."));
            return Task.CompletedTask;
        }
        // Deletes any earlier capture's files and empties the lists before a new folder name is
        // chosen.
        ResetContent();

        // If no SID can be found, info stays null and the start fails with the invalid-parameters
        // message.
        var sid = _options.UserSid ?? CurrentUserSid();
        var directory = Path.Combine(_options.BaseDirectory, PktmonScript.NewDirectoryName());
        var stopFile = PktmonScript.StopFileFor(directory);
        var info = sid is null ? null : PktmonScript.CreateStartInfo(directory, stopFile, sid, filter);
        if (info is null)
        {
            Fail(CapturePhase.Failed, L.T("Capture impossible : paramètres invalides."));
            return Task.CompletedTask;
        }
        // Removes folders and flags older than LeftoverAge that earlier runs left behind, before
        // this capture's folder is recorded.
        CleanLeftovers(_options.BaseDirectory, _options.LeftoverAge);
        lock (_gate)
        {
            _directory = directory;
            _stopFile = stopFile;
            _phase = CapturePhase.WaitingForAuthorization;
            _message = L.T("Windows va demander l'autorisation d'administrateur : la capture du réseau est réservée à l'administrateur.");
            _messageIsError = false;
        }
        // Raised before the launch so the window can show the administrator-prompt message while
        // Start blocks.
        Raise();
        return StartAsyncCore(info, directory, stopFile);
    }

    private async Task StartAsyncCore(System.Diagnostics.ProcessStartInfo info, string directory, string stopFile)
    {
        ICaptureProcess? process;
        try
        {
            // Start blocks until the elevation prompt is answered, so it runs on the thread pool;
            // after ConfigureAwait(false) the rest of this method, including Raise, runs on a pool
            // thread.
            process = await Task.Run(() => _options.Launcher.Start(info)).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: the user clicked No
        {
            ForgetFiles();
            // A refused prompt returns to Ready with a non-error message instead of going through
            // Fail.
            lock (_gate) { _phase = CapturePhase.Ready; _message = L.T("Capture annulée : l'autorisation d'administrateur n'a pas été donnée."); _messageIsError = false; }
            Raise();
            return;
        }
        catch (Exception ex)
        {
            ForgetFiles();
            Fail(CapturePhase.Failed, L.T("La capture n'a pas pu démarrer : ") + Shorten(SystemMessage.For(ex)));
            return;
        }
        bool abandoned;
        CancellationToken token = default;
        lock (_gate)
        {
            // A ShutDown or Dispose during the administrator prompt leaves the phase elsewhere;
            // this capture is then no longer wanted.
            abandoned = _disposed || _phase != CapturePhase.WaitingForAuthorization || _directory != directory;
            if (!abandoned)
            {
                // The session now owns the process; ForgetFiles or ShutDown disposes it.
                _process = process;
                _startedAt = DateTimeOffset.UtcNow;
                _sourceName = L.F("Capture en direct (%@)", "pktmon");
                _phase = CapturePhase.Capturing;
                _message = null;
                _messageIsError = false;
                // The token is taken under the same lock as the phase change, so a ShutDown after
                // this point cancels exactly this monitor.
                token = _cancel.Token;
            }
        }
        if (abandoned)
        {
            // Stops the helper, waits up to 90 seconds for it, then removes its files.
            TryCreate(stopFile);
            await WaitThenDeleteAsync(process, directory, stopFile).ConfigureAwait(false);
            return;
        }
        Raise();
        // Fire-and-forget: MonitorAsync reports its outcome only through the session fields and
        // Changed.
        _ = Task.Run(() => MonitorAsync(process, directory, token));
    }

    /// <summary>
    /// Ends the capture and finishes writing the file. Purely local: no
    /// elevation, and immediate. Safe to call twice.
    /// </summary>
    public void Stop()
    {
        string? stopFile;
        lock (_gate)
        {
            // Only a running capture can be stopped; a second call finds Converting and returns.
            if (_phase != CapturePhase.Capturing)
                return;
            // The phase moves to Converting before the flag is written, so MonitorAsync finds it
            // already set when the helper exits.
            _phase = CapturePhase.Converting;
            _message = L.T("Conversion de la capture…");
            _messageIsError = false;
            stopFile = _stopFile;
        }
        Raise();
        // The flag is written outside the lock; creating the file is the only signal the helper
        // receives.
        TryCreate(stopFile);
    }

    private async Task MonitorAsync(ICaptureProcess? process, string directory, CancellationToken token)
    {
        // Stays null when no process is watched, and ParseResult then works from the state text
        // alone.
        int? exitCode = null;
        var state = "";
        try
        {
            var stateFile = Path.Combine(directory, "etat.txt");
            if (process is not null)
            {
                // A ShutDown cancels this wait, and the OperationCanceledException path below
                // returns without touching the session.
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                exitCode = process.ExitCode;
            }
            else
            {
                // No process to watch: wait for the state file that reports the outcome.
                var limit = DateTime.UtcNow.AddSeconds(720);
                while (!File.Exists(stateFile) && DateTime.UtcNow < limit)
                    await Task.Delay(500, token).ConfigureAwait(false);
            }
            state = ReadState(stateFile);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { /* the outcome is reported through the state file */ }
        lock (_gate)
        {
            // A cancelled or disposed session discards the outcome without loading or reporting.
            if (_disposed || token.IsCancellationRequested)
                return;
            // Covers a helper that exited on its own, without Stop having set Converting.
            if (_phase == CapturePhase.Capturing)
                _phase = CapturePhase.Converting;
            _message = L.T("Conversion de la capture…");
            _messageIsError = false;
        }
        Raise();
        var result = PktmonScript.ParseResult(state, exitCode);
        try
        {
            if (result.Kind == PktmonResultKind.Ok)
            {
                var file = Path.Combine(directory, "capture.pcapng");
                // Live captures use the configured limit; a null source makes LoadFile use the
                // live-capture label.
                LoadFile(file, _options.MaxPackets, null, result);
            }
            else
            {
                Fail(CapturePhase.Failed, MessageFor(result));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(CapturePhase.Failed, L.F("Ce fichier n'a pas pu être lu : %@", Shorten(SystemMessage.For(ex))));
        }
        finally
        {
            // Runs after LoadFile has copied the file into memory, so the temporary folder can be
            // deleted even on success.
            ForgetFiles();
        }
    }

    private static string ReadState(string stateFile)
    {
        // Up to 10 attempts 200 ms apart, about 2 seconds, while the file cannot be opened; after
        // that an empty string is returned.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try { return File.Exists(stateFile) ? File.ReadAllText(stateFile) : ""; }
            catch (IOException) { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
        }
        return "";
    }

    private static string MessageFor(PktmonResult result)
    {
        // This suffix is appended to every kind of failure message.
        var filters = result.FiltersNotRemoved
            ? " " + L.T("Les filtres pktmon ajoutés par la capture n'ont pas pu être retirés : tapez « pktmon filter remove » dans une invite de commandes d'administrateur.")
            : "";
        return result.Kind switch
        {
            PktmonResultKind.ExistingFilters =>
                L.T("Des filtres pktmon existent déjà : Priritro n'y touche pas. Retirez-les avec « pktmon filter remove » dans une invite de commandes d'administrateur, puis recommencez.")
                + (Printable(result.Detail) is { Length: > 0 } detail ? " " + L.F("Réponse de pktmon : « %@ ».", detail) : "")
                + filters,
            PktmonResultKind.AlreadyRunning =>
                L.F("pktmon n'a pas pu démarrer (code %lld). Une autre capture pktmon est peut-être déjà en cours : arrêtez-la avec « pktmon stop » dans une invite de commandes d'administrateur, puis recommencez.", result.Code) + filters,
            _ =>
                L.F("La capture a échoué (étape : %@, code %lld).", result.Step, result.Code) + filters,
        };
    }

    private static string Printable(string text)
    {
        // Control characters are dropped and the text is cut at 240 characters.
        var kept = new string(text.Where(c => !char.IsControl(c)).ToArray().Take(240).ToArray());
        // Control characters are dropped before the cut and the result is trimmed, so "abc\r\n"
        // gives "abc" and the result may be shorter than 240.
        return kept.Trim();
    }

    // ---- files ------------------------------------------------------------

    public async Task OpenAsync(string path)
    {
        // C# locks are reentrant, so the nested lock inside IsBusy does not deadlock.
        lock (_gate) if (_disposed || IsBusy) return;
        ResetContent();
        try
        {
            // Opened files use MaxOpenedPackets and their own file name as the source; a null
            // result makes file errors return to Ready instead of Failed.
            await Task.Run(() => LoadFile(path, MaxOpenedPackets, Path.GetFileName(path), null)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Fail(CapturePhase.Ready, L.F("Ce fichier n'a pas pu être lu : %@", Shorten(SystemMessage.For(ex))));
        }
    }

    private void LoadFile(string path, int maxPackets, string? source, PktmonResult? result)
    {
        // Throws if the file is missing; OpenAsync and MonitorAsync catch that and report it.
        var length = new FileInfo(path).Length;
        // 400 × 1024 × 1024 = 419,430,400 bytes; the check runs before any bytes are read.
        if (length > MaxFileBytes)
        {
            Fail(result is null ? CapturePhase.Ready : CapturePhase.Failed,
                L.T("Fichier trop volumineux (plus de 400 Mo) : limitez la capture avec un filtre."));
            return;
        }
        byte[] data;
        // Sharing ReadWrite and Delete lets other handles keep using or delete the file while it
        // is read; ReadExactly throws if fewer bytes arrive than Length promised.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
        {
            data = new byte[stream.Length];
            stream.ReadExactly(data);
        }
        // The reader stops after maxPackets records and reports LimitReached, SkippedRecords and
        // Format for the messages below.
        var reader = new PcapReader(maxPackets);
        List<PacketRecord> records;
        try
        {
            records = reader.ReadNewRecords(data);
        }
        catch (PcapReadException ex)
        {
            Fail(result is null ? CapturePhase.Ready : CapturePhase.Failed, ex.Message);
            return;
        }
        // Addresses are read again so the analysis matches the machine's current interfaces.
        var local = LocalAddressesNow();
        var analysis = new CaptureAnalysis(local);
        var packets = new List<DecodedPacket>(records.Count);
        // The first record's timestamp is passed as the origin for relative times; an empty file
        // uses 0.
        double start = records.Count > 0 ? records[0].Timestamp : 0;
        foreach (var record in records)
        {
            // packets.Count is the zero-based position of this packet, taken before it is added.
            var decoded = PacketDecoder.Decode(data.AsSpan(record.Offset, record.CapturedLength), record.Link, record, packets.Count, start);
            packets.Add(decoded);
            analysis.Add(decoded);
        }
        string? message = null;
        bool messageIsError = false;
        // Message order: an empty result takes one of three messages, otherwise a reached limit
        // takes precedence over the skipped-records count.
        if (packets.Count == 0)
        {
            if (result is not null)
            {
                message = L.T("Aucun paquet capturé pendant ce temps : rien n'a circulé sur le réseau, ou le filtre est trop strict.");
            }
            else if (reader.SkippedRecords > 0)
            {
                // A file whose records all have unsupported link types is treated as unreadable,
                // not as empty.
                Fail(CapturePhase.Ready, new PcapReadException(PcapErrorKind.UnsupportedLink, reader.FirstSkippedLinkCode).Message);
                return;
            }
            else
            {
                message = L.T("Aucun paquet dans ce fichier.");
            }
        }
        else if (reader.LimitReached)
        {
            message = L.F("Limite de %lld paquets atteinte : seuls les premiers sont affichés.", maxPackets);
        }
        else if (reader.SkippedRecords > 0)
        {
            message = L.F("%lld paquets d'un type de liaison non pris en charge ont été ignorés.", reader.SkippedRecords);
        }
        // The pktmon filter warning is appended to any other message and turns it into an error
        // even when loading succeeded.
        if (result?.FiltersNotRemoved == true)
        {
            message = (message is null ? "" : message + " ")
                + L.T("Les filtres pktmon ajoutés par la capture n'ont pas pu être retirés : tapez « pktmon filter remove » dans une invite de commandes d'administrateur.");
            messageIsError = true;
        }
        // Every result is built first and swapped in under one lock; if the session was disposed
        // meanwhile, all of it is discarded.
        lock (_gate)
        {
            if (_disposed)
                return;
            _data = data;
            _records = records;
            _format = reader.Format;
            _packets = packets;
            _analysis = analysis;
            _localAddresses = local;
            _sourceName = source ?? L.F("Capture en direct (%@)", "pktmon");
            _phase = CapturePhase.Finished;
            _message = message;
            _messageIsError = messageIsError;
        }
        Raise();
    }

    /// <summary>Writes every received packet to <paramref name="path"/> as a pcapng file. Returns the number of packets written.</summary>
    public int Save(string path)
    {
        byte[] data;
        List<PacketRecord> records;
        PcapReader.FileFormat format;
        lock (_gate) { data = _data; records = _records; format = _format; }
        // Unlike the other members, Save reports this problem by throwing.
        if (data.Length == 0)
            throw new InvalidOperationException(L.T("Rien à enregistrer"));
        // Classic pcap data is written back byte for byte; any other format goes through
        // PcapWriter, which reports how many packets it wrote.
        if (format == PcapReader.FileFormat.Pcap)
        {
            File.WriteAllBytes(path, data);
            return records.Count;
        }
        File.WriteAllBytes(path, PcapWriter.Write(data, records, out var count));
        return count;
    }

    /// <summary>Empties the list. Does nothing during a capture.</summary>
    public void Clear()
    {
        // During a capture nothing is cleared.
        if (IsBusy)
            return;
        ResetContent();
        // ResetContent leaves the phase unchanged, so Clear sets it.
        lock (_gate) _phase = CapturePhase.Ready;
        Raise();
    }

    // ---- closing ----------------------------------------------------------

    /// <summary>
    /// Called when the window closes. Returns immediately: the capture is
    /// stopped if one was running, then the leftovers it created are removed
    /// once the helper has let go of them.
    /// </summary>
    public void ShutDown()
    {
        ICaptureProcess? process;
        string? directory, stopFile;
        lock (_gate)
        {
            // Takes the process and file paths out of the session, so a later ForgetFiles cannot
            // delete files the helper may still be using; WaitThenDeleteAsync takes ownership of
            // them.
            directory = _directory;
            stopFile = _stopFile;
            process = _process;
            _directory = null;
            _stopFile = null;
            _process = null;
            if (_phase is CapturePhase.WaitingForAuthorization or CapturePhase.Capturing or CapturePhase.Converting)
                _phase = CapturePhase.Ready;
        }
        // Cancels the running monitor, then installs a new source so the next capture's token is
        // not already cancelled.
        _cancel.Cancel();
        _cancel = new CancellationTokenSource();
        TryCreate(stopFile); // stop the helper if it is still capturing
        // The files are deleted once the helper has exited, or after 90 seconds.
        if (directory is null && stopFile is null)
            return;
        // Runs in the background so ShutDown returns immediately.
        _ = Task.Run(() => WaitThenDeleteAsync(process, directory, stopFile));
    }

    private static async Task WaitThenDeleteAsync(ICaptureProcess? process, string? directory, string? stopFile)
    {
        try
        {
            if (process is not null)
            {
                // At most 90 seconds of waiting; a timeout is swallowed so the deletion below
                // still happens.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
                process.Dispose();
            }
        }
        catch (Exception) { }
        // The files are deleted whether the wait ended normally, timed out or failed.
        DeleteCaptureFiles(directory, stopFile);
    }

    public void Dispose()
    {
        // Setting _disposed first makes a pending StartAsyncCore, MonitorAsync or LoadFile discard
        // its results.
        lock (_gate) _disposed = true;
        ShutDown();
    }

    // ---- temporary files --------------------------------------------------

    private void ResetContent()
    {
        // Deletes the previous capture's files before the in-memory content is dropped.
        ForgetFiles();
        lock (_gate)
        {
            _data = [];
            _records = [];
            _format = PcapReader.FileFormat.Unknown;
            _packets = [];
            _localAddresses = LocalAddressesNow();
            _analysis = new CaptureAnalysis(_localAddresses);
            _message = null;
            _messageIsError = false;
            _sourceName = null;
            _startedAt = null;
        }
    }

    /// <summary>Deletes the capture folder.</summary>
    private void ForgetFiles()
    {
        string? directory, stopFile;
        lock (_gate)
        {
            directory = _directory;
            stopFile = _stopFile;
            _directory = null;
            _stopFile = null;
            _process?.Dispose();
            _process = null;
        }
        // Files are deleted after the lock is released.
        DeleteCaptureFiles(directory, stopFile);
    }

    private static void DeleteCaptureFiles(string? directory, string? stopFile)
    {
        // Only a folder that passes PktmonScript.IsSafeDirectory is deleted recursively; errors
        // are ignored.
        if (directory is not null && PktmonScript.IsSafeDirectory(directory))
        {
            try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
            catch (Exception) { }
        }
        // The flag is deleted only if it is exactly the stop-file path derived from that folder,
        // and never without a folder.
        if (stopFile is not null && directory is not null && stopFile == PktmonScript.StopFileFor(directory))
        {
            try { File.Delete(stopFile); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Removes capture folders left by previous runs and stray stop flags in
    /// the <b>base</b> directory only. Only capture names are touched,
    /// and only ones older than <paramref name="minimumAge"/>.
    /// </summary>
    public static void CleanLeftovers(string? baseDirectory = null, TimeSpan? minimumAge = null)
    {
        try
        {
            var @base = baseDirectory ?? DefaultBaseDirectory;
            if (!Directory.Exists(@base))
                return;
            // With the 20-minute default, at 12:00 only entries last written at or before 11:40
            // are removed.
            var cutoff = DateTime.UtcNow - (minimumAge ?? TimeSpan.FromMinutes(20));
            // The pattern matches both capture folders and their ".stop" flags.
            foreach (var entry in Directory.EnumerateFileSystemEntries(@base, "priritro-capture-*"))
            {
                try
                {
                    // "priritro-capture-x.stop" → "priritro-capture-x". The 5 characters of
                    // ".stop" are cut, and the safety check runs on the folder name it belongs to.
                    bool isFlag = Path.GetFileName(entry).EndsWith(".stop", StringComparison.Ordinal);
                    var directory = isFlag ? entry[..^5] : entry;
                    if (!PktmonScript.IsSafeDirectory(directory))
                        continue;
                    // Entries written after the cutoff may belong to a capture that is still
                    // running, so they are skipped.
                    if (File.GetLastWriteTimeUtc(entry) > cutoff)
                        continue;
                    if (isFlag)
                    {
                        File.Delete(entry);
                    }
                    else if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Deletes the capture's files, then records the phase passed in (Ready or Failed) with an
    /// error message and raises Changed.
    /// </summary>
    private void Fail(CapturePhase phase, string message)
    {
        ForgetFiles();
        lock (_gate)
        {
            _phase = phase;
            _message = message;
            _messageIsError = true;
        }
        Raise();
    }

    private void Raise()
    {
        // Exceptions from handlers are swallowed so they cannot break the background tasks that
        // raise Changed.
        try { Changed?.Invoke(); } catch (Exception) { }
    }

    private static void TryCreate(string? file)
    {
        if (file is null)
            return;
        // Only the file's existence matters, so it is written empty; errors are ignored.
        try { File.WriteAllBytes(file, []); } catch (Exception) { }
    }

    /// <summary>
    /// Keeps at most the first 200 characters, e.g. a 350-character system message is cut to 200.
    /// </summary>
    private static string Shorten(string text) => text.Length > 200 ? text[..200] : text;

    private static string? CurrentUserSid()
    {
        // The current Windows user's SID as a string, or null if it cannot be read.
        try { return WindowsIdentity.GetCurrent().User?.Value; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The options provider wins when set and returns a set; otherwise the machine's interfaces are
    /// queried.
    /// </summary>
    private ISet<string> LocalAddressesNow() =>
        _options.LocalAddresses?.Invoke() ?? CurrentLocalAddresses();

    /// <summary>The addresses of this machine, as text without the scope.</summary>
    public static ISet<string> CurrentLocalAddresses()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    // Strip the scope (%6) from link-local addresses so a capture
                    // that does not carry it still matches.
                    var text = address.Address.ToString();
                    // For example, "fe80::1%6" becomes "fe80::1".
                    int scope = text.IndexOf('%');
                    set.Add(scope >= 0 ? text[..scope] : text);
                }
        }
        catch (Exception) { }
        return set;
    }
}
