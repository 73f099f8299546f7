/*
 * Feeds hand-built MAVLink v2 frames to MavlinkPrivetroDecoder and checks the TelemetryFrame
 * samples it writes. Navigation (11002) and named-value (252) messages produce no samples, but the
 * decoder keeps them and stamps them on every sample of the next IMU burst (11001), so call order
 * matters. Decode returns the number of samples written: 0 for a valid frame without samples, and
 * -1 when no usable frame is found.
 */
using System.Buffers.Binary;
using System.Text;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services.Telemetry;

namespace PriveTro.Pro.Core.Tests;

public class MavlinkPrivetroDecoderTests
{
    /// <summary>A MAVLink v2 frame: 10-byte header (magic, length, msg id at bytes 7-9), payload, 2 checksum bytes.</summary>
    internal static byte[] Frame(int msgId, byte[] payload)
    {
        // Header bytes 2-6 and both checksum bytes stay zero, and these tests expect frames built
        // this way to decode.
        var frame = new byte[10 + payload.Length + 2];
        frame[0] = 0xFD;
        frame[1] = (byte)payload.Length;
        // The message id is 24 bits, little-endian across bytes 7-9; 11001 (0x2AF9) becomes F9 2A
        // 00.
        frame[7] = (byte)msgId;
        frame[8] = (byte)(msgId >> 8);
        frame[9] = (byte)(msgId >> 16);
        payload.CopyTo(frame, 10);
        return frame;
    }

    /// <summary>PRIVETRO_IMU burst: base time and step in µs, then ten int16 per axis (ax ay az gx gy gz steer), count, flags.</summary>
    internal static byte[] Imu(uint baseUs, ushort stepUs, params (short Ax, short Gz, short Steer)[] samples)
    {
        // The 148 bytes are a 4-byte base time and a 2-byte step, then seven arrays of ten int16
        // (140 bytes) at offsets 6, 26, 46, 66, 86, 106 and 126, then the count at 146 and the
        // flags at 147.
        var p = new byte[148];
        BinaryPrimitives.WriteUInt32LittleEndian(p, baseUs);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), stepUs);
        for (int i = 0; i < samples.Length; i++)
        {
            // Only ax, az, gz and steer are written; ay, gx and gy stay zero.
            BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(6 + 2 * i), samples[i].Ax);
            BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(46 + 2 * i), 1000); // az = 1 g
            BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(106 + 2 * i), samples[i].Gz);
            BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(126 + 2 * i), samples[i].Steer);
        }
        p[146] = (byte)samples.Length;
        p[147] = TelemetryFrame.FlagLowBattery;
        return Frame(11001, p);
    }

    [Fact]
    public void ImuBurstIsDecodedWithTheLatestNavAndSteerValues()
    {
        var decoder = new MavlinkPrivetroDecoder();
        // Nav payload: lat and lon as int32 in 1e-7 degrees at offsets 4 and 8, speed in cm/s at
        // 12, heading in hundredths of a degree at 14, satellite count at 17 and flags at 18.
        var nav = new byte[19];
        BinaryPrimitives.WriteInt32LittleEndian(nav.AsSpan(4), 488_566_000);   // 48.8566°
        BinaryPrimitives.WriteInt32LittleEndian(nav.AsSpan(8), 23_522_000);    // 2.3522°
        BinaryPrimitives.WriteUInt16LittleEndian(nav.AsSpan(12), 1000);        // 10 m/s
        BinaryPrimitives.WriteUInt16LittleEndian(nav.AsSpan(14), 9000);        // 90°
        nav[16] = 3; nav[17] = 9; nav[18] = TelemetryFrame.FlagGpsRepeated;
        // Named-value payload: an int32 value at offset 4 and a 10-byte name at offset 8. The name
        // "steer" makes the value land in TmagAngleRaw.
        var named = new byte[18];
        BinaryPrimitives.WriteInt32LittleEndian(named.AsSpan(4), 1234);
        Encoding.ASCII.GetBytes("steer").CopyTo(named, 8);
        var output = new TelemetryFrame[16];

        Assert.Equal(0, decoder.Decode(Frame(11002, nav), output));
        Assert.Equal(0, decoder.Decode(Frame(252, named), output));
        int n = decoder.Decode(Imu(5_000_000, 10_000, (500, 900, 1500), (-250, -900, 4000)), output);

        Assert.Equal(2, n);
        // ax 500 reads as 0.5 and az 1000 as 1.0, so accel is in thousandths of g; gz 900 reads as
        // 90 °/s.
        Assert.Equal(new[] { 0.5, 0.0, 1.0 }, output[0].AccelG);
        Assert.Equal(90.0, output[0].GyroDps[2]);
        Assert.Equal(0.5, output[0].Steer);
        // A steer of 1500 reads as 0.5, while 4000 lies past full lock and is clamped to 1.0.
        Assert.Equal(1.0, output[1].Steer);          // clamped to full lock
        Assert.Equal(-0.25, output[1].AccelG[0]);
        // 5 000 000 µs is 5000 ms; adding the 10 000 µs step gives 5010 ms for the second sample.
        Assert.Equal(5000, output[0].TimestampMs);
        Assert.Equal(5010, output[1].TimestampMs);
        // 1000 cm/s is 10 m/s, and 10 × 3.6 gives 36 km/h.
        Assert.Equal(36.0, output[0].SpeedKmh, 6);
        Assert.Equal(90.0, output[1].YawDeg);
        Assert.Equal(48.8566, output[0].GpsLat, 6);
        Assert.Equal(9, output[0].GpsSats);
        Assert.True(output[0].IsLowBattery && output[0].IsGpsRepeated);
        Assert.Equal(1234, output[0].TmagAngleRaw);
        Assert.True(output[0].TmagPresent);
        Assert.Equal(output[0].Seq + 1, output[1].Seq);
    }

    [Fact]
    public void DatagramsThatHoldNoFrameAreRefused()
    {
        var decoder = new MavlinkPrivetroDecoder();
        var output = new TelemetryFrame[16];
        byte[] imu = Imu(1000, 10, (1, 1, 1));

        Assert.Equal(-1, decoder.Decode(new byte[] { 1, 2, 3, 4 }, output));     // no frame start
        // These 40 bytes hold the header but not the 148-byte payload that the length byte
        // announces.
        Assert.Equal(-1, decoder.Decode(imu.AsSpan(0, 40), output));             // truncated payload
        Assert.Equal(-1, decoder.Decode(Frame(4242, new byte[8]), output));       // unknown message
        // A heartbeat is a valid frame: it returns 0 rather than -1 and is counted in
        // HeartbeatCount.
        Assert.Equal(0, decoder.Decode(Frame(0, new byte[9]), output));           // heartbeat: valid, no sample
        Assert.Equal(1, decoder.HeartbeatCount);
        Assert.Equal(0, decoder.ImuFrameCount);

        // Noise before the frame start is skipped.
        Assert.Equal(1, decoder.Decode(new byte[] { 0x11, 0x22 }.Concat(imu).ToArray(), output));
        // A burst larger than the output keeps only what fits.
        Assert.Equal(1, decoder.Decode(Imu(2000, 10, (1, 1, 1), (2, 2, 2), (3, 3, 3)), new TelemetryFrame[1]));
    }

    [Fact]
    public void TimestampsKeepRisingAcrossTheBurstClockRollover()
    {
        var decoder = new MavlinkPrivetroDecoder();
        var output = new TelemetryFrame[16];

        // 0xFFFF_FC18 µs is 2^32 − 1000 = 4 294 966 296 µs, which truncates to 4 294 966 ms.
        decoder.Decode(Imu(0xFFFF_FC18, 0, (0, 0, 0)), output);
        long beforeRollover = output[0].TimestampMs;
        // The base fell far below the previous one, so it is taken as a wrap: 2^32 + 1000 µs gives
        // 4 294 968 ms.
        decoder.Decode(Imu(1000, 0, (0, 0, 0)), output);
        long afterRollover = output[0].TimestampMs;
        // A slightly older, reordered burst does not count as a rollover.
        decoder.Decode(Imu(500, 0, (0, 0, 0)), output);
        long reordered = output[0].TimestampMs;

        Assert.Equal(4_294_966, beforeRollover);
        Assert.Equal(4_294_968, afterRollover);
        // 500 µs stays in the wrapped epoch: 2^32 + 500 µs is 4 294 967.796 ms, truncated to 4 294
        // 967, which still falls between the two earlier values.
        Assert.Equal(4_294_967, reordered);
    }
}
