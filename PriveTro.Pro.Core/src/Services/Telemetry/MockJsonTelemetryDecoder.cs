/*
 * Parses each datagram as a UTF-8 JSON object and maps its keys onto one frame. It returns 1 on
 * success and -1 for blank text or any parse or conversion error. Missing keys become zero, and no
 * state persists between calls, so Reset has nothing to clear.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>
/// The original PriveTro-Pro UDP format: a raw JSON datagram per UDP packet.
/// acc/gyro values are taken as sent, without scaling.
/// </summary>
public sealed class MockJsonTelemetryDecoder : ITelemetryDecoder
{
    public string Name => "Mock JSON v1";

    public void Reset()
    {
    }

    public int Decode(ReadOnlySpan<byte> payload, TelemetryFrame[] output)
    {
        // An empty output array returns 0 before the payload is read.
        if (output.Length < 1)
        {
            return 0;
        }

        try
        {
            string json = Encoding.UTF8.GetString(payload);
            if (string.IsNullOrWhiteSpace(json))
            {
                return -1;
            }

            JObject obj = JObject.Parse(json);
            var frame = new TelemetryFrame
            {
                Seq = ((long?)obj["seq"]).GetValueOrDefault(),
                TimestampMs = ((long?)obj["ts"]).GetValueOrDefault(),
                Steer = ((double?)obj["steer"]).GetValueOrDefault(),
                SpeedKmh = ((double?)obj["speed"]).GetValueOrDefault(),
                YawDeg = ((double?)obj["yaw"]).GetValueOrDefault(),
                BatteryV = ((double?)obj["bat"]).GetValueOrDefault(),
                AccelG = ReadTriple(obj["acc"]),
                GyroDps = ReadTriple(obj["gyro"]),
                ReceivedUtc = DateTime.UtcNow,
            };

            // A nonzero sensor_disconnected sets the 16 bit; absent or zero leaves Flags
            // unchanged.
            if (((int?)obj["sensor_disconnected"]).GetValueOrDefault() != 0)
            {
                frame.Flags |= 16;
            }

            output[0] = frame;
            return 1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Always three values: a missing or non-array token gives zeros, and a short array fills only
    /// its leading slots. For example, [1,2] yields 1, 2, 0.
    /// </summary>
    private static double[] ReadTriple(JToken? token)
    {
        var result = new[] { 0.0, 0.0, 0.0 };
        if (token is JArray array)
        {
            for (int i = 0; i < 3 && i < array.Count; i++)
            {
                result[i] = ((double?)array[i]).GetValueOrDefault();
            }
        }

        return result;
    }
}
