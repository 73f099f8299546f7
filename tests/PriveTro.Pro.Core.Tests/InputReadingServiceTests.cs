/*
 * Runs InputReadingService's read loop with a profile that names devices which cannot be found. It
 * checks that both inputs are reported unhealthy and that rest values are published: steering 0.5,
 * throttle and brake 0. Events are awaited through ManualResetEventSlim. After StopReading, an
 * update counter that stops changing shows the loop has ended.
 */
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

/// <summary>
/// InputReadingService over the real DirectInputService with the device stand-in, which finds no
/// wheel or pedals: the profile still names them, as after a calibration with the devices now
/// unplugged.
/// </summary>
public class InputReadingServiceTests
{
    [Fact]
    public void WithTheDevicesMissingInputsReportUnhealthyAtRestAndStopEndsTheLoop()
    {
        var config = new AppConfig();
        var profile = config.CurrentInputProfile;
        // Fresh GUIDs match no attached device. The brake reuses the throttle's device, so both
        // pedals point at one missing device.
        profile.SteeringAxis.DeviceGuid = Guid.NewGuid().ToString();
        profile.SteeringAxis.AxisName = "X";
        profile.ThrottleAxis.DeviceGuid = Guid.NewGuid().ToString();
        profile.ThrottleAxis.AxisName = "Y";
        profile.BrakeAxis.DeviceGuid = profile.ThrottleAxis.DeviceGuid;
        profile.BrakeAxis.AxisName = "RotationZ";

        using var input = new DirectInputService();
        var reader = new InputReadingService(input, config);
        using var healthChanged = new ManualResetEventSlim();
        using var updated = new ManualResetEventSlim();
        var updates = 0;
        (double Steering, double Throttle, double Brake) last = default;
        reader.InputHealthChanged += () => healthChanged.Set();
        reader.InputsUpdated += (s, t, b) =>
        {
            last = (s, t, b);
            // The handler runs on the reading thread, so the counter is incremented atomically and
            // later read with Volatile.Read.
            Interlocked.Increment(ref updates);
            updated.Set();
        };

        reader.StartReading();
        try
        {
            Assert.True(healthChanged.Wait(5000), "InputHealthChanged did not fire");
            Assert.True(updated.Wait(5000), "InputsUpdated did not fire");
        }
        finally
        {
            // Stopping in finally ends the loop even when a wait times out and its assertion
            // throws.
            reader.StopReading();
        }

        Assert.False(reader.IsSteeringInputHealthy);
        Assert.False(reader.IsPropulsionInputHealthy);
        Assert.Equal((0.5, 0.0, 0.0), last);
        Assert.Equal(0.5, reader.SteeringInput);
        Assert.Equal(0.0, reader.ThrottleInput);
        Assert.Equal(0.0, reader.BrakeInput);
        Assert.Equal(0.0, reader.SteeringOverrun);

        var afterStop = Volatile.Read(ref updates);
        // 100 ms with no new update shows that no further iteration ran after StopReading.
        Thread.Sleep(100);
        Assert.Equal(afterStop, Volatile.Read(ref updates));
    }
}
