using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Priritro.Core.Sessions;
using Priritro.Core.Tests;

namespace PriritroCore.Tests.Ssh;

/// <summary>
/// Debian's OpenSSH server (package openssh-server) on 127.0.0.1 and a free port, with its own
/// sshd_config, host key and user key in a temporary folder. It lets in the local account
/// <see cref="User"/> (created once, with a password drawn for the test run) by password or by
/// <see cref="UserKeyPath"/>, and serves SFTP. Use it as a class fixture, or <see cref="With"/> for
/// extra sshd_config lines.
/// </summary>
public sealed class SshServer : IDisposable
{
    public const string User = "priritro";
    private const string Daemon = "/usr/sbin/sshd";
    private static readonly Lazy<string> Account = new(CreateAccount);
    private readonly Process _process;

    public SshServer() : this([]) { }

    private SshServer(string[] extraConfig)
    {
        if (!File.Exists(Daemon))
            throw new InvalidOperationException("sshd is missing: apt-get install -y openssh-server");
        Password = Account.Value;
        Directory = System.IO.Directory.CreateTempSubdirectory("priritro-sshd-").FullName;
        // sshd reads the authorized keys as the user: the folder must be open to it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Directory, (UnixFileMode)0b111_101_101);
        System.IO.Directory.CreateDirectory("/run/sshd");
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", HostKeyPath);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "priritro-test", "-f", UserKeyPath);
        File.Copy(UserKeyPath + ".pub", Path.Combine(Directory, "authorized_keys"));
        Port = LocalPort.Free();
        var config = Path.Combine(Directory, "sshd_config");
        File.WriteAllLines(config,
        [
            .. extraConfig,
            $"Port {Port}",
            "ListenAddress 127.0.0.1",
            $"HostKey {HostKeyPath}",
            $"PidFile {Path.Combine(Directory, "sshd.pid")}",
            $"AuthorizedKeysFile {Path.Combine(Directory, "authorized_keys")}",
            "StrictModes no",
            "UsePAM no",
            "PasswordAuthentication yes",
            "KbdInteractiveAuthentication no",
            $"AllowUsers {User}",
            "Subsystem sftp internal-sftp",
        ]);
        _process = Process.Start(new ProcessStartInfo(Daemon, ["-D", "-e", "-f", config])
        {
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        WaitListening();
    }

    /// <summary>A server with extra sshd_config lines (they come first, so they win).</summary>
    public static SshServer With(params string[] extraConfig) => new(extraConfig);

    public int Port { get; }
    public string Password { get; }
    public string Directory { get; }
    public string HostKeyPath => Path.Combine(Directory, "ssh_host_ed25519_key");
    public string UserKeyPath => Path.Combine(Directory, "id_ed25519");
    /// <summary>The known_hosts file the sessions of <see cref="NewSession"/> use (empty at first).</summary>
    public string KnownHostsPath => Path.Combine(Directory, "known_hosts");

    /// <summary>The host key as a known_hosts line.</summary>
    public string KnownHostsLine => $"[127.0.0.1]:{Port} {string.Join(' ', File.ReadAllText(HostKeyPath + ".pub").Split(' ')[..2])}";

    /// <summary>An SSH session to this server that keeps its known hosts in <see cref="KnownHostsPath"/>.</summary>
    public Session NewSession(bool withKey = false)
    {
        var session = Session.New(SessionType.Ssh, "");
        session.Host = "127.0.0.1";
        session.Port = Port;
        session.Username = User;
        session.Ssh.ExtraArguments = $"-o UserKnownHostsFile={KnownHostsPath}";
        if (withKey) session.Ssh.PrivateKeyPath = UserKeyPath;
        return session;
    }

    /// <summary>Makes the server's key known, as after an earlier connection.</summary>
    public void TrustHostKey() => File.WriteAllText(KnownHostsPath, KnownHostsLine + "\n");

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit(5000);
        _process.Dispose();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }

    private void WaitListening()
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>The local account the tests log in as, with a password drawn for this run.</summary>
    private static string CreateAccount()
    {
        if (Run("id", "-u", User) != 0)
            Run("useradd", "-m", "-s", "/bin/sh", User);
        var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12));
        using var chpasswd = Process.Start(new ProcessStartInfo("chpasswd") { RedirectStandardInput = true })!;
        chpasswd.StandardInput.WriteLine($"{User}:{password}");
        chpasswd.StandardInput.Close();
        chpasswd.WaitForExit();
        return password;
    }

    private static int Run(string file, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
