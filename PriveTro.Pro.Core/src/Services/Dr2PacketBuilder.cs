/*
 * Turns a mutable bag of telemetry floats into a fixed 264-byte binary packet. Callers fill a
 * Dr2TelemetryState directly through its public fields and pass it to Dr2PacketBuilder.Build.
 * Build writes every field as one 4-byte float, in a fixed slot order from 0 to 65. It then checks
 * the byte count, so any drift in that layout throws instead of returning a packet of the wrong
 * length.
 */
using System;
using System.IO;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Telemetry state serialised by <see cref="Dr2PacketBuilder"/>.
    /// </summary>
    public class Dr2TelemetryState
    {
        // World position & velocity
        public float   TotalTime;
        /// <summary>
        /// Fields are public, unvalidated floats. Their declaration order mirrors the slot order
        /// used by Build, but only the order of the Write calls actually fixes the layout.
        /// </summary>
        public float   LapTime;
        public float   LapDistance;
        public float   TotalDistance;
        public float   PosX, PosY, PosZ;
        public float   Speed;
        public float   VelocityX, VelocityY, VelocityZ;

        // Direction vectors
        public float   LeftDirX = 1f, LeftDirY, LeftDirZ;
        /// <summary>
        /// LeftDirX and ForwardDirZ default to 1, so an unset state reports left along +X and
        /// forward along +Z. These are two perpendicular unit vectors rather than zero vectors.
        /// </summary>
        public float   ForwardDirX, ForwardDirY, ForwardDirZ = 1f;

        // Suspension
        public float   SuspPosRL, SuspPosRR, SuspPosFL, SuspPosFR;
        public float   SuspVelRL, SuspVelRR, SuspVelFL, SuspVelFR;
        public float   WheelSpeedRL, WheelSpeedRR, WheelSpeedFL, WheelSpeedFR;

        // Controls
        public float   Throttle, Steering, Brake, Clutch, Gear;
        public float   GForceLateral, GForceLongitudinal;
        public float   CurrentLap;

        // Engine
        public float   EngineRateScaled;
        public float   SliProSupport;

        // Race
        public float   CarPos = 1f, KersLevel, KersMaxLevel;
        public float   Drs, TractionControl, AntiLockBrakes;
        public float   FuelInTank, FuelCapacity;
        public float   InPit, Sector, Sector1Time, Sector2Time;

        // Brakes
        public float   BrakeTempRL = 25f, BrakeTempRR = 25f, BrakeTempFL = 25f, BrakeTempFR = 25f;

        // Tyre pressure
        public float   TyrePressureRL, TyrePressureRR, TyrePressureFL, TyrePressureFR;

        // Misc
        public float   LapsCompleted;
        /// <summary>
        /// TotalLaps 1, TrackLength 5000, MaxRpmScaled 850, IdleRpmScaled 90 and MaxGears 6 are
        /// sent as-is whenever a caller leaves them unset. The packet has no marker for a field
        /// that was never assigned.
        /// </summary>
        public float   TotalLaps = 1f;
        public float   TrackLength = 5000f;
        public float   LastLapTime;
        public float   MaxRpmScaled = 850f;
        public float   IdleRpmScaled = 90f;
        public float   MaxGears = 6f;
    }

    /// <summary>
    /// Serialises a Dr2TelemetryState into a 264-byte UDP packet.
    /// </summary>
    public static class Dr2PacketBuilder
    {
        /// <summary>
        /// Slot n starts at byte 4n. For example, Throttle in slot 29 occupies bytes 116–119 and
        /// MaxGears in slot 65 occupies bytes 260–263.
        /// </summary>
        public const int PacketSize = 264; // 66 floats × 4 bytes

        public static byte[] Build(Dr2TelemetryState s)
        {
            // The capacity is only a starting size and the stream grows if more is written, so the
            // length check below is what actually enforces the size.
            using var ms = new MemoryStream(PacketSize);
            // BinaryWriter writes each float as 4 little-endian IEEE 754 bytes, whatever the host
            // byte order.
            using var bw = new BinaryWriter(ms);

            // Position, velocity & direction (0–16)
            bw.Write(s.TotalTime);          //  0
            // Each Write appends at the current position, so inserting, removing or reordering one
            // call shifts every later slot.
            bw.Write(s.LapTime);            //  1
            bw.Write(s.LapDistance);        //  2
            bw.Write(s.TotalDistance);      //  3
            bw.Write(s.PosX);               //  4
            bw.Write(s.PosY);               //  5
            bw.Write(s.PosZ);               //  6
            bw.Write(s.Speed);              //  7
            bw.Write(s.VelocityX);          //  8
            bw.Write(s.VelocityY);          //  9
            bw.Write(s.VelocityZ);          // 10
            bw.Write(s.LeftDirX);           // 11
            bw.Write(s.LeftDirY);           // 12
            bw.Write(s.LeftDirZ);           // 13
            bw.Write(s.ForwardDirX);        // 14
            bw.Write(s.ForwardDirY);        // 15
            bw.Write(s.ForwardDirZ);        // 16

            // Suspension (17–24)
            bw.Write(s.SuspPosRL);          // 17
            bw.Write(s.SuspPosRR);          // 18
            bw.Write(s.SuspPosFL);          // 19
            bw.Write(s.SuspPosFR);          // 20
            bw.Write(s.SuspVelRL);          // 21
            bw.Write(s.SuspVelRR);          // 22
            bw.Write(s.SuspVelFL);          // 23
            bw.Write(s.SuspVelFR);          // 24

            // Wheel speed (25–28)
            bw.Write(s.WheelSpeedRL);       // 25
            bw.Write(s.WheelSpeedRR);       // 26
            bw.Write(s.WheelSpeedFL);       // 27
            bw.Write(s.WheelSpeedFR);       // 28

            // Controls (29–37)
            bw.Write(s.Throttle);           // 29
            bw.Write(s.Steering);           // 30
            bw.Write(s.Brake);              // 31
            bw.Write(s.Clutch);             // 32
            // Gear is serialised as a float like every other value, so integer gears arrive as
            // values such as 3.0.
            bw.Write(s.Gear);               // 33
            bw.Write(s.GForceLateral);      // 34
            bw.Write(s.GForceLongitudinal); // 35
            bw.Write(s.CurrentLap);         // 36
            bw.Write(s.EngineRateScaled);   // 37

            // SLI support (38)
            bw.Write(s.SliProSupport);      // 38

            // Race (39–50)
            bw.Write(s.CarPos);             // 39
            bw.Write(s.KersLevel);          // 40
            bw.Write(s.KersMaxLevel);       // 41
            bw.Write(s.Drs);                // 42
            bw.Write(s.TractionControl);    // 43
            bw.Write(s.AntiLockBrakes);     // 44
            bw.Write(s.FuelInTank);         // 45
            bw.Write(s.FuelCapacity);       // 46
            bw.Write(s.InPit);              // 47
            bw.Write(s.Sector);             // 48
            bw.Write(s.Sector1Time);        // 49
            bw.Write(s.Sector2Time);        // 50

            // Brake temperature (51–54)
            bw.Write(s.BrakeTempRL);        // 51
            bw.Write(s.BrakeTempRR);        // 52
            bw.Write(s.BrakeTempFL);        // 53
            bw.Write(s.BrakeTempFR);        // 54

            // Tyre pressure (55–58)
            bw.Write(s.TyrePressureRL);     // 55
            bw.Write(s.TyrePressureRR);     // 56
            bw.Write(s.TyrePressureFL);     // 57
            bw.Write(s.TyrePressureFR);     // 58

            // Misc (59–65)
            bw.Write(s.LapsCompleted);      // 59
            bw.Write(s.TotalLaps);          // 60
            bw.Write(s.TrackLength);        // 61
            bw.Write(s.LastLapTime);        // 62
            bw.Write(s.MaxRpmScaled);       // 63
            bw.Write(s.IdleRpmScaled);      // 64
            bw.Write(s.MaxGears);           // 65

            // ToArray copies only the bytes written, not the stream's capacity, which is why its
            // length reflects the number of Write calls.
            var bytes = ms.ToArray();
            // 66 writes × 4 bytes = 264. One extra Write would give 268, and changing a field to
            // double would add 4 bytes; either way this throws.
            if (bytes.Length != PacketSize)
                throw new InvalidOperationException(
                    $"Packet size mismatch: got {bytes.Length}, expected {PacketSize}");

            // Each call returns a new array that the caller owns.
            return bytes;
        }
    }
}
