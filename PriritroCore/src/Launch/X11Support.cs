/*
 * Starts at most one bundled X server per process and hands its display and authority file to
 * local clients. EnsureServerAsync runs under StartLock: it reuses a live, listening server, or
 * else checks the bundled files, holds them against change, picks a free display, writes an
 * authority file and starts the process through an IX11Host. Only after the file check passes both
 * before and after the start is the server stored in _current under Gate. Current, Display and
 * Environment read that field, and StopServer clears it. X11Host is the real host: it reads files,
 * lists TCP listeners and reads the screen DPI.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Priritro.Core.Localization;
using Tmds.Ssh;

namespace Priritro.Core.Launch;

/// <summary>The running bundled X server, re-tested rather than remembered.</summary>
public static partial class X11Support
{
    /// <summary>Well-known TCP port of X display 0.</summary>
    public const int FirstPort = 6000;

    /// <summary>Private range well above other common X servers.</summary>
    public const int FirstDisplayNumber = 20;

    /// <summary>
    /// The search runs from 20 to 99 inclusive, so it has 80 candidates, on ports 6020 through
    /// 6099.
    /// </summary>
    public const int LastDisplayNumber = 99;

    public const string ServerFileName = "Xming.exe";
    public const string XkbCompFileName = "xkbcomp.exe";
    public const string XAuthFileName = "xauth.exe";

    public const string XkbFolderName = "xkb";

    /// <summary>
    /// Guards every read and write of _current, so a reader never sees a server half stored or half
    /// cleared.
    /// </summary>
    private static readonly object Gate = new();

    private static X11Server? _current;
    /// <summary>
    /// Lets only one EnsureServerAsync run at a time, so two callers cannot both start a server. It
    /// is separate from Gate because it is held across awaits.
    /// </summary>
    private static readonly SemaphoreSlim StartLock = new(1, 1);

    /// <summary>Canonical address of display 127.0.0.1:N.0.</summary>
    public static string DisplayFor(int number) =>
        "127.0.0.1:" + number.ToString(CultureInfo.InvariantCulture) + ".0";

    /// <summary>Display notations host:display[.screen]; the "unix" host is refused.</summary>
    [GeneratedRegex(@"^(?<host>[A-Za-z0-9._-]{1,253}|\[[0-9A-Fa-f:.]{2,45}\]):(?<number>[0-9]{1,4})(\.(?<screen>[0-9]{1,3}))?$")]
    private static partial Regex DisplayPattern();
    /// <summary>
    /// Trims before matching. For example, "localhost:10" and "[::1]:10.0" are accepted, while
    /// "unix:0" matches the pattern but is refused by the host check.
    /// </summary>
    public static bool IsValidDisplay(string? value) =>
        value != null && DisplayPattern().Match(value.Trim()) is
        { Success: true } match && !match.Groups["host"].Value.Equals("unix", StringComparison.OrdinalIgnoreCase);

    /// <summary>The live bundled server, or nothing when one never started or died.</summary>
    public static X11Server? Current
    {
        // An exited server is hidden but left in _current; the next StopServer or successful start
        // replaces it.
        get { lock (Gate) { var server = _current; return server is { HasExited: false } ? server : null; } }
    }

    /// <summary>Callers must treat a non-null value as a momentary claim.</summary>
    public static string? Display() => Current?.Display;

    public static X11Environment? Environment() => Current is { } server ? X11Environment.For(server) : null;

    public static string ServerPath(IX11Host? host = null) =>
        Path.Combine((host ?? X11Host.Instance).ServerDirectory, ServerFileName);

    /// <summary>Whether the server, its keyboard compiler and its keyboard data are present.</summary>
    public static bool IsAvailable(IX11Host? host = null)
    {
        host ??= X11Host.Instance;
        var directory = host.ServerDirectory;
        return host.FileExists(Path.Combine(directory, ServerFileName))
            && host.FileExists(Path.Combine(directory, XkbCompFileName))
            && host.DirectoryExists(Path.Combine(directory, XkbFolderName));
    }

    /// <summary>
    /// The DPI is clamped, so 500 becomes "480" and 60 becomes "72". Display 20 gives the first
    /// argument ":20".
    /// </summary>
    public static List<string> ServerArguments(int number, string authorityFile, string xkbDirectory,
        string logFile, int dpi) => [
        ":" + number.ToString(CultureInfo.InvariantCulture),
        "-multiwindow", "-clipboard", "-nowgl", "-notrayicon",
        "-auth", authorityFile,
        "-xkbdir", xkbDirectory, "-xkbrules", "base",
        "-logfile", logFile,
        "-dpi", Math.Clamp(dpi, 72, 480).ToString(CultureInfo.InvariantCulture),
    ];

    /// <remarks>
    /// A tunnel created after this call starts probing immediately, so its display must
    /// already be listening and its authorisation already in the displaying process.
    /// </remarks>
    public static async Task<bool> EnsureServerAsync(bool launchEnabled, IX11Host? host = null,
        TimeSpan? wait = null, CancellationToken cancel = default)
    {
        host ??= X11Host.Instance;
        await StartLock.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // A recorded server counts only if its port still has a listener, so a hung or
            // replaced process is not reused.
            if (Current is { } live && host.IsListening(FirstPort + live.Number)) return true;
            if (!launchEnabled || !IsAvailable(host)) return false;

            // A null result means the bundled files could not be held; X11Host records why in
            // LastIntegrityProblem.
            var protectedFiles = host.HoldServerFiles();
            if (protectedFiles == null) return false;

            StopServer();   // a dead one must not linger
            // Checked only after the old server is stopped, so the search sees the ports as they
            // are once it is gone.
            var number = FreeDisplayNumber(host);
            if (number == null)
            {
                protectedFiles.Dispose();
                return false;
            }

            // Declared outside the try so the catch can delete an authority file created before
            // the failure.
            X11Authority? authority = null;   // owned by the server once it runs
            X11Server server;
            string folder, verifyProblem;
            List<string> arguments;
            Dictionary<string, string> environment;
            IX11Process process;
            try
            {
                folder = Path.Combine(host.DataDirectory, "serveur");
                authority = X11Authority.Create(folder, number.Value);
                RotateLog(Path.Combine(folder, "serveur.log"));
                arguments = ServerArguments(number.Value, authority.FilePath,
                    Path.Combine(host.ServerDirectory, XkbFolderName),
                    Path.Combine(folder, "serveur.log"), host.ScreenDpi);
                // Kept in the new server's environment only: other local X clients never inherit it.
                environment = new Dictionary<string, string> { ["XAUTHORITY"] = authority.FilePath };
                // The folder is checked again just before launch, so files swapped in after
                // HoldServerFiles are never executed.
                if (!protectedFiles.FolderUnchanged(out verifyProblem))
                {   // Changed after our pre-start check: never start without a second proof.
                    protectedFiles.Dispose();
                    authority.Delete();
                    return false;
                }

                process = host.StartServer(ServerPath(host), arguments, environment, folder);
                // From here, disposing the server is the only cleanup: it owns the process, the
                // authority and the held files.
                server = new X11Server(process, authority, protectedFiles);
                if (!protectedFiles.FolderUnchanged(out verifyProblem))
                {   // The child may now be running copied executables: stop it.
                    // The server is not yet in _current, so disposing it here leaves no stale
                    // entry behind.
                    server.Dispose();
                    return false;
                }
            }
            catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                protectedFiles.Dispose();
                authority?.Delete();
                return false;
            }
            // The server is published before it listens, so StopServer called during the wait can
            // still find and stop it.
            lock (Gate) _current = server;

            // By default the wait lasts 10 seconds, with a poll every 100 ms, so about 100 checks.
            var deadline = DateTime.UtcNow + (wait ?? TimeSpan.FromSeconds(10));
            while (DateTime.UtcNow < deadline)
            {
                if (host.IsListening(FirstPort + server.Number))
                {
                    // Resources are sent once the port answers. Their failures are swallowed
                    // inside, so readiness is still reported.
                    await PublishResourcesAsync(host, server, cancel).ConfigureAwait(false);
                    return true;
                }
                if (server.HasExited) break;   // no point waiting for a corpse
                try { await Task.Delay(100, cancel).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
            }
            // A final check catches a server that began listening just as the deadline passed or
            // as it exited.
            var ready = host.IsListening(FirstPort + server.Number);
            if (!ready) StopServer();
            return ready;
        }
        finally { StartLock.Release(); }
    }

    private static async Task PublishResourcesAsync(IX11Host host, X11Server server, CancellationToken cancel)
    {
        var cookie = server.Authority.Cookie;
        // Linked to the caller's token, so either cancellation or the 3-second cap ends the
        // publish.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        // IO, socket and cancellation failures are ignored; the cookie bytes are wiped whatever
        // the outcome.
        try { await host.PublishResourcesAsync(FirstPort + server.Number, cookie,
                X11Resources.ResourceText(host.ScreenDpi), timeout.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
        finally { CryptographicOperations.ZeroMemory(cookie); }
    }

    /// <remarks>Keeps the previous launch diagnostics.</remarks>
    internal static void RotateLog(string log)
    {
        // The new log overwrites any earlier ".old" file. If the move fails, both files are
        // deleted so the server still starts with a fresh log, and errors from that deletion are
        // ignored.
        try { if (File.Exists(log)) File.Move(log, log + ".old", true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { try { File.Delete(log); File.Delete(log + ".old"); } catch (Exception c) when (c is IOException or UnauthorizedAccessException) { } }
    }

    /// <remarks>A port held by something else is skipped, never overwritten.</remarks>
    public static int? FreeDisplayNumber(IX11Host host)
    {
        // Returns the first display with no listener. For example, if 6020 is taken and 6021 is
        // free, it returns 21.
        for (var number = FirstDisplayNumber; number <= LastDisplayNumber; number++)
            if (!host.IsListening(FirstPort + number)) return number;
        return null;
    }

    /// <summary>Idempotent.</summary>
    public static void StopServer()
    {
        X11Server? server;
        lock (Gate) { server = _current; _current = null; }
        server?.Dispose();
    }

    public static string? XAuthStubPath(IX11Host? host = null)
    {
        host ??= X11Host.Instance;
        var path = Path.Combine(host.ServerDirectory, XAuthFileName);
        if (!host.FileExists(path)) return null;
        // Paths with spaces are replaced by their short form where possible. The return value must
        // be free of spaces, or null.
        if (!path.Contains(' ')) return path;
        return NativeShortPath(path);
    }

    /// <summary>The short form of a path, or null when none free of spaces is available.</summary>
    private static string? NativeShortPath(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
        var buffer = new StringBuilder(520);
        // GetShortPathNameW returns 0 on failure and returns the needed size when the buffer is
        // too small, so only a length below the capacity means the buffer holds a full result.
        var length = GetShortPathNameW(path, buffer, (uint)buffer.Capacity);
        return length > 0 && length < buffer.Capacity && !buffer.ToString().Contains(' ')
            ? buffer.ToString() : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string path, StringBuilder shortPath, uint length);
}

/// <summary>DISPLAY and XAUTHORITY for clients of the bundled server.</summary>
public sealed record X11Environment(string Display, string AuthorityFile)
{
    public static X11Environment For(X11Server server) =>
        new(server.Display, server.Authority.FilePath);

    /// <summary>
    /// Overwrites any existing DISPLAY or XAUTHORITY entries in the given dictionary.
    /// </summary>
    public void AddTo(IDictionary<string, string> environment)
    {
        environment["DISPLAY"] = Display;
        environment["XAUTHORITY"] = AuthorityFile;
    }
}

public sealed class X11Host : IX11Host
{
    public static readonly X11Host Instance = new();

    /// <summary>
    /// The job object is created on the first server start, not when the class loads.
    /// </summary>
    private static readonly Lazy<ProcessJob> Job = new(() => new ProcessJob());

    public string ServerDirectory => Path.Combine(AppContext.BaseDirectory, "x11");
    public string DataDirectory => Path.Combine(AppPaths.DataDirectory, "x11");
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>Why protection failed, for diagnostics (null when no attempt failed).</summary>
    public string? LastIntegrityProblem { get; private set; }

    public IX11ServerFiles? HoldServerFiles()
    {
        var files = X11Integrity.Open(ServerDirectory, out var reason);
        LastIntegrityProblem = files == null ? reason : null;
        // Later integrity problems reported by the held files also update LastIntegrityProblem.
        if (files != null) files.ProblemFound = r => LastIntegrityProblem = r;
        return files;
    }

    public bool IsListening(int port)
    {
        try
        {
            // Only listeners on loopback or wildcard addresses count; one bound to a specific
            // external address does not make the port taken.
            foreach (var endPoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (endPoint.Port == port
                    && (IPAddress.IsLoopback(endPoint.Address) || endPoint.Address.Equals(IPAddress.Any)
                        || endPoint.Address.Equals(IPAddress.IPv6Any)))
                    return true;
        }
        catch (NetworkInformationException) { }
        return false;
    }

    /// <summary>
    /// Outside Windows the DPI is fixed at 96.
    /// </summary>
    public int ScreenDpi => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? NativeDpi() : 96;

    public Task<bool> PublishResourcesAsync(int port, byte[] cookie, string resources, CancellationToken cancel) =>
        X11Resources.PublishAsync(port, cookie, resources, cancel);

    public IX11Process StartServer(string path, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment, string workingDirectory)
    {
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = workingDirectory,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // These entries are added on top of the inherited environment and override variables with
        // the same name.
        foreach (var (key, value) in environment) info.Environment[key] = value;
        var process = Process.Start(info)
            ?? throw new InvalidOperationException(L.T("Le serveur X n'a pas démarré."));
        // Failure to join the job is ignored and the process is still returned.
        try { Job.Value.Add(process); }
        catch (Win32Exception) { }   // best effort: the handle still bounds the lifetime
        return new RealProcess(process);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr dc, int index);

    private static int NativeDpi()
    {
        var dc = GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) return 96;
        // Never below 96, so a low reported value still yields the standard DPI.
        try { return Math.Max(96, GetDeviceCaps(dc, 88 /* LOGPIXELSX */)); }
        finally { ReleaseDC(IntPtr.Zero, dc); }
    }

    private sealed class RealProcess(Process process) : IX11Process
    {
        public bool HasExited => process.HasExited;
        /// <summary>
        /// Kills the whole process tree, not only the server process.
        /// </summary>
        public void Kill() => process.Kill(entireProcessTree: true);
        public void Dispose() => process.Dispose();
    }
}
