using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

[Collection("config.json")]
public class DemoLimiterServiceTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>The limiter as the program joins it: shared config, its save, and the unlicensed LicenseService.</summary>
    private static DemoLimiterService Limiter(ConfigService configService, Func<DateTime> clock)
        => new(configService.Config, configService.Save, new LicenseService(configService.Config, configService)) { Clock = clock };

    [Fact]
    public void ThrottleIsCutAfterTheGracePeriod()
    {
        var now = Start;
        var limiter = Limiter(new ConfigService(), () => now);
        limiter.BeginSessionIfNeeded();

        var r = limiter.Apply(0.8, 0, sendEnabled: true, propulsionHealthy: true);
        Assert.False(r.Limited);
        Assert.Equal(0.8, r.Throttle);

        now = Start.AddSeconds(59);
        Assert.False(limiter.Apply(0.8, 0, true, true).Limited);

        // Grace is over: a burst may last one second before it is cut.
        now = Start.AddSeconds(61);
        r = limiter.Apply(0.8, 0, true, true);
        Assert.True(r.Limited);
        Assert.Equal(0.8, r.Throttle);

        now = now.AddSeconds(1);
        r = limiter.Apply(0.8, 0.5, true, true);
        Assert.Equal(0, r.Throttle);
        Assert.Equal(0, r.Brake);

        // Holding the throttle keeps it cut, however long the cooldown has been over.
        now = now.AddSeconds(5);
        Assert.Equal(0, limiter.Apply(0.8, 0, true, true).Throttle);

        // Releasing ends the cooldown; the next burst drives again.
        limiter.Apply(0, 0, true, true);
        Assert.Equal(0.8, limiter.Apply(0.8, 0, true, true).Throttle);
    }

    [Fact]
    public void SavedStateSurvivesAReloadButNotTampering()
    {
        var now = Start;
        var first = Limiter(new ConfigService(), () => now);
        first.BeginSessionIfNeeded();
        first.Apply(0.5, 0, true, true);
        now = Start.AddSeconds(20);
        first.Apply(0.5, 0, true, true);
        first.OnLoopStopped();

        // The 40 s of grace left is saved to disk and restored by the next launch.
        var reloaded = new ConfigService();
        var second = Limiter(reloaded, () => now);
        second.LoadStateFromConfig();
        second.Apply(0.5, 0, true, true);
        now = now.AddSeconds(39);
        Assert.False(second.Apply(0.5, 0, true, true).Limited);
        now = now.AddSeconds(2);
        Assert.True(second.Apply(0.5, 0, true, true).Limited);

        // Editing the stored grace without its hash leaves no grace at all.
        var edited = new ConfigService();
        edited.Config.DemoLimiterGraceRemainingSeconds = 60;
        var third = Limiter(edited, () => now);
        third.LoadStateFromConfig();
        Assert.True(third.Apply(0.5, 0, true, true).Limited);
        Assert.True(edited.Config.DemoLimiterCycleCount >= 8);
    }
}
