using System.Diagnostics;
using System.Net.Sockets;

namespace Priritro.Core.Tests.Vnc;

/// <summary>Debian's Xvnc (tigervnc-standalone-server) on 127.0.0.1 with a VNC password file, for the RFB handshake.</summary>
public sealed class XvncFixture : IDisposable
{
    public const string Password = "secret12";
    private readonly string _folder = Directory.CreateTempSubdirectory("priritro-xvnc-").FullName;
    private readonly Process _server;

    public int Port { get; }

    public XvncFixture()
    {
        Port = LocalPort.Free();
        var passwordFile = Path.Combine(_folder, "passwd");
        using (var encode = Process.Start(new ProcessStartInfo("vncpasswd", "-f")
               { RedirectStandardInput = true, RedirectStandardOutput = true })!)
        {
            encode.StandardInput.WriteLine(Password);
            encode.StandardInput.Close();
            using var file = File.Create(passwordFile);
            encode.StandardOutput.BaseStream.CopyTo(file);
            encode.WaitForExit();
        }
        var display = Enumerable.Range(100 + Port % 500, 400).First(d => !File.Exists($"/tmp/.X{d}-lock"));
        _server = Process.Start(new ProcessStartInfo("Xvnc",
            $":{display} -rfbport {Port} -interface 127.0.0.1 -nolisten tcp -SecurityTypes VncAuth " +
            $"-rfbauth {passwordFile} -geometry 320x240 -depth 24")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (wait.Elapsed < TimeSpan.FromSeconds(15) && !_server.HasExited) { }
        }
    }

    public void Dispose()
    {
        // SIGTERM lets Xvnc remove its display lock and socket.
        Process.Start("kill", $"-TERM {_server.Id}")!.WaitForExit();
        if (!_server.WaitForExit(5000)) _server.Kill();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }
}
