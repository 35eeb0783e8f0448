/*
 * Runs a local Windows program inside a pseudo-console and exposes it as a terminal session. Start
 * creates two anonymous pipes and hands one end of each to the pseudo-console. It then launches
 * the command suspended, with a built environment block and the user profile as its folder, raises
 * Started, and resumes the process. Two background threads follow: one decodes UTF-8 output and
 * passes it through the filter, the optional rewrite and the bracketed-paste tracker before
 * raising TerminalOutput; the other waits for the process, closes the pseudo-console and raises
 * Exited. Input goes through WriteInput as UTF-8, and Resize and Close share one lock with Start.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Priritro.Core.Launch;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Microsoft.Terminal.Wpf;
using Microsoft.Win32.SafeHandles;

namespace Priritro.App.Terminal;

/// <summary>
/// Connexion locale (cmd, PowerShell, WSL, commandes libres) : le programme est un processus Windows
/// branché à une ConPTY.
/// </summary>
public sealed class ConPtyConnection : ISessionTerminal, ITerminalConnection
{
    /// <summary>
    /// Supplies the command line and the environment overrides used when Start launches the
    /// process.
    /// </summary>
    private readonly LaunchSpec _spec;
    // Variables à ajouter à l'environnement du processus, en plus de ce que _spec demande.
    private readonly IReadOnlyDictionary<string, string> _extraEnvironment;
    private readonly TerminalOutputFilter _filter = new();
    /// <summary>
    /// Guards the pseudo-console handle, the size fields and _closed, and also serializes writes to
    /// the input pipe.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// _input is our write end toward the program and _output our read end of what it displays;
    /// both stay null until Start.
    /// </summary>
    private SafeFileHandle? _input, _output;
    /// <summary>
    /// A zero _pseudoConsole means not yet created or already closed; _process is set once by Start
    /// and used by WaitForExit and Close.
    /// </summary>
    private nint _pseudoConsole, _process;
    private bool _closed;
    /// <summary>
    /// Size used when Start creates the pseudo-console, so a Resize made before Start takes effect
    /// at creation.
    /// </summary>
    private short _rows = 24, _columns = 80;
    /// <summary>
    /// Fed each output chunk by ReadLoop; its result becomes BracketedPaste, which Paste reads.
    /// </summary>
    private readonly BracketedPasteTracker _bracketed = new();

    public event EventHandler<TerminalOutputEventArgs>? TerminalOutput;
    // Jamais déclenché pour une connexion locale : il n'y a pas de client SSH.
    public event Action<SshShellNotice, string>? Notice { add { } remove { } }
    public event Action<int>? Exited;
    public event Action<string>? RawOutput;
    /// <summary>
    /// Returning true swallows the input before it reaches the pipe.
    /// </summary>
    public Func<string, bool>? InputFilter { get; set; }
    /// <summary>
    /// Applied after _filter and before the bracketed-paste tracker, so the tracker sees the
    /// rewritten text.
    /// </summary>
    public Func<string, string>? OutputRewrite { get; set; }

    public int ProcessId { get; private set; }
    public bool HasExited { get; private set; }
    public bool BracketedPaste { get; private set; }

    public ConPtyConnection(LaunchSpec spec, IReadOnlyDictionary<string, string>? extraEnvironment = null)
    {
        _spec = spec;
        // A null argument becomes an empty dictionary so EnvironmentBlock can loop over it without
        // a check.
        _extraEnvironment = extraEnvironment ?? new Dictionary<string, string>();
    }

    public void Start()
    {
        lock (_lock)
        {
            // A second Start, or a Start after Close, does nothing.
            if (_pseudoConsole != nint.Zero || _closed) return;
            // Deux tubes : hInput transporte ce que l'on écrit vers le terminal, hOutput ce qu'il
            // affiche en retour.
            if (!Native.CreatePipe(out var terminalInput, out _input, nint.Zero, 0))
                throw new Win32Exception();
            // For the output pipe we keep the read end and give the write end to the
            // pseudo-console, the reverse of the input pipe.
            if (!Native.CreatePipe(out _output, out var terminalOutput, nint.Zero, 0))
                throw new Win32Exception();
            // The HRESULT is checked only after our copies of the pipe ends are disposed, so they
            // are released on success and on failure.
            var creation = Native.ConptyCreatePseudoConsole(new Native.COORD { X = _columns, Y = _rows }, terminalInput, terminalOutput, 0, out _pseudoConsole);
            // La pseudo-console en a pris une copie ; fermer nos poignées permet de voir EOF côté lecture.
            terminalInput.Dispose();
            terminalOutput.Dispose();
            Marshal.ThrowExceptionForHR(creation);
            // The thread handle lives only until Resume closes it; the process handle is kept for
            // WaitForExit and TerminateProcess.
            nint thread;
            (_process, ProcessId, thread) = Native.StartInPseudoConsole(_spec.CommandLine, EnvironmentBlock(), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), _pseudoConsole);
            // The finally resumes the process even if a Started handler throws.
            try
            {
                // Started se déclenche avant la reprise du processus ; Exited ne se déclenche que
                // depuis WaitForExit, donc après cet instant.
                Started?.Invoke(ProcessId);
            }
            finally
            {
                // Créé suspendu, le processus n'est repris qu'une fois Started déclenché.
                Native.Resume(thread);
            }
        }
        // Un thread lit la sortie, un second surveille la fin du processus.
        new Thread(ReadLoop) { IsBackground = true, Name = "conpty-lecture" }.Start();
        // Both threads are started outside the lock, after the process has been resumed.
        new Thread(WaitForExit) { IsBackground = true, Name = "conpty-attente" }.Start();
    }

    /// <summary>Appelé juste après le démarrage, avant que quoi que ce soit ne soit lu : permet à
    /// l'hôte de rattacher ce PID au lancement qui l'a produit.</summary>
    public event Action<int>? Started;

    /// <summary>
    /// Example: with PATH and PRIRITRO_X in the current environment and the spec setting
    /// TERM=xterm, the result is "PATH=…\0TERM=xterm\0\0", with PRIRITRO_X dropped.
    /// </summary>
    private string EnvironmentBlock()
    {
        // Environnement courant + variables de la connexion, bloc UTF-16 attendu par CreateProcessW.
        var pairs = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The case-insensitive sorted map merges names such as Path and PATH into one entry and
        // emits pairs in sorted order.
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            pairs[(string)entry.Key] = (string?)entry.Value ?? "";
        // Les variables propres à l'application, héritées de l'environnement courant, ne passent
        // pas au processus lancé.
        foreach (var key in pairs.Keys.Where(k => k.StartsWith("PRIRITRO_", StringComparison.OrdinalIgnoreCase)).ToList())
            pairs.Remove(key);
        // Applied after the PRIRITRO_ removal, so the launch spec, then the extra variables, can
        // still set such names; later writes win.
        foreach (var (key, value) in _spec.Environment)
            pairs[key] = value;
        foreach (var (key, value) in _extraEnvironment)
            pairs[key] = value;
        // Each pair ends with a NUL; the block is marshalled as UTF-16 because Start passes
        // CREATE_UNICODE_ENVIRONMENT.
        var builder = new StringBuilder();
        foreach (var (key, value) in pairs)
            builder.Append(key).Append('=').Append(value).Append('\0');
        // This closing NUL follows the last pair's own NUL, giving the double NUL that ends the
        // block.
        builder.Append('\0');
        return builder.ToString();
    }

    private void ReadLoop()
    {
        // The decoder carries incomplete multi-byte sequences across reads: a 3-byte character
        // split 2 and 1 across two reads yields nothing for the first part and completes on the
        // next read.
        var decoder = new UTF8Encoding(false).GetDecoder();
        var bytes = new byte[1024 * 16];
        // Each byte yields at most one UTF-16 char, and the extra room covers a character
        // completed from bytes carried over.
        var chars = new char[bytes.Length + 4];
        // A buffer size of 1 turns off FileStream buffering, so each Read returns what the pipe
        // delivers; disposing the stream also disposes _output.
        using var stream = new FileStream(_output!, FileAccess.Read, 1, false);
        try
        {
            int count;
            // Read returns 0 at end of file, which ends the loop.
            while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                var produced = decoder.GetChars(bytes, 0, count, chars, 0, false);
                // Zero chars means the chunk ended mid-sequence; nothing is raised until it
                // completes.
                if (produced == 0) continue;
                var text = new string(chars, 0, produced);
                // RawOutput sees the decoded text before filtering and rewriting.
                RawOutput?.Invoke(text);
                var filtered = _filter.Filter(text);
                var rewrite = OutputRewrite;
                if (rewrite != null) filtered = rewrite(filtered);
                BracketedPaste = _bracketed.Feed(filtered);
                // Chunks filtered down to nothing are not raised, but the tracker has still seen
                // them.
                if (filtered.Length > 0) TerminalOutput?.Invoke(this, new TerminalOutputEventArgs(filtered));
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private void WaitForExit()
    {
        Native.WaitForSingleObject(_process, Native.INFINITE);
        Native.GetExitCodeProcess(_process, out var code);
        // Set before the pseudo-console closes, so WriteInput stops writing and Close does not try
        // to terminate.
        HasExited = true;
        ClosePseudoConsole();
        // Exit codes above int.MaxValue come out negative through this cast.
        Exited?.Invoke((int)code);
    }

    public void WriteInput(string data)
    {
        // The filter runs first, even before Start or after exit.
        if (InputFilter?.Invoke(data) == true) return;
        var handle = _input;
        // Input is silently dropped before Start, after the input pipe is disposed, or once the
        // process has exited.
        if (handle == null || handle.IsClosed || HasExited) return;
        var bytes = Encoding.UTF8.GetBytes(data);
        try
        {
            // The lock keeps the bytes of two concurrent calls from interleaving on the pipe.
            lock (_lock)
                Native.WriteFile(handle, bytes, bytes.Length, out _, nint.Zero);
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Colle du texte multiligne : terminaison <c>\r</c> par ligne, et encapsulation
    /// <c>ESC[200~</c>/<c>ESC[201~</c> uniquement si le programme a demandé le collage encadré.</summary>
    public void Paste(string text)
    {
        // Example: "a\r\nb\nc" becomes "a\rb\rc"; CRLF is replaced first so it yields one \r, not
        // two.
        var data = text.Replace("\r\n", "\r").Replace('\n', '\r');
        // Removing end markers found inside the text keeps pasted content from closing the bracket
        // early.
        if (BracketedPaste) data = "\x1b[200~" + data.Replace("\x1b[201~", "") + "\x1b[201~";
        WriteInput(data);
    }

    public void Resize(uint rows, uint columns)
    {
        lock (_lock)
        {
            // The clamp keeps the short casts from overflowing: 0 becomes 1 and 5000 becomes 1000.
            _rows = (short)Math.Clamp(rows, 1, 1000);
            _columns = (short)Math.Clamp(columns, 1, 1000);
            // Before Start only the stored size changes.
            if (_pseudoConsole != nint.Zero)
                Native.ConptyResizePseudoConsole(_pseudoConsole, new Native.COORD { X = _columns, Y = _rows });
        }
    }

    public void Close()
    {
        lock (_lock)
        {
            // Only the first Close goes on; later calls return here.
            if (_closed) return;
            _closed = true;
        }
        // Once the process is terminated with code 1, the WaitForExit thread wakes and raises
        // Exited(1).
        if (_process != nint.Zero && !HasExited)
            Native.TerminateProcess(_process, 1);
        ClosePseudoConsole();
        _input?.Dispose();
    }

    /// <summary>
    /// The handle is swapped out under the lock, so when WaitForExit and Close both call this, only
    /// one of them closes it.
    /// </summary>
    private void ClosePseudoConsole()
    {
        nint handle;
        lock (_lock)
        {
            handle = _pseudoConsole;
            _pseudoConsole = nint.Zero;
        }
        if (handle != nint.Zero)
            Native.ConptyClosePseudoConsole(handle);
    }

    private static class Native
    {
        public const uint INFINITE = 0xFFFFFFFF;
        static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x20016;
        const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        const uint CREATE_SUSPENDED = 0x00000004;
        const int STARTF_USESTDHANDLES = 0x00000100;

        [StructLayout(LayoutKind.Sequential)]
        public struct COORD { public short X, Y; }

        [DllImport("conpty.dll", ExactSpelling = true)]
        public static extern int ConptyCreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out nint phPC);
        [DllImport("conpty.dll", ExactSpelling = true)]
        public static extern int ConptyResizePseudoConsole(nint hPC, COORD size);
        [DllImport("conpty.dll", ExactSpelling = true)]
        public static extern void ConptyClosePseudoConsole(nint hPC);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, nint lpPipeAttributes, int nSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int written, nint overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(nint handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(nint hProcess, out uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(nint hProcess, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(nint handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);
        [DllImport("kernel32.dll")]
        static extern void DeleteProcThreadAttributeList(nint list);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessW(string? application, StringBuilder commandLine, nint processAttributes,
            nint threadAttributes, bool inheritHandles, uint creationFlags, string? environment, string? currentDirectory,
            ref STARTUPINFOEX startupInfo, out PROCESS_INFORMATION processInformation);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint ResumeThread(nint thread);

        /// <summary>Reprend le thread du processus suspendu par Start et libère sa poignée.</summary>
        public static void Resume(nint thread)
        {
            // ResumeThread runs before CloseHandle because it needs the still-open handle.
            ResumeThread(thread);
            CloseHandle(thread);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public nint lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        struct STARTUPINFOEX
        {
            public STARTUPINFO StartupInfo;
            public nint lpAttributeList;
        }
        struct PROCESS_INFORMATION
        {
            public nint hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        public static (nint Process, int ProcessId, nint Thread) StartInPseudoConsole(string commandLine, string environment, string directory, nint pseudoConsole)
        {
            var size = nint.Zero;
            // This first call passes no list and only reports the required size into size.
            InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref size);
            var list = Marshal.AllocHGlobal(size);
            try
            {
                if (!InitializeProcThreadAttributeList(list, 1, 0, ref size))
                    throw new Win32Exception();
                // The pseudo-console handle itself is the attribute value, so its size is
                // nint.Size.
                if (!UpdateProcThreadAttribute(list, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, pseudoConsole, nint.Size, nint.Zero, nint.Zero))
                    throw new Win32Exception();
                var startup = new STARTUPINFOEX { lpAttributeList = list };
                // cb covers the extended structure, which matches EXTENDED_STARTUPINFO_PRESENT in
                // the creation flags.
                startup.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
                // With the standard handle fields left zero, this keeps the child from picking up
                // this process's standard handles, so it uses the pseudo-console.
                startup.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
                // A StringBuilder is passed because CreateProcessW may write into the command-line
                // buffer; CREATE_SUSPENDED lets Start raise Started before the program runs.
                if (!CreateProcessW(null, new StringBuilder(commandLine), nint.Zero, nint.Zero, false,
                        EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT | CREATE_SUSPENDED,
                        environment, directory, ref startup, out var process))
                    throw new Win32Exception();
                // Both handles now belong to the caller: the process handle stays in _process, and
                // the thread handle is closed by Resume.
                return (process.hProcess, process.dwProcessId, process.hThread);
            }
            finally
            {
                // The attribute list is freed whether or not process creation succeeded.
                DeleteProcThreadAttributeList(list);
                Marshal.FreeHGlobal(list);
            }
        }
    }
}
