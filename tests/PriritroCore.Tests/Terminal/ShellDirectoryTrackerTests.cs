using Priritro.Core.Terminal;

namespace Priritro.Core.Tests.Terminal;

public class ShellDirectoryTrackerTests
{
    /// A /proc made of a dictionary: files, links and folder listings by path.
    private sealed class FakeProc : IProcReader
    {
        public Dictionary<string, string> Files { get; } = [];
        public Dictionary<string, string> Links { get; } = [];
        public Task<IReadOnlyList<string>?> ListAsync(string path, CancellationToken token) =>
            Task.FromResult<IReadOnlyList<string>?>(path == "/proc" ? Files.Keys.Select(k => k.Split('/')[2]).Distinct().ToList() : null);
        public Task<string?> ReadLinkAsync(string path, CancellationToken token) => Task.FromResult(Links.GetValueOrDefault(path));
        public Task<string?> ReadTextAsync(string path, CancellationToken token) => Task.FromResult(Files.GetValueOrDefault(path));
    }

    // pid (comm) state ppid pgrp session tty tpgid, then fields up to the start time (22nd).
    private static string Stat(int pid, string command, int parent, int group, int tty, int foreground, long start) =>
        $"{pid} ({command}) S {parent} {group} {pid} {tty} {foreground} 0 0 0 0 0 0 0 0 0 20 0 1 0 {start} 0 0";

    private static FakeProc TwoShells(int foreground)
    {
        var proc = new FakeProc();
        proc.Files["/proc/self/stat"] = Stat(900, "cat", 400, 900, 0, -1, 500);
        proc.Files["/proc/400/stat"] = Stat(400, "sshd: ann", 1, 400, 0, -1, 10);
        proc.Files["/proc/401/stat"] = Stat(401, "bash", 400, 401, 34816, 401, 100);
        proc.Files["/proc/402/stat"] = Stat(402, "bash", 400, 402, 34817, foreground, 200);
        proc.Files["/proc/450/stat"] = Stat(450, "make", 402, 450, 34817, 450, 300);
        proc.Links["/proc/401/cwd"] = "/home/ann";
        proc.Links["/proc/402/cwd"] = "/srv/app";
        proc.Links["/proc/450/cwd"] = "/srv/app/build";
        return proc;
    }

    [Fact]
    public async Task FindsTheShellByRankAndReadsItsDirectory()
    {
        var proc = TwoShells(foreground: 402);
        var tracker = new ShellDirectoryTracker();

        var atPrompt = await tracker.ReadAsync(proc, () => new ShellPosition(1, 2), default);
        Assert.Equal(new ShellDirectoryResult(ShellDirectoryStatus.Found, "/srv/app", true), atPrompt);
        Assert.Equal(402, tracker.ShellPid);

        // A job in the foreground: its own directory, found again through the remembered shell.
        proc.Files["/proc/402/stat"] = Stat(402, "bash", 400, 402, 34817, 450, 200);
        var busy = await tracker.ReadAsync(proc, () => null, default);
        Assert.Equal(new ShellDirectoryResult(ShellDirectoryStatus.Found, "/srv/app/build", false), busy);
    }

    [Fact]
    public async Task RefusesAnAmbiguousPlaceAndAHostWithoutProc()
    {
        var proc = TwoShells(foreground: 402);
        var tracker = new ShellDirectoryTracker();
        var result = await tracker.ReadAsync(proc, () => new ShellPosition(0, 3), default);
        Assert.Equal(ShellDirectoryStatus.Unknown, result.Status);
        Assert.Equal("2 shells sur le serveur, 3 ouverts par l'app", result.Detail);

        proc.Links["/proc/401/cwd"] = "/home/ann (deleted)";
        Assert.Equal(ShellDirectoryStatus.Unknown, (await tracker.ReadAsync(proc, () => new ShellPosition(0, 2), default)).Status);

        var windows = new ShellDirectoryTracker();
        Assert.Equal(ShellDirectoryStatus.NotLinux, (await windows.ReadAsync(new FakeProc(), () => new ShellPosition(0, 1), default)).Status);
        Assert.True(windows.IsNotLinux);
    }
}
