using System.Diagnostics;
using Priritro.Core.Capture;

namespace Priritro.Core.Tests.Capture;

public class CaptureSessionTests
{
    /// <summary>Stands in for the elevated pktmon helper: it ends once the stop file appears, after leaving its state file.</summary>
    private sealed class Helper : ICaptureLauncher, ICaptureProcess
    {
        public ProcessStartInfo? Started;
        private string _directory = "";

        public ICaptureProcess? Start(ProcessStartInfo info)
        {
            Started = info;
            // The folder the script would create, read from the script itself.
            var script = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(info.Arguments.Split(' ')[^1]));
            _directory = script.Split('\n').Single(l => l.StartsWith("$dossier = '"))[12..^1];
            Directory.CreateDirectory(_directory);
            return this;
        }

        public int ExitCode => 0;

        public async Task WaitForExitAsync(CancellationToken token)
        {
            while (!File.Exists(PktmonScript.StopFileFor(_directory)))
                await Task.Delay(20, token);
            File.WriteAllText(Path.Combine(_directory, PktmonScript.StateFileName), "ok\n");
            File.WriteAllBytes(Path.Combine(_directory, PktmonScript.PcapngFileName), PcapWriter.Write([], [], out _));
        }

        public void Dispose() { }
    }

    [Fact]
    public async Task ACaptureGoesFromTheElevationPromptToItsResult()
    {
        var helper = new Helper();
        var phases = new List<CapturePhase>();
        using var session = new CaptureSession(new CaptureSessionOptions
        {
            BaseDirectory = Path.GetTempPath(), Launcher = helper, UserSid = "S-1-5-21-1-2-3-1001",
            LocalAddresses = () => new HashSet<string>(),
        });
        session.Changed += () => { lock (phases) phases.Add(session.Phase); };

        session.Filter = new CaptureFilter(port: 70000);
        await session.StartAsync();
        Assert.Equal((CapturePhase.Failed, (ProcessStartInfo?)null), (session.Phase, helper.Started));

        session.Filter = new CaptureFilter("127.0.0.1", 443);
        await session.StartAsync();
        if (!OperatingSystem.IsWindows())
        {
            // The elevated script is only ever built for a folder on a Windows drive.
            Assert.Equal((CapturePhase.Failed, "Capture impossible : paramètres invalides."), (session.Phase, session.Message));
            Assert.Null(helper.Started);
            return;
        }
        Assert.Equal(CapturePhase.Capturing, session.Phase);
        Assert.Equal("runas", helper.Started!.Verb);
        session.Stop();
        for (var i = 0; i < 250 && session.Phase != CapturePhase.Finished; i++) await Task.Delay(20);
        Assert.Equal(CapturePhase.Finished, session.Phase);
        Assert.Equal("Aucun paquet capturé pendant ce temps : rien n'a circulé sur le réseau, ou le filtre est trop strict.", session.Message);
        lock (phases)
            Assert.Equal([CapturePhase.Failed, CapturePhase.WaitingForAuthorization, CapturePhase.Capturing, CapturePhase.Converting, CapturePhase.Finished],
                phases.Distinct());
    }
}
