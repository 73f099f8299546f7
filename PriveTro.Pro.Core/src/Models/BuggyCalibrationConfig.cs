using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriveTro.Pro.Core.Models;

/// <summary>
/// Calibration and servo mapping specific to the buggy vehicle.
/// </summary>
public class BuggyCalibrationConfig
{
    // --- Buggy Calibration ---
    public int SteeringCenter { get; set; } = 1500;
    /// <summary>
    /// Steering pulse limits around SteeringCenter: 1500 ± 300 gives 1200 and 1800.
    /// </summary>
    public int SteeringMinLeft { get; set; } = 1200;
    public int SteeringMaxRight { get; set; } = 1800;
    /// <summary>
    /// Throttle limits in the 172–1811 channel-value range; 992 sits at its midpoint, since (172 +
    /// 1811) / 2 = 991.5.
    /// </summary>
    public int ThrottleNeutral { get; set; } = 992;
    public int ThrottleMin { get; set; } = 172;
    public int ThrottleMax { get; set; } = 1811;
    public bool InvertSteering { get; set; } = false;
    public bool InvertThrottle { get; set; } = false;
    /// <summary>
    /// Stays false until a calibration run sets it; the values above are only starting defaults.
    /// </summary>
    public bool IsCalibrated { get; set; } = false;

    // --- Input Settings ---
    public bool SwapSteeringThrottle { get; set; } = false;

    // --- FFB calibration table (PWM vs. angle) ---
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<FfbCalPoint> FfbCalTable { get; set; } = new();

    /// <summary>
    /// Identifies the servo that FfbCalTable was measured on; when it differs, the table belongs to
    /// another servo.
    /// </summary>
    public string FfbCalServoSignature { get; set; } = ha.ik.d();
}
