using System.Diagnostics;

namespace Priritro.Core.Tests.Ftp;

/// <summary>
/// Debian's pyftpdlib (package python3-pyftpdlib) on 127.0.0.1 and a free port, serving a
/// temporary folder to one user; stopped and removed on dispose.
/// </summary>
public sealed class FtpServer : IDisposable
{
    public const string User = "alice";
    public const string Password = "s3cret";

    private const string Script = """
        import sys
        from pyftpdlib.authorizers import DummyAuthorizer
        from pyftpdlib.handlers import FTPHandler
        from pyftpdlib.servers import FTPServer
        users = DummyAuthorizer()
        users.add_user(sys.argv[1], sys.argv[2], sys.argv[3], perm="elradfmwMT")
        FTPHandler.authorizer = users
        FTPHandler.auth_failed_timeout = 0
        server = FTPServer(("127.0.0.1", 0), FTPHandler)
        print(server.socket.getsockname()[1], flush=True)
        server.serve_forever()
        """;

    private readonly Process _process;

    public string Root { get; } = Directory.CreateTempSubdirectory("priritro-ftp-").FullName;
    public int Port { get; }

    public FtpServer()
    {
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-c", Script, User, Password, Root }) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLine();
        Port = int.TryParse(line, out var port) ? port : throw new InvalidOperationException("pyftpdlib did not start");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
