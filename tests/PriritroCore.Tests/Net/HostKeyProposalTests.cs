using Priritro.Core.Net;
using Priritro.Core.Vault;

namespace Priritro.Core.Tests.Net;

public class HostKeyProposalTests
{
    [Fact]
    public void ProposedS3FingerprintIsShownUntilAccepted()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            using var vault = Priritro.Core.Vault.Vault.Create(Path.Combine(folder.FullName, "vault"), "pw"u8, new Argon2Settings(8, 1, 1), out var recovery);
            recovery.Dispose();
            var fingerprint = string.Join(':', Enumerable.Repeat("AB", 32));
            var pins = VaultCertificatePins.S3(vault);

            Assert.True(VaultCertificatePins.S3Proposals(vault).Propose("NAS.local:9000", fingerprint));
            Assert.Equal(fingerprint, pins.Proposed("nas.local", 9000));

            pins.Pin("nas.local", 9000, fingerprint);
            Assert.Null(pins.Proposed("nas.local", 9000));
            Assert.Equal(fingerprint, pins.Fingerprint("nas.local", 9000));
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
