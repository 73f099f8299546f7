/*
 * Classifies a vehicle state from one acceleration sample in g, one gyro sample in deg/s and the
 * speed, and maps each state to a label.
 */
using System;

namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>
/// Leichter Heuristik-Detektor für Fahrzeugzustände aus IMU- und Geschwindigkeits-Daten.
/// </summary>
public static class VehicleStateDetector
{
    public static VehicleState Detect(double[] accelG, double[] gyroDps, double speedKmh)
    {
        double ax = accelG != null && accelG.Length > 0 ? accelG[0] : 0.0;
        double ay = accelG != null && accelG.Length > 1 ? accelG[1] : 0.0;
        // Missing axes count as 0 g, except the vertical axis, which defaults to 1 g so that a
        // short array reads as resting.
        double az = accelG != null && accelG.Length > 2 ? accelG[2] : 1.0;
        double accelMag = Math.Sqrt(ax * ax + ay * ay + az * az);

        double yawDps = gyroDps != null && gyroDps.Length > 2 ? Math.Abs(gyroDps[2]) : 0.0;

        // The checks run in order and the first match wins. Example: (0.6, 0, 0.2) has magnitude
        // about 0.63, so it is not Airborne; with forward 0.6 > 0.5 and vertical 0.2 < 0.6, it is
        // a Wheelie.
        if (accelMag < 0.35) return VehicleState.Airborne;
        if (ax > 0.5 && az < 0.6) return VehicleState.Wheelie;
        if (Math.Abs(ay) > 0.6 && speedKmh > 4.0 && yawDps > 60.0) return VehicleState.Drift;
        return VehicleState.Nominal;
    }

    public static string Label(VehicleState s) => s switch
    {
        VehicleState.Drift    => "Drift",
        VehicleState.Wheelie  => "Wheelie",
        VehicleState.Airborne => "Airborne",
        _                     => "Nominal",
    };
}
