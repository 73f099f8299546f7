/*
 * Holds one PWM-to-angle sample for BuggyCalibrationConfig's FFB calibration table.
 */
namespace PriveTro.Pro.Core.Models;

public class FfbCalPoint
{
    public int Pwm { get; set; }
    public double Angle { get; set; }
}
