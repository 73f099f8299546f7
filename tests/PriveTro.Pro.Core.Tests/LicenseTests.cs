using System.Reflection;
using System.Security.Cryptography;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

/// <summary>No test here creates a key, signs anything or reaches a licence server.</summary>
[Collection("config.json")]
public class LicenseTests
{
    [Fact]
    public async Task LicenseServiceIsNotProWithoutAReadableStoredLicence()
    {
        string licenceFile = Path.Combine(AppPaths.DataDir, "license.dat");
        File.Delete(licenceFile);

        var license = new LicenseService(new AppConfig(), new ConfigService());
        Assert.False(license.IsProVersion);
        Assert.Null(license.CurrentLicenseKey);
        // Without a stored key, deactivation stops before any request is made.
        Assert.False(await license.DeactivateAsync());

        // A stored licence that cannot be decrypted counts as none.
        File.WriteAllBytes(licenceFile, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        try
        {
            license = new LicenseService(new AppConfig(), new ConfigService());
            Assert.False(license.IsProVersion);
            Assert.Null(license.CurrentLicenseKey);
        }
        finally
        {
            File.Delete(licenceFile);
        }
    }

    [Fact]
    public async Task TrueFeelAndCommercialLicencesRefuseWithNothingStored()
    {
        File.Delete(Path.Combine(AppPaths.DataDir, "truefeel_license.dat"));
        File.Delete(Path.Combine(AppPaths.DataDir, "commercial.dat"));

        var configService = new ConfigService();
        var trueFeel = new TrueFeelLicenseService(configService.Config, configService);
        Assert.False(trueFeel.IsTrueFeelUnlocked);
        // Without a stored key, deactivation stops before any request is made.
        Assert.False(await trueFeel.DeactivateAsync());

        var commercial = new CommercialLicenseService();
        Assert.False(commercial.IsCommercialActive);
        Assert.False(await commercial.DeactivateAsync());
    }

    [Fact]
    public void SignaturesThatDoNotVerifyAreRejected()
    {
        string canonical = LicenseSigning.BuildCanonical("ABCD-1234", "MACHINE", "2030-01-01", 0);
        // A well-formed DER ECDSA signature (r = s = 1) that no key produced for this text.
        string forged = Convert.ToBase64String(new byte[] { 0x30, 0x06, 0x02, 0x01, 0x01, 0x02, 0x01, 0x01 });

        // Refused against the product's pinned public key (public part only).
        string pem = (string)typeof(LicenseSigning).GetField("PublicKeyPem", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        using var pinned = ECDsa.Create();
        pinned.ImportFromPem(pem);
        Assert.False(LicenseSigning.Verify(canonical, forged, pinned));
        Assert.False(LicenseSigning.Verify(canonical, "not base64 !", pinned));
        Assert.False(LicenseSigning.Verify("", forged, pinned));
    }
}
