using System.Diagnostics;

namespace Priritro.Core.Capture;

/// <summary>
/// What a <see cref="CaptureSession"/> depends on: where captures go, how the elevated helper is
/// started, and which addresses are this machine's. The defaults are the real ones.
/// </summary>
public sealed class CaptureSessionOptions
{
    public string BaseDirectory { get; init; } = CaptureSession.DefaultBaseDirectory;
    public ICaptureLauncher Launcher { get; init; } = new ProcessCaptureLauncher();
    /// <summary>Null keeps the default age of <see cref="CaptureSession.CleanLeftovers"/>.</summary>
    public TimeSpan? LeftoverAge { get; init; }
    /// <summary>Null reads the network interfaces.</summary>
    public Func<ISet<string>>? LocalAddresses { get; init; }
    public int MaxPackets { get; init; } = PktmonScript.MaxPackets;
    /// <summary>Null takes the current Windows user.</summary>
    public string? UserSid { get; init; }
}

/// <summary>Starts the capture helper (the administrator prompt included).</summary>
public interface ICaptureLauncher
{
    /// <summary>Null when the system started nothing it can hand back.</summary>
    ICaptureProcess? Start(ProcessStartInfo info);
}

/// <summary>The running capture helper, as the session watches it.</summary>
public interface ICaptureProcess : IDisposable
{
    int ExitCode { get; }
    Task WaitForExitAsync(CancellationToken token);
}

/// <summary>The real launcher: <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
public sealed class ProcessCaptureLauncher : ICaptureLauncher
{
    public ICaptureProcess? Start(ProcessStartInfo info) =>
        Process.Start(info) is { } process ? new CaptureProcess(process) : null;

    private sealed class CaptureProcess(Process process) : ICaptureProcess
    {
        public int ExitCode => process.ExitCode;
        public Task WaitForExitAsync(CancellationToken token) => process.WaitForExitAsync(token);
        public void Dispose() => process.Dispose();
    }
}
