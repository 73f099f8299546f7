using System;

namespace PriveTro.Pro.Core.Models;

/// <summary>
/// Aggregated telemetry snapshot at a point in time from the RC vehicle.
/// </summary>
public sealed class TelemetryFrame
{
    // Constants for Telemetry Flags Pattern (prevents magic number bugs)
    public const int FlagRollover = 1 << 0;       // 1
    public const int FlagLowBattery = 1 << 1;     // 2
    public const int FlagGpsLost = 1 << 2;        // 4
    public const int FlagLowSignal = 1 << 3;      // 8
    public const int FlagGpsRepeated = 1 << 4;    // 16

    /// <summary>
    /// Each flag occupies its own bit, so several can be set at once and each is tested with a
    /// bitwise AND.
    /// </summary>
    public long Seq { get; set; }
    public long TimestampMs { get; set; }

    public double Steer { get; set; }
    public double SpeedKmh { get; set; }
    /// <summary>
    /// Axis arrays default to length three; a frame assigned a shorter array would break index
    /// access by consumers.
    /// </summary>
    public double[] AccelG { get; set; } = new double[3];
    public double[] GyroDps { get; set; } = new double[3];
    public double YawDeg { get; set; }

    public double BatteryV { get; set; }
    public double VtxV { get; set; }
    public double TempC { get; set; }

    public double GpsLat { get; set; }
    public double GpsLon { get; set; }
    public int GpsFix { get; set; }
    public int GpsSats { get; set; }

    // Convenience properties for common flag checks
    public bool IsLowBattery => (Flags & FlagLowBattery) != 0;
    public bool IsGpsLost => (Flags & FlagGpsLost) != 0;
    public bool IsLowSignal => (Flags & FlagLowSignal) != 0;
    public bool IsRollover => (Flags & FlagRollover) != 0;

    // Raw flags and extended diagnostics
    public int Flags { get; set; }
    /// <summary>True when the GPS-repeated flag is set.</summary>
    public bool IsGpsRepeated => (Flags & FlagGpsRepeated) != 0;
    /// <summary>
    /// These extended diagnostics are raw integers with no scaling applied here.
    /// </summary>
    public int TmagAngleRaw { get; set; }
    public int TmagMag { get; set; }
    public bool TmagPresent { get; set; }

    // Local receive metadata (not transmitted)
    public DateTime ReceivedUtc { get; set; } = DateTime.UtcNow;
}
