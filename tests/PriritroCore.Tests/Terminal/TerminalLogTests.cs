using Priritro.Core.Terminal;

namespace Priritro.Core.Tests.Terminal;

public sealed class TerminalLogTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "priritro-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AppendsOutputToAPrivateFile()
    {
        var now = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.FromHours(2));
        using (var log = TerminalLog.Start(_folder, "web 01/prod", now))
        {
            Assert.Equal(Path.Combine(_folder, "Priritro_web_01_prod_20260304T030607.log"), log.Path);
            // An emoji split between two writes still lands whole.
            log.Write("\x1b[32mok\x1b[0m \ud83d");
            log.Write("\ude00\r\n");
        }
        using (var again = TerminalLog.Start(_folder, "web 01/prod", now)) again.Write("more");

        var path = Path.Combine(_folder, "Priritro_web_01_prod_20260304T030607.log");
        Assert.Equal("\x1b[32mok\x1b[0m 😀\r\nmore", File.ReadAllText(path));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }
}
