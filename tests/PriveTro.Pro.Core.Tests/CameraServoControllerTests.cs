using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

public class CameraServoControllerTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(20);

    // Defaults: rest 1500, left 1100, right 1900, 0.8 s for the 800 µs span, i.e. 20 µs per 20 ms tick.
    private static readonly CameraServoConfig Cfg = new();

    [Fact]
    public void HeldButtonMovesTheServoAtItsTravelSpeed()
    {
        var servo = new CameraServoController();
        Assert.Equal(1500, servo.Update(Cfg, false, false, T0));

        Assert.Equal(1480, servo.Update(Cfg, true, false, T0 + Tick));
        int us = 0;
        for (int i = 2; i <= 20; i++)
            us = servo.Update(Cfg, true, false, T0 + i * Tick);
        Assert.Equal(1100, us);
        Assert.Equal(1100, servo.Update(Cfg, true, false, T0 + 21 * Tick));

        // Both buttons held cancel out: back towards rest.
        Assert.Equal(1120, servo.Update(Cfg, true, true, T0 + 22 * Tick));
    }

    [Fact]
    public void PreviewSteeringAndStallsFollowTheirRules()
    {
        var servo = new CameraServoController();
        servo.Update(Cfg, false, false, T0);

        // A preview wins over a held button until it expires 1.5 s later; the target is clamped.
        servo.Preview(2500, T0);
        var t = T0;
        for (int i = 0; i < 50; i++)
            servo.Update(Cfg, true, false, t += Tick);
        Assert.Equal(CameraServoController.MaxUs, servo.PositionUs);
        for (int i = 0; i < 100; i++)
            servo.Update(Cfg, true, false, t += Tick);
        Assert.Equal(1100, servo.PositionUs);

        // A gap longer than half a second moves nothing.
        Assert.Equal(1100, servo.Update(Cfg, false, false, t += TimeSpan.FromSeconds(2)));

        // Following steering: half right at 100 % settles halfway between rest and right.
        var follow = new CameraServoConfig { FollowSteeringPercent = 100 };
        for (int i = 0; i < 100; i++)
            servo.Update(follow, false, false, t += Tick, steering: 0.5);
        Assert.Equal(1700, servo.PositionUs);
    }
}
