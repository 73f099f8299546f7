using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

[Collection("config.json")]
public class VtxProvisioningServiceTests
{
    [Fact]
    public async Task WithoutProEveryDeviceStepIsRefusedBeforeAPortOpens()
    {
        var configService = new ConfigService();
        var vtx = new VtxProvisioningService();
        vtx.SetLicenseState(new LicenseService(configService.Config, configService));
        var profile = vtx.LoadProfile();
        // Not a device: were the gate passed, opening it would fail rather than reach hardware.
        string port = Path.Combine(TestDataFolder.Root, "no-such-port");
        var progress = new List<string>();

        var results = new[]
        {
            await vtx.ConfigureAsync(port, 1, 25, "20", 1, profile, progress.Add),
            await vtx.PairAsync(port, 1, 25, "20", 1, profile, forceNewKey: true, progress.Add),
            await vtx.RevertAsync(port, profile, progress.Add),
        };

        Assert.All(results, r => Assert.Equal((false, ProGate.Msg), r));
        Assert.Empty(progress);   // each path logs its first step before it opens the port
    }
}
