using System.Diagnostics;
using Priritro.Core.Monitoring;

namespace Priritro.Core.Tests.Monitoring;

public class ServerMonitorTests
{
    /// <summary>A local <c>sh -s</c> stands in for the server's shell: the monitor script reads this machine's /proc.</summary>
    private sealed class LocalShell : IMonitorChannel
    {
        private readonly Process _shell = Process.Start(new ProcessStartInfo("sh", ["-s"])
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;

        public async ValueTask SendAsync(string text, CancellationToken token)
        {
            await _shell.StandardInput.WriteAsync(text.AsMemory(), token);
            await _shell.StandardInput.FlushAsync(token);
        }

        public async ValueTask<(bool IsError, int Count)> ReadAsync(Memory<byte> stdout, Memory<byte> stderr, CancellationToken token) =>
            (false, await _shell.StandardOutput.BaseStream.ReadAsync(stdout, token));

        public int? ExitCode => _shell.HasExited ? _shell.ExitCode : null;

        public void Dispose()
        {
            _shell.Kill();
            _shell.Dispose();
        }
    }

    private static ulong MemInfo(string field) =>
        ulong.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith(field + ":"))[(field.Length + 1)..].Trim().Split(' ')[0]);

    [Fact]
    public async Task StatsAreReadFromTheMachinesProc()
    {
        using var monitor = new ServerMonitor(_ => Task.FromResult<IMonitorChannel>(new LocalShell()), false);
        var measured = new TaskCompletionSource();
        // The processor load needs two samples.
        monitor.Changed += () => { if (monitor.Stats is { CpuPercent: not null }) measured.TrySetResult(); };
        monitor.Start();
        await measured.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var stats = monitor.Stats!;
        Assert.Equal(ServerMonitor.Phase.Running, monitor.State);
        Assert.Equal(File.ReadAllText("/proc/sys/kernel/hostname").Trim(), monitor.Hostname);
        Assert.Equal(MemInfo("MemTotal"), stats.MemTotalKB);
        Assert.Equal(MemInfo("SwapTotal"), stats.SwapTotalKB);
        Assert.InRange(stats.CpuPercent!.Value, 0, 100);
        Assert.InRange(stats.Uptime, 1, double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(3, stats.Load.Count);
    }
}
