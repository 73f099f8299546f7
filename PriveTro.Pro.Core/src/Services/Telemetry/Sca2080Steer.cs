namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>Named-value names sent by the steering angle sensor (ASCII, at most 10 characters).</summary>
public static class Sca2080Steer
{
    public const string SteerValueName = "steer";
}
