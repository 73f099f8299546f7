/*
 * Turns one UDP datagram holding a MAVLink v2 frame into zero or more telemetry frames written
 * into a caller-supplied array. Decode finds the frame, reads the payload length and 24-bit
 * message id from the header, and dispatches on the id. Navigation, system and named-value
 * messages emit no frames. They only update cached fields, which later IMU frames copy into every
 * sample, so those values lag until the next such message. IMU bursts fan out into one frame per
 * sample, timed from an unwrapped 32-bit base tick. Reset clears counters, cached values and clock
 * state together.
 */
using System;
using System.Buffers.Binary;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>
/// Decodes MAVLink v2 frames emitted by the custom PRIVETRO provider firmware:
///   - msg 11001 PRIVETRO_IMU   (148 B) - burst of up to 10 IMU samples
///   - msg 11002 PRIVETRO_NAV   ( 19 B) - GPS + speed + yaw
///   - msg 11003 PRIVETRO_SYS   ( 10 B) - battery, VTX voltage, temp, status
///   - msg 0     HEARTBEAT            - MAVLink liveness
///   - msg 252   named value  ( 18 B) - steering / magnetic sensor reading
///   - msg 11000 PRIVETRO_HI    ( 42 B) - legacy single sample
/// </summary>
public sealed class MavlinkPrivetroDecoder : ITelemetryDecoder
{
    private const int TlmImu = 11001;
    private const int TlmNav = 11002;
    private const int TlmSys = 11003;
    private const int TlmLegacy = 11000;
    private const int MavHeartbeat = 0;
    private const int TlmMag = 252;

    private const byte Magic = 0xFD;
    /// <summary>
    /// MAVLink v2 header: magic, payload length, two flag bytes, sequence, system id, component id,
    /// then a 3-byte message id, so the payload starts at offset 10.
    /// </summary>
    private const int HeaderLen = 10;
    /// <summary>
    /// IMU layout: u32 base tick at 0, u16 per-sample step at 4, seven arrays of ten int16 values
    /// at 6, 26, ..., 126 (20 bytes each), sample count at 146, flags at 147.
    /// </summary>
    private const int ImuPayloadLen = 148;
    private const int MaxImuSamples = 10;
    private const int NavPayloadLen = 19;
    private const int SysPayloadLen = 10;
    private const int LegacyPayloadLen = 42;
    private const int MagPayloadLen = 18;
    private const int MagNameLen = 10;
    private const double SteerDivisor = 3000.0; // raw steering counts → −1..+1
    private const string MagValueName = "mag";

    /// <summary>
    /// Latest navigation, system and named-value readings, stamped onto each IMU frame until the
    /// next such message replaces them.
    /// </summary>
    private double _speedKmh;
    private double _yawDeg;
    private double _batteryV;
    private double _vtxV;
    private double _tempC;
    private double _gpsLat;
    private double _gpsLon;
    private int _gpsFix;
    private int _gpsSats;
    private int _navFlags;
    private int _sysFlags;
    private int _steerRaw;
    private int _magRaw;
    private bool _tmagPresent;
    /// <summary>
    /// Shared by IMU and legacy frames; each emitted frame takes the next value.
    /// </summary>
    private long _seq;

    /// <summary>
    /// Decode bumps these per message type; the named-value message has no counter.
    /// </summary>
    public long ImuFrameCount;
    public long ImuSampleCount;
    public long NavCount;
    public long SysCount;
    public long HeartbeatCount;
    public long LegacyCount;

    public byte CrcExtra { get; set; }

    public string Name => "PRIVETRO MAVLink v2";

    /// <summary>
    /// Clearing the clock state matters. Otherwise a new stream whose first tick is far below the
    /// last one would count as a rollover and be shifted by 2^32.
    /// </summary>
    public void Reset()
    {
        ImuFrameCount = ImuSampleCount = NavCount = SysCount = HeartbeatCount = LegacyCount = 0;
        _speedKmh = _yawDeg = _batteryV = _vtxV = _tempC = _gpsLat = _gpsLon = 0;
        _gpsFix = _gpsSats = 0;
        _navFlags = _sysFlags = 0;
        _steerRaw = _magRaw = 0;
        _tmagPresent = false;
        _seq = 0;
        _prevTick32 = 0;
        _unwrappedUs = 0;
        _clockStarted = false;
    }

    // The burst base time is a 32-bit counter that rolls over; unwrapping keeps one epoch
    // across rollovers so the derived sample timestamps keep increasing.
    private const uint RolloverGuard = 2147483648u;
    private uint _prevTick32;
    private ulong _unwrappedUs;
    private bool _clockStarted;

    /// <summary>
    /// Example: previous tick 0xFFFFFF00, new tick 0x100. The drop exceeds 2^31, so 2^32 is added
    /// and the result is 0x1_0000_0100. A tick of 900 after 1000 is a small backward step, so it
    /// returns an earlier time while the reference stays at 1000.
    /// </summary>
    private ulong Unwrap(uint tick32)
    {
        // A backward jump of more than half the counter range is a rollover.
        if (_clockStarted && tick32 < _prevTick32 && (_prevTick32 - tick32) > RolloverGuard)
        {
            _unwrappedUs += 0x1_0000_0000UL;
        }

        // A small backward jump is a reordered older frame: it must not move the reference tick.
        if (!_clockStarted || tick32 > _prevTick32 || (_prevTick32 - tick32) > RolloverGuard)
        {
            _prevTick32 = tick32;
        }

        _clockStarted = true;
        return _unwrappedUs + tick32;
    }

    /// <summary>
    /// Returns -1 for no magic byte, a truncated frame, an unknown id or any exception. Returns 0
    /// for state-only messages and the frame count for sample messages. Only the frame starting at
    /// the first 0xFD byte is examined.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> datagram, TelemetryFrame[] output)
    {
        try
        {
            int magicIndex = datagram.IndexOf(Magic);
            if (magicIndex < 0)
            {
                return -1;
            }

            ReadOnlySpan<byte> msg = datagram[magicIndex..];
            if (msg.Length < HeaderLen)
            {
                return -1;
            }

            int payloadLen = msg[1];
            // Little-endian across bytes 7..9. For example, F9 2A 00 gives 0x2AF9 = 11001, the IMU
            // burst.
            int msgid = msg[7] | (msg[8] << 8) | (msg[9] << 16);
            if (msg.Length < HeaderLen + payloadLen)
            {
                // Truncated frame - skip it rather than decoding garbage
                return -1;
            }

            ReadOnlySpan<byte> payload = msg.Slice(HeaderLen, payloadLen);
            switch (msgid)
            {
                case TlmImu:
                    return DecodeImu(payload, output);
                case TlmNav:
                    DecodeNav(payload);
                    NavCount++;
                    return 0;
                case TlmSys:
                    DecodeSys(payload);
                    SysCount++;
                    return 0;
                case TlmLegacy:
                    // Counted before decoding, so it rises even when the output array is empty and
                    // nothing is written.
                    LegacyCount++;
                    return DecodeLegacy(payload, output);
                case MavHeartbeat:
                    HeartbeatCount++;
                    return 0;
                case TlmMag:
                    DecodeMag(payload);
                    return 0;
                default:
                    return -1;
            }
        }
        catch
        {
            // A short or malformed datagram must not bring the recorder down
            return -1;
        }
    }

    private int DecodeImu(ReadOnlySpan<byte> p, TelemetryFrame[] output)
    {
        // A full-size buffer keeps every fixed offset in range when the payload arrives shorter,
        // as MAVLink v2 lets senders trim trailing zero bytes. The uncopied tail of the buffer
        // stands in for them.
        Span<byte> data = stackalloc byte[ImuPayloadLen];
        p.Slice(0, Math.Min(p.Length, ImuPayloadLen)).CopyTo(data);

        uint baseRaw = BinaryPrimitives.ReadUInt32LittleEndian(data[..4]);
        ushort dtUs = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4, 2));
        int n = data[146];
        byte flags = data[147];
        // The count is capped at ten and at the output length, so extra samples are dropped rather
        // than written out of bounds.
        if (n > MaxImuSamples)
        {
            n = MaxImuSamples;
        }

        if (n > output.Length)
        {
            n = output.Length;
        }

        // An empty burst returns before counters or the clock are touched.
        if (n <= 0)
        {
            return 0;
        }

        ImuFrameCount++;
        ImuSampleCount += n;

        ulong burstUs = Unwrap(baseRaw);
        for (int i = 0; i < n; i++)
        {
            // Sample i sits 2*i bytes into each channel array. For example, sample 3's az is at
            // 46+6=52.
            int offset = i * 2;
            short ax = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(6 + offset, 2));
            short ay = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(26 + offset, 2));
            short az = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(46 + offset, 2));
            short gx = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(66 + offset, 2));
            short gy = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(86 + offset, 2));
            short gz = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(106 + offset, 2));
            short steerRaw = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(126 + offset, 2));

            // Timestamp example: base 5,000,000, step 1000, i = 3 gives 5,003,000, which divides
            // by 1000 to 5003. Steering 1500 maps to 0.5, and 4500 clamps to 1.0. Flags OR the
            // burst flags with the latest navigation and system flags.
            output[i] = new TelemetryFrame
            {
                Seq = _seq++,
                TimestampMs = (long)((burstUs + (dtUs * (ulong)i)) / 1000UL),
                AccelG = new[] { ax / 1000.0, ay / 1000.0, az / 1000.0 },
                GyroDps = new[] { gx / 10.0, gy / 10.0, gz / 10.0 },
                Steer = Math.Clamp(steerRaw / SteerDivisor, -1.0, 1.0),
                SpeedKmh = _speedKmh,
                YawDeg = _yawDeg,
                BatteryV = _batteryV,
                VtxV = _vtxV,
                TempC = _tempC,
                GpsLat = _gpsLat,
                GpsLon = _gpsLon,
                GpsFix = _gpsFix,
                GpsSats = _gpsSats,
                Flags = flags | _navFlags | _sysFlags,
                TmagAngleRaw = _steerRaw,
                TmagMag = _magRaw,
                TmagPresent = _tmagPresent,
                ReceivedUtc = DateTime.UtcNow,
            };
        }

        return n;
    }

    private void DecodeNav(ReadOnlySpan<byte> p)
    {
        Span<byte> data = stackalloc byte[NavPayloadLen];
        p.Slice(0, Math.Min(p.Length, NavPayloadLen)).CopyTo(data);

        // Example: latE7 473977418 gives 47.3977418. Speed 1000 × 0.036 = 36 converts cm/s to
        // km/h. Yaw 9000 gives 90.
        int latE7 = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        int lonE7 = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        ushort vxCms = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(12, 2));
        ushort yawCdeg = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(14, 2));

        _gpsLat = latE7 / 1e7;
        _gpsLon = lonE7 / 1e7;
        _speedKmh = vxCms * 0.036;
        _yawDeg = yawCdeg / 100.0;
        _gpsFix = data[16];
        _gpsSats = data[17];
        _navFlags = data[18];
    }

    private void DecodeSys(ReadOnlySpan<byte> p)
    {
        Span<byte> data = stackalloc byte[SysPayloadLen];
        p.Slice(0, Math.Min(p.Length, SysPayloadLen)).CopyTo(data);

        // Divided by 1000, so 12600 gives 12.6. The temperature byte is signed, so 0xF6 reads as
        // -10.
        ushort rxV = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4, 2));
        ushort txV = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6, 2));

        _batteryV = rxV / 1000.0;
        _vtxV = txV / 1000.0;
        _tempC = (sbyte)data[8];
        _sysFlags = data[9];
    }

    /// <summary>
    /// A name matching neither label leaves all state unchanged.
    /// </summary>
    private void DecodeMag(ReadOnlySpan<byte> p)
    {
        Span<byte> data = stackalloc byte[MagPayloadLen];
        p.Slice(0, Math.Min(p.Length, MagPayloadLen)).CopyTo(data);

        int angleRaw = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        ReadOnlySpan<byte> name = data.Slice(8, MagNameLen);

        // The value's name field tells the steering angle apart from the magnetic reading.
        if (AsciiEquals(name, Sca2080Steer.SteerValueName))
        {
            _steerRaw = angleRaw;
            _tmagPresent = true;
            return;
        }

        if (AsciiEquals(name, MagValueName))
        {
            _magRaw = angleRaw;
            _tmagPresent = true;
        }
    }

    /// <summary>
    /// Matches when the field starts with the expected characters and then ends or holds a NUL. So
    /// "mag" matches m,a,g,0 but not m,a,g,x.
    /// </summary>
    private static bool AsciiEquals(ReadOnlySpan<byte> field, string expected)
    {
        for (int i = 0; i < expected.Length; i++)
        {
            if (field[i] != (byte)expected[i])
            {
                return false;
            }
        }

        return expected.Length >= field.Length || field[expected.Length] == 0;
    }

    /// <summary>
    /// Self-contained: the 64-bit timestamp is divided by 1000 without unwrapping, and speed, yaw,
    /// battery and position come from this payload. Only the cached named-value readings are copied
    /// in.
    /// </summary>
    private int DecodeLegacy(ReadOnlySpan<byte> p, TelemetryFrame[] output)
    {
        if (output.Length < 1)
        {
            return 0;
        }

        Span<byte> data = stackalloc byte[LegacyPayloadLen];
        p.Slice(0, Math.Min(p.Length, LegacyPayloadLen)).CopyTo(data);

        ulong timeUnixUs = BinaryPrimitives.ReadUInt64LittleEndian(data[..8]);
        int latE7 = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        int lonE7 = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));
        short xacc = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(16, 2));
        short yacc = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(18, 2));
        short zacc = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(20, 2));
        short xgyro = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(22, 2));
        short ygyro = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(24, 2));
        short zgyro = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(26, 2));
        ushort vxCms = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(28, 2));
        ushort yawCdeg = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(30, 2));
        short steerRaw = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(32, 2));
        ushort vrxMv = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(34, 2));
        byte flags = data[41];

        output[0] = new TelemetryFrame
        {
            Seq = _seq++,
            TimestampMs = (long)(timeUnixUs / 1000UL),
            AccelG = new[] { xacc / 1000.0, yacc / 1000.0, zacc / 1000.0 },
            GyroDps = new[] { xgyro / 10.0, ygyro / 10.0, zgyro / 10.0 },
            SpeedKmh = vxCms * 0.036,
            YawDeg = yawCdeg / 100.0,
            Steer = Math.Clamp(steerRaw / SteerDivisor, -1.0, 1.0),
            BatteryV = vrxMv / 1000.0,
            GpsLat = latE7 / 1e7,
            GpsLon = lonE7 / 1e7,
            Flags = flags,
            TmagAngleRaw = _steerRaw,
            TmagMag = _magRaw,
            TmagPresent = _tmagPresent,
            ReceivedUtc = DateTime.UtcNow,
        };
        return 1;
    }
}
