/*
 * Supplies a fixed set of simulator calibration presets keyed by name and checks an AppConfig's
 * steering, throttle and brake axes, returning tagged messages. Axis checks rely on the IsValid
 * extension, which requires a device GUID, an axis name and Max greater than Min.
 */
namespace PriveTro.Pro.Core.Utilities;

using System.Collections.Generic;
using PriveTro.Pro.Core.Models;

// Calibration helpers for different simulator presets
public static class CalibrationProfiles
{
    public static Dictionary<string, CalibrationProfile> GetCommonProfiles()
    {
        // A new dictionary is built on each call, so a caller that edits a returned profile does
        // not change later results; each key matches its profile's Name.
        return new Dictionary<string, CalibrationProfile>
        {
            ["Assetto Corsa"] = new CalibrationProfile
            {
                Name = "Assetto Corsa",
                SteeringRotation = 900,
                PedalType = PedalType.Potentiometer,
                HasForceFeedback = true
            },
            ["iRacing"] = new CalibrationProfile
            {
                Name = "iRacing",
                SteeringRotation = 1080,
                PedalType = PedalType.LoadCell,
                HasForceFeedback = true
            },
            ["rFactor 2"] = new CalibrationProfile
            {
                Name = "rFactor 2",
                SteeringRotation = 900,
                PedalType = PedalType.Potentiometer,
                HasForceFeedback = true
            },
            ["Arcade"] = new CalibrationProfile
            {
                Name = "Arcade",
                SteeringRotation = 270,
                PedalType = PedalType.Potentiometer,
                HasForceFeedback = false
            }
        };
    }
}

public class CalibrationProfile
{
    public string Name { get; set; } = "";
    public int SteeringRotation { get; set; }
    public PedalType PedalType { get; set; }
    public bool HasForceFeedback { get; set; }
}

// Helper to validate and suggest calibration improvements
public static class CalibrationValidator
{
    public static List<string> ValidateCalibration(AppConfig config)
    {
        var issues = new List<string>();

        // The range warning is checked only once the axis is valid: for example, Min 0 and Max
        // 8000 give a span of 8000, which is below 10000 and adds a WARN line.
        if (config.SteeringAxis == null || !config.SteeringAxis.IsValid())
            issues.Add("[FAIL] Steering axis not configured");
        else if (config.SteeringAxis.Max - config.SteeringAxis.Min < 10000)
            issues.Add("[WARN] Steering range seems small - check calibration");

        // Throttle and brake are checked only for being configured; unlike steering, they get no
        // range warning.
        if (config.ThrottleAxis == null || !config.ThrottleAxis.IsValid())
            issues.Add("[FAIL] Throttle axis not configured");

        if (config.BrakeAxis == null || !config.BrakeAxis.IsValid())
            issues.Add("[FAIL] Brake axis not configured");

        // The OK line is added only when no FAIL or WARN was recorded, so the returned list is
        // never empty.
        if (issues.Count == 0)
            issues.Add("[OK] All axes configured");

        return issues;
    }
}
