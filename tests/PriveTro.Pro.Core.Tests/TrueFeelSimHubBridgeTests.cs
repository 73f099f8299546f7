/*
 * Runs a telemetry datagram end to end: the receiver decodes it, the bridge turns it into a
 * DR2-format packet, and a loopback socket configured as SimHub reads that packet back.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Telemetry;

namespace PriveTro.Pro.Core.Tests;

public class TrueFeelSimHubBridgeTests
{
    [Fact]
    public async Task TelemetryFrameReachesSimHubAsADr2Datagram()
    {
        using var simHub = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // SimHub's port is the one the OS gave the listening socket, so the bridge sends to the
        // socket this test reads.
        var cfg = new AppConfig { SimHubIp = "127.0.0.1", SimHubUdpPort = ((IPEndPoint)simHub.Client.LocalEndPoint!).Port };
        int telemetryPort = TelemetryReceiverServiceTests.FreeLoopbackUdpPort();
        using var receiver = new TelemetryReceiverService(new MavlinkPrivetroDecoder());
        receiver.Start("127.0.0.1", telemetryPort);   // already listening, so the bridge keeps this endpoint
        using var bridge = new TrueFeelSimHubBridge(receiver, new PhysicsService(cfg), cfg);
        bridge.Start();

        using var sender = new UdpClient();
        byte[] imu = MavlinkPrivetroDecoderTests.Imu(7_000_000, 10_000, (250, 0, -1500));
        sender.Send(imu, imu.Length, "127.0.0.1", telemetryPort);

        // If the bridge forwards nothing within 5 seconds, WaitAsync throws TimeoutException and
        // the test fails.
        byte[] packet = (await simHub.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        // Slot i reads the little-endian float at byte offset 4*i, so slot 30 covers bytes 120 to
        // 123 and slot 35 covers bytes 140 to 143.
        float Slot(int i) => BinaryPrimitives.ReadSingleLittleEndian(packet.AsSpan(i * 4, 4));
        Assert.Equal(Dr2PacketBuilder.PacketSize, packet.Length);
        Assert.Equal(-0.5f, Slot(30));   // steering
        Assert.Equal(0.25f, Slot(35));   // 0.25 g surge as longitudinal g-force
    }
}
