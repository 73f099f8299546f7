/*
 * Checks that the telemetry receiver, listening on a loopback UDP port, decodes a MAVLink IMU
 * datagram into a frame and raises FrameReceived. It also checks that a junk datagram is counted
 * as received but not decoded, and that Stop ends listening. FreeLoopbackUdpPort is reused by the
 * other test classes to pick their ports.
 */
using System.Net;
using System.Net.Sockets;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services.Telemetry;

namespace PriveTro.Pro.Core.Tests;

public class TelemetryReceiverServiceTests
{
    /// <summary>
    /// Binding to port 0 makes the OS choose a free port, and disposing the probe releases it
    /// before the caller binds it.
    /// </summary>
    internal static int FreeLoopbackUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task DatagramOnLoopbackIsDecodedAndCounted()
    {
        int port = FreeLoopbackUdpPort();
        using var receiver = new TelemetryReceiverService(new MavlinkPrivetroDecoder());
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
        // receiver's event handler.
        var received = new TaskCompletionSource<TelemetryFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.FrameReceived += f => received.TrySetResult(f);
        receiver.Start("127.0.0.1", port);
        receiver.Start("127.0.0.1", port); // a second start while running is ignored

        using var sender = new UdpClient();
        // The three-byte datagram cannot decode, so it adds to FramesReceived and DecodeErrors but
        // not FramesDecoded, which gives the counts 2, 1 and 1 below.
        sender.Send(new byte[] { 1, 2, 3 }, 3, "127.0.0.1", port);
        byte[] imu = MavlinkPrivetroDecoderTests.Imu(7_000_000, 10_000, (250, 0, -1500));
        sender.Send(imu, imu.Length, "127.0.0.1", port);

        var frame = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The helper's raw 250 comes out as 0.25 g in AccelG[0].
        Assert.Equal(0.25, frame.AccelG[0]);
        Assert.Equal(-0.5, frame.Steer);
        Assert.Same(frame, receiver.LastFrame);
        Assert.Equal(2, receiver.FramesReceived);
        Assert.Equal(1, receiver.DecodeErrors);
        Assert.Equal(1, receiver.FramesDecoded);
        Assert.True(receiver.MillisecondsSinceLastFrame >= 0);

        receiver.Stop();
        Assert.False(receiver.IsListening);
    }
}
