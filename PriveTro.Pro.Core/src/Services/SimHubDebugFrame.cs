/*
 * Mutable holder of telemetry values; MaxRpm starts at 8000 and Gear at "N", while the other
 * fields start at zero or false.
 */
namespace PriveTro.Pro.Core.Services;

public class SimHubDebugFrame
{
    public double SpeedKmh;
    public double Rpms;
    public double MaxRpm = 8000;
    public double Throttle;
    public double Brake;
    public string Gear = "N";
    public double AccelerationSurge;
    public double AccelerationSway;
    public double AccelerationHeave;
    public double OrientationYawWorld;
    public double OrientationPitch;
    public double OrientationRoll;
    public bool SendAsRadians;
    public double SteeringInput;
    public double WheelSlipImpact;
}
