using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Priritro.Core.Terminal;

namespace Priritro.Core.Tunnels;

/// <summary>
/// Answers the prompts of one ssh process through its <c>SSH_ASKPASS</c> helper, over a named
/// pipe reserved to the current user: the password never goes through an argument or an
/// environment variable.
/// <para>
/// The helper (<c>priritro-askpass.exe</c>, run by ssh with the prompt as its argument) connects
/// to the pipe named by <c>PRIRITRO_ASKPASS_PIPE</c> and sends two frames, the token from
/// <c>PRIRITRO_ASKPASS_TOKEN</c> and the prompt in UTF-8, each a little-endian 32-bit length then
/// the bytes. The answer is one status byte (1 = answer, 0 = cancel) and, for an answer, one
/// frame holding the secret, which the helper prints for ssh.
/// </para>
/// </summary>
public sealed class AskPassServer : IAsyncDisposable
{
    private const int MaxFrame = 8192;

    private readonly string _helperPath;
    private readonly Func<string, CancellationToken, Task<AskPassAnswer>> _decide;
    private readonly string _pipeName = "priritro-askpass-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    private readonly byte[] _token = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
    private readonly CancellationTokenSource _stop = new();
    private Task? _serving;

    public AskPassServer(string helperPath, Func<string, CancellationToken, Task<AskPassAnswer>> decide)
    {
        _helperPath = helperPath;
        _decide = decide;
    }

    /// <summary>
    /// The ssh process the helper must be a child of; on Windows, a pipe client whose parent is
    /// another process is refused.
    /// </summary>
    public int? SshProcessId { get; set; }

    /// <summary>What ssh needs to find the helper, and the helper the pipe.</summary>
    public IReadOnlyDictionary<string, string> Environment => new Dictionary<string, string>
    {
        ["SSH_ASKPASS"] = _helperPath,
        ["SSH_ASKPASS_REQUIRE"] = "force",
        ["PRIRITRO_ASKPASS_PIPE"] = _pipeName,
        ["PRIRITRO_ASKPASS_TOKEN"] = Encoding.ASCII.GetString(_token),
    };

    /// <summary>Listens from now on, one prompt at a time, until disposed.</summary>
    public void Start() => _serving ??= Task.Run(() => ServeAsync(_stop.Token));

    private async Task ServeAsync(CancellationToken stop)
    {
        // The next instance listens before the current one closes, so a helper that comes right
        // after another never finds the pipe missing.
        var next = NewPipe();
        try
        {
            while (true)
            {
                var pipe = next;
                await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                next = NewPipe();
                await using (pipe)
                    try { await AnswerAsync(pipe, stop).ConfigureAwait(false); }
                    catch (IOException) { /* a helper that went away: wait for the next one */ }
            }
        }
        catch (OperationCanceledException) { }
        finally { await next.DisposeAsync().ConfigureAwait(false); }
    }

    private NamedPipeServerStream NewPipe() => new(_pipeName, PipeDirection.InOut, 2,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        var token = await ReadFrameAsync(pipe, stop).ConfigureAwait(false);
        var prompt = await ReadFrameAsync(pipe, stop).ConfigureAwait(false);
        if (token is null || prompt is null || !CryptographicOperations.FixedTimeEquals(token, _token)
            || !await FromSshAsync(pipe, stop).ConfigureAwait(false))
        {
            pipe.WriteByte(0);
            return;
        }
        var answer = await _decide(Encoding.UTF8.GetString(prompt), stop).ConfigureAwait(false);
        using var secret = answer.Answer;
        if (secret is null)
        {
            pipe.WriteByte(0);
            return;
        }
        var reply = new byte[5 + secret.Length];
        try
        {
            reply[0] = 1;
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(1), secret.Length);
            secret.ReadOnlySpan.CopyTo(reply.AsSpan(5));
            await pipe.WriteAsync(reply, stop).ConfigureAwait(false);
            await pipe.FlushAsync(stop).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(reply); }
    }

    private static async Task<byte[]?> ReadFrameAsync(Stream pipe, CancellationToken stop)
    {
        var length = new byte[4];
        await pipe.ReadExactlyAsync(length, stop).ConfigureAwait(false);
        var size = BinaryPrimitives.ReadInt32LittleEndian(length);
        if (size is < 0 or > MaxFrame) return null;
        var frame = new byte[size];
        await pipe.ReadExactlyAsync(frame, stop).ConfigureAwait(false);
        return frame;
    }

    /// <summary>
    /// On Windows, the client must be a child of the ssh process (its id is set just after ssh
    /// starts: a prompt that comes first waits for it, a second at most). Elsewhere the pipe's
    /// owner-only access and the token are the check.
    /// </summary>
    private async Task<bool> FromSshAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        if (!OperatingSystem.IsWindows()) return true;
        for (var i = 0; i < 10 && SshProcessId is null; i++)
            await Task.Delay(100, stop).ConfigureAwait(false);
        if (SshProcessId is not { } ssh || !GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var client))
            return false;
        return ParentOf((int)client) == ssh;
    }

    private static int? ParentOf(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            var information = new ProcessBasicInformation();
            return NtQueryInformationProcess(process.Handle, 0, ref information, Marshal.SizeOf<ProcessBasicInformation>(), out _) == 0
                ? (int)information.InheritedFromUniqueProcessId : null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_serving is { } serving)
            try { await serving.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _stop.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int infoClass,
        ref ProcessBasicInformation information, int length, out int returnLength);
}
