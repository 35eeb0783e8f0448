using Priritro.Core.Sync;

namespace Priritro.Core.Tests.Sync;

public class SyncKeyTests
{
    [Fact]
    public void KeyReadsBackAsACodeAndATypoIsCaught()
    {
        var key = SyncKeyMaterial.Generate();
        var code = SyncKeyCode.DisplayString(key.Secret);

        Assert.Equal(key, new SyncKeyMaterial(SyncKeyCode.Parse(code)));
        var typo = code[..5] + (code[5] == '7' ? '8' : '7') + code[6..];
        Assert.Equal(SyncKeyError.CheckMismatch, Assert.Throws<SyncKeyFormatException>(() => SyncKeyCode.Parse(typo)).Error);
    }

    [Fact]
    public void FileOfAnotherKeyIsRefusedAsOtherKey()
    {
        var device = SyncState.New("pc").DeviceId;
        var file = SyncFileCodec.Encode(new SyncDocument
        {
            Device = new SyncDeviceInfo(device, "pc", "windows", "test"),
            Counter = 1,
            Written = 1_700_000_000_000,
            Items = [],
        }, SyncKeyMaterial.Generate());

        var error = Assert.Throws<SyncFileException>(() => SyncFileCodec.Decode(file, SyncKeyMaterial.Generate()));
        Assert.Equal(SyncIssue.IssueKind.OtherKey, error.Reason);
    }
}
