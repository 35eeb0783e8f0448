using System.Diagnostics;
using Priritro.Core.Launch;

namespace Priritro.Core.Tests.Launch;

/// <summary>Xvfb (Debian package xvfb) stands in for the bundled Windows X server; xprop (x11-utils) is the client.</summary>
public class X11SupportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("priritro-x11-test").FullName;

    public void Dispose()
    {
        X11Support.StopServer();
        Directory.Delete(_folder, true);
    }

    private sealed class XvfbHost(string folder) : IX11Host
    {
        public string DataDirectory => Path.Combine(folder, "data");
        public string ServerDirectory => Path.Combine(folder, "x11");
        public int ScreenDpi => 120;
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);
        public bool IsListening(int port) => X11Host.Instance.IsListening(port);
        public IX11ServerFiles? HoldServerFiles() => X11Integrity.Open(ServerDirectory, out _);
        public Task<bool> PublishResourcesAsync(int port, byte[] cookie, string resources, CancellationToken cancel) =>
            X11Resources.PublishAsync(port, cookie, resources, cancel);

        public IX11Process StartServer(string path, IReadOnlyList<string> arguments,
            IReadOnlyDictionary<string, string> environment, string workingDirectory)
        {
            // The display and the authority file as given; -noreset stands for the window manager
            // that the Windows server keeps connected.
            var auth = arguments[arguments.ToList().IndexOf("-auth") + 1];
            return new XvfbProcess(Process.Start("Xvfb", [arguments[0], "-auth", auth, "-listen", "tcp", "-nolisten", "unix", "-noreset"]));
        }
    }

    private sealed class XvfbProcess(Process process) : IX11Process
    {
        public bool HasExited => process.HasExited;
        public void Kill() => process.Kill();
        public void Dispose() => process.Dispose();
    }

    [Fact]
    public async Task TheServerStartsWithItsAuthorityAndResourcesAndStops()
    {
        var host = new XvfbHost(_folder);
        Directory.CreateDirectory(Path.Combine(host.ServerDirectory, X11Support.XkbFolderName));
        File.WriteAllText(Path.Combine(host.ServerDirectory, X11Support.ServerFileName), "");
        File.WriteAllText(Path.Combine(host.ServerDirectory, X11Support.XkbCompFileName), "");

        Assert.True(await X11Support.EnsureServerAsync(true, host));
        var environment = X11Support.Environment()!;
        Assert.Matches(@"^127\.0\.0\.1:\d+\.0$", environment.Display);

        var xprop = new ProcessStartInfo("xprop", ["-root", "RESOURCE_MANAGER"]) { RedirectStandardOutput = true };
        environment.AddTo(xprop.Environment!);
        using (var client = Process.Start(xprop)!)
            Assert.Contains(@"Xft.dpi:\t120", await client.StandardOutput.ReadToEndAsync());

        X11Support.StopServer();
        Assert.Null(X11Support.Current);
        Assert.False(File.Exists(environment.AuthorityFile));
    }
}
