using System;

namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>
/// Complementary filter fusing the provider IMU into an orientation estimate:
/// pitch and roll stay sensor-locked (gravity re-references them every step, so they
/// never drift), while yaw has no gravity reference and uses a slow washout that
/// leaks the integrated rate back to zero - a frozen rate offset then decays instead
/// of spinning forever.
/// </summary>
public sealed class ImuOrientationFilter
{
    /// <summary>0..1; higher trusts gyro short-term, more accelerometer long-term.</summary>
    public double ComplementaryAlpha { get; set; } = 0.98;

    /// <summary>1/s exponential yaw leak toward zero.</summary>
    public double YawWashoutPerSec { get; set; } = 0.5;

    private double _pitchRad, _rollRad, _yawRad;
    private bool _initialized;

    public double PitchDeg => _pitchRad * 180.0 / Math.PI;
    public double RollDeg => _rollRad * 180.0 / Math.PI;
    public double YawDeg => _yawRad * 180.0 / Math.PI;

    public void Reset()
    {
        _pitchRad = _rollRad = _yawRad = 0.0;
        _initialized = false;
    }

    /// <param name="ax">Specific force along X in g.</param>
    /// <param name="ay">Specific force along Y in g.</param>
    /// <param name="az">Specific force along Z in g.</param>
    /// <param name="rollRateDps">Body roll rate, deg/s.</param>
    /// <param name="pitchRateDps">Body pitch rate, deg/s.</param>
    /// <param name="yawRateDps">Body yaw rate, deg/s.</param>
    /// <param name="dt">Seconds since the previous sample.</param>
    public void Update(double ax, double ay, double az, double rollRateDps, double pitchRateDps, double yawRateDps, double dt)
    {
        // A non-positive or over-half-second gap, e.g. after a pause, is replaced by 10 ms so one
        // stale sample cannot swing the estimate.
        if (dt <= 0.0 || dt > 0.5)
        {
            dt = 0.01;
        }

        // Roll and pitch from the gravity vector alone; with ax=0, ay=0, az=1 both are zero.
        double accelRoll = Math.Atan2(ay, az);
        double accelPitch = Math.Atan2(-ax, Math.Sqrt((ay * ay) + (az * az)));

        double alpha = ComplementaryAlpha;
        if (!_initialized)
        {
            // First sample: adopt the gravity direction directly instead of easing in from zero.
            _rollRad = accelRoll;
            _pitchRad = accelPitch;
            _initialized = true;
        }
        else
        {
            double gyroRoll = rollRateDps * (Math.PI / 180.0);
            double gyroPitch = pitchRateDps * (Math.PI / 180.0);
            // With alpha 0.98, each step keeps 98% of the gyro-propagated angle and pulls 2%
            // toward the accelerometer angle.
            _rollRad = (alpha * (_rollRad + gyroRoll * dt)) + ((1.0 - alpha) * accelRoll);
            _pitchRad = (alpha * (_pitchRad + gyroPitch * dt)) + ((1.0 - alpha) * accelPitch);
        }

        _yawRad += yawRateDps * (Math.PI / 180.0) * dt;
        // At 0.5/s and dt 0.01, yaw shrinks by about 0.5% per step, so a constant rate settles at
        // a finite angle rather than growing.
        _yawRad *= Math.Exp(-YawWashoutPerSec * dt);
    }
}
