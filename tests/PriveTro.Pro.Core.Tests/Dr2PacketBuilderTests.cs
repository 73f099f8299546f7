/*
 * Fills some fields of a Dr2TelemetryState, builds the packet and reads it back as little-endian
 * floats by slot index. It checks both the fields set here and the defaults the builder writes for
 * fields left unset.
 */
using System.Buffers.Binary;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

public class Dr2PacketBuilderTests
{
    [Fact]
    public void PacketHoldsEachFieldInItsDr2Slot()
    {
        var state = new Dr2TelemetryState
        {
            TotalTime = 12.5f,
            Speed = 20f,
            VelocityZ = -3f,
            SuspPosFR = 0.04f,
            WheelSpeedRL = 19f,
            Throttle = 0.75f,
            Steering = -0.25f,
            Gear = 3f,
            GForceLongitudinal = 0.2f,
            EngineRateScaled = 650f,
            MaxRpmScaled = 800f,
        };

        byte[] packet = Dr2PacketBuilder.Build(state);
        // Slot i covers bytes 4i to 4i+3, so Slot(7) reads bytes 28 to 31.
        float Slot(int i) => BinaryPrimitives.ReadSingleLittleEndian(packet.AsSpan(i * 4, 4));

        Assert.Equal(Dr2PacketBuilder.PacketSize, packet.Length);
        Assert.Equal(12.5f, Slot(0));
        Assert.Equal(20f, Slot(7));
        Assert.Equal(-3f, Slot(10));
        // Slots marked default hold values the test never set, so the builder fills them itself.
        Assert.Equal(1f, Slot(11));   // left direction X default
        Assert.Equal(1f, Slot(16));   // forward direction Z default
        Assert.Equal(0.04f, Slot(20));
        Assert.Equal(19f, Slot(25));
        Assert.Equal(0.75f, Slot(29));
        Assert.Equal(-0.25f, Slot(30));
        Assert.Equal(3f, Slot(33));
        Assert.Equal(0.2f, Slot(35));
        Assert.Equal(650f, Slot(37));
        Assert.Equal(1f, Slot(39));   // car position default
        Assert.Equal(25f, Slot(54));  // brake temperature default
        Assert.Equal(800f, Slot(63));
        Assert.Equal(90f, Slot(64));
        Assert.Equal(6f, Slot(65));
    }
}
