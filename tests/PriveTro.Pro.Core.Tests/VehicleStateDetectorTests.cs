using PriveTro.Pro.Core.Services.Telemetry;

namespace PriveTro.Pro.Core.Tests;

public class VehicleStateDetectorTests
{
    [Fact]
    public void ImuAndSpeedAreClassified()
    {
        double[] still = { 0, 0, 0 };

        Assert.Equal(VehicleState.Nominal, VehicleStateDetector.Detect(new[] { 0.1, 0.1, 1.0 }, still, 20));
        Assert.Equal(VehicleState.Airborne, VehicleStateDetector.Detect(new[] { 0.1, 0.1, 0.2 }, still, 20));
        Assert.Equal(VehicleState.Wheelie, VehicleStateDetector.Detect(new[] { 0.8, 0.0, 0.4 }, still, 20));
        Assert.Equal(VehicleState.Drift, VehicleStateDetector.Detect(new[] { 0.0, -0.9, 1.0 }, new[] { 0, 0, -90.0 }, 20));
        // Drift needs speed as well as lateral load and yaw.
        Assert.Equal(VehicleState.Nominal, VehicleStateDetector.Detect(new[] { 0.0, -0.9, 1.0 }, new[] { 0, 0, -90.0 }, 3));
        // Missing data reads as resting level, not free fall.
        Assert.Equal(VehicleState.Nominal, VehicleStateDetector.Detect(null!, null!, 50));
    }
}
