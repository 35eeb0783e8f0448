using System.Text;
using NSec.Cryptography;
using Priritro.Core.Plus;

namespace Priritro.Core.Tests.Plus;

public class PlusLicenseTests
{
    /// <summary>A token signed with a key of the test's own: the product's key, the only one the check uses, refuses it.</summary>
    private static string Forged(string payload)
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var data = Encoding.UTF8.GetBytes(payload);
        return $"{PlusLicense.Prefix}.{Base64Url(data)}.{Base64Url(SignatureAlgorithm.Ed25519.Sign(key, data))}";
    }

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void ATokenNotSignedByTheProductIsRefusedAndNothingIsStored()
    {
        var folder = Directory.CreateTempSubdirectory("priritro-plus-").FullName;
        var manager = new LicenseManager(folder, client: new LicenseClient(device: "this-device"));
        var token = Forged("""{"v":1,"id":"L1","name":"Test","issued":"2026-01-01","device":"other-device"}""");

        var refused = Assert.Throws<PlusLicenseException>(() => manager.ActivateOffline(token));
        var malformed = Assert.Throws<PlusLicenseException>(() => manager.ActivateOffline("EUKPLUS2" + token[8..]));

        Assert.Equal(PlusLicenseErrorKind.BadSignature, refused.Kind);
        Assert.Equal(PlusLicenseErrorKind.Malformed, malformed.Kind);
        Assert.False(manager.IsPlus);
        Assert.False(File.Exists(Path.Combine(folder, LicenseManager.FileName)));
        File.WriteAllText(Path.Combine(folder, LicenseManager.FileName), token);
        Assert.False(new LicenseManager(folder, client: new LicenseClient(device: "other-device")).IsPlus);
        Directory.Delete(folder, true);
    }
}
