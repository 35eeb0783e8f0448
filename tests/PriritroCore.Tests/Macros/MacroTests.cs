using Priritro.Core.Macros;
using PriritroCore.Tests.Vault;

namespace Priritro.Core.Tests.Macros;

public class MacroTests
{
    private sealed class Tab : IMacroTarget
    {
        public List<string> Log { get; } = [];
        public bool IsRunning { get; set; } = true;
        public void Send(string text) => Log.Add(text);
    }

    [Fact]
    public async Task RecordsKeysAndPausesThenPlaysThemBack()
    {
        var start = DateTimeOffset.UnixEpoch;
        var recorder = new MacroRecorder();
        recorder.Record("ssh db", start);
        recorder.Record(MacroInput.Typed("\x1b[13;28;13;1;0;1_"), start.AddMilliseconds(200));
        recorder.Record("uptime\r", start.AddMilliseconds(1849));
        recorder.Record("exit\r", start.AddSeconds(40));

        var macro = new Macro { Name = "db", Steps = [.. recorder.Steps] };
        Assert.Equal(["ssh db\r", "Pause 1600 ms", "uptime\r", "Pause 10000 ms", "exit\r"], macro.Steps.Select(s => s.Kind == MacroStepKind.Text ? s.Text : s.Display));

        // Stored in the vault and read back.
        using var folder = new TestVault();
        using (var vault = folder.Create()) new MacroStore(vault).Upsert(macro);
        using var reopened = folder.Unlock();
        var stored = new MacroStore(reopened).Get(macro.Id)!;

        var tab = new Tab();
        var player = new MacroPlayer((delay, _) =>
        {
            tab.Log.Add($"wait {delay.TotalMilliseconds}");
            return Task.CompletedTask;
        });
        await player.Play(stored, tab);
        Assert.Equal(["ssh db\r", "wait 1600", "uptime\r", "wait 10000", "exit\r"], tab.Log);
        Assert.Null(player.Playing);

        // A closed tab gets nothing once its start delay is over.
        tab.Log.Clear();
        tab.IsRunning = false;
        await player.PlayLater(stored, tab, TimeSpan.FromSeconds(2));
        Assert.Equal(["wait 2000"], tab.Log);
    }
}
