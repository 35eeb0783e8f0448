using System.Diagnostics;
using Priritro.Core.Sftp;

namespace Priritro.Core.Tests.Sftp;

/// <summary>
/// <see cref="SftpClient"/> against OpenSSH's own sftp-server (Debian openssh-sftp-server), spoken
/// to over its standard streams as it is over an SSH channel's.
/// </summary>
public sealed class SftpClientTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("priritro-sftp-").FullName;
    private Process _server = null!;
    private SftpClient _client = null!;

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("/usr/lib/openssh/sftp-server")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, ArgumentList = { "-d", _root },
        };
        _server = Process.Start(start)!;
        _client = await SftpClient.ConnectAsync(_server.StandardInput.BaseStream, _server.StandardOutput.BaseStream);
    }

    public async Task DisposeAsync()
    {
        await _client.DisposeAsync();
        await _server.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private string Remote(string name) => _root + "/" + name;

    [Fact]
    public async Task UploadsListsDownloadsRenamesChangesModeAndDeletes()
    {
        var local = Path.GetTempFileName();
        var content = new byte[300_000];
        Random.Shared.NextBytes(content);
        await File.WriteAllBytesAsync(local, content);
        try
        {
            await _client.UploadAsync(local, Remote("a.bin"));
            var entry = Assert.Single(await _client.ListAsync(_root));
            Assert.Equal(("a.bin", 300_000UL), (entry.Name, entry.Attributes.Size));

            await _client.RenameAsync(Remote("a.bin"), Remote("b.bin"));
            await _client.SetPermissionsAsync(Remote("b.bin"), 0b110_000_000);
            Assert.Equal("-rw-------", (await _client.StatAsync(Remote("b.bin"))).PermissionString);

            await _client.DownloadAsync(Remote("b.bin"), local);
            Assert.Equal(content, await File.ReadAllBytesAsync(local));

            await _client.RemoveFileAsync(Remote("b.bin"));
            var missing = await Assert.ThrowsAsync<SftpStatusException>(() => _client.StatAsync(Remote("b.bin")));
            Assert.True(missing.IsNoSuchFile);
        }
        finally { File.Delete(local); }
    }

    [Fact]
    public async Task AnUploadReplacesAnExistingFileKeepingItsModeButNeverADirectory()
    {
        var local = Path.GetTempFileName();
        await File.WriteAllTextAsync(local, "nouveau");
        await File.WriteAllTextAsync(Path.Combine(_root, "note.txt"), "ancien contenu");
        File.SetUnixFileMode(Path.Combine(_root, "note.txt"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Directory.CreateDirectory(Path.Combine(_root, "dossier"));
        try
        {
            await _client.UploadAsync(local, Remote("note.txt"));
            Assert.Equal("nouveau", await File.ReadAllTextAsync(Path.Combine(_root, "note.txt")));
            Assert.Equal("-rw-------", (await _client.StatAsync(Remote("note.txt"))).PermissionString);

            var conflict = await Assert.ThrowsAsync<SftpConflictException>(() => _client.UploadAsync(local, Remote("dossier")));
            Assert.Equal("dossier", conflict.Name);
            // Neither attempt left its temporary file behind.
            Assert.Equal(["dossier", "note.txt"], (await _client.ListAsync(_root)).Select(e => e.Name).Order());
        }
        finally { File.Delete(local); }
    }
}
