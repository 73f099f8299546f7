using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

[Collection("config.json")]
public class PhysicsServiceTests
{
    [Fact]
    public void WithoutProFullThrottleIsCappedAtTwentyPercent()
    {
        // Joined as MainViewModel joins it: the physics reads the unlicensed LicenseService.
        var cfg = new AppConfig();
        var physics = new PhysicsService(cfg);
        physics.SetLicenseState(new LicenseService(cfg, new ConfigService()));

        // Full power would be 992 + 819 = 1811; the trial cap leaves 992 + (int)(0.2 * 819).
        Assert.Equal(1155, physics.CalculatePhysics(1.0, 0.0));
    }
}
