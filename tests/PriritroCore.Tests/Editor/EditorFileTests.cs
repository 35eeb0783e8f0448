using Priritro.Core.Editor;

namespace Priritro.Core.Tests.Editor;

public sealed class EditorFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("priritro-editor-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task OpensEditsAndSavesInTheDetectedEncoding()
    {
        var nginx = Directory.CreateDirectory(Path.Combine(_folder, "nginx")).FullName;
        var path = Path.Combine(nginx, "site.conf");
        // Windows-1252: é is 0xE9, which is not valid UTF-8 here.
        await File.WriteAllBytesAsync(path, [.. "server {  \r\n  # caf"u8, 0xE9, .. "\r\n}"u8]);
        var file = new EditorFile("site.conf", path, null, new LocalEditorFile(path));

        var loaded = await file.LoadAsync();
        Assert.True(loaded.IsReady);
        Assert.Equal("server {  \n  # café\n}", loaded.Text);
        Assert.Equal((TextEncodingKind.Windows1252, LineEnding.Crlf, "nginx"), (file.Encoding, file.LineEnding, file.LanguageId));

        var text = EditorLineOps.Apply(loaded.Text!, EditorLineOps.SavePreparation(loaded.Text!, true, true));
        var saved = await file.SaveAsync(text.Replace("café", "€uro"));
        Assert.True(saved.Saved, saved.Message);
        byte[] written = [.. "server {\r\n  # "u8, 0x80, .. "uro\r\n}\r\n"u8];
        Assert.Equal(written, await File.ReadAllBytesAsync(path));
        Assert.Equal(file.KnownModified, await file.IO.ModifiedAsync());

        // A character outside the code page is refused and the file stays as it was.
        Assert.False((await file.SaveAsync("✓")).Saved);
        Assert.Equal(written, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public void SavePreparationGivesALastLineOfSpacesNoSecondNewline()
    {
        var text = "echo $HOME  \n  \t";
        Assert.Equal("echo $HOME\n", EditorLineOps.Apply(text, EditorLineOps.SavePreparation(text, true, true)));
    }

    [Fact]
    public async Task RefusesBinaryAndOversizedFilesUntilForced()
    {
        var path = Path.Combine(_folder, "blob.bin");
        await File.WriteAllBytesAsync(path, [1, 0, 2]);
        var file = new EditorFile("blob.bin", path, null, new LocalEditorFile(path));

        var refused = await file.LoadAsync();
        Assert.False(refused.IsReady);
        Assert.True(refused.Forceable);
        Assert.True((await file.LoadAsync(force: true)).IsReady);

        await Assert.ThrowsAsync<FileTooLargeException>(() => file.IO.ReadAsync(2));
        Assert.False((await new EditorFile("gone", path + "x", null, new LocalEditorFile(path + "x")).LoadAsync()).IsReady);
    }
}
