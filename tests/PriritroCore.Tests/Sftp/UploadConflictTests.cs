using Priritro.Core.Ftp;
using Priritro.Core.Sftp;
using Priritro.Core.Tests.Ftp;

namespace Priritro.Core.Tests.Sftp;

/// <summary>An upload queued as the file panel queues it, meeting a file of the same name.</summary>
public class UploadConflictTests(FtpServer server) : IClassFixture<FtpServer>
{
    [Fact]
    public async Task EachConflictChoiceDecidesWhatTheQueuedUploadDoes()
    {
        await using var client = await FtpFileClient.ConnectAsync(
            new FtpLogin("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, Secure: false));
        using var queue = new TransferQueue(autoTick: false);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var local = Path.Combine(folder, "note.txt");
        var remote = Path.Combine(server.Root, "conflict");
        Directory.CreateDirectory(remote);
        await File.WriteAllTextAsync(Path.Combine(remote, "note.txt"), "ancien");
        await File.WriteAllTextAsync(local, "nouveau");
        var asked = new List<UploadConflict>();

        Task<TransferState> Upload(UploadConflictChoice choice) => queue.Enqueue(TransferKind.Upload, "note.txt",
            (item, token) => client.UploadItemsAsync([local], "/conflict", item, (conflict, _) =>
            {
                asked.Add(conflict);
                return Task.FromResult(choice);
            }, token)).Completion;

        try
        {
            Assert.Equal(TransferState.Done, await Upload(UploadConflictChoice.KeepBoth));
            Assert.Equal("ancien", await File.ReadAllTextAsync(Path.Combine(remote, "note.txt")));
            Assert.Equal("nouveau", await File.ReadAllTextAsync(Path.Combine(remote, "note (1).txt")));

            Assert.Equal(TransferState.Cancelled, await Upload(UploadConflictChoice.Cancel));
            Assert.Equal(TransferState.Done, await Upload(UploadConflictChoice.Replace));
            Assert.Equal("nouveau", await File.ReadAllTextAsync(Path.Combine(remote, "note.txt")));
            Assert.All(asked, conflict => Assert.Equal(new UploadConflict("note.txt", "/conflict", false, false), conflict));
            Assert.Equal(3, asked.Count);
        }
        finally { Directory.Delete(folder, recursive: true); }
    }
}
