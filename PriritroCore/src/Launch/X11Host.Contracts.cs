namespace Priritro.Core.Launch;

/// <summary>
/// What <see cref="X11Support"/> needs from the machine: where the bundled server lives, which
/// ports listen, and how to start it. <see cref="X11Host"/> is the real one.
/// </summary>
public interface IX11Host
{
    string DataDirectory { get; }
    string ServerDirectory { get; }
    int ScreenDpi { get; }
    bool DirectoryExists(string path);
    bool FileExists(string path);
    bool IsListening(int port);
    IX11Process StartServer(string path, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment, string workingDirectory);
    Task<bool> PublishResourcesAsync(int port, byte[] cookie, string resources, CancellationToken cancel);
    /// <summary>The server's files, held so they cannot change while it starts; null when they cannot be.</summary>
    IX11ServerFiles? HoldServerFiles();
}

/// <summary>The running X server process.</summary>
public interface IX11Process : IDisposable
{
    bool HasExited { get; }
    void Kill();
}

/// <summary>The server's files, held open until disposed.</summary>
public interface IX11ServerFiles : IDisposable
{
    /// <summary>False, with the reason, when the folder no longer holds exactly the files first held.</summary>
    bool FolderUnchanged(out string problem);
}
